using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using ModPackInstaller.Services;
using Xunit;

namespace ModPack.Tests;

/// <summary>Update check and download.</summary>
public sealed class UpdateTests : IDisposable
{
    /// <summary>
    /// Each test gets its own temporary folder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("mpi-update-").FullName;

    public void Dispose()
    {
        // The environment variable is process-wide and is cleared so it does not carry into other
        // tests.
        Environment.SetEnvironmentVariable(UpdateCheckService.EnvManifestOverride, null);
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    private static PackageMetadata Package(string manifestUrl = "") =>
        new() { SchemaVersion = 1, Client = "WG", GameVersion = "1.2.3", BuildId = "1.2_r5", UpdateManifestUrl = manifestUrl };

    private static int FreePort()
    {
        // Port 0 lets the system pick a free port, which is freed again for the caller to use.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>Serves <paramref name="body"/> on 127.0.0.1 until disposed.</summary>
    private static HttpListener Serve(string body, out string url)
    {
        var prefix = $"http://127.0.0.1:{FreePort()}/";
        url = prefix + "manifest.json";
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        // The same body answers every request. Once the listener is disposed, GetContextAsync
        // throws and the loop ends quietly.
        _ = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    var context = await listener.GetContextAsync();
                    var bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.ContentType = "application/json";
                    await context.Response.OutputStream.WriteAsync(bytes);
                    context.Response.Close();
                }
            }
            catch (Exception) { }
        });
        return listener;
    }

    [Fact]
    public void Endpoint_comes_from_environment_then_metadata_then_mods_ini_then_default()
    {
        var modsIni = Path.Combine(_dir, "mods.ini");
        File.WriteAllText(modsIni, "[update]\nmanifest_url = " + Path.Combine(_dir, "ini.json") + "\n");

        // A blank override counts as unset, and every source is trimmed.
        Environment.SetEnvironmentVariable(UpdateCheckService.EnvManifestOverride, "  ");
        Assert.Equal("meta.json", UpdateCheckService.ResolveManifestEndpoint(Package(" meta.json "), modsIni));
        Assert.Equal(Path.Combine(_dir, "ini.json"), UpdateCheckService.ResolveManifestEndpoint(Package(), modsIni));
        Assert.Equal(UpdateCheckService.DefaultManifestUrl, UpdateCheckService.ResolveManifestEndpoint(Package(), Path.Combine(_dir, "none.ini")));

        Environment.SetEnvironmentVariable(UpdateCheckService.EnvManifestOverride, " env.json ");
        Assert.Equal("env.json", UpdateCheckService.ResolveManifestEndpoint(Package("meta.json"), modsIni));
    }

    [Theory]
    [InlineData(true, "WG", "1.2_r5", "", UpdateCheckState.UpToDate)]
    // Only the version part of the build id changes.
    [InlineData(false, "WG", "1.3_r5", "", UpdateCheckState.UpdateAvailable)]
    [InlineData(true, "WG", "1.2_r6", "", UpdateCheckState.UpdateAvailable)]
    [InlineData(false, "Lesta", "1.3_r5", "", UpdateCheckState.Unknown)]
    [InlineData(true, "WG", "1.3_r5", ", \"downloadUrl\": \"http://127.0.0.1/pack.zip\"", UpdateCheckState.OfflineOrUnavailable)]
    [InlineData(false, "WG", "1.3_r5", ", \"schemaVersion\": 2", UpdateCheckState.OfflineOrUnavailable)]
    public async Task Check_reads_a_local_or_served_manifest(bool served, string client, string latestBuild, string extra, UpdateCheckState expected)
    {
        var json = $$"""{ "schemaVersion": 1, "client": "{{client}}", "latestGameVersion": "1.2.3", "latestBuildId": "{{latestBuild}}", "changelog": "one\ntwo" {{extra}} }""";
        string endpoint = Path.Combine(_dir, "manifest.json");
        File.WriteAllText(endpoint, json);
        // When served, the endpoint becomes the URL, and the local file is left unused.
        using var server = served ? Serve(json, out endpoint) : null;
        Environment.SetEnvironmentVariable(UpdateCheckService.EnvManifestOverride, endpoint);

        var result = await UpdateCheckService.CheckForUpdatesAsync(Package(), null, CancellationToken.None);

        Assert.Equal(expected, result.State);
        Assert.Equal(endpoint, result.EndpointUrl);
        Assert.Equal("1.2_r5 (1.2.3)", result.CurrentVersionLabel);
        if (expected is UpdateCheckState.UpToDate or UpdateCheckState.UpdateAvailable)
        {
            Assert.Equal(latestBuild + " (1.2.3)", result.RemoteVersionLabel);
            // The changelog is split at line breaks.
            Assert.Equal(new[] { "one", "two" }, result.Manifest.Changelog);
        }
        else
        {
            Assert.Null(result.Manifest);
            Assert.False(string.IsNullOrWhiteSpace(result.ErrorDetail));
        }
    }

    [Fact]
    public async Task Check_against_an_unreachable_endpoint_reports_offline()
    {
        // Nothing listens on this port, so the connection fails.
        var endpoint = $"http://127.0.0.1:{FreePort()}/manifest.json";
        Environment.SetEnvironmentVariable(UpdateCheckService.EnvManifestOverride, endpoint);

        var result = await UpdateCheckService.CheckForUpdatesAsync(Package(), null, CancellationToken.None);

        Assert.Equal(UpdateCheckState.OfflineOrUnavailable, result.State);
        Assert.Null(result.Manifest);
        Assert.False(string.IsNullOrWhiteSpace(result.ErrorDetail));
    }

    [Theory]
    [InlineData("ok", null)]
    [InlineData("hash", typeof(InvalidDataException))]
    [InlineData("size", typeof(InvalidDataException))]
    [InlineData("http", typeof(InvalidOperationException))]
    public async Task Download_from_a_local_path_is_checked_for_size_and_sha256(string fault, Type? expected)
    {
        var data = RandomNumberGenerator.GetBytes(300_000);
        var source = Path.Combine(_dir, "pack.zip");
        File.WriteAllBytes(source, data);
        var manifest = new UpdateManifest
        {
            DownloadUrl = fault == "http" ? "http://127.0.0.1:9/pack.zip" : source,
            SizeBytes = data.Length + (fault == "size" ? 1 : 0),
            Sha256 = fault == "hash" ? new string('a', 64) : Convert.ToHexString(SHA256.HashData(data)),
        };
        var destination = Path.Combine(_dir, "updates");
        long reported = 0;
        // This reports on the calling thread. Progress<T> posts reports asynchronously, so the
        // last value might not be in when the assertion runs.
        var progress = new SyncProgress(p => reported = p.bytesReceived);

        var download = UpdateCheckService.DownloadUpdatePackage(manifest, destination, progress, CancellationToken.None);

        if (expected is null)
        {
            var path = await download;
            Assert.Equal(data, File.ReadAllBytes(path));
            // The file name gets a prefix before the source name.
            Assert.EndsWith("_pack.zip", path);
            Assert.Equal(data.Length, reported);
        }
        else
        {
            Assert.IsType(expected, await Record.ExceptionAsync(() => download));
            // A failed download leaves no file behind.
            Assert.Empty(Directory.GetFiles(destination));
        }
    }

    private sealed class SyncProgress(Action<(long bytesReceived, long? totalBytes)> report) : IProgress<(long bytesReceived, long? totalBytes)>
    {
        public void Report((long bytesReceived, long? totalBytes) value) => report(value);
    }
}
