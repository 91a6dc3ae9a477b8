// Stand-in for the obfuscator's runtime class Strings.StringTable, which holds the uninstaller's
// hidden strings. It decodes nothing and returns an empty string for every key.
namespace Strings;

internal static class StringTable
{
    public static string mc11036e73b3ad8dd5261(int key, int length) => string.Empty;
}
