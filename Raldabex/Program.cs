using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Raldabex;

/// <summary>
/// Entry point that enforces a single running copy per user session and reports any startup failure
/// both to a log file and on screen.
/// </summary>
internal static class Program
{
    public const string AppUrl = "https://companion-preprod.example";

    [STAThread]
    private static void Main(string[] args)
    {
        try
        {
        using Mutex mutex = new(true, "Local\\BravaVoRaldabexCompanion", out var created);
        if (!created)
        {
            try
            {
                using var pipe = new NamedPipeClientStream(".", "kc-raldabex-pair", PipeDirection.Out);
                // Waits at most 2.5 seconds for the running copy to accept the pipe; a timeout
                // lands in the catch and the message box.
                pipe.Connect(2500);
                using var writer = new StreamWriter(pipe, Encoding.UTF8) { AutoFlush = true };
                // With no argument the running copy is sent "SHOW" so it still gets a line to act
                // on; "--minimized" is skipped, as the constructor skips it.
                writer.WriteLine(args.FirstOrDefault(a => a != "--minimized") ?? "SHOW");
            }
            catch
            {
                MessageBox.Show("Une ancienne instance du compagnon est deja active mais ne repond pas. Ferme son icone dans la zone de notification puis relance le compagnon. Sinon lance DIAGNOSTIQUER-COMPAGNON.cmd.", "RALDABEX — Ancienne instance");
            }
            // A second launch always exits here, whether or not the hand-off worked.
            return;
        }
        ApplicationConfiguration.Initialize();
        // --minimized : demarrage silencieux
        Application.Run(new Companion(args.FirstOrDefault(a => a != "--minimized"), args.Contains("--minimized")));
        }
        catch (Exception ex)
        {
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BravaVo", "Raldabex", "logs");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "compagnon-demarrage.log"),
                    DateTimeOffset.Now.ToString("O") + " " + ex.GetType().Name + " : " + ex.Message + Environment.NewLine);
            }
            catch { }
            MessageBox.Show("Impossible de demarrer le compagnon. Consulte %LOCALAPPDATA%\\BravaVo\\Raldabex\\logs\\compagnon-demarrage.log\n" + ex.GetType().Name + " : " + ex.Message,
                "RALDABEX.APPS — Demarrage", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}

/// <summary>
/// The single-instance check: the named mutex on Windows. Mono keeps a named mutex inside its own
/// process, so elsewhere an exclusive flock on a lock file in the data folder stands for it.
/// </summary>
internal sealed class Mutex : IDisposable
{
    private readonly System.Threading.Mutex? named;
    private readonly FileStream? lockFile;

    public Mutex(bool initiallyOwned, string name, out bool createdNew)
    {
        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
        {
            named = new System.Threading.Mutex(initiallyOwned, name, out createdNew);
            return;
        }
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BravaVo", "Raldabex");
        Directory.CreateDirectory(dir);
        lockFile = new FileStream(Path.Combine(dir, "companion.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
        // LOCK_EX | LOCK_NB: fails at once while another process holds the lock.
        createdNew = flock((int)lockFile.SafeFileHandle.DangerousGetHandle(), 2 | 4) == 0;
    }

    [DllImport("libc")]
    private static extern int flock(int fd, int operation);

    public void Dispose()
    {
        named?.Dispose();
        lockFile?.Dispose();
    }
}
