/*
 * Checks the core guards one at a time: comparing an install with its archive, download paths and
 * browser addresses, lease rules, link detection, and the hub updater's signature check.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Xunit;

namespace Garradex.Tests;

public class CoreTests {
    [Fact]
    public void ArchiveContentsAcceptsOnlyTheExactInstall() {
        Setup.Fresh();
        var archive = Path.Combine(Paths.App, "release.zip");
        var installed = Path.Combine(Paths.App, "installed");
        Directory.CreateDirectory(Paths.App);
        using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create)) using (var writer = new StreamWriter(zip.CreateEntry("bin/GARRADEX HUB.dll").Open())) writer.Write("hub");
        ZipFile.ExtractToDirectory(archive, installed);
        // release.jwt is the one extra file allowed beside the archive's contents.
        File.WriteAllText(Path.Combine(installed, "release.jwt"), "jwt");
        ArchiveContents.Verify(archive, installed);

        File.WriteAllText(Path.Combine(installed, "extra.dll"), "x");
        Assert.Throws<InvalidDataException>(() => ArchiveContents.Verify(archive, installed));
        File.Delete(Path.Combine(installed, "extra.dll"));
        // "hux" is as long as "hub", so the check must compare content, not only size.
        File.WriteAllText(Path.Combine(installed, "bin", "GARRADEX HUB.dll"), "hux");
        Assert.Throws<InvalidDataException>(() => ArchiveContents.Verify(archive, installed));

        var escaping = Path.Combine(Paths.App, "escaping.zip");
        // An entry naming a parent folder must be refused.
        using (var zip = ZipFile.Open(escaping, ZipArchiveMode.Create)) zip.CreateEntry("../outside.dll");
        Assert.Throws<InvalidDataException>(() => ArchiveContents.Verify(escaping, installed));
    }

    [Fact]
    public void DownloadPathAndOpenBrowserRefuseWhatLeavesTheirBounds() {
        // hub_ ids are allowed only with hub true and rel_ ids only with hub false. An empty
        // suffix, a slash with "..", and a 97-character suffix are refused.
        Assert.Equal("/v1/downloads/rel_a-1", ApiClient.DownloadPath("rel_a-1", false));
        Assert.Equal("/v1/downloads/hub/hub_2", ApiClient.DownloadPath("hub_2", true));
        foreach (var (id, hub) in new[] { ("hub_2", false), ("rel_a", true), ("rel_", false), ("rel_a/../b", false), ("rel_" + new string('a', 97), false) })
            Assert.Throws<InvalidDataException>(() => ApiClient.DownloadPath(id, hub));
        // Plain http, another host and a file address are all refused.
        foreach (var address in new[] { "http://garradex.example/products/x", "https://elsewhere.example/", "file:///etc/passwd" })
            Assert.Throws<InvalidDataException>(() => ApiClient.OpenBrowser(address));
    }

    [Fact]
    public void LeaseMustBeSignedForThisDeviceAndOutliveNowAndLastSeen() {
        var trust = new Trust(Setup.Public(Setup.Key));
        string Lease(long exp, string device = "offline", ECDsa? key = null) => Setup.Jwt(new { offline_public_key = device, exp }, key);
        // exp 2000 is after max(1000, 1500), so this passes. The next four fail for another key,
        // another device, exp 999 not after now 1000, and exp 2000 not after lastSeen 2000.
        trust.Lease(Lease(2000), "offline", 1000, 1500);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Assert.Throws<InvalidDataException>(() => trust.Lease(Lease(2000, key: other), "offline", 1000, 0));
        Assert.Throws<InvalidDataException>(() => trust.Lease(Lease(2000, "another"), "offline", 1000, 0));
        Assert.Throws<InvalidDataException>(() => trust.Lease(Lease(999), "offline", 1000, 0));
        Assert.Throws<InvalidDataException>(() => trust.Lease(Lease(2000), "offline", 1000, 2000));
    }

    [Fact]
    public void CheckTreeRefusesLinks() {
        Setup.Fresh();
        var folder = Path.Combine(Paths.App, "tree", "inner");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "plugin.dll"), "x");
        // A plain tree passes; one symbolic link below it makes the same call throw.
        Package.CheckTree(Path.GetDirectoryName(folder)!);
        File.CreateSymbolicLink(Path.Combine(folder, "link.dll"), Path.Combine(folder, "plugin.dll"));
        Assert.Throws<IOException>(() => Package.CheckTree(Path.GetDirectoryName(folder)!));
    }

    [Fact]
    public async Task HubUpdaterRefusesAManifestTheVendorDidNotSign() {
        Setup.Fresh();
        using var api = new ApiClient(new DeviceStore());
        // The manifest is signed with the test key; Prepare must refuse it and leave no Versions
        // folder.
        var release = JsonSerializer.SerializeToElement(new { manifest = Setup.Jwt(new { release_id = "hub_1", product_id = "garradex-hub", bundle_id = "com.garradex.hub", version = "9.0.0", size_bytes = 1, sha256 = "00" }) });
        await Assert.ThrowsAsync<InvalidDataException>(() => new HubUpdater().Prepare(api, release, default));
        Assert.False(Directory.Exists(Path.Combine(Paths.App, "Versions")));
    }
}
