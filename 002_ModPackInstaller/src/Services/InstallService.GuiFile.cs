/*
 * Finds a GUI file on disk by trying candidate paths in a fixed order and returning the first that
 * exists, or null. Two fixed layouts under baseDir, folder and version come first. After those,
 * every subfolder of baseDir/folder whose name ends in a parseable version is scanned, newest
 * first. Each hit is wrapped in a PathCandidate with a label. Folder-scan labels also carry the
 * folder's name.
 */
using System;
using System.IO;
using System.Linq;

namespace ModPackInstaller.Services
{
    public partial class InstallService
    {
        /// <summary>
        /// Each of these three helpers first assigns s XORed with a static field to another static
        /// field of the same class, and only then makes its call with all four arguments. That
        /// write happens before every call.
        /// </summary>
        private static int SecretIntA(int p, int q, int r, int s)
        {
            n86c2722fdb5da4b7c7b6.tee2a89301df33b8ec44a.f92a5792182c2fecd0081 = s ^ n86c2722fdb5da4b7c7b6.tee2a89301df33b8ec44a.f72bd9d1a23db24c1fe6d;
            return n86c2722fdb5da4b7c7b6.tee2a89301df33b8ec44a.mf58933d7a348d0dd59a7(p, q, r, s);
        }

        private static int SecretIntB(int p, int q, int r, int s)
        {
            n86c2722fdb5da4b7c7b6.tee2a89301df33b8ec44a.f92a5792182c2fecd0081 = s ^ n86c2722fdb5da4b7c7b6.tee2a89301df33b8ec44a.f72bd9d1a23db24c1fe6d;
            return n86c2722fdb5da4b7c7b6.tee2a89301df33b8ec44a.mdd2b0f8c833c1c87c33d(p, q, r, s);
        }

        private static int SecretIntC(int p, int q, int r, int s)
        {
            n86c2722fdb5da4b7c7b6.tee2a89301df33b8ec44a.f92a5792182c2fecd0081 = s ^ n86c2722fdb5da4b7c7b6.tee2a89301df33b8ec44a.f72bd9d1a23db24c1fe6d;
            return n86c2722fdb5da4b7c7b6.tee2a89301df33b8ec44a.m2830631a6a16ed1e1729(p, q, r, s);
        }

        /// <summary>
        /// Interning means that equal results from separate calls share one string instance.
        /// </summary>
        private static string SecretText(int key, int salt)
        {
            return string.Intern(n88e583fe8cfea1f79442.t8d4df290ad95be0d7afc.m23a219d003e36fe51c3f(key, salt));
        }

