using System.IO.Compression;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;

namespace ModPack.Tests;

// package.zip beside the launcher is unpacked into app/ by Program.MaterializeWithSelfHeal,
// the step Program.Main runs before it starts app/ModPackInstaller.exe.
public sealed class LauncherTests : IDisposable
{
    private readonly string baseDir = Directory.CreateTempSubdirectory("launcher").FullName;
    private string Zip => Path.Combine(baseDir, "package.zip");
    private string App => Path.Combine(baseDir, "app");

    /// <summary>
    /// Two paths with the same text share one blob, because blobs are named by hash.
    /// </summary>
    private static readonly Dictionary<string, string> Files = new()
    {
        ["ModPackInstaller.exe"] = "installer",
        ["metadata.json"] = "{}",
        ["Assets/Images/a.png"] = "same",
        ["Assets/Images/copy.png"] = "same",
    };

    public void Dispose() => Directory.Delete(baseDir, true);

    /// <summary>
    /// Lowercase hex, used both as the blob name and in the index.
    /// </summary>
    private static string Sha(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    private void WriteZip(string? index, IEnumerable<(string Name, string Text)> blobs)
    {
        using var zip = ZipFile.Open(Zip, ZipArchiveMode.Create);
        if (index != null)
            using (var w = new StreamWriter(zip.CreateEntry("index.json").Open())) w.Write(index);
        // Shared blobs are written once. A second entry with the same name would be a duplicate.
        foreach (var (name, text) in blobs.DistinctBy(b => b.Name))
            using (var w = new StreamWriter(zip.CreateEntry("blobs/" + name).Open())) w.Write(text);
    }

    /// <summary>
    /// The index is a JSON array of {path, size, sha256}. Size is the string length, which equals
    /// the UTF-8 byte count only for ASCII text like this.
    /// </summary>
    private void WritePackage(Dictionary<string, string> files) => WriteZip(
        JsonSerializer.Serialize(files.Select(f => new { path = f.Key, size = f.Value.Length, sha256 = Sha(f.Value) })),
        files.Values.Select(t => (Sha(t), t)));

    private string Materialize()
    {
        // MaterializeWithSelfHeal is a non-public static method on the top-level Program, so it is
        // reached by reflection.
        var method = typeof(PackageMaterializer).Assembly.GetType("Program")!
            .GetMethod("MaterializeWithSelfHeal", BindingFlags.NonPublic | BindingFlags.Static)!;
        try
        {
            return (string)method.Invoke(null, [Zip, baseDir])!;
        }
        catch (TargetInvocationException e)
        {
            // Rethrows the inner exception with its own type and stack for the asserts. The throw
            // below only satisfies the compiler.
            ExceptionDispatchInfo.Throw(e.InnerException!);
            throw;
        }
    }

    private void AssertUnpacked()
    {
        foreach (var (path, text) in Files)
            Assert.Equal(text, File.ReadAllText(Path.Combine(App, path)));
        Assert.Equal(Files.Count, Directory.GetFiles(App, "*", SearchOption.AllDirectories).Length);
        // Only app/ may remain beside the zip, with no leftover work folders.
        Assert.Equal([App], Directory.GetDirectories(baseDir));
    }

    [Fact]
    public void Package_IsUnpackedVerifiedAndACompleteCopyReused()
    {
        WritePackage(Files);

        Assert.Equal(App, Materialize());
        AssertUnpacked();

        // An unchanged write time shows that a complete copy is reused, not unpacked again.
        var stamp = new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(Path.Combine(App, "metadata.json"), stamp);
        Assert.Equal(App, Materialize());
        Assert.Equal(stamp, File.GetLastWriteTimeUtc(Path.Combine(App, "metadata.json")));
    }

    [Theory]
    [InlineData("changed")]
    [InlineData("extra")]
    [InlineData("missing")]
    public void IncompleteCopy_IsHealed(string damage)
    {
        WritePackage(Files);
        Materialize();
        string exe = Path.Combine(App, "ModPackInstaller.exe");
        if (damage == "changed") File.WriteAllText(exe, "INSTALLER");
        // An extra file must be gone after healing, since AssertUnpacked counts the files.
        if (damage == "extra") File.WriteAllText(Path.Combine(App, "settings.json"), "{}");
        if (damage == "missing") File.Delete(exe);

        Assert.Equal(App, Materialize());
        AssertUnpacked();
    }

    [Theory]
    [InlineData("no index", "Missing index")]
    [InlineData("index not an array", null)]
    [InlineData("bad sha", "Invalid package entries")]
    [InlineData("../escape.txt", "Invalid package path")]
    [InlineData("wrong hash", "Hash mismatch")]
    [InlineData("wrong size", "Size mismatch")]
    [InlineData("missing blob", "Missing file")]
    public void BadPackage_IsRefusedAndLeavesNoFolder(string kind, string? message)
    {
        string h = Sha("data");
        string Index(string path = "f.txt", long size = 4, string? sha = null) =>
            JsonSerializer.Serialize(new[] { new { path, size, sha256 = sha ?? h } });
        var blob = new[] { (h, "data") };
        switch (kind)
        {
            case "no index": WriteZip(null, blob); break;
            case "index not an array": WriteZip("{\"path\":\"f.txt\"}", blob); break;
            // Two non-hex characters break the 64-hex-digit hash.
            case "bad sha": WriteZip(Index(sha: "zz" + h[2..]), blob); break;
            case "wrong hash": WriteZip(Index(), [(h, "DATA")]); break;
            // The blob holds 4 bytes but the index claims 5.
            case "wrong size": WriteZip(Index(size: 5), blob); break;
            case "missing blob": WriteZip(Index(), []); break;
            default: WriteZip(Index(kind), blob); break;
        }

        var error = Assert.ThrowsAny<Exception>(Materialize);
        if (message != null)
            Assert.Equal(message, Assert.IsType<InvalidDataException>(error).Message);
        // A refused package leaves no folder at all, not even app/.
        Assert.Empty(Directory.GetDirectories(baseDir));
    }
}
