/*
 * Puts mod-pack paths into a form that can be compared. NormalizeRelativePath maps one looked-up
 * character to the platform directory separator and strips leading separators. HasRequiredPrefix
 * tests the output of NormalizePath against two looked-up root prefixes. Every character, size,
 * index and comparison mode comes from static helper calls. Each call is preceded by a store into
 * the shared static field f92a5792182c2fecd0081, built from that call's fourth argument, so each
 * store and its call must stay together and in order.
 */
using System;
using System.IO;

namespace ModPackInstaller.Services
{
    public partial class InstallService
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static string NormalizeRelativePath(string path)
        {
            // A null path is treated as empty, so the method returns an empty string instead of
            // throwing.
            string value = path ?? "";
            int sepA = -1522122599, sepB = 1190095179, sepC = -1583859749, sepD = -29751857;
            n86c2722fdb5da4b7c7b6.tee2a89301df33b8ec44a.f92a5792182c2fecd0081 = sepD ^ n86c2722fdb5da4b7c7b6.tee2a89301df33b8ec44a.f72bd9d1a23db24c1fe6d;
            // The character to replace comes from the helper, not a literal, and every occurrence
            // of it becomes Path.DirectorySeparatorChar.
            var normalized = value.Replace((char)n86c2722fdb5da4b7c7b6.tee2a89301df33b8ec44a.mdd2b0f8c833c1c87c33d(sepA, sepB, sepC, sepD), Path.DirectorySeparatorChar);
            int sizeA = 201170038, sizeB = 254748217, sizeC = 132257067, sizeD = -1297176313;
            n86c2722fdb5da4b7c7b6.tee2a89301df33b8ec44a.f92a5792182c2fecd0081 = sizeD ^ n86c2722fdb5da4b7c7b6.tee2a89301df33b8ec44a.f72bd9d1a23db24c1fe6d;
            // The array length is computed. The next steps fill one slot with the primary
            // separator and another with the alternate one, so TrimStart removes either kind.
            char[] separators = new char[n86c2722fdb5da4b7c7b6.tee2a89301df33b8ec44a.mdd2b0f8c833c1c87c33d(sizeA, sizeB, sizeC, sizeD)];
            int firstA = 1522543714, firstB = 57475104, firstC = 1294292198, firstD = 1100891620;
            n86c2722fdb5da4b7c7b6.tee2a89301df33b8ec44a.f92a5792182c2fecd0081 = firstD ^ n86c2722fdb5da4b7c7b6.tee2a89301df33b8ec44a.f72bd9d1a23db24c1fe6d;
            separators[n86c2722fdb5da4b7c7b6.tee2a89301df33b8ec44a.mdd2b0f8c833c1c87c33d(firstA, firstB, firstC, firstD)] = Path.DirectorySeparatorChar;
            int secondA = -753180917, secondB = -2071957831, secondC = 875059117, secondD = 1166206736;
            n86c2722fdb5da4b7c7b6.tee2a89301df33b8ec44a.f92a5792182c2fecd0081 = secondD ^ n86c2722fdb5da4b7c7b6.tee2a89301df33b8ec44a.f72bd9d1a23db24c1fe6d;
            separators[n86c2722fdb5da4b7c7b6.tee2a89301df33b8ec44a.m2830631a6a16ed1e1729(secondA, secondB, secondC, secondD)] = Path.AltDirectorySeparatorChar;
            // Only leading separators are removed, while inner and trailing ones stay, so the
            // result no longer starts with a separator. For example, on Windows "\\mods\a.txt"
            // becomes "mods\a.txt".
            return normalized.TrimStart(separators);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool HasRequiredPrefix(string path)
        {
            // The prefix tests run on the form NormalizePath produces, not on the output of
            // NormalizeRelativePath above.
            string normalized = NormalizePath(path);
            int tableA = 988242386, tableB = -1833783213, tableC = 1817196429, tableD = -256981207;
            n86c2722fdb5da4b7c7b6.tee2a89301df33b8ec44a.f92a5792182c2fecd0081 = tableD ^ n86c2722fdb5da4b7c7b6.tee2a89301df33b8ec44a.f72bd9d1a23db24c1fe6d;
            int tableIndex = n86c2722fdb5da4b7c7b6.tee2a89301df33b8ec44a.mdd2b0f8c833c1c87c33d(tableA, tableB, tableC, tableD);
            int keyA = -1815854844, keyB = 63895215, keyC = -699489046, keyD = -676885056;
            n86c2722fdb5da4b7c7b6.tee2a89301df33b8ec44a.f92a5792182c2fecd0081 = keyD ^ n86c2722fdb5da4b7c7b6.tee2a89301df33b8ec44a.f72bd9d1a23db24c1fe6d;
            char separator = Path.DirectorySeparatorChar;
            // The root text comes from a string lookup by table index and key. Interning it yields
            // the shared instance for equal strings.
            ReadOnlySpan<char> firstRoot = string.Intern(n88e583fe8cfea1f79442.t8d4df290ad95be0d7afc.m23a219d003e36fe51c3f(tableIndex, n86c2722fdb5da4b7c7b6.tee2a89301df33b8ec44a.m2830631a6a16ed1e1729(keyA, keyB, keyC, keyD)));
            // Appending the separator makes the match cover a whole path segment. For a root r, a
            // path starting "r2" fails, while r followed by the separator and anything else
            // passes.
            string firstPrefix = string.Concat(firstRoot, new ReadOnlySpan<char>(in separator));
            int compareA = -41494538, compareB = 1071587761, compareC = 1506058870, compareD = -382776312;
            n86c2722fdb5da4b7c7b6.tee2a89301df33b8ec44a.f92a5792182c2fecd0081 = compareD ^ n86c2722fdb5da4b7c7b6.tee2a89301df33b8ec44a.f72bd9d1a23db24c1fe6d;
            // The comparison mode is computed too, so case sensitivity depends on the helper's
            // result.
            if (!normalized.StartsWith(firstPrefix, (StringComparison)n86c2722fdb5da4b7c7b6.tee2a89301df33b8ec44a.mf58933d7a348d0dd59a7(compareA, compareB, compareC, compareD)))
            {
                int resultA = -886332061, resultB = -223859840, resultC = -2089546241, resultD = -581009048;
                n86c2722fdb5da4b7c7b6.tee2a89301df33b8ec44a.f92a5792182c2fecd0081 = resultD ^ n86c2722fdb5da4b7c7b6.tee2a89301df33b8ec44a.f72bd9d1a23db24c1fe6d;
                // When the first prefix is missing, the result is the helper's value compared with
                // zero, not a literal false.
                return n86c2722fdb5da4b7c7b6.tee2a89301df33b8ec44a.m2830631a6a16ed1e1729(resultA, resultB, resultC, resultD) != 0;
            }
            int secondTableA = -945154183, secondTableB = 977394661, secondTableC = -1342916127, secondTableD = 1789346626;
            n86c2722fdb5da4b7c7b6.tee2a89301df33b8ec44a.f92a5792182c2fecd0081 = secondTableD ^ n86c2722fdb5da4b7c7b6.tee2a89301df33b8ec44a.f72bd9d1a23db24c1fe6d;
            // This second lookup happens only after the first prefix has matched.
            int secondTableIndex = n86c2722fdb5da4b7c7b6.tee2a89301df33b8ec44a.m2830631a6a16ed1e1729(secondTableA, secondTableB, secondTableC, secondTableD);
            int secondKeyA = -348073411, secondKeyB = 1951965071, secondKeyC = -1636011388, secondKeyD = 1613915950;
            n86c2722fdb5da4b7c7b6.tee2a89301df33b8ec44a.f92a5792182c2fecd0081 = secondKeyD ^ n86c2722fdb5da4b7c7b6.tee2a89301df33b8ec44a.f72bd9d1a23db24c1fe6d;
            char secondSeparator = Path.DirectorySeparatorChar;
            ReadOnlySpan<char> secondRoot = string.Intern(n88e583fe8cfea1f79442.t8d4df290ad95be0d7afc.m23a219d003e36fe51c3f(secondTableIndex, n86c2722fdb5da4b7c7b6.tee2a89301df33b8ec44a.m2830631a6a16ed1e1729(secondKeyA, secondKeyB, secondKeyC, secondKeyD)));
            string secondPrefix = string.Concat(secondRoot, new ReadOnlySpan<char>(in secondSeparator));
            int secondCompareA = -679766763, secondCompareB = 1110112487, secondCompareC = -678048347, secondCompareD = -886838096;
            n86c2722fdb5da4b7c7b6.tee2a89301df33b8ec44a.f92a5792182c2fecd0081 = secondCompareD ^ n86c2722fdb5da4b7c7b6.tee2a89301df33b8ec44a.f72bd9d1a23db24c1fe6d;
            // The second prefix is matched against the whole normalized path, not against what
            // follows the first prefix.
            return normalized.StartsWith(secondPrefix, (StringComparison)n86c2722fdb5da4b7c7b6.tee2a89301df33b8ec44a.m2830631a6a16ed1e1729(secondCompareA, secondCompareB, secondCompareC, secondCompareD));
        }
    }
}
