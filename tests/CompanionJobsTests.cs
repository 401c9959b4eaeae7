/*
 * End-to-end tests for the companion window. Each test builds a Companion on the UI thread through
 * Harness, drives it by reflection on its private fields and properties, and checks both what it
 * shows and what the gateway state reports through Harness.Kc. Gateway facts such as the member
 * role are set with Harness.Kc before Start, so the companion meets them on its first check.
 * Pairing state lives in association.json under Harness.DataDirectory. The constructor and Dispose
 * both delete that file, so no test inherits another test's pairing.
 */
using Xunit;

namespace Raldabex.Tests;

public class CompanionPairingTests : IDisposable
{
    private readonly string association = Path.Combine(Harness.DataDirectory, "association.json");
    private Companion? companion;

    public CompanionPairingTests()
    {
        Harness.Ensure();
        File.Delete(association);
    }

    public void Dispose()
    {
        if (companion != null) Harness.Dispose(companion);
        File.Delete(association);
    }

    /// <summary>
    /// Builds and shows the window inside Harness.Ui so the form belongs to the UI thread, and
    /// records it in companion so Dispose can close it even after a failed assertion; link is null
    /// for an unpaired start.
    /// </summary>
    private Companion Start(string? link, bool minimized = false)
    {
        companion = Harness.Ui(() => { var c = new Companion(link, minimized); c.Show(); return c; });
        return companion;
    }

    /// <summary>
    /// Reads the private status label on the UI thread; tests poll it with WaitFor because the
    /// companion's timer rewrites it.
    /// </summary>
    private string StatusText(Companion c) => Harness.Ui(() => ((Label)Harness.Field(c, "status")!).Text);

    [Fact]
    public void PairingLinkOnCommandLineActivatesTheGatewayPairingAndConfirmsTheMember()
    {
        var id = Harness.NewDiscordId();
        Harness.Kc("member-role", new { discordId = id, granted = true });
        // The link is made after the role is granted, so the first access check after pairing
        // already finds a member.
        var c = Start(Harness.PairLink(id));
        Harness.WaitFor(() => (bool)Harness.Property(c, "AccessAllowed")!, "member access");
        // The saved association must name the gateway the link came from; the startup lock test
        // refuses a pairing with any other apiUrl.
        Assert.Contains("\"apiUrl\":\"https://telemetry-gateway.example/\"", File.ReadAllText(association));
        Assert.Contains("rôle Membre KC confirmé", StatusText(c));
        Assert.True(Harness.Ui(() => ((Button)Harness.Field(c, "dashboardButton")!).Enabled));
    }

    [Fact]
    public void PairedPcWithoutMemberRoleIsRefusedAndUnlinkRevokesIt()
    {
        var id = Harness.NewDiscordId();
        Harness.Kc("member-role", new { discordId = id, granted = true });
        var link = Harness.PairLink(id);
        // Revoking the role after the link exists splits pairing from membership: pairing still
        // succeeds and writes association.json, but access stays closed.
        Harness.Kc("member-role", new { discordId = id, granted = false });
        var c = Start(link);
        Harness.WaitFor(() => StatusText(c).Contains("rôle Membre non confirmé"), "refusal");
        Assert.False((bool)Harness.Property(c, "AccessAllowed")!);
        Assert.True(File.Exists(association));

        // Unlink must both delete the local association and mark the device revoked in the gateway
        // state; both are polled since they may finish after the click returns.
        Harness.Ui(() => ((Button)Harness.Field(c, "unlink")!).PerformClick());
        Harness.WaitFor(() => !File.Exists(association), "association.json removed");
        Harness.WaitFor(() => Harness.Kc("state")["devices"]!.AsArray().Any(d => (string?)d!["discordId"] == id && (bool)d["revoked"]!), "revoked on the gateway");
    }

    [Fact]
    public void InvalidLinkIsRejectedAndLinkProtocolIsRegistered()
    {
        // A ticket this short is rejected before any pairing file is written.
        var c = Start("raldabex-kc://pair?ticket=short");
        Harness.WaitFor(() => StatusText(c).StartsWith("Lien d'association invalide"), "rejection");
        Assert.False(File.Exists(association));
        // Starting the companion registers the raldabex-kc scheme for the current user; the
        // command must end with a quoted %1 so a clicked link reaches the program as one argument.
        using var command = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Classes\raldabex-kc\shell\open\command");
        Assert.EndsWith("\" \"%1\"", (string)command!.GetValue("")!);
    }

