using System.Text.Json;
using System.Text.Json.Nodes;

namespace BelraVik.Tests;

/// <summary>The loopback SSH hosts of stubs/ssh-hosts.sh: 2222 plain Linux, 2223 Proxmox.</summary>
public sealed class SshHosts
{
    public readonly string Schluessel = "/tmp/belravik-ssh/schluessel";

    public SshHosts() => Hilfen.Starten("sh", $"\"{Path.Combine(Hilfen.Repo, "stubs", "ssh-hosts.sh")}\" start").WaitForExit();

    public static JsonNode Json(object o) => JsonSerializer.SerializeToNode(o)!;
}

public sealed class LinuxTests(SshHosts h) : IClassFixture<SshHosts>
{
    private LinuxSsh.Zugang Root => new() { Host = "127.0.0.1", SshPort = 2222, Schluessel = h.Schluessel };

    [Fact]
    public void TestenZeigtSystemRechteUndFingerabdruck()
    {
        var r = SshHosts.Json(LinuxSsh.Testen(Root));
        Assert.Equal("root", r["Rechte"]!.GetValue<string>());
        Assert.Contains("Linux", r["System"]!.GetValue<string>());
        Assert.StartsWith("SHA256:", r["Fingerabdruck"]!.GetValue<string>());
    }

    [Fact]
    public async Task InstallierenMitPasswortUndSudo()
    {
        var z = new LinuxSsh.Zugang { Host = "127.0.0.1", SshPort = 2222, Benutzer = "lanvedor", Passwort = "lanvedor-test", Port = Hilfen.FreierPort() };
        var schritte = new List<int>();
        await LinuxSsh.Installieren(z, "/tmp/belravik-medien", _ => { }, (p, _) => schritte.Add(p));
        var status = Hilfen.Warten("http://127.0.0.1:" + z.Port);
        Assert.NotNull(status);
        Hilfen.Beenden(Hilfen.Pid(status));
        Assert.Equal("/tmp/belravik-medien", status!["medien"]!.GetValue<string>());
        Assert.True(schritte.Count(p => p > 30 && p < 100) >= 3, string.Join(",", schritte));
        Assert.Equal(100, schritte.Last());
    }

    [Fact]
    public void FalschesPasswortOderFremderSchluesselWirdAbgelehnt()
    {
        var ex = Assert.ThrowsAny<Exception>(() => LinuxSsh.Testen(new LinuxSsh.Zugang { Host = "127.0.0.1", SshPort = 2222, Benutzer = "lanvedor", Passwort = "falsch" }));
        Assert.Contains("denied", ex.Message);
        var fremd = Path.Combine(Path.GetTempPath(), "belravik-fremd-" + Guid.NewGuid().ToString("N"));
        Hilfen.Starten("ssh-keygen", $"-q -t ed25519 -N \"\" -f {fremd}").WaitForExit();
        ex = Assert.ThrowsAny<Exception>(() => LinuxSsh.Testen(new LinuxSsh.Zugang { Host = "127.0.0.1", SshPort = 2222, Schluessel = fremd }));
        Assert.Contains("denied", ex.Message);
    }
}

public sealed class ProxmoxTests(SshHosts h) : IClassFixture<SshHosts>
{
    private Proxmox.Plan Plan(int port) => new() { Host = "127.0.0.1", SshPort = 2223, Schluessel = h.Schluessel, Port = port };

    [Fact]
    public async Task AnlegenMitFesterAdresseUndTesten()
    {
        var ordner = Directory.CreateDirectory("/srv/belravik-test-" + Guid.NewGuid().ToString("N").Substring(0, 6)).FullName;
        var p = Plan(Hilfen.FreierPort());
        var vorher = SshHosts.Json(Proxmox.Testen(p));
        Assert.Contains(vorher["Speicher"]!.AsArray(), s => s!["Name"]!.GetValue<string>() == "local-lvm" && s["FreiMb"]!.GetValue<int>() > 0);
        Assert.Contains("vmbr0", vorher["Bruecken"]!.AsArray().Select(b => b!.GetValue<string>()));
        Assert.Contains(vorher["Genutzt"]!.AsArray(), g => g!["Pfad"]!.GetValue<string>() == ordner);

        p.CtId = vorher["NaechsteId"]!.GetValue<int>();
        p.IpArt = "fest";
        p.Ip = "127.0.0.7/8";
        p.Ordner = new() { ordner };
        var adresse = await Proxmox.Anlegen(p, _ => { }, (_, _) => { });
        Assert.Equal($"http://127.0.0.7:{p.Port}", adresse);
        var status = Hilfen.Warten(adresse);
        Assert.NotNull(status);
        Hilfen.Beenden(Hilfen.Pid(status));

        var nachher = SshHosts.Json(Proxmox.Testen(p));
        Assert.Contains(nachher["CtListe"]!.AsArray(), c => c!["CtId"]!.GetValue<int>() == p.CtId && c["Name"]!.GetValue<string>() == p.Name);
        Assert.Contains(nachher["Genutzt"]!.AsArray(), g => g!["Pfad"]!.GetValue<string>() == ordner && g["Container"]!.GetValue<string>().StartsWith("Container " + p.CtId));
        Assert.True(nachher["NaechsteId"]!.GetValue<int>() > p.CtId);
    }

    [Fact]
    public async Task NameMitLeerzeichenUndHostOhneProxmoxWerdenAbgelehnt()
    {
        var p = Plan(8420);
        p.Name = "mein ct";
        await Assert.ThrowsAnyAsync<Exception>(() => Proxmox.Anlegen(p, _ => { }, (_, _) => { }));
        p.SshPort = 2222;
        Assert.Contains("Proxmox", Assert.ThrowsAny<Exception>(() => Proxmox.Testen(p)).Message);
    }
}