        /// <summary>
        /// NoInlining makes the JIT keep this method as its own call rather than folding it into
        /// its callers.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static PathCandidate ResolveGuiFile(string baseDir, string folder, string version, string fileName)
        {
            // The third segment is the literal "gui". Every layout below reuses this root, so
            // changing it moves all candidate paths at once.
            string guiRoot = Path.Combine(
                SecretText(SecretIntA(456727469, 1980445812, 651843482, -886235025), SecretIntA(-699684469, 1821159414, -1406970051, -975216613)),
                SecretText(SecretIntB(802965126, -1717756759, 229605242, 613214698), SecretIntC(794446604, -344150107, 808461837, -454434664)),
                "gui",
                SecretText(SecretIntB(765671537, 2022342660, 1180505799, 126029155), SecretIntC(-1715279581, 1580157962, 1356556237, 279023516)));

            string[] p = new string[SecretIntB(241335815, -415635878, 1658825319, -48503458)];
            p[0] = baseDir;
            p[1] = folder;
            p[SecretIntC(-1714700032, -863793513, 887581926, 245244510)] = version;
            p[SecretIntC(2056868437, -749089984, 1534667954, -122475909)] = guiRoot;
            p[SecretIntA(951462710, -1530575363, -345823869, -1884978606)] = SecretText(SecretIntC(818445832, 1150982573, -1109870884, 597633935), SecretIntA(-1837930934, 1108042804, 1984700616, -194327177));
            p[SecretIntB(-8332077, 1169046450, -1900115929, -587799283)] = SecretText(SecretIntA(1632136236, 1598459042, -896389431, 791478756), SecretIntA(1678482515, 305289517, 16912338, -369022937));
            p[SecretIntC(2053752182, -691953996, -167460725, 1188766056)] = fileName;
            // Path.Combine drops everything before any element that is rooted. A rooted fileName
            // or version would therefore replace the leading segments.
            string q = Path.Combine(p);
            // The first layout found wins, and none of the later layouts or folders are checked.
            if (File.Exists(q))
                return new PathCandidate(q, SecretText(SecretIntA(1337451226, 1799545942, -899815299, 1164986835), SecretIntB(1766147903, 1179773955, -1956035722, 254855610)));

            // This second fixed layout shares baseDir, folder, version and guiRoot with the first.
            // It differs only in its two computed segments.
            string[] r = new string[SecretIntA(-426891665, 1622718428, -382394296, 1245309336)];
            r[0] = baseDir;
            r[1] = folder;
            r[SecretIntB(1686807109, 1117573563, -1618411523, -989789610)] = version;
            r[SecretIntA(1681165493, -1870329529, -136366452, -1467751975)] = guiRoot;
            r[SecretIntB(-1690226429, -176105686, 530307247, -1699469282)] = SecretText(SecretIntA(1444153254, 1234889610, -658013756, -1716042179), SecretIntC(-951257863, 793723668, 245085228, 1682694230));
            r[SecretIntA(-1332583392, 1405796575, 1559647129, -915913690)] = SecretText(SecretIntA(1460927964, 786659724, 223897202, -826175785), SecretIntA(1848254953, -1413000788, -1685652078, 2141440539));
            r[SecretIntC(148133370, -215808862, 632234205, 1232513398)] = fileName;
            string k = Path.Combine(r);
            if (File.Exists(k))
                return new PathCandidate(k, SecretText(SecretIntC(-779711588, -2101450890, -1204463628, 2053825158), SecretIntB(774261022, 368406795, 839848594, -1011416491)));

            string l = Path.Combine(baseDir, folder);
            // When baseDir/folder does not exist, the folder scan is skipped and null is returned.
            if (!Directory.Exists(l)) return null;
            var m = Directory.EnumerateDirectories(l).Select(dir =>
            {
                var namePart = Path.GetFileName(dir);
                // The version is the text after the last underscore. For example, "Pack_1.2.3"
                // gives "1.2.3". A name with no underscore is tried whole, because Split then
                // returns a single element.
                var versionPart = namePart.Split('_').Last();
                System.Version v;
                bool valid = System.Version.TryParse(versionPart, out v);
                return new { Path = dir, Name = namePart, V = v, Valid = valid };
            }).Where(entry => entry.Valid).OrderByDescending(entry => entry.V).ToList();
            // The version argument is not used in this pass. Each folder is checked only with its
            // own path, guiRoot, two computed segments and fileName.
            foreach (var mod in m)
            {
                string[] paths = new string[SecretIntA(926314634, -139453047, 862832857, -411113366)];
                paths[0] = mod.Path;
                paths[1] = guiRoot;
                paths[SecretIntB(1701987132, -320469865, 449259380, 560391344)] = SecretText(SecretIntB(1139269170, -592763484, -1799823963, -966073076), SecretIntC(763292823, -871220948, -525377865, 1466441891));
                paths[SecretIntB(-446335745, -241579514, 1568797122, -122549908)] = SecretText(SecretIntB(-1045533330, 958478973, 1001340552, -1909404179), SecretIntC(-384461990, 1830154730, 421586869, -1118099871));
                paths[SecretIntA(86436352, -1544106398, 292346937, 538231605)] = fileName;
                var y = Path.Combine(paths);
                if (File.Exists(y))
                    return new PathCandidate(y, SecretText(SecretIntC(-1589222434, 1284786668, -1985000936, -1702934856), SecretIntC(-995631548, 1752450322, 518361906, 2083154224)) + mod.Name);
            }
            // The second layout is tried only after the first layout has missed in every folder.
            // As a result, an older folder with the first layout beats a newer folder that only
            // has the second.
            foreach (var mod in m)
            {
                string[] paths = new string[SecretIntA(-639720465, -1464196798, 1267543810, -414094969)];
                paths[0] = mod.Path;
                paths[1] = guiRoot;
                paths[SecretIntB(1979567041, 1394108313, -1849214949, -1300369701)] = SecretText(SecretIntA(826925485, 76116025, -2034242217, 314722478), SecretIntB(917021183, 1743160216, 1639070962, -1783896484));
                paths[SecretIntC(1789036720, -1173256019, -1330303266, -1332303172)] = SecretText(SecretIntB(322371913, 1772929784, -1871887951, 2067138404), SecretIntC(2094439807, 631022555, -456895503, -592781235));
                paths[SecretIntC(-131491191, -2078992369, -1466791588, -1361600414)] = fileName;
                var v = Path.Combine(paths);
                if (File.Exists(v))
                    return new PathCandidate(v, SecretText(SecretIntB(-1031769185, 1512367289, -207921493, -1990103849), SecretIntB(-1806296106, -1498194736, 964183723, -1612438061)) + mod.Name);
            }
            // Null means every fixed layout and every folder in both passes missed.
            return null;
        }
    }
}