    [Fact]
    public void SecondLaunchHandsItsLinkToTheRunningCopyOverThePipe()
    {
        // The first copy runs inside this process through the assembly entry point, on an STA
        // thread as WinForms needs.
        var main = typeof(Companion).Assembly.EntryPoint!;
        var first = new Thread(() => main.Invoke(null, [new[] { "--minimized" }]));
        first.SetApartmentState(ApartmentState.STA);
        first.Start();
        try
        {
            // Gives the first copy time to finish starting before the second one launches.
            Thread.Sleep(3000);
            var id = Harness.NewDiscordId();
            Harness.Kc("member-role", new { discordId = id, granted = true });
            // Another process, started the way the desktop starts the companion after a sign-in.
            var second = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mono", "Raldabex.Companion.exe --minimized " + Harness.PairLink(id)) { UseShellExecute = false, WorkingDirectory = AppContext.BaseDirectory })!;
            // The second process must exit within 20 s instead of staying open, and the pairing
            // file then appears through the first copy.
            Assert.True(second.WaitForExit(20_000), "second companion still running");
            Harness.WaitFor(() => File.Exists(association), "pairing by the running copy");
        }
        finally
        {
            // A further Main call with EXIT_FOR_UPDATE makes the running first copy end, which
            // lets its thread be joined within 20 s.
            main.Invoke(null, [new[] { "EXIT_FOR_UPDATE" }]);
            Assert.True(first.Join(20_000));
        }
    }

    [Fact]
    public void ConfirmedMemberUsesTrayMenuForHudAndDashboardAndKeepsAccessThroughAnOutage()
    {
        var id = Harness.NewDiscordId();
        Harness.Kc("member-role", new { discordId = id, granted = true });
        var c = Start(Harness.PairLink(id));
        Harness.WaitFor(() => (bool)Harness.Property(c, "AccessAllowed")!, "member access");
        // Menu entries 1, 2 and 3 open the dashboard with the HUD, close the HUD, and close the
        // dashboard, as the assertions below check.
        var menu = Harness.Ui(() => ((NotifyIcon)Harness.Field(c, "tray")!).ContextMenuStrip.Items);
        DashboardWindow? Dashboard() => (DashboardWindow?)Harness.Field(c, "dashboard");

        Harness.Ui(() => menu[1].PerformClick());
        Harness.WaitFor(() => Dashboard()?.IsDisposed == false && Harness.Field(Dashboard()!, "overlay") != null, "HUD open");
        Harness.Ui(() => menu[2].PerformClick());
        Assert.Null(Harness.Ui(() => Harness.Field(Dashboard()!, "overlay")));
        Harness.Ui(() => menu[3].PerformClick());
        Assert.Null(Harness.Ui(() => Dashboard()));

        // A gateway outage keeps the recent confirmation instead of closing access.
        Harness.Kc("outage", new { on = true });
        // The outage is switched off in finally so it never reaches the following tests.
        try
        {
            // Moving the last check to DateTimeOffset.MinValue forces a fresh gateway check during
            // the outage; access must survive it with a grace note.
            Harness.Ui(() => Harness.SetField(c, "accessChecked", DateTimeOffset.MinValue));
            Harness.WaitFor(() => ((string)Harness.Field(c, "syncNote")!).StartsWith("Discord : connexion temporairement instable"), "grace");
            Assert.True((bool)Harness.Property(c, "AccessAllowed")!);
        }
        finally { Harness.Kc("outage", new { on = false }); }
    }

    [Fact]
    public void AutomaticAssociationButtonStartsTheDesktop()
    {
        // Counts running desktop processes by program name; the finally kills them so the started
        // desktop does not outlive the test.
        bool DesktopRuns() => Harness.Processes("RALDABEX.APPS.exe").Count > 0;
        var c = Start(null);
        // Read in the same UI call, before the next timer tick rewrites the status.
        var said = Harness.Ui(() => { ((Button)Harness.Field(c, "connect")!).PerformClick(); return ((Label)Harness.Field(c, "status")!).Text; });
        try { Harness.WaitFor(DesktopRuns, "RALDABEX.APPS started"); }
        finally { Harness.KillProcesses("RALDABEX.APPS.exe"); }
        // said was captured before the wait, so this checks the message shown right after the
        // click.
        Assert.StartsWith("Retourne dans RALDABEX.APPS", said);
    }

    [Fact]
    public void MinimizedStartAndClosingLeaveTheCompanionInTheTray()
    {
        var companion = Start(null, minimized: true);
        // An enabled timer shows that startup has finished even though no window is on screen.
        Harness.WaitFor(() => Harness.Ui(() => ((System.Windows.Forms.Timer)Harness.Field(companion, "timer")!).Enabled), "started");
        // What the X server shows, which under Mono can differ from Visible.
        bool OnScreen() => Harness.Ui(() => (bool)typeof(Form).Assembly.GetType("System.Windows.Forms.XplatUI")!.GetMethod("IsVisible", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)!.Invoke(null, [companion.Handle])!);
        Assert.False(OnScreen());
        // ShowWindow is the private method that brings the window back from the tray.
        Harness.Ui(() => Harness.Call(companion, "ShowWindow"));
        Assert.True(OnScreen());
        Harness.Ui(companion.Close);
        // Closing must hide the window while leaving the form alive, which is how it stays in the
        // tray.
        Assert.False(OnScreen() || Harness.Ui(() => companion.IsDisposed));
    }
}
