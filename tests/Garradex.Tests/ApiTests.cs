/*
 * Drives ApiClient against the local API server: the sign-in that waits for approval, listing and
 * removing devices, the refused catalog, and a two-step install of an archive built in the test.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Xunit;

namespace Garradex.Tests;

public class ApiTests {
    [Fact]
    public async Task SignInWaitsForApprovalAndStoresTheCredential() {
        Setup.Fresh();
        using var api = new ApiClient(new DeviceStore());
        var authorization = await api.Begin();
        // Finish polls without being awaited. The server answers pending until the link is
        // visited, so after 300 ms it must still be running.
        var finish = api.Finish(authorization, default);
        await Task.Delay(300);
        Assert.False(finish.IsCompleted);
        await Setup.Approve(authorization);
        await finish;
        // A fresh store reads the credential from disk, showing it was saved.
        Assert.NotNull(new DeviceStore().Credential);
    }

    [Fact]
    public async Task DevicesListAndRemoveSignsOutOnlyForThisDevice() {
        Setup.Fresh();
        var home = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // Pointing XDG_DATA_HOME elsewhere gives this client its own data folder, so it signs in
        // as a second device; the old value is restored after.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Setup.Root, "other-machine")).FullName);
        string other;
        using (var otherApi = new ApiClient(new DeviceStore())) { await Setup.SignIn(otherApi); other = JsonFields.S(await otherApi.Devices(), "current_device_id"); }
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        using var api = new ApiClient(new DeviceStore());
        await Setup.SignIn(api);

        var devices = await api.Devices();
        var current = JsonFields.S(devices, "current_device_id");
        Assert.Contains(devices.GetProperty("devices").EnumerateArray(), d => JsonFields.S(d, "id") == current && JsonFields.S(d, "status") == "active");
        // The server drops only the removed device's tokens, so this client stays signed in.
        await api.RemoveDevice(other, false);
        Assert.True(api.SignedIn);
        Assert.DoesNotContain(other, (await api.Devices()).GetProperty("devices").EnumerateArray().Select(d => JsonFields.S(d, "id")));
        // An id that climbs out of its path must be refused with InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => api.RemoveDevice("../" + current, false));

        // These files only need to exist. Removing the current device with true must delete both
        // and sign out.
        File.WriteAllText(Paths.Lease, "lease");
        File.WriteAllText(Path.Combine(Paths.Data, "catalog.json"), "{}");
        await api.RemoveDevice(current, true);
        Assert.False(api.SignedIn);
        Assert.False(File.Exists(Paths.Lease) || File.Exists(Path.Combine(Paths.Data, "catalog.json")));
    }

    [Fact]
    public async Task CatalogStopsWhereTheLicenceServerRefusesTheOfflineKey() {
        Setup.Fresh();
        using var api = new ApiClient(new DeviceStore());
        await Setup.SignIn(api);
        // The server answers registered=false for every offline key, so the catalog stops there.
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => api.Catalog());
        Assert.Equal("Offline key registration failed.", error.Message);
        // The refusal leaves no lease or catalog behind.
        Assert.False(File.Exists(Paths.Lease) || File.Exists(Path.Combine(Paths.Data, "catalog.json")));
    }

    [Fact]
    public async Task InstallPlacesVerifiedPluginFilesAndRefusesAChangedArchive() {
        Setup.Fresh();
        // The archive is named after the release id because the server serves Downloads/{id}.
        // Deleting first clears an earlier run's archive.
        var archive = Path.Combine(Setup.Downloads, "rel_venom_1");
        File.Delete(archive);
        using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create)) {
            using (var writer = new StreamWriter(zip.CreateEntry("VST3/Venom.vst3/Contents/x86_64-win/Venom.vst3").Open())) writer.Write("vst3");
            using (var writer = new StreamWriter(zip.CreateEntry("CLAP/Venom.clap").Open())) writer.Write("clap");
        }
        var bytes = File.ReadAllBytes(archive);
        JsonElement Release(long size, string sha256) => JsonSerializer.SerializeToElement(new { manifest = Setup.Jwt(new { release_id = "rel_venom_1", product_id = "t808-venom", version = "1.2.0", size_bytes = size, sha256 }) });
        // The test key replaces the built-in one, so Setup.Jwt manifests verify.
        var trust = new Trust(Setup.Public(Setup.Key));
        using var api = new ApiClient(new DeviceStore(), trust);
        await Setup.SignIn(api);
        var installer = new Installer(new DeviceStore(), trust);

        // The first call carries a wrong hash and the second a size one byte off; both must throw.
        await Assert.ThrowsAsync<InvalidDataException>(() => installer.Prepare(api, Release(bytes.Length, new string('0', 64)), default));
        await Assert.ThrowsAsync<InvalidDataException>(() => installer.Prepare(api, Release(bytes.Length + 1, Convert.ToHexString(SHA256.HashData(bytes))), default));
        // Failed attempts leave nothing prepared and no .tmp folder in Data.
        Assert.Empty(installer.CompletePrepared());
        Assert.Empty(Directory.GetFileSystemEntries(Paths.Data, "*.tmp"));

        await installer.Prepare(api, Release(bytes.Length, Convert.ToHexString(SHA256.HashData(bytes))), default);
        // One prepared folder gives one line, and its files land under the same relative paths.
        Assert.Equal(["t808-venom 1.2.0 is installed."], installer.CompletePrepared());
        Assert.Equal("vst3", File.ReadAllText(Path.Combine(Paths.Vst3, "Venom.vst3", "Contents", "x86_64-win", "Venom.vst3")));
        Assert.Equal("clap", File.ReadAllText(Path.Combine(Paths.Clap, "Venom.clap")));
        Assert.Equal("1.2.0", Installer.InstalledProducts()["t808-venom"].Version);
    }
}
