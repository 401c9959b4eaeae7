/*
 * Routes startup by command-line switch to one of three paths: a companion-only start, a
 * windowless background pass that may launch the companion and run a silent update check, or the
 * interactive main window. Companion wraps the separate companion executable in the install
 * folder. It either starts that executable with different arguments or sends it one-line text
 * commands over a local named pipe.
 */
#nullable disable
using System.Diagnostics;

namespace Raldabex.Desktop;

static class Program
{
    internal const string Portal = "https://portal.example";
    internal const string ReleaseBase = "https://releases.example";
    internal static readonly string DataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BravaVo", "Raldabex");

    [STAThread]
    private static void Main(string[] args)
    {
        // Created before any branch runs, so every path can write under it; the call does nothing
        // if the folder already exists.
        Directory.CreateDirectory(DataDirectory);
        ApplicationConfiguration.Initialize();
        // Checked first, so this switch wins over every other one and exits without opening a
        // window.
        if (args.Contains("--start-companion"))
        {
            if (!KcStartupLock.HasCurrentAccess()) return;
            Companion.Launch(true);
            return;
        }
        if (args.Contains("--background") || args.Contains("--check-updates"))
        {
            // The companion is started here only with "--background", and only when
            // KcStartupLock.HasCurrentAccess() returns true.
            if (args.Contains("--background") && KcStartupLock.HasCurrentAccess()) Companion.Launch(true);
            // Blocks until the silent check ends, and ignores any exception so the background run
            // exits quietly. "--auto-update" counts only when "--background" or "--check-updates"
            // is also present.
            try { if (args.Contains("--check-updates") || args.Contains("--auto-update")) Updater.CheckAsync(true).GetAwaiter().GetResult(); } catch { }
            return;
        }
        // Reached only when none of the routing switches were given.
        Application.Run(new MainWindow());
    }
}

static class Companion
{
    internal static bool Pair(string link)
    {
        try
        {
            string exe = Path.Combine(AppContext.BaseDirectory, "Raldabex.Companion.exe");
            if (!File.Exists(exe)) return false;
            var info = new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = AppContext.BaseDirectory };
            // ArgumentList passes the link as exactly one argument, so spaces or quotes in it are
            // not split.
            info.ArgumentList.Add(link);
            return Process.Start(info) is not null;
        }
        catch { return false; }
    }
    internal static bool CloseHud() => SendControl("CLOSE_HUD");
    internal static bool CloseDashboard() => SendControl("CLOSE_DASH");
    internal static bool SendControl(string command)
    {
        try
        {
            using var client = new System.IO.Pipes.NamedPipeClientStream(".", "kc-raldabex-pair", System.IO.Pipes.PipeDirection.Out);
            // Waits at most 850 ms for the companion's pipe server.
            client.Connect(850);
            // UTF-8 without a byte-order mark, so the command line arrives as plain text.
            using var writer = new StreamWriter(client, new System.Text.UTF8Encoding(false)) { AutoFlush = true };
            writer.WriteLine(command);
            return true;
        }
        catch (IOException) { return !Process.GetProcessesByName("Raldabex.Companion").Any(); }
        catch (TimeoutException) { return !Process.GetProcessesByName("Raldabex.Companion").Any(); }
        catch (UnauthorizedAccessException) { return false; }
    }
    /// <summary>
    /// Fire-and-forget: a missing executable or a failed start is ignored.
    /// </summary>
    internal static void Hud()
    {
        try { string exe = Path.Combine(AppContext.BaseDirectory, "Raldabex.Companion.exe"); if (File.Exists(exe)) Process.Start(new ProcessStartInfo(exe, "HUD") { UseShellExecute = true, WorkingDirectory = AppContext.BaseDirectory }); } catch { }
    }
    internal static void Dashboard()
    {
        try { string exe = Path.Combine(AppContext.BaseDirectory, "Raldabex.Companion.exe"); if (File.Exists(exe)) Process.Start(new ProcessStartInfo(exe, "DASH") { UseShellExecute = true, WorkingDirectory = AppContext.BaseDirectory }); } catch { }
    }
    /// <summary>
    /// The minimized flag picks the argument ("--minimized" or "SHOW") and also silences every
    /// error dialog, which suits the background paths.
    /// </summary>
    internal static bool Launch(bool minimized)
    {
        try
        {
            string exe = Path.Combine(AppContext.BaseDirectory, "Raldabex.Companion.exe");
            if (!File.Exists(exe))
            {
                if (!minimized) System.Windows.Forms.MessageBox.Show($"Compagnon Windows absent dans le dossier installe :\n{exe}\nRelance l'installateur RALDABEX.APPS.", "RALDABEX.APPS — Companion manquant");
                return false;
            }
            string argument = minimized ? "--minimized" : "SHOW";
            return Process.Start(new ProcessStartInfo(exe, argument) { UseShellExecute = true, WorkingDirectory = AppContext.BaseDirectory }) is not null;
        }
        catch (Exception ex) { if (!minimized) System.Windows.Forms.MessageBox.Show("Impossible de lancer le compagnon : " + ex.Message, "RALDABEX.APPS"); return false; }
    }
}
