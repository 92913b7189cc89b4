/*
 * Starts the app. Arguments that begin with "--" run the self-test, and its result becomes the
 * exit code. Otherwise a named mutex keeps one copy running, and a second launch restores the open
 * window and exits. The first copy logs window errors and crashes, creates the Engine and asks for
 * agreement to the terms. Only after that does it start the engine and run the main window until
 * that window closes.
 */
using System.Runtime.InteropServices;

namespace LuaMechanic;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // Only the first argument is checked, so "--" anywhere later still opens the window.
        if (args.Length > 0 && args[0].StartsWith("--"))
        {
            try { return SelfTest.Run(args); }
            catch (Exception ex) { Console.WriteLine("FAILED: " + ex); return 1; }
        }

        // One copy at a time: a second launch just brings the open window to the front.
        using var guard = new Mutex(true, @"Local\LuaMechanic-app", out bool first);
        // When first is false another process already holds the mutex; restore any of its windows
        // and leave.
        if (!first)
        {
            foreach (var p in System.Diagnostics.Process.GetProcessesByName("LuaMechanic"))
                if (p.Id != Environment.ProcessId && p.MainWindowHandle != IntPtr.Zero)
                {
                    ShowWindow(p.MainWindowHandle, 9); // SW_RESTORE
                    SetForegroundWindow(p.MainWindowHandle);
                }
            return 0;
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.ThreadException += (_, e) => Log.Write("window error: " + e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Log.Write("crash: " + e.ExceptionObject);
        Log.Write($"Lua Mechanic {Version.Number} (build {Version.Build}) starting");

        using var engine = new Engine();
        // Declining returns before Start, and the using declaration still disposes the unstarted
        // engine.
        if (!TermsForm.EnsureAgreed(engine.Settings)) return 0;
        engine.Start();
        Application.Run(new MainForm(engine));
        return 0;
    }

    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr h, int cmd);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr h);
}

/// <summary>This build's version, for the start-up line in the log.</summary>
internal static class Version
{
    public const string Number = "1.0.0";
    public const int Build = 1;
}
