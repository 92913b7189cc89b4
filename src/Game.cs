/*
 * Finds the running game's main window and its add-ons folder, or guesses the folder from usual
 * install places. Every process lookup goes through the same list of executable names, checked in
 * order, and the first match wins. A remembered folder is preferred, then a running game's folder,
 * then a fixed-drive scan. The WTF folder is derived from whichever add-ons path results.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace LuaMechanic;

/// The running game: its window, and where its add-ons live.
internal static class Game
{
    /// <summary>
    /// True while the window is minimised.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern bool IsIconic(nint hwnd);
    /// <summary>
    /// With a zeroed POINT, this gives the client area's top-left corner in screen coordinates.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern bool ClientToScreen(nint hwnd, ref POINT p);
    /// <summary>
    /// The client rect's Left and Top are zero, so Right and Bottom are the width and height.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern bool GetClientRect(nint hWnd, out RECT rect);
    [DllImport("kernel32.dll")]
    private static extern nint OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint h);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(nint h, int flags, StringBuilder sb, ref int size);

    /// The main window of the first game process that has one, or zero.
    public static nint FindWindow()
    {
        foreach (string name in Processes)
            foreach (var p in Process.GetProcessesByName(name))
                using (p)
                {
                    // Reading MainWindowHandle can throw for a process that has exited or cannot
                    // be accessed; such a process is skipped.
                    try
                    {
                        if (p.MainWindowHandle != IntPtr.Zero) return p.MainWindowHandle;
                    }
                    catch { }
                }
        return IntPtr.Zero;
    }

    /// <summary>
    /// Scans the processes anew on every read.
    /// </summary>
    public static bool Running => FindWindow() != IntPtr.Zero;

    /// Interface\AddOns beside a running game's executable, or null.
    public static string RunningAddOnsFolder()
    {
        foreach (string name in Processes)
            foreach (var p in Process.GetProcessesByName(name))
                using (p)
                {
                    string exe = ImagePath((uint)p.Id);
                    // Null when the process could not be opened or queried, so that process is
                    // passed over.
                    if (exe == null) continue;
                    // For example, D:\Games\WoW\_retail_\Wow.exe gives
                    // D:\Games\WoW\_retail_\Interface\AddOns.
                    string dir = Path.Combine(Path.GetDirectoryName(exe), "Interface", "AddOns");
                    if (Directory.Exists(dir)) return dir;
                }
        return null;
    }

    /// The remembered folder if it still exists, else a running game's, else one
    /// in the usual install places on a fixed drive, or null.
    public static string AddOnsFolder(string remembered)
    {
        if (remembered != null && Directory.Exists(remembered)) return remembered;
        string running = RunningAddOnsFolder();
        if (running != null) return running;
        // Drives come first, then install roots, then flavours, so _forever_ is tried before
        // _retail_ under the same root.
        foreach (var drive in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady))
            foreach (string install in new[] { "Program Files (x86)\\World of Warcraft", "Program Files\\World of Warcraft", "Games\\World of Warcraft", "World of Warcraft" })
                foreach (string flavour in new[] { "_forever_", "_retail_", "_classic_" })
                {
                    string dir = Path.Combine(drive.Name, install, flavour, "Interface", "AddOns");
                    if (Directory.Exists(dir)) return dir;
                }
        return null;
    }

    /// The WTF folder two levels above the add-ons, or null.
    public static string WtfFolder(string addOns)
    {
        // For example, ...\_retail_\Interface\AddOns gives ...\_retail_\WTF; GetFullPath resolves
        // the "..".
        string dir = Path.GetFullPath(Path.Combine(addOns, "..", "..", "WTF"));
        return Directory.Exists(dir) ? dir : null;
    }

    private static string ImagePath(uint pid)
    {
        nint h = OpenProcess(0x1000, false, pid); // PROCESS_QUERY_LIMITED_INFORMATION
        if (h == IntPtr.Zero) return null;
        try
        {
            var sb = new StringBuilder(1024);
            // size goes in as the buffer's capacity in characters and comes back as the path's
            // length; a longer path makes the call fail and return null.
            int size = sb.Capacity;
            return QueryFullProcessImageName(h, 0, sb, ref size) ? sb.ToString() : null;
        }
        finally { CloseHandle(h); }
    }

    private static readonly string[] Processes = { "Wow", "WowClassic", "WowB", "WowT", "Wow-64" };

    public struct POINT { public int X; public int Y; }
    public struct RECT { public int Left; public int Top; public int Right; public int Bottom; }
}
