/*
 * Starts the application by showing a splash window, then building and showing the main window,
 * and closes the splash once the main window has loaded or closed. Unhandled exceptions from the
 * dispatcher and from the app domain are appended to a crash log in a FireControl folder under
 * local application data. Dispatcher exceptions also show a warning and are marked handled so the
 * app keeps running. A failure during startup is logged and then rethrown.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace FireControl;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            // Non-UI-thread exceptions arrive as a plain object, so a payload that is not an
            // Exception is wrapped to give LogCrash its text.
            LogCrash(args.ExceptionObject as Exception ?? new Exception(args.ExceptionObject?.ToString()));
        };

        try
        {
            var splash = new SplashWindow();
            splash.Show();
            splash.SetStatus("Lade Oberfläche ...");

            var main = new MainWindow();
            MainWindow = main;
            splash.SetStatus("Fenster aufbauen ...");

            // Close is hooked to both events so the splash goes away even if the main window is
            // closed before it ever loads.
            main.Loaded += (_, _) => splash.Close();
            main.Closed += (_, _) => splash.Close();
            main.Show();
        }
        catch (Exception ex)
        {
            LogCrash(ex);
            throw;
        }
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        LogCrash(e.Exception);
        MessageBox.Show(
            "Unerwarteter Fehler.\nBitte die App neu starten. Details stehen im Windows-Anwendungsprotokoll.",
            "FireControl",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
        // Marking the exception handled stops the dispatcher from ending the process after the
        // warning.
        e.Handled = true;
    }

    private static void LogCrash(Exception ex)
    {
        // Any failure while writing the log is swallowed, so logging cannot throw a second
        // exception from inside a crash handler.
        try
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "FireControl");
            Directory.CreateDirectory(dir);
            File.AppendAllText(
                Path.Combine(dir, "crash.log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {ex}\n\n");
        }
        catch
        {
            // Ignorieren.
        }
    }
}
