/*
 * Starts logging and attaches global exception handlers so that unhandled exceptions are written
 * both to the app log and to a crash.log file in an EvvoBex folder under roaming AppData.
 * Dispatcher exceptions are marked handled so the UI keeps running, and unobserved task exceptions
 * are marked observed. AppDomain exceptions are only logged.
 */
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using EvvoBex.Shared;

namespace EvvoBex.App;

public partial class App : System.Windows.Application
{
    private static readonly string CrashLogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "EvvoBex", "crash.log");

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Log.Init("app");
        Log.Info("App version launching, args=[" + string.Join(", ", e.Args) + "]");
        // Handlers are attached after Log.Init, so any logging they do happens after
        // initialization.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        LogException("DispatcherUnhandled", e.Exception);
        e.Handled = true; // don't crash the process
    }

    private void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // ExceptionObject need not be an Exception; the as cast then yields null, which
        // interpolates as empty text.
        LogException("AppDomainUnhandled", e.ExceptionObject as Exception);
    }

    private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        LogException("UnobservedTask", e.Exception);
        e.SetObserved();
    }

    private static void LogException(string source, Exception? ex)
    {
        // The timestamp uses local time and appears only in crash.log; the Log.Error line carries
        // just the source and exception.
        var entry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{source}] {ex}";
        Log.Error($"[{source}] {ex}");
        try
        {
            // AppendAllText does not create folders, so the directory is made first; any failure
            // is swallowed so writing the crash log cannot throw from inside a handler.
            Directory.CreateDirectory(Path.GetDirectoryName(CrashLogPath)!);
            File.AppendAllText(CrashLogPath, entry + Environment.NewLine + Environment.NewLine);
        }
        catch { }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Log.Info("App exiting");
        base.OnExit(e);
    }
}
