using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Raldabex.Tests;

/// <summary>
/// One UI thread with a message loop for the forms under test, the data folder of this run, and
/// calls to the KC services stand-in (its control routes set what a real service decides).
/// </summary>
internal static class Harness
{
    internal static readonly string DataHome = Path.Combine(Path.GetTempPath(), "raldabex-run-" + Guid.NewGuid().ToString("N"));
    internal static readonly string DataDirectory = Path.Combine(DataHome, "BravaVo", "Raldabex");
    private static readonly Control invoker;
    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(30) };

    static Harness()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        Directory.CreateDirectory(DataDirectory);
        Control? control = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            control = new Control();
            control.CreateControl();
            _ = control.Handle;
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        invoker = control!;
    }

    internal static void Ensure() { }

    /// <summary>
    /// Disposes a companion made by a test. Under Mono a cancelled WaitForConnectionAsync keeps its
    /// pipe listening, so one connection is made to let that loop see the cancellation and end.
    /// </summary>
    internal static void Dispose(Companion companion)
    {
        Ui(() => { if (!companion.IsDisposed) companion.Dispose(); });
        try
        {
            using var pipe = new System.IO.Pipes.NamedPipeClientStream(".", "kc-raldabex-pair", System.IO.Pipes.PipeDirection.Out);
            pipe.Connect(500);
            using var writer = new StreamWriter(pipe) { AutoFlush = true };
            writer.WriteLine("SHOW");
        }
        catch (Exception ex) when (ex is TimeoutException or IOException) { }
        Thread.Sleep(100);
    }

    /// <summary>
    /// The process ids whose command line holds the given text. Under Mono every program's process
    /// name is mono-sgen, so the programs a test started are found by their command line.
    /// </summary>
    internal static List<int> Processes(string commandLine)
    {
        var found = new List<int>();
        foreach (var dir in Directory.GetDirectories("/proc"))
        {
            try
            {
                if (int.TryParse(Path.GetFileName(dir), out var pid) && File.ReadAllText(Path.Combine(dir, "cmdline")).Contains(commandLine)) found.Add(pid);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return found;
    }

    internal static void KillCompanions() => KillProcesses("Raldabex.Companion.exe");

    internal static void KillProcesses(string exe)
    {
        foreach (var pid in Processes(exe))
        {
            try { System.Diagnostics.Process.GetProcessById(pid).Kill(); }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { }
        }
    }

    internal static T Ui<T>(Func<T> work) => (T)invoker.Invoke(work);

    internal static void Ui(Action work) => invoker.Invoke(work);

    /// <summary>Queues work on the UI thread without waiting, for work that opens a modal dialog.</summary>
    internal static void UiPost(Action work) => invoker.BeginInvoke(work);

    internal static void WaitFor(Func<bool> condition, string what, int seconds = 30)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!Ui(condition))
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("Waited in vain for " + what);
            Thread.Sleep(100);
        }
    }

    /// <summary>Answers the open or save dialog that the program shows, as a user would.</summary>
    internal static void ChooseFile(string path)
    {
        Form? dialog = null;
        WaitFor(() => (dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().FullName == "System.Windows.Forms.CommonDialog+DialogForm")) != null, "file dialog");
        Ui(() =>
        {
            dialog!.Controls.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown && c.GetType() == typeof(ComboBox)).Text = path;
            dialog.Controls.OfType<Button>().First(b => b.Text is "Open" or "Save").PerformClick();
        });
    }

    internal static object? Field(object target, string name) =>
        target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.GetValue(target);

    internal static void SetField(object target, string name, object? value) =>
        target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.SetValue(target, value);

    internal static object? Call(object target, string name, params object?[] args) =>
        target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(target, args);

    internal static JsonNode Kc(string path, object? body = null)
    {
        using var request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, "https://telemetry-gateway.example/control/" + path);
        if (body != null) request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using var response = http.SendAsync(request).GetAwaiter().GetResult();
        return JsonNode.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult())!;
    }

    private static readonly Random random = new();

    internal static string NewDiscordId() => (200000000000000000 + random.Next(1, int.MaxValue)).ToString();

    internal static object? Property(object target, string name) =>
        target.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.GetValue(target);

    /// <summary>A pairing ticket as the members API hands it to a signed-in member.</summary>
    internal static string PairLink(string discordId)
    {
        Kc("next-signin", new { discordId, displayName = "Pilote Test" });
        var handler = new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new System.Net.CookieContainer() };
        using var client = new HttpClient(handler);
        var callback = client.GetAsync("https://members-api.example/auth/discord").GetAwaiter().GetResult().Headers.Location!;
        client.GetAsync(callback).GetAwaiter().GetResult();
        using var response = client.PostAsync("https://members-api.example/api/member/desktop/ticket", new StringContent("{}")).GetAwaiter().GetResult();
        return JsonNode.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult())!["launchUrl"]!.GetValue<string>();
    }
}
