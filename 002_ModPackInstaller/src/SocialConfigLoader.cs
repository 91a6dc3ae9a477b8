/*
 * Reads optional URL settings from the URLS section of an INI file into a SocialConfig, keeping
 * the constructor's values wherever the file, section or key is missing.
 */
using System.IO;


namespace ModPackInstaller
{
    public static class SocialConfigLoader
    {
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static SocialConfig LoadFromIni(string iniPath)
        {
            SocialConfig config = new SocialConfig();
            // A missing file is not an error; the caller gets an untouched SocialConfig.
            if (!File.Exists(iniPath))
            {
                return config;
            }

            ModPackInstaller.Services.IniParser parser = ModPackInstaller.Services.IniParser.Parse(iniPath);
            global::System.Collections.Generic.Dictionary<string, string> section = parser.GetSection("URLS");
            // A null section likewise returns the unmodified config instead of throwing.
            if (section == null)
            {
                return config;
            }

            // Each key is copied only when present, so absent keys keep their prior value, while a
            // present but empty value still overwrites it.
            if (section.TryGetValue("TELEGRAM_URL", out string telegramUrl))
            {
                config.TelegramUrl = telegramUrl;
            }

            if (section.TryGetValue("DONATE_URL", out string donateUrl))
            {
                config.DonateUrl = donateUrl;
            }

            if (section.TryGetValue("WEBSITE_URL", out string websiteUrl))
            {
                config.WebsiteUrl = websiteUrl;
            }

            if (section.TryGetValue("BOT_URL", out string botUrl))
            {
                config.BotUrl = botUrl;
            }

            return config;
        }
    }
}
