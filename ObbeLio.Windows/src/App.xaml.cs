using System;
using System.IO;
using System.Threading;
using Microsoft.UI.Xaml;
using ObbeLio.Windows.Appearance;

namespace ObbeLio.Windows;

/// <summary>Hosts the native desktop client and enforces a single running instance.</summary>
public partial class App : Application
{
    private Window? window;
    private Mutex? instanceMutex;

    /// <summary>The main window's handle, which file pickers are initialized with; 0 until it opens.</summary>
    internal static nint MainHandle { get; private set; }

    /// <summary>Loads the application resources and records failures that happen while doing so.</summary>
    public App()
    {
        // Subscribed before InitializeComponent so later failures are logged too; Handled stays
        // false.
        UnhandledException += (_, e) => RecordStartupFailure(e.Exception);
        try
        {
            InitializeComponent();
        }
        catch (Exception error)
        {
            RecordStartupFailure(error);
            throw;
        }
    }

    /// <summary>Appends a failure entry to the local startup log, clearing it once it grows too large.</summary>
    /// <param name="error">The failure to record.</param>
    private static void RecordStartupFailure(Exception error)
    {
        try
        {
            string logDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                               "ObbeLio", "Windows", "Logs");
            Directory.CreateDirectory(logDirectory);
            string logPath = Path.Combine(logDirectory, "startup.log");
            // Clearing once the log passes 256000 bytes keeps its size near that limit plus one
            // entry.
            if (File.Exists(logPath) && new FileInfo(logPath).Length > 256000L)
            {
                File.WriteAllText(logPath, "");
            }

            // HResult prints as eight hex digits, so -1 appears as 0xFFFFFFFF.
            File.AppendAllText(logPath,
                               $"{DateTimeOffset.UtcNow:O} {error.GetType().FullName} 0x{error.HResult:X8}{Environment.NewLine}{error.StackTrace}{Environment.NewLine}");
        }
        catch (Exception loggingError) when (loggingError is not OutOfMemoryException)
        {
            // Startup logging is best effort.
        }
    }

    /// <summary>Applies the theme and opens the main window unless another instance is already running.</summary>
    /// <param name="args">Launch details.</param>
    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        try
        {
            WindowsTheme.Initialize(Resources);
        }
        catch (Exception error)
        {
            RecordStartupFailure(error);
            throw;
        }

        // The "Local\" prefix limits the single-instance check to the current session. If
        // createdNew is false, another copy already holds the mutex and this one exits.
        instanceMutex = new Mutex(true, @"Local\ObbeLio.Windows.Native", out bool createdNew);
        if (!createdNew)
        {
            Exit();
            return;
        }

        try
        {
            window = new MainWindow();
            MainHandle = WinRT.Interop.WindowNative.GetWindowHandle(window);
            window.Closed += (_, _) =>
            {
                // Ownership is released before disposing, so a later launch can acquire the mutex.
                instanceMutex.ReleaseMutex();
                instanceMutex.Dispose();
            };
            window.Activate();
        }
        catch (Exception error)
        {
            RecordStartupFailure(error);
            throw;
        }
    }
}
