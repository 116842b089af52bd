/*
 * Hosts the remote-control window and wires keyboard input, a play/pause hotkey and the pair-code
 * box to a MainViewModel built from the ADB, mDNS and REST services. When the view model reports a
 * sent key, the button whose int Tag matches is flashed in three timer ticks: accent, then
 * original, then accent, then restored. Those buttons are collected from the visual tree on
 * Loaded. The pair-code box feeds the view model one way, and a guard flag stops the box from
 * writing back when the view model clears the code. Closing stops the timer and disposes the
 * hotkeys.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using FireControl.Services;
using FireControl.ViewModels;

namespace FireControl;

public partial class MainWindow : Window
{
    private readonly MainViewModel _vm;
    private readonly HotkeyService _hotkeys = new();
    /// <summary>
    /// FlashPulse is declared below, but static fields are initialized before any instance field,
    /// so the interval is already 140 ms here.
    /// </summary>
    private readonly DispatcherTimer _flashTimer = new() { Interval = FlashPulse };
    /// <summary>
    /// Set only while code clears PairBox, so OnPairPasswordChanged ignores the change it triggers.
    /// </summary>
    private bool _syncingPair;
    private System.Windows.Controls.Button? _flashButton;
    private Brush? _flashOriginal;
    /// <summary>
    /// Flash phase: 0 means idle, 1 means accent shown, 2 means original shown, and 3 means accent
    /// shown again. The tick after 3 restores the button.
    /// </summary>
    private int _flashStep;
    private static readonly TimeSpan FlashPulse = TimeSpan.FromMilliseconds(140);
    private static readonly Brush AccentBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0xB6, 0x4D));
    /// <summary>
    /// Filled on Loaded, so a key flashed before then finds no button and nothing flashes.
    /// </summary>
    private readonly System.Collections.Generic.List<System.Windows.Controls.Button> _remoteButtons = new();

    public MainWindow()
    {
        InitializeComponent();
        _vm = new MainViewModel(new AdbService(), new MdnsDeviceScanner(), new FireTvRestClient());
        DataContext = _vm;
        Loaded += OnLoaded;
        Closing += OnClosing;

        // The hotkey can fire off the UI thread, so it is marshalled to the dispatcher before the
        // view model is used.
        _hotkeys.PlayPausePressed += () => Application.Current.Dispatcher.BeginInvoke(() =>
            _vm.SendKey(KeyCodeMapper.PlayPause));

        _vm.PropertyChanged += OnVmPropertyChanged;
        _vm.KeyPressed += keyCode => Application.Current.Dispatcher.BeginInvoke(() => FlashButton(keyCode));
        _flashTimer.Tick += (_, _) => OnFlashTick();
        SetVersionText();
    }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        _flashTimer.Stop();
        _hotkeys.Dispose();
    }

    private void SetVersionText()
    {
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        var display = version == null ? "1.0.0" : $"{version.Major}.{version.Minor}.{version.Build}";
        VersionText.Text = "v" + display;
        Title = "FireControl - Fire TV Fernbedienung v" + display;
    }

    private void FlashButton(int keyCode)
    {
        // Ending any running flash first restores the previous button. Otherwise a button still
        // showing the accent brush could be captured as its own original.
        StopFlash();
        // If several buttons share a tag, only the first one found in the tree flashes.
        _flashButton = _remoteButtons.FirstOrDefault(b => b.Tag is int i && i == keyCode);
        if (_flashButton == null)
            return;

        _flashOriginal = _flashButton.Background;
        _flashButton.Background = AccentBrush;
        _flashStep = 1;
        // Restarting the timer makes the first tick come a full 140 ms after the accent appears.
        // The ticks then run original (step 1→2), accent (2→3), and restore, about 420 ms in all.
        _flashTimer.Stop();
        _flashTimer.Start();
    }

    private void OnFlashTick()
    {
        if (_flashButton == null)
        {
            _flashTimer.Stop();
            return;
        }

        switch (_flashStep)
        {
            case 1:
                _flashButton.Background = _flashOriginal;
                _flashStep = 2;
                break;
            case 2:
                _flashButton.Background = AccentBrush;
                _flashStep = 3;
                break;
            default:
                StopFlash();
                break;
        }
    }

    private void StopFlash()
    {
        _flashTimer.Stop();
        if (_flashButton != null)
            _flashButton.Background = _flashOriginal;
        _flashStep = 0;
        _flashButton = null;
        _flashOriginal = null;
    }

    private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Reacts only when PairCode becomes null or empty. Any other value is left for the user's
        // own typing.
        if (e.PropertyName != nameof(MainViewModel.PairCode) || !string.IsNullOrEmpty(_vm.PairCode))
            return;

        _syncingPair = true;
        PairBox.Password = string.Empty;
        _syncingPair = false;
    }

    private void OnPairPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_syncingPair)
            return;
        _vm.PairCode = PairBox.Password;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _hotkeys.Register(this);
        RegisterRemoteButtons();
    }

    private void RegisterRemoteButtons()
    {
        _remoteButtons.Clear();
        CollectTaggedButtons(this);
    }

    /// <summary>
    /// Depth-first walk over the whole visual tree. The recursion also descends into a tagged
    /// button's own children.
    /// </summary>
    private void CollectTaggedButtons(DependencyObject root)
    {
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is System.Windows.Controls.Button btn && btn.Tag is int)
                _remoteButtons.Add(btn);
            CollectTaggedButtons(child);
        }
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Keys typed into text boxes are left alone so that letters are not sent as remote keys.
        if (e.OriginalSource is System.Windows.Controls.Primitives.TextBoxBase)
            return;

        // Keys with no mapping return null and pass through unhandled to normal WPF processing.
        var keyCode = KeyCodeMapper.MapPcKey(e.Key);
        if (keyCode != null)
        {
            _vm.SendKey(keyCode.Value);
            e.Handled = true;
        }
    }

    private void OnTextBoxKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Enter submits the typed text through the command and is consumed there.
            _vm.SendTextCommand.Execute(null);
            e.Handled = true;
        }
    }
}
