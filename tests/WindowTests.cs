using ModPackInstaller;
using ModPackInstaller.Services;
using Xunit;
using static ModPackInstaller.Services.GameDetectionService;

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

    // The game-folder page and the start accept a folder only when it holds the game exe.
    [Fact]
    public void Game_folder_is_validated()
    {
        var game = Path.Combine(_dir, "game");
        Assert.False(ValidateGamePath(game).valid);
        Directory.CreateDirectory(game);
        File.WriteAllText(Path.Combine(game, WgGameExeName), "");
        Assert.False(ValidateGamePath(game).valid);

        File.WriteAllText(Path.Combine(game, GameExeName), "");
        var (valid, vendor, reason) = ValidateGamePath(game);

        Assert.True(valid);
        Assert.Equal(GameVendor.Wargaming, vendor);
        Assert.Equal(WgGameName, reason);
    }
}
