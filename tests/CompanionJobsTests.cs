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

    private Companion Start(string? link)
    {
        companion = Harness.Ui(() => { var c = new Companion(link); c.Show(); return c; });
        return companion;
    }

    private string StatusText(Companion c) => Harness.Ui(() => ((Label)Harness.Field(c, "status")!).Text);

    [Fact]
    public void PairingLinkOnCommandLineActivatesTheGatewayPairingAndConfirmsTheMember()
    {
        var id = Harness.NewDiscordId();
        Harness.Kc("member-role", new { discordId = id, granted = true });
        var c = Start(Harness.PairLink(id));
        Harness.WaitFor(() => (bool)Harness.Property(c, "AccessAllowed")!, "member access");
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
        Harness.Kc("member-role", new { discordId = id, granted = false });
        var c = Start(link);
        Harness.WaitFor(() => StatusText(c).Contains("rôle Membre non confirmé"), "refusal");
        Assert.False((bool)Harness.Property(c, "AccessAllowed")!);
        Assert.True(File.Exists(association));

        Harness.Ui(() => ((Button)Harness.Field(c, "unlink")!).PerformClick());
        Harness.WaitFor(() => !File.Exists(association), "association.json removed");
        Harness.WaitFor(() => Harness.Kc("state")["devices"]!.AsArray().Any(d => (string?)d!["discordId"] == id && (bool)d["revoked"]!), "revoked on the gateway");
    }

    [Fact]
    public void InvalidLinkIsRejectedWithoutCallingTheGateway()
    {
        var c = Start("raldabex-kc://pair?ticket=short");
        Harness.WaitFor(() => StatusText(c).StartsWith("Lien d'association invalide"), "rejection");
        Assert.False(File.Exists(association));
    }
}
