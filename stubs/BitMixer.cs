// Stand-in for the obfuscator's runtime class Codec.BitMixer, which the uninstaller's hidden
// strings call. It decodes nothing: only the members called, each returning a neutral value.
namespace Codec;

internal static class BitMixer
{
    public static int ThreadState { get; set; }

    public static int SessionKey => 0;

    public static int MixInt(int a, int b, int c, int d) => 0;

    public static int MixIntRounds(int a, int b, int c, int d) => 0;

    public static int MixIntWide(int a, int b, int c, int d) => 0;
}
