/*
 * Prepares one shared environment for all tests. Its helpers sign JWTs with a per-run key and sign
 * devices in through the server's approval link.
 */
using System.Buffers.Text;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Garradex;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Garradex.Tests;

/// <summary>
/// Points every per-user and machine-wide folder into one temp folder and starts the API stand-in
/// on a free loopback port before ApiClient is first used.
/// </summary>
static class Setup {
    public static string Root = "", Downloads = "";
    /// <summary>
    /// Tests build Trust from Public(Key), so tokens from Jwt verify.
    /// </summary>
    public static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>
    /// Runs before any other code in the test assembly, so Paths and ApiClient see the temp folders
    /// and server address from the start.
    /// </summary>
    [ModuleInitializer]
    internal static void Start() {
        Root = Directory.CreateTempSubdirectory("garradex-tests").FullName;
        Downloads = Directory.CreateDirectory(Path.Combine(Root, "downloads")).FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, "data")).FullName);
        // Where the common program files folder is empty, Paths.Vst3 and Paths.Clap are relative,
        // so this keeps them under Root.
        Directory.SetCurrentDirectory(Root);
        // Port 0 lets the system pick a free port; after start, app.Urls holds the bound address.
        var app = GarradexApi.Build(["--urls", "http://127.0.0.1:0", "--files", Downloads]);
        app.StartAsync().GetAwaiter().GetResult();
        Environment.SetEnvironmentVariable("GARRADEX_API", app.Urls.First());
    }

    /// <summary>
    /// Deletes the app folder and the VST3 and CLAP parents, so each test starts with no data,
    /// installs or lock file.
    /// </summary>
    public static void Fresh() {
        foreach (var folder in new[] { Paths.App, Path.GetDirectoryName(Paths.Vst3)!, Path.GetDirectoryName(Paths.Clap)! })
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    public static string Public(ECDsa key) {
        var point = key.ExportParameters(false).Q;
        return Convert.ToBase64String([4, .. point.X!, .. point.Y!]);
    }

    /// <summary>
    /// Builds the form Trust.Verified checks: base64url header.payload, signed over its ASCII
    /// bytes. key lets a test sign with another key.
    /// </summary>
    public static string Jwt(object payload, ECDsa? key = null) {
        var signed = Base64Url.EncodeToString("{\"alg\":\"ES256\"}"u8) + "." + Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(payload));
        return signed + "." + Base64Url.EncodeToString((key ?? Key).SignData(Encoding.ASCII.GetBytes(signed), HashAlgorithmName.SHA256));
    }

    /// <summary>
    /// Visiting the link is what approves the sign-in on the server.
    /// </summary>
    public static async Task Approve(JsonElement authorization) {
        using var http = new HttpClient();
        (await http.GetAsync(JsonFields.S(authorization, "verification_uri_complete"))).EnsureSuccessStatusCode();
    }

    public static async Task SignIn(ApiClient api) {
        var authorization = await api.Begin();
        await Approve(authorization);
        await api.Finish(authorization, default);
    }
}
