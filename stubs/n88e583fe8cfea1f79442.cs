// Stand-in for the obfuscator's runtime class n88e583fe8cfea1f79442.t8d4df290ad95be0d7afc, which
// holds the installer's hidden strings. It decodes nothing and returns an empty string.
namespace n88e583fe8cfea1f79442;

internal static class t8d4df290ad95be0d7afc
{
    public static string m23a219d003e36fe51c3f(int key) => string.Empty;

    public static string m23a219d003e36fe51c3f(int key, int salt) => string.Empty;
}
