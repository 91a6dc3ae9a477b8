// Stand-in for the store of the installer's hashed text keys ("text.<hex>"), whose texts are
// hidden. It decodes nothing and returns an empty string for every key.
namespace ModPackInstaller;

internal static class HashedText
{
    public static string Get(string key) => string.Empty;
}
