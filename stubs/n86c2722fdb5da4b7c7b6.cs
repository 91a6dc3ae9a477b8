// Stand-in for the obfuscator's runtime class n86c2722fdb5da4b7c7b6.tee2a89301df33b8ec44a, which
// turns the installer's hidden constants into numbers. It decodes nothing: every call gives 0.
namespace n86c2722fdb5da4b7c7b6;

internal static class tee2a89301df33b8ec44a
{
    public static int f92a5792182c2fecd0081;
    public static int f72bd9d1a23db24c1fe6d;

    public static int m2830631a6a16ed1e1729(long a, long b, long c, long d) => 0;

    public static int mdd2b0f8c833c1c87c33d(long a, long b, long c, long d) => 0;

    public static int mf58933d7a348d0dd59a7(long a, long b, long c, long d) => 0;
}
