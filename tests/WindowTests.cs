using ModPackInstaller;
using ModPackInstaller.Services;
using Xunit;

namespace ModPack.Tests;

public sealed class WindowTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "window-tests-" + Guid.NewGuid().ToString("N"));

    public WindowTests() => Directory.CreateDirectory(_dir);

    public void Dispose() => Directory.Delete(_dir, true);

    // Start loads the social links from mods.ini [URLS]; absent keys stay empty.
    [Fact]
    public void SocialLinksComeFromModsIniUrlsSection()
    {
        var ini = Path.Combine(_dir, "mods.ini");
        File.WriteAllText(ini, "[mod1]\nTITLE=A\n[urls]\nTELEGRAM_URL = tg://resolve?domain=pack\nwebsite_url=https://pack.example\n");

        var social = SocialConfigLoader.LoadFromIni(ini);

        Assert.Equal("tg://resolve?domain=pack", social.TelegramUrl);
        Assert.Equal("https://pack.example", social.WebsiteUrl);
        Assert.Equal("", social.DonateUrl);
        Assert.Equal("", social.BotUrl);
    }

    // A missing mods.ini or one without [URLS] gives the empty defaults, so start goes on.
    [Theory]
    [InlineData(null)]
    [InlineData("[mod1]\nTELEGRAM_URL=https://not-a-link-section.example\n")]
    public void MissingFileOrSectionGivesEmptyLinks(string? content)
    {
        var ini = Path.Combine(_dir, "mods.ini");
        if (content != null) File.WriteAllText(ini, content);

        var social = SocialConfigLoader.LoadFromIni(ini);

        Assert.All(new[] { social.TelegramUrl, social.DonateUrl, social.WebsiteUrl, social.BotUrl }, Assert.Empty);
    }

    // Start opens the remembered-selection store with the package's own client name for every
    // package bound to a vendor; the store must accept each of them.
    [Theory]
    [InlineData("WG", "selection-wg.json")]
    [InlineData("Lesta", "selection-lesta.json")]
    public void SelectionStoreAcceptsEveryVendorPackageClient(string client, string fileName)
    {
        var package = new PackageMetadata { Client = client };
        Assert.NotEqual(GameDetectionService.GameVendor.Unknown, package.ExpectedVendor);

        var store = new InstallerSelectionStore(package.Client, _dir);

        Assert.Equal(Path.Combine(_dir, fileName), store.FilePath);
    }
}
