// Stand-in for the obfuscator's runtime class NativeC, which decodes the installer's hidden
// integrity-check messages. It decodes nothing and returns an empty string.
internal static class NativeC
{
    public static string Sk(byte[] data, byte[] key) => string.Empty;
}
