/*
 * Plain settings holders: a log-location flag and four link strings, each starting empty.
 */
namespace ModPackInstaller;

public class InstallerRuntimeSettings
{
    public bool SaveLogsToGameFolder { get; set; }
}

public class SocialConfig
{
    public string TelegramUrl { get; set; } = "";
    public string DonateUrl { get; set; } = "";
    public string WebsiteUrl { get; set; } = "";
    public string BotUrl { get; set; } = "";
}
