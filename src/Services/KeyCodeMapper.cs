/*
 * Holds Android key codes for remote buttons and maps WPF keys onto them. AdbService sends these
 * codes as input keyevent, and FireTvRestClient.NavigationActionForKeyCode turns some of them into
 * REST action names.
 */
using System.Windows.Input;

namespace FireControl.Services;

/// <summary>
/// Android-KeyCode-Konstanten für Fire-TV-Fernbedienung sowie Mapping WPF.Key -> Android-KeyCode.
/// </summary>
public static class KeyCodeMapper
{
    public const int DpadUp = 19;
    public const int DpadDown = 20;
    public const int DpadLeft = 21;
    public const int DpadRight = 22;
    public const int DpadCenter = 23;
    public const int Back = 4;
    public const int Home = 3;
    public const int Menu = 82;
    public const int Info = 165;

    public const int PlayPause = 85;
    public const int Rewind = 89;
    public const int FastForward = 90;
    public const int VolumeUp = 24;
    public const int VolumeDown = 25;

    /// <summary>
    /// Several PC keys share one code: Enter and Space both give 23, and Escape and Backspace both
    /// give 4. Unmapped keys return null, and no PC key maps to Menu or Info.
    /// </summary>
    public static int? MapPcKey(Key key) => key switch
    {
        Key.Up => DpadUp,
        Key.Down => DpadDown,
        Key.Left => DpadLeft,
        Key.Right => DpadRight,
        Key.Enter or Key.Space => DpadCenter,
        Key.Escape or Key.Back => Back,
        Key.Home => Home,
        Key.MediaPlayPause => PlayPause,
        Key.MediaNextTrack => FastForward,
        Key.MediaPreviousTrack => Rewind,
        Key.VolumeUp => VolumeUp,
        Key.VolumeDown => VolumeDown,
        _ => null,
    };
}
