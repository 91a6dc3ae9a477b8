// Stand-in for the obfuscator's runtime class StringValues, which holds the installer's hidden
// status texts. It decodes nothing and returns an empty string for every key.
namespace ModPackInstaller;

internal static class StringValues
{
    public static string Get(string id, string idName, string key, string valueName) => string.Empty;
}
