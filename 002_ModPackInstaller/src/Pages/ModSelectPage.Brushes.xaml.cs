/*
 * Builds the page's static SolidColorBrush fields once, when the ModSelectPage type is first
 * initialised. Every color channel is a byte returned by one of three static methods on
 * tee2a89301df33b8ec44a, each called with four int arguments. Right before each call, the shared
 * static field f92a5792182c2fecd0081 is set to that call's fourth argument XORed with
 * f72bd9d1a23db24c1fe6d. The channel bytes are passed by position to Color.FromArgb or
 * Color.FromRgb, and each resulting color is wrapped in a new brush stored in a static field.
 * Every step writes the same shared field just before its call, so the statements depend on
 * running in their written order.
 */
using ModPackInstaller.Services;
using n86c2722fdb5da4b7c7b6;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MessageBox = System.Windows.MessageBox;
namespace ModPackInstaller.Pages
{
    public partial class ModSelectPage : Page, IWizardPage
    {
        /// <summary>
        /// Keeps the JIT from inlining this type initializer. The runtime still runs it at most
        /// once, before the first static member access or the first instance of ModSelectPage. If
        /// any call here throws, the runtime raises a TypeInitializationException, and the page
        /// type cannot be used afterward.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static ModSelectPage()
        {
            // Each run of four ints is the argument set for a single call. The fourth value of
            // each set is also the one XORed into the shared field, so changing it alters both the
            // field write and the argument.
            int num = -2019383618;
            int num2 = -1368385056;
            int num3 = 1367905303;
            int num4 = -548304564;
            // Sets the shared field immediately before the call on the next line, and this
            // write-then-call pair repeats for every channel. If a call is moved away from its
            // paired write, the field holds the previous group's value when the call runs.
            tee2a89301df33b8ec44a.f92a5792182c2fecd0081 = num4 ^ tee2a89301df33b8ec44a.f72bd9d1a23db24c1fe6d;
            // The (byte) cast keeps only the low eight bits of the int result in an unchecked
            // context. For example, a result of 0x1FF (511) would become 0xFF (255).
            byte a = (byte)tee2a89301df33b8ec44a.mdd2b0f8c833c1c87c33d(num, num2, num3, num4);
            int num5 = -117732475;
            int num6 = 660609311;
            int num7 = -685147635;
            int num8 = 1524802847;
            tee2a89301df33b8ec44a.f92a5792182c2fecd0081 = num8 ^ tee2a89301df33b8ec44a.f72bd9d1a23db24c1fe6d;
            // Although named b, this value is passed in the red position of the FromArgb call for
            // Fp1Dbp_X.
            byte b = (byte)tee2a89301df33b8ec44a.mdd2b0f8c833c1c87c33d(num5, num6, num7, num8);
            int num9 = -238907320;
            int num10 = 931655382;
            int num11 = 345923449;
            int num12 = 1455481110;
            tee2a89301df33b8ec44a.f92a5792182c2fecd0081 = num12 ^ tee2a89301df33b8ec44a.f72bd9d1a23db24c1fe6d;
            // This channel uses mf58933d7a348d0dd59a7 rather than mdd2b0f8c833c1c87c33d. Each call
            // site pairs one specific method with one specific argument group, so keep that
            // pairing intact when editing a channel.
            byte g = (byte)tee2a89301df33b8ec44a.mf58933d7a348d0dd59a7(num9, num10, num11, num12);
            int num13 = 1730767039;
            int num14 = -128280549;
            int num15 = 1118261018;
            int num16 = -2086467686;
            tee2a89301df33b8ec44a.f92a5792182c2fecd0081 = num16 ^ tee2a89301df33b8ec44a.f72bd9d1a23db24c1fe6d;
            // Color.FromArgb takes alpha, red, green and blue in that order. Fp1Dbp_X therefore
            // gets alpha a, red b, green g, and its blue from the inline call, so its opacity
            // depends on a computed byte.
            Fp1Dbp_X = new SolidColorBrush(Color.FromArgb(a, b, g, (byte)tee2a89301df33b8ec44a.mf58933d7a348d0dd59a7(num13, num14, num15, num16)));
            int num17 = 1299398714;
            int num18 = 1413583102;
            int num19 = 106873949;
            int num20 = -1857042174;
            tee2a89301df33b8ec44a.f92a5792182c2fecd0081 = num20 ^ tee2a89301df33b8ec44a.f72bd9d1a23db24c1fe6d;
            // Starts the three channels of GP4WFyIN. It is built with Color.FromRgb, so it always
            // gets full opacity (alpha 255) whatever the computed bytes are.
            byte r = (byte)tee2a89301df33b8ec44a.m2830631a6a16ed1e1729(num17, num18, num19, num20);
            int num21 = -1418859640;
            int num22 = -537386216;
            int num23 = -1978943037;
            int num24 = -709587821;
            tee2a89301df33b8ec44a.f92a5792182c2fecd0081 = num24 ^ tee2a89301df33b8ec44a.f72bd9d1a23db24c1fe6d;
            byte g2 = (byte)tee2a89301df33b8ec44a.mf58933d7a348d0dd59a7(num21, num22, num23, num24);
            int num25 = 2112565558;
            int num26 = 983517182;
            int num27 = -6136827;
            int num28 = -1987214615;
            tee2a89301df33b8ec44a.f92a5792182c2fecd0081 = num28 ^ tee2a89301df33b8ec44a.f72bd9d1a23db24c1fe6d;
            // The blue channel is computed inline rather than stored in a local. The shared field
            // write on the previous line must therefore stay immediately before this statement.
            GP4WFyIN = new SolidColorBrush(Color.FromRgb(r, g2, (byte)tee2a89301df33b8ec44a.m2830631a6a16ed1e1729(num25, num26, num27, num28)));
            int num29 = 942484644;
            int num30 = 6630841;
            int num31 = -623634922;
            int num32 = -1695872412;
            tee2a89301df33b8ec44a.f92a5792182c2fecd0081 = num32 ^ tee2a89301df33b8ec44a.f72bd9d1a23db24c1fe6d;
            // Starts SafeRiskBrush, one of three brushes whose names mention a risk level,
            // alongside CautionRiskBrush and DangerRiskBrush. All three are built with FromRgb and
            // are therefore fully opaque.
            byte r2 = (byte)tee2a89301df33b8ec44a.m2830631a6a16ed1e1729(num29, num30, num31, num32);
            int num33 = -1320046855;
            int num34 = 653209467;
            int num35 = -1464125692;
            int num36 = -1288163926;
            tee2a89301df33b8ec44a.f92a5792182c2fecd0081 = num36 ^ tee2a89301df33b8ec44a.f72bd9d1a23db24c1fe6d;
            byte g3 = (byte)tee2a89301df33b8ec44a.mdd2b0f8c833c1c87c33d(num33, num34, num35, num36);
            int num37 = 1256268823;
            int num38 = -66237176;
            int num39 = 1030414540;
            int num40 = 1602889848;
            tee2a89301df33b8ec44a.f92a5792182c2fecd0081 = num40 ^ tee2a89301df33b8ec44a.f72bd9d1a23db24c1fe6d;
            // SafeRiskBrush takes red from r2, green from g3, and blue from the inline call.
            SafeRiskBrush = new SolidColorBrush(Color.FromRgb(r2, g3, (byte)tee2a89301df33b8ec44a.mdd2b0f8c833c1c87c33d(num37, num38, num39, num40)));
            int num41 = 2082635412;
            int num42 = -1816351853;
            int num43 = -1622573376;
            int num44 = 662285408;
            tee2a89301df33b8ec44a.f92a5792182c2fecd0081 = num44 ^ tee2a89301df33b8ec44a.f72bd9d1a23db24c1fe6d;
            // Starts xzFKyvJcjQ4, which is built with FromArgb, so this first byte becomes its
            // alpha.
            byte a2 = (byte)tee2a89301df33b8ec44a.mdd2b0f8c833c1c87c33d(num41, num42, num43, num44);
            int num45 = 1539890249;
            int num46 = -1541042441;
            int num47 = 904249784;
            int num48 = -1863695057;
            tee2a89301df33b8ec44a.f92a5792182c2fecd0081 = num48 ^ tee2a89301df33b8ec44a.f72bd9d1a23db24c1fe6d;
            // Named b2 but passed in the red position.
            byte b2 = (byte)tee2a89301df33b8ec44a.mf58933d7a348d0dd59a7(num45, num46, num47, num48);
            int num49 = -1406571533;
            int num50 = 1482045000;
            int num51 = 1365484577;
            int num52 = 1829814961;
            tee2a89301df33b8ec44a.f92a5792182c2fecd0081 = num52 ^ tee2a89301df33b8ec44a.f72bd9d1a23db24c1fe6d;
            // Named b3 but passed in the green position.
            byte b3 = (byte)tee2a89301df33b8ec44a.m2830631a6a16ed1e1729(num49, num50, num51, num52);
            int num53 = 200982106;
            int num54 = 2065700194;
            int num55 = -1043499044;
            int num56 = 987352942;
            tee2a89301df33b8ec44a.f92a5792182c2fecd0081 = num56 ^ tee2a89301df33b8ec44a.f72bd9d1a23db24c1fe6d;
            // Stored as an int instead of a byte, but after the cast it already holds only 0 to
            // 255. The second (byte) cast on the next line therefore leaves the value unchanged.
            int num57 = (byte)tee2a89301df33b8ec44a.mdd2b0f8c833c1c87c33d(num53, num54, num55, num56);
            // Final channel order for xzFKyvJcjQ4 is alpha a2, red b2, green b3 and blue num57.
            xzFKyvJcjQ4 = new SolidColorBrush(Color.FromArgb(a2, b2, b3, (byte)num57));
            int num58 = -1008405964;
            int num59 = 1662103598;
            int num60 = -1064823396;
            int num61 = 1449863780;
            tee2a89301df33b8ec44a.f92a5792182c2fecd0081 = num61 ^ tee2a89301df33b8ec44a.f72bd9d1a23db24c1fe6d;
            // Named b4 but used as the red channel for Ao8xtnQ7Za, an opaque FromRgb brush.
            byte b4 = (byte)tee2a89301df33b8ec44a.m2830631a6a16ed1e1729(num58, num59, num60, num61);
            int num62 = -2075530344;
            int num63 = 322547253;
            int num64 = -986218638;
            int num65 = 788868665;
            tee2a89301df33b8ec44a.f92a5792182c2fecd0081 = num65 ^ tee2a89301df33b8ec44a.f72bd9d1a23db24c1fe6d;
            byte g4 = (byte)tee2a89301df33b8ec44a.mf58933d7a348d0dd59a7(num62, num63, num64, num65);
            int num66 = 878365460;
            int num67 = -787467565;
            int num68 = -826870388;
            int num69 = 1401227840;
            tee2a89301df33b8ec44a.f92a5792182c2fecd0081 = num69 ^ tee2a89301df33b8ec44a.f72bd9d1a23db24c1fe6d;
            Ao8xtnQ7Za = new SolidColorBrush(Color.FromRgb(b4, g4, (byte)tee2a89301df33b8ec44a.mdd2b0f8c833c1c87c33d(num66, num67, num68, num69)));
            int num70 = -730067461;
            int num71 = -894349041;
            int num72 = 270358300;
            int num73 = 645941239;
            tee2a89301df33b8ec44a.f92a5792182c2fecd0081 = num73 ^ tee2a89301df33b8ec44a.f72bd9d1a23db24c1fe6d;
            // Starts CautionRiskBrush, which gets red r3, green g5, and blue from the inline call,
            // with full opacity.
            byte r3 = (byte)tee2a89301df33b8ec44a.m2830631a6a16ed1e1729(num70, num71, num72, num73);
            int num74 = -1491308835;
            int num75 = 970118970;
            int num76 = 676885898;
            int num77 = 216810629;
            tee2a89301df33b8ec44a.f92a5792182c2fecd0081 = num77 ^ tee2a89301df33b8ec44a.f72bd9d1a23db24c1fe6d;
            byte g5 = (byte)tee2a89301df33b8ec44a.mf58933d7a348d0dd59a7(num74, num75, num76, num77);
            int num78 = 60099974;
            int num79 = 135843660;
            int num80 = -1080855855;
            int num81 = -233156828;
            tee2a89301df33b8ec44a.f92a5792182c2fecd0081 = num81 ^ tee2a89301df33b8ec44a.f72bd9d1a23db24c1fe6d;
            CautionRiskBrush = new SolidColorBrush(Color.FromRgb(r3, g5, (byte)tee2a89301df33b8ec44a.m2830631a6a16ed1e1729(num78, num79, num80, num81)));
            int num82 = -680064906;
            int num83 = 735790530;
            int num84 = -1133989243;
            int num85 = 608143167;
            tee2a89301df33b8ec44a.f92a5792182c2fecd0081 = num85 ^ tee2a89301df33b8ec44a.f72bd9d1a23db24c1fe6d;
            // Starts hJi83K. Although named r4, this byte is the alpha because it is the first
            // FromArgb argument; a3 supplies red, b5 green, and the inline call blue.
            byte r4 = (byte)tee2a89301df33b8ec44a.m2830631a6a16ed1e1729(num82, num83, num84, num85);
            int num86 = 324037659;
            int num87 = -2062657820;
            int num88 = -1102815225;
            int num89 = -1602917635;
            tee2a89301df33b8ec44a.f92a5792182c2fecd0081 = num89 ^ tee2a89301df33b8ec44a.f72bd9d1a23db24c1fe6d;
            byte a3 = (byte)tee2a89301df33b8ec44a.mdd2b0f8c833c1c87c33d(num86, num87, num88, num89);
            int num90 = 1669843683;
            int num91 = 236760505;
            int num92 = -123597054;
            int num93 = 290833642;
            tee2a89301df33b8ec44a.f92a5792182c2fecd0081 = num93 ^ tee2a89301df33b8ec44a.f72bd9d1a23db24c1fe6d;
            byte b5 = (byte)tee2a89301df33b8ec44a.m2830631a6a16ed1e1729(num90, num91, num92, num93);
            int num94 = 1521858005;
            int num95 = -1902942172;
            int num96 = 1110656882;
            int num97 = -1668092621;
            tee2a89301df33b8ec44a.f92a5792182c2fecd0081 = num97 ^ tee2a89301df33b8ec44a.f72bd9d1a23db24c1fe6d;
            // With FromArgb, an alpha byte of 0 makes the brush fully transparent and 255 makes it
            // fully opaque, so how visible hJi83K is depends on r4.
            hJi83K = new SolidColorBrush(Color.FromArgb(r4, a3, b5, (byte)tee2a89301df33b8ec44a.m2830631a6a16ed1e1729(num94, num95, num96, num97)));
            int num98 = -1045540628;
            int num99 = -1015102317;
            int num100 = 540656102;
            int num101 = -1053931672;
            tee2a89301df33b8ec44a.f92a5792182c2fecd0081 = num101 ^ tee2a89301df33b8ec44a.f72bd9d1a23db24c1fe6d;
            // Starts wXmgw0Z, where each local again sits one position off from its name: r5 is
            // the alpha, g6 the red, b6 the green, and the inline call the blue.
            byte r5 = (byte)tee2a89301df33b8ec44a.mf58933d7a348d0dd59a7(num98, num99, num100, num101);
            int num102 = -162973051;
            int num103 = -1337246036;
            int num104 = -990481729;
            int num105 = 390619802;
            tee2a89301df33b8ec44a.f92a5792182c2fecd0081 = num105 ^ tee2a89301df33b8ec44a.f72bd9d1a23db24c1fe6d;
            byte g6 = (byte)tee2a89301df33b8ec44a.mdd2b0f8c833c1c87c33d(num102, num103, num104, num105);
            int num106 = -1707141898;
            int num107 = -2112060555;
            int num108 = -1891032704;
            int num109 = -1460056323;
            tee2a89301df33b8ec44a.f92a5792182c2fecd0081 = num109 ^ tee2a89301df33b8ec44a.f72bd9d1a23db24c1fe6d;
            byte b6 = (byte)tee2a89301df33b8ec44a.mdd2b0f8c833c1c87c33d(num106, num107, num108, num109);
            int num110 = -1157507817;
            int num111 = -62302632;
            int num112 = 1035463896;
            int num113 = 1729382143;
            tee2a89301df33b8ec44a.f92a5792182c2fecd0081 = num113 ^ tee2a89301df33b8ec44a.f72bd9d1a23db24c1fe6d;
            wXmgw0Z = new SolidColorBrush(Color.FromArgb(r5, g6, b6, (byte)tee2a89301df33b8ec44a.mdd2b0f8c833c1c87c33d(num110, num111, num112, num113)));
            int num114 = -126244939;
            int num115 = 1041861341;
            int num116 = -414496974;
            int num117 = 1063731689;
            tee2a89301df33b8ec44a.f92a5792182c2fecd0081 = num117 ^ tee2a89301df33b8ec44a.f72bd9d1a23db24c1fe6d;
            // Starts OYDJXKD, an opaque FromRgb brush whose locals r6 and g7 match their channel
            // positions.
            byte r6 = (byte)tee2a89301df33b8ec44a.m2830631a6a16ed1e1729(num114, num115, num116, num117);
            int num118 = -1577783430;
            int num119 = 1757612155;
            int num120 = 1320462548;
            int num121 = 1759462906;
            tee2a89301df33b8ec44a.f92a5792182c2fecd0081 = num121 ^ tee2a89301df33b8ec44a.f72bd9d1a23db24c1fe6d;
            byte g7 = (byte)tee2a89301df33b8ec44a.mf58933d7a348d0dd59a7(num118, num119, num120, num121);
            int num122 = 1878004356;
            int num123 = 1376583269;
            int num124 = -1007007875;
            int num125 = -540432207;
            tee2a89301df33b8ec44a.f92a5792182c2fecd0081 = num125 ^ tee2a89301df33b8ec44a.f72bd9d1a23db24c1fe6d;
            OYDJXKD = new SolidColorBrush(Color.FromRgb(r6, g7, (byte)tee2a89301df33b8ec44a.mdd2b0f8c833c1c87c33d(num122, num123, num124, num125)));
            int num126 = 1835725345;
            int num127 = 2085977656;
            int num128 = -450399079;
            int num129 = -1590539055;
            tee2a89301df33b8ec44a.f92a5792182c2fecd0081 = num129 ^ tee2a89301df33b8ec44a.f72bd9d1a23db24c1fe6d;
            // Starts DangerRiskBrush. Note that b7 is passed as the green channel, not the blue.
            byte r7 = (byte)tee2a89301df33b8ec44a.mf58933d7a348d0dd59a7(num126, num127, num128, num129);
            int num130 = 720970075;
            int num131 = 374042614;
            int num132 = -425747825;
            int num133 = -953668753;
            tee2a89301df33b8ec44a.f92a5792182c2fecd0081 = num133 ^ tee2a89301df33b8ec44a.f72bd9d1a23db24c1fe6d;
            byte b7 = (byte)tee2a89301df33b8ec44a.mf58933d7a348d0dd59a7(num130, num131, num132, num133);
            int num134 = 768029689;
            int num135 = 1843636686;
            int num136 = -2116168940;
            int num137 = -1044848071;
            tee2a89301df33b8ec44a.f92a5792182c2fecd0081 = num137 ^ tee2a89301df33b8ec44a.f72bd9d1a23db24c1fe6d;
            // DangerRiskBrush gets red r7, green b7, and blue from the inline call, with alpha
            // fixed at 255.
            DangerRiskBrush = new SolidColorBrush(Color.FromRgb(r7, b7, (byte)tee2a89301df33b8ec44a.m2830631a6a16ed1e1729(num134, num135, num136, num137)));
            int num138 = 978459951;
            int num139 = 1692293336;
            int num140 = 1568846961;
            int num141 = 265865002;
            tee2a89301df33b8ec44a.f92a5792182c2fecd0081 = num141 ^ tee2a89301df33b8ec44a.f72bd9d1a23db24c1fe6d;
            // Starts cEcvjRZ, where r8 is the alpha, g8 the red, b8 the green, and the inline call
            // the blue.
            byte r8 = (byte)tee2a89301df33b8ec44a.mf58933d7a348d0dd59a7(num138, num139, num140, num141);
            int num142 = -498638923;
            int num143 = 998664307;
            int num144 = -1805642849;
            int num145 = 1809573203;
            tee2a89301df33b8ec44a.f92a5792182c2fecd0081 = num145 ^ tee2a89301df33b8ec44a.f72bd9d1a23db24c1fe6d;
            byte g8 = (byte)tee2a89301df33b8ec44a.m2830631a6a16ed1e1729(num142, num143, num144, num145);
            int num146 = -311704107;
            int num147 = -806336900;
            int num148 = -663170181;
            int num149 = -1471805147;
            tee2a89301df33b8ec44a.f92a5792182c2fecd0081 = num149 ^ tee2a89301df33b8ec44a.f72bd9d1a23db24c1fe6d;
            byte b8 = (byte)tee2a89301df33b8ec44a.mf58933d7a348d0dd59a7(num146, num147, num148, num149);
            int num150 = 1501029276;
            int num151 = -1729299344;
            int num152 = -1614753926;
            int num153 = 317006172;
            tee2a89301df33b8ec44a.f92a5792182c2fecd0081 = num153 ^ tee2a89301df33b8ec44a.f72bd9d1a23db24c1fe6d;
            cEcvjRZ = new SolidColorBrush(Color.FromArgb(r8, g8, b8, (byte)tee2a89301df33b8ec44a.mdd2b0f8c833c1c87c33d(num150, num151, num152, num153)));
            int num154 = -1009629443;
            int num155 = 783113127;
            int num156 = -741953921;
            int num157 = 2107313252;
            tee2a89301df33b8ec44a.f92a5792182c2fecd0081 = num157 ^ tee2a89301df33b8ec44a.f72bd9d1a23db24c1fe6d;
            // Starts Yvpkcl, another FromArgb brush in which r9 supplies the alpha and the blue
            // comes from the inline mf58933d7a348d0dd59a7 call.
            byte r9 = (byte)tee2a89301df33b8ec44a.mdd2b0f8c833c1c87c33d(num154, num155, num156, num157);
            int num158 = -336476273;
            int num159 = 195876149;
            int num160 = 1872786580;
            int num161 = -327341028;
            tee2a89301df33b8ec44a.f92a5792182c2fecd0081 = num161 ^ tee2a89301df33b8ec44a.f72bd9d1a23db24c1fe6d;
            byte g9 = (byte)tee2a89301df33b8ec44a.m2830631a6a16ed1e1729(num158, num159, num160, num161);
            int num162 = 2106650412;
            int num163 = -759477866;
            int num164 = -61426911;
            int num165 = 43477806;
            tee2a89301df33b8ec44a.f92a5792182c2fecd0081 = num165 ^ tee2a89301df33b8ec44a.f72bd9d1a23db24c1fe6d;
            byte b9 = (byte)tee2a89301df33b8ec44a.m2830631a6a16ed1e1729(num162, num163, num164, num165);
            int num166 = 1886974280;
            int num167 = 1237206672;
            int num168 = -978503489;
            int num169 = -853661504;
            tee2a89301df33b8ec44a.f92a5792182c2fecd0081 = num169 ^ tee2a89301df33b8ec44a.f72bd9d1a23db24c1fe6d;
            Yvpkcl = new SolidColorBrush(Color.FromArgb(r9, g9, b9, (byte)tee2a89301df33b8ec44a.mf58933d7a348d0dd59a7(num166, num167, num168, num169)));
            int num170 = 379916276;
            int num171 = -671537070;
            int num172 = -1990602529;
            int num173 = -151559192;
            tee2a89301df33b8ec44a.f92a5792182c2fecd0081 = num173 ^ tee2a89301df33b8ec44a.f72bd9d1a23db24c1fe6d;
            // Starts Kj46Cj, the last brush, which uses FromRgb. Here a4 is the red channel rather
            // than an alpha, and b10 is the green.
            byte a4 = (byte)tee2a89301df33b8ec44a.mf58933d7a348d0dd59a7(num170, num171, num172, num173);
            int num174 = -1812540159;
            int num175 = 519096045;
            int num176 = 1756936559;
            int num177 = 2023162573;
            tee2a89301df33b8ec44a.f92a5792182c2fecd0081 = num177 ^ tee2a89301df33b8ec44a.f72bd9d1a23db24c1fe6d;
            byte b10 = (byte)tee2a89301df33b8ec44a.mdd2b0f8c833c1c87c33d(num174, num175, num176, num177);
            int num178 = 136065187;
            int num179 = -105903141;
            int num180 = -1447327800;
            int num181 = -1072856814;
            tee2a89301df33b8ec44a.f92a5792182c2fecd0081 = num181 ^ tee2a89301df33b8ec44a.f72bd9d1a23db24c1fe6d;
            // This is the final write to the shared field in this constructor. Any code that reads
            // it afterwards sees this value unless something else writes it.
            Kj46Cj = new SolidColorBrush(Color.FromRgb(a4, b10, (byte)tee2a89301df33b8ec44a.m2830631a6a16ed1e1729(num178, num179, num180, num181)));
        }
    }
}
