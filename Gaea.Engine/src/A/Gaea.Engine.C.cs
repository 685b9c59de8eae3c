/*
 * Exposes a public static class whose methods each take a double and return the double produced by
 * the C member of a fixed partner class, with one variant that also takes an MMA selector. Two
 * further entry points pass a Parameter with a string, or a string alone, straight on to other
 * classes. The rest of the namespace is a long run of internal sealed classes, each holding only
 * static readonly fields typed as the class itself, interleaved with five enums of constants. The
 * only mutable state is two private static doubles inside PMA. No call here depends on another
 * having run first.
 */
using System;
using System.Runtime.CompilerServices;
using System.Buffers;
using System.Numerics;
using WebMarkupMin.Core;
namespace A
{
    /// <summary>
    /// Each method passes its input through unmodified: there is no clamping, rounding or NaN
    /// check, so infinities, negative zero and NaN reach the partner class as given. Whatever that
    /// class returns, or any exception it throws, comes back to the caller unchanged.
    /// </summary>
    public static class PMA
    {
        /// <summary>
        /// Every method below names its parameters C or S, and a parameter hides a static field of
        /// the same name. Inside those methods a bare C or S therefore means the argument; to reach
        /// these fields, a method would have to write PMA.C or PMA.S.
        /// </summary>
        static double C, S;
        /// <summary>
        /// There are 31 members with implicit values 0 through 30 in declaration order, so C = 0, J
        /// = 10 and OC = 30. Inserting or reordering a member shifts the number of every member
        /// after it, which changes the meaning of any stored or cast value. There is no Flags
        /// attribute, so OR-ing members gives numbers that mean nothing to this type.
        /// </summary>
        public enum MMA
        {
            C, S, E, M, I, D, U, O, N, W, J, RC, CC, SC, EC, AC, TC, ZC, MC, PC, VC, IC, QC, DC, GC, YC, XC, HC, KC, UC, OC
        }
        /// <summary>
        /// The selector goes on to NDV.C as the same enum value alongside the input, so the choice
        /// among MMA members is made there, not in this method.
        /// </summary>
        public static double E(double C, MMA S) => NDV.C(C, S);
        public static double M(double C) => BDV.C(C);public static double I(double C) => WDV.C(C);public static double D(double C) => LDV.C(C);
        /// <summary>
        /// From here to BC, each method differs only in its partner class; for example, U(2.5)
        /// returns whatever JDV.C yields for 2.5.
        /// </summary>
        public static double U(double C) => JDV.C(C);
        public static double O(double C) => RGV.C(C);
        public static double N(double C) => CGV.C(C);
        public static double W(double C) => SGV.C(C);
        public static double J(double C) => EGV.C(C);
        /// <summary>
        /// RC forwards to AGV, a class declared further down in this namespace.
        /// </summary>
        public static double RC(double C) => AGV.C(C);
        public static double CC(double C) => TGV.C(C);
        public static double SC(double C) => ZGV.C(C);
        public static double EC(double C) => MGV.C(C);
        public static double AC(double C) => PGV.C(C);
        public static double TC(double C) => VGV.C(C);
        public static double ZC(double C) => IGV.C(C);
        public static double MC(double C) => QGV.C(C);
        public static double PC(double C) => DGV.C(C);
        public static double VC(double C) => GGV.C(C);
        public static double IC(double C) => YGV.C(C);
        public static double QC(double C) => XGV.C(C);
        public static double DC(double C) => HGV.C(C);
        public static double GC(double C) => KGV.C(C);
        public static double YC(double C) => UGV.C(C);
        public static double XC(double C) => OGV.C(C);
        public static double HC(double C) => FGV.C(C);
        public static double KC(double C) => NGV.C(C);
        public static double UC(double C) => BGV.C(C);
        public static double OC(double C) => WGV.C(C);
        /// <summary>
        /// FC, NC and BC have no MMA member of the same name, while MMA's C and S have no
        /// one-argument method here. Nothing in this class maps an MMA value to one of these
        /// methods, so E(x, MMA.RC) and RC(x) go through different classes and should not be
        /// assumed equal.
        /// </summary>
        public static double FC(double C) => LGV.C(C);
        public static double NC(double C) => JGV.C(C);
        public static double BC(double C) => RYV.C(C);
    }
    /// <summary>
    /// The class is public, but its only method is internal, so code outside this assembly can see
    /// VMA but cannot call anything on it.
    /// </summary>
    public static class VMA
    {
        /// <summary>
        /// Both arguments go unchecked to CYV.C. Because the method returns void, its only effects
        /// are whatever CYV.C does, or an exception propagating from it.
        /// </summary>
        internal static void C(Gaea.Engine.Core.Parameters.Parameter C, String S)
        {
            CYV.C(C, S);
        }
    }
    /// <summary>
    /// The class is not static, so the implicit parameterless constructor still allows new HMA().
    /// Such an instance carries no state, because ME is the only member and it is static.
    /// </summary>
    internal sealed class HMA
    {
        /// <summary>
        /// Returns the uint from SYV.C unchanged. Null or empty strings are not checked here, so
        /// their handling is entirely up to SYV.C.
        /// </summary>
        internal static uint ME(String C)
        {
            return SYV.C(C);
        }
    }
    
    /// <summary>
    /// This is the first of many classes with the same shape: internal, sealed, no instance
    /// members, and one or two static readonly fields typed as the class itself. Such a class
    /// cannot be derived from, and its fields are shared by the whole process, not held per
    /// instance.
    /// </summary>
    internal sealed class AAM
    {
        /// <summary>
        /// This field holds null for as long as the program runs. Readonly allows assignment only
        /// in a field initializer or a static constructor of AAM, and AAM declares neither.
        /// </summary>
        static internal readonly AAM C;
    }
    internal sealed class AAP
    {
        static internal readonly AAP C;
    }
    internal sealed class AAT
    {
        /// <summary>
        /// Because AAT is sealed, no derived class can exist, so protected internal here gives
        /// exactly the same access as internal.
        /// </summary>
        protected internal static readonly AAT C;
    }
    
    internal sealed class AAV
    {
        static internal readonly AAV C;
    }
    internal sealed class AAZ
    {
        static internal readonly AAZ C;
    }
    internal sealed class ABA
    {
        static internal readonly ABA C;
    }
    
    internal sealed class ABM
    {
        static internal readonly ABM C;
    }
    internal sealed class ABP
    {
        static internal readonly ABP C;
    }
    internal sealed class ABT
    {
        static internal readonly ABT C;
    }
    internal sealed class ABZ
    {
        static internal readonly ABZ C;
    }
    
    internal sealed class ACM
    {
        static internal readonly ACM C;
    }
    internal sealed class ACP
    {
        static internal readonly ACP C;
    }
    internal sealed class ACT
    {
        protected internal static readonly ACT C;
    }
    internal sealed class ACV
    {
        static internal readonly ACV C;
    }
    internal sealed class ACZ
    {
        static internal readonly ACZ C;
    }
    
    internal sealed class ADI
    {
        static internal readonly ADI C;
    }
    internal sealed class ADM
    {
        static internal readonly ADM C;
    }
    internal sealed class ADP
    {
        static internal readonly ADP C;
    }
    internal sealed class ADT
    {
        static internal readonly ADT C;
    }
    internal sealed class ADV
    {
        static internal readonly ADV C;
    }
    internal sealed class ADZ
    {
        static internal readonly ADZ C;
    }
    /// <summary>
    /// This is the only flags enum here that is public. C and S both equal 1, E is 2, and M is C|E
    /// = 3.
    /// </summary>
    [Flags]
    public enum AEA
    {
        /// <summary>
        /// S is an alias of C, so a value of 1 may print as either name. For example, AEA.S | AEA.E
        /// yields 3, which equals M. AEA.C.HasFlag(AEA.M) is false because bit 2 is not set.
        /// </summary>
        C=1,S=C,E=2,M=C|E
    }
    internal sealed class AEM
    {
        static internal readonly AEM C;
    }
    internal sealed class AEP
    {
        static internal readonly AEP C;
    }
    internal sealed class AET
    {
        protected internal static readonly AET C;
    }
    internal sealed class AEV
    {
        static internal readonly AEV C;
    }
    internal sealed class AEZ
    {
        static internal readonly AEZ C;
    }
    internal sealed class AFA
    {
        protected internal static readonly AFA C;
    }
    internal sealed class AFM
    {
        static internal readonly AFM C;
    }
    internal sealed class AFP
    {
        static internal readonly AFP C;
    }
    internal sealed class AFT
    {
        static internal readonly AFT C;
    }
    internal sealed class AFV
    {
        static internal readonly AFV C;
    }
    internal sealed class AFZ
    {
        static internal readonly AFZ C;
    }
    internal sealed class AGM
    {
        static internal readonly AGM C;
    }
    internal sealed class AGP
    {
        static internal readonly AGP C;
    }
    internal sealed class AGT
    {
        protected internal static readonly AGT C;
    }
    internal sealed class AGV
    {
        static internal readonly AGV C;
    }
    internal sealed class AGZ
    {
        static internal readonly AGZ C;
    }
    internal sealed class AHA
    {
        protected internal static readonly AHA C;
    }
    internal sealed class AHM
    {
        static internal readonly AHM C;
    }
    internal sealed class AHP
    {
        static internal readonly AHP C;
    }
    internal sealed class AHT
    {
        static internal readonly AHT C;
    }
    internal sealed class AHV
    {
        static internal readonly AHV C;
    }
    internal sealed class AHZ
    {
        static internal readonly AHZ C;
    }
    internal sealed class AIM
    {
        static internal readonly AIM C;
    }
    internal sealed class AIP
    {
        static internal readonly AIP C;
    }
    internal sealed class AIT
    {
        static internal readonly AIT C;
    }
    internal sealed class AIV
    {
        static internal readonly AIV C;
    }
    internal sealed class AIZ
    {
        static internal readonly AIZ C;
    }
    internal sealed class AJA
    {
        static internal readonly AJA C;
    }
    internal sealed class AJM
    {
        static internal readonly AJM C;
    }
    internal sealed class AJP
    {
        static internal readonly AJP C;
    }
    internal sealed class AJT
    {
        static internal readonly AJT C;
    }
    internal sealed class AJZ
    {
        static internal readonly AJZ C;
    }
    /// <summary>
    /// This class holds two distinct fields of the same type, neither ever assigned. Both read
    /// null, so ReferenceEquals(AKA.C, AKA.S) is true.
    /// </summary>
    internal sealed class AKA
    {
        protected internal static readonly AKA C;
        static internal readonly AKA S;
    }
    internal sealed class AKM
    {
        static internal readonly AKM C;
    }
    internal sealed class AKP
    {
        static internal readonly AKP C;
    }
    internal sealed class AKT
    {
        static internal readonly AKT C;
    }
    internal sealed class AKZ
    {
        static internal readonly AKZ C;
    }
    internal sealed class ALA
    {
        static internal readonly ALA C;
    }
    internal sealed class ALM
    {
        static internal readonly ALM C;
    }
    internal sealed class ALP
    {
        static internal readonly ALP C;
    }
    internal sealed class ALT
    {
        static internal readonly ALT C;
    }
    internal sealed class ALZ
    {
        static internal readonly ALZ C;
    }
    internal sealed class AMM
    {
        static internal readonly AMM C;
    }
    internal sealed class AMP
    {
        static internal readonly AMP C;
    }
    /// <summary>
    /// As in AKA, both fields stay null. Only the access modifier differs, and since the class is
    /// sealed, even that difference has no effect on who can read them.
    /// </summary>
    internal sealed class AMT
    {
        static internal readonly AMT C;
        protected internal static readonly AMT S;
    }
    internal sealed class AMV
    {
        static internal readonly AMV C;
    }
    internal sealed class AMZ
    {
        static internal readonly AMZ C;
    }
    internal sealed class ANA
    {
        static internal readonly ANA C;
    }
    internal sealed class ANM
    {
        static internal readonly ANM C;
    }
    internal sealed class ANP
    {
        static internal readonly ANP C;
    }
    internal sealed class ANT
    {
        static internal readonly ANT C;
    }
    internal sealed class ANZ
    {
        static internal readonly ANZ C;
    }
    internal sealed class AOA
    {
        protected internal static readonly AOA C;
    }
    internal sealed class AOM
    {
        static internal readonly AOM C;
    }
    internal sealed class AOP
    {
        static internal readonly AOP C;
    }
    internal sealed class AOT
    {
        static internal readonly AOT C;
    }
    internal sealed class AOZ
    {
        static internal readonly AOZ C;
    }
    internal sealed class APM
    {
        static internal readonly APM C;
    }
    internal sealed class APP
    {
        static internal readonly APP C;
    }
    internal sealed class APT
    {
        static internal readonly APT C;
    }
    internal sealed class APV
    {
        static internal readonly APV C;
    }
    internal sealed class APZ
    {
        static internal readonly APZ C;
    }
    internal sealed class AQM
    {
        static internal readonly AQM C;
    }
    internal sealed class AQP
    {
        static internal readonly AQP C;
    }
    internal sealed class AQT
    {
        protected internal static readonly AQT C;
    }
    internal sealed class AQV
    {
        static internal readonly AQV C;
    }
    internal sealed class AQZ
    {
        static internal readonly AQZ C;
    }
    internal sealed class ARM
    {
        static internal readonly ARM C;
    }
    internal sealed class ARP
    {
        static internal readonly ARP C;
    }
    internal sealed class ART
    {
        protected internal static readonly ART C;
    }
    internal sealed class ARV
    {
        static internal readonly ARV C;
    }
    internal sealed class ARZ
    {
        static internal readonly ARZ C;
    }
    internal sealed class ASM
    {
        static internal readonly ASM C;
    }
    internal sealed class ASP
    {
        static internal readonly ASP C;
    }
    internal sealed class AST
    {
        protected internal static readonly AST C;
    }
    internal sealed class ASV
    {
        static internal readonly ASV C;
    }
    internal sealed class ASZ
    {
        static internal readonly ASZ C;
    }
    internal sealed class ATM
    {
        static internal readonly ATM C;
    }
    internal sealed class ATP
    {
        static internal readonly ATP C;
    }
    /// <summary>
    /// The type has no static constructor, so it is marked beforefieldinit. The runtime may
    /// therefore run type initialization at any point before the first field access, and here that
    /// initialization assigns nothing.
    /// </summary>
    internal sealed class ATT
    {
        protected internal static readonly ATT C;
        static internal readonly ATT S;
    }
    internal sealed class ATV
    {
        static internal readonly ATV C;
    }
    internal sealed class ATZ
    {
        static internal readonly ATZ C;
    }
    internal sealed class AUA
    {
        static internal readonly AUA C;
    }
    internal sealed class AUM
    {
        static internal readonly AUM C;
    }
    internal sealed class AUP
    {
        static internal readonly AUP C;
    }
    internal sealed class AUT
    {
        static internal readonly AUT C;
    }
    internal sealed class AUV
    {
        static internal readonly AUV C;
    }
    internal sealed class AUZ
    {
        static internal readonly AUZ C;
    }
    internal sealed class AVI
    {
        static internal readonly AVI C;
    }
    internal sealed class AVM
    {
        static internal readonly AVM C;
    }
    internal sealed class AVP
    {
        static internal readonly AVP C;
    }
    internal sealed class AVT
    {
        protected internal static readonly AVT C;
    }
    internal sealed class AVV
    {
        static internal readonly AVV C;
    }
    internal sealed class AVZ
    {
        static internal readonly AVZ C;
    }
    internal sealed class AWA
    {
        static internal readonly AWA C;
    }
    internal sealed class AWM
    {
        static internal readonly AWM C;
    }
    internal sealed class AWP
    {
        static internal readonly AWP C;
    }
    internal sealed class AWT
    {
        static internal readonly AWT C;
    }
    internal sealed class AWZ
    {
        static internal readonly AWZ C;
    }
    internal sealed class AXA
    {
        static internal readonly AXA C;
    }
    internal sealed class AXM
    {
        static internal readonly AXM C;
    }
    internal sealed class AXP
    {
        static internal readonly AXP C;
    }
    internal sealed class AXT
    {
        static internal readonly AXT C;
    }
    internal sealed class AXV
    {
        static internal readonly AXV C;
    }
    internal sealed class AXZ
    {
        static internal readonly AXZ C;
    }
    internal sealed class AYA
    {
        protected internal static readonly AYA C;
    }
    internal sealed class AYM
    {
        static internal readonly AYM C;
    }
    internal sealed class AYP
    {
        static internal readonly AYP C;
    }
    internal sealed class AYT
    {
        static internal readonly AYT C;
    }
    internal sealed class AYV
    {
        static internal readonly AYV C;
    }
    internal sealed class AYZ
    {
        static internal readonly AYZ C;
    }
    internal sealed class AZM
    {
        static internal readonly AZM C;
    }
    internal sealed class AZP
    {
        static internal readonly AZP C;
    }
    internal sealed class AZT
    {
        static internal readonly AZT C;
    }
    internal sealed class AZV
    {
        static internal readonly AZV C;
    }
    internal sealed class AZZ
    {
        static internal readonly AZZ C;
    }
    internal sealed class BAM
    {
        static internal readonly BAM C;
    }
    internal sealed class BAP
    {
        static internal readonly BAP C;
    }
    internal sealed class BAT
    {
        static internal readonly BAT C;
    }
    internal sealed class BAV
    {
        static internal readonly BAV C;
    }
    internal sealed class BAZ
    {
        static internal readonly BAZ C;
    }
    internal sealed class BBA
    {
        static internal readonly BBA C;
    }
    internal sealed class BBM
    {
        static internal readonly BBM C;
    }
    internal sealed class BBP
    {
        static internal readonly BBP C;
    }
    internal sealed class BBT
    {
        static internal readonly BBT C;
    }
    internal sealed class BBZ
    {
        static internal readonly BBZ C;
    }
    internal sealed class BCM
    {
        static internal readonly BCM C;
    }
    internal sealed class BCP
    {
        static internal readonly BCP C;
    }
    internal sealed class BCT
    {
        static internal readonly BCT C;
    }
    internal sealed class BCV
    {
        static internal readonly BCV C;
    }
    internal sealed class BCZ
    {
        static internal readonly BCZ C;
    }
    internal sealed class BDI
    {
        static internal readonly BDI C;
    }
    internal sealed class BDM
    {
        static internal readonly BDM C;
    }
    internal sealed class BDP
    {
        static internal readonly BDP C;
    }
    internal sealed class BDT
    {
        static internal readonly BDT C;
    }
    /// <summary>
    /// BDV is a partner class for PMA.M, yet its body declares only the self-typed field C.
    /// </summary>
    internal sealed class BDV
    {
        static internal readonly BDV C;
    }
    internal sealed class BDZ
    {
        static internal readonly BDZ C;
    }
    internal sealed class BEM
    {
        static internal readonly BEM C;
    }
    internal sealed class BEP
    {
        static internal readonly BEP C;
    }
    internal sealed class BET
    {
        static internal readonly BET C;
    }
    internal sealed class BEV
    {
        static internal readonly BEV C;
    }
    internal sealed class BEZ
    {
        static internal readonly BEZ C;
    }
    internal sealed class BFA
    {
        static internal readonly BFA C;
    }
    internal sealed class BFM
    {
        static internal readonly BFM C;
    }
    internal sealed class BFP
    {
        static internal readonly BFP C;
    }
    internal sealed class BFT
    {
        static internal readonly BFT C;
    }
    internal sealed class BFZ
    {
        static internal readonly BFZ C;
    }
    internal sealed class BGA
    {
        static internal readonly BGA C;
    }
    internal sealed class BGM
    {
        static internal readonly BGM C;
    }
    internal sealed class BGP
    {
        static internal readonly BGP C;
    }
    internal sealed class BGT
    {
        static internal readonly BGT C;
    }
    internal sealed class BGV
    {
        static internal readonly BGV C;
    }
    internal sealed class BGZ
    {
        static internal readonly BGZ C;
    }
    internal sealed class BHA
    {
        protected internal static readonly BHA C;
    }
    internal sealed class BHM
    {
        static internal readonly BHM C;
    }
    internal sealed class BHP
    {
        static internal readonly BHP C;
    }
    internal sealed class BHT
    {
        static internal readonly BHT C;
    }
    internal sealed class BHV
    {
        static internal readonly BHV C;
    }
    internal sealed class BHZ
    {
        static internal readonly BHZ C;
    }
    internal sealed class BII
    {
        static internal readonly BII C;
    }
    internal sealed class BIM
    {
        static internal readonly BIM C;
    }
    internal sealed class BIP
    {
        static internal readonly BIP C;
    }
    internal sealed class BIT
    {
        protected internal static readonly BIT C;
    }
    internal sealed class BIV
    {
        static internal readonly BIV C;
    }
    internal sealed class BIZ
    {
        static internal readonly BIZ C;
    }
    internal sealed class BJA
    {
        static internal readonly BJA C;
    }
    internal sealed class BJM
    {
        static internal readonly BJM C;
    }
    internal sealed class BJP
    {
        static internal readonly BJP C;
    }
    internal sealed class BJT
    {
        static internal readonly BJT C;
    }
    internal sealed class BJZ
    {
        static internal readonly BJZ C;
    }
    internal sealed class BKA
    {
        protected internal static readonly BKA C;
    }
    internal sealed class BKM
    {
        static internal readonly BKM C;
    }
    internal sealed class BKP
    {
        static internal readonly BKP C;
    }
    internal sealed class BKT
    {
        static internal readonly BKT C;
    }
    internal sealed class BKV
    {
        static internal readonly BKV C;
    }
    internal sealed class BKZ
    {
        static internal readonly BKZ C;
    }
    internal sealed class BLA
    {
        static internal readonly BLA C;
    }
    internal sealed class BLM
    {
        static internal readonly BLM C;
    }
    internal sealed class BLP
    {
        static internal readonly BLP C;
    }
    internal sealed class BLT
    {
        static internal readonly BLT C;
    }
    internal sealed class BLZ
    {
        static internal readonly BLZ C;
    }
    /// <summary>
    /// This enum has a single member, C, with value 0. Since 0 is also default(BMA), an unassigned
    /// field or a new array element of this type reads as C.
    /// </summary>
    internal enum BMA
    {
        C
    }
    internal sealed class BMM
    {
        static internal readonly BMM C;
    }
    internal sealed class BMP
    {
        static internal readonly BMP C;
    }
    /// <summary>
    /// The two static fields are independent storage slots, so changing either one through
    /// reflection would not affect the other.
    /// </summary>
    internal sealed class BMT
    {
        protected internal static readonly BMT C;
        static internal readonly BMT S;
    }
    internal sealed class BMV
    {
        static internal readonly BMV C;
    }
    internal sealed class BMZ
    {
        static internal readonly BMZ C;
    }
    internal sealed class BNA
    {
        static internal readonly BNA C;
    }
    internal sealed class BNM
    {
        static internal readonly BNM C;
    }
    internal sealed class BNP
    {
        static internal readonly BNP C;
    }
    internal sealed class BNT
    {
        static internal readonly BNT C;
    }
    internal sealed class BNZ
    {
        static internal readonly BNZ C;
    }
    internal sealed class BOA
    {
        static internal readonly BOA C;
    }
    internal sealed class BOM
    {
        static internal readonly BOM C;
    }
    internal sealed class BOP
    {
        static internal readonly BOP C;
    }
    internal sealed class BOT
    {
        static internal readonly BOT C;
    }
    internal sealed class BOV
    {
        static internal readonly BOV C;
    }
    internal sealed class BOZ
    {
        static internal readonly BOZ C;
    }
    internal sealed class BPM
    {
        static internal readonly BPM C;
    }
    internal sealed class BPP
    {
        static internal readonly BPP C;
    }
    internal sealed class BPT
    {
        static internal readonly BPT C;
    }
    internal sealed class BPV
    {
        static internal readonly BPV C;
    }
    internal sealed class BPZ
    {
        static internal readonly BPZ C;
    }
    internal sealed class BQI
    {
        static internal readonly BQI C;
    }
    internal sealed class BQM
    {
        static internal readonly BQM C;
    }
    internal sealed class BQP
    {
        static internal readonly BQP C;
    }
    internal sealed class BQT
    {
        protected internal static readonly BQT C;
    }
    internal sealed class BQV
    {
        static internal readonly BQV C;
    }
    internal sealed class BQZ
    {
        static internal readonly BQZ C;
    }
    internal sealed class BRM
    {
        static internal readonly BRM C;
    }
    internal sealed class BRP
    {
        static internal readonly BRP C;
    }
    internal sealed class BRT
    {
        protected internal static readonly BRT C;
    }
    internal sealed class BRV
    {
        static internal readonly BRV C;
    }
    internal sealed class BRZ
    {
        static internal readonly BRZ C;
    }
    internal sealed class BSM
    {
        static internal readonly BSM C;
    }
    internal sealed class BSP
    {
        static internal readonly BSP C;
    }
    internal sealed class BST
    {
        protected internal static readonly BST C;
    }
    internal sealed class BSV
    {
        static internal readonly BSV C;
    }
    internal sealed class BSZ
    {
        static internal readonly BSZ C;
    }
    internal sealed class BTM
    {
        static internal readonly BTM C;
    }
    internal sealed class BTP
    {
        static internal readonly BTP C;
    }
    internal sealed class BTT
    {
        static internal readonly BTT C;
    }
    internal sealed class BTV
    {
        static internal readonly BTV C;
    }
    internal sealed class BTZ
    {
        static internal readonly BTZ C;
    }
    internal sealed class BUA
    {
        protected internal static readonly BUA C;
    }
    internal sealed class BUM
    {
        static internal readonly BUM C;
    }
    internal sealed class BUP
    {
        static internal readonly BUP C;
    }
    internal sealed class BUT
    {
        static internal readonly BUT C;
    }
    internal sealed class BUZ
    {
        static internal readonly BUZ C;
    }
    internal sealed class BVM
    {
        static internal readonly BVM C;
    }
    internal sealed class BVP
    {
        static internal readonly BVP C;
    }
    internal sealed class BVT
    {
        protected internal static readonly BVT C;
    }
    internal sealed class BVV
    {
        static internal readonly BVV C;
    }
    internal sealed class BVZ
    {
        static internal readonly BVZ C;
    }
    internal sealed class BWA
    {
        static internal readonly BWA C;
    }
    internal sealed class BWM
    {
        static internal readonly BWM C;
    }
    internal sealed class BWP
    {
        static internal readonly BWP C;
    }
    internal sealed class BWT
    {
        static internal readonly BWT C;
    }
    internal sealed class BWZ
    {
        static internal readonly BWZ C;
    }
    /// <summary>
    /// Both fields are static readonly and typed BXA, and both hold null. Instances created with
    /// new BXA() have no way to change them.
    /// </summary>
    internal sealed class BXA
    {
        protected internal static readonly BXA C;
        static internal readonly BXA S;
    }
    internal sealed class BXM
    {
        static internal readonly BXM C;
    }
    internal sealed class BXP
    {
        static internal readonly BXP C;
    }
    internal sealed class BXT
    {
        static internal readonly BXT C;
    }
    internal sealed class BXZ
    {
        static internal readonly BXZ C;
    }
    internal sealed class BYA
    {
        static internal readonly BYA C;
    }
    internal sealed class BYM
    {
        static internal readonly BYM C;
    }
    internal sealed class BYP
    {
        static internal readonly BYP C;
    }
    internal sealed class BYT
    {
        static internal readonly BYT C;
    }
    internal sealed class BYV
    {
        static internal readonly BYV C;
    }
    internal sealed class BYZ
    {
        static internal readonly BYZ C;
    }
    internal sealed class BZM
    {
        static internal readonly BZM C;
    }
    internal sealed class BZP
    {
        static internal readonly BZP C;
    }
    internal sealed class BZT
    {
        static internal readonly BZT C;
    }
    internal sealed class BZV
    {
        static internal readonly BZV C;
    }
    internal sealed class BZZ
    {
        static internal readonly BZZ C;
    }
    internal sealed class CAM
    {
        static internal readonly CAM C;
    }
    internal sealed class CAP
    {
        static internal readonly CAP C;
    }
    internal sealed class CAT
    {
        protected internal static readonly CAT C;
    }
    internal sealed class CAV
    {
        static internal readonly CAV C;
    }
    internal sealed class CAZ
    {
        static internal readonly CAZ C;
    }
    internal sealed class CBA
    {
        static internal readonly CBA C;
    }
    internal sealed class CBM
    {
        static internal readonly CBM C;
    }
    internal sealed class CBP
    {
        static internal readonly CBP C;
    }
    internal sealed class CBT
    {
        static internal readonly CBT C;
    }
    internal sealed class CBZ
    {
        static internal readonly CBZ C;
    }
    internal sealed class CCM
    {
        static internal readonly CCM C;
    }
    internal sealed class CCP
    {
        static internal readonly CCP C;
    }
    internal sealed class CCT
    {
        static internal readonly CCT C;
    }
    internal sealed class CCV
    {
        static internal readonly CCV C;
    }
    internal sealed class CCZ
    {
        static internal readonly CCZ C;
    }
    internal sealed class CDI
    {
        static internal readonly CDI C;
    }
    internal sealed class CDM
    {
        static internal readonly CDM C;
    }
    internal sealed class CDP
    {
        static internal readonly CDP C;
    }
    internal sealed class CDT
    {
        protected internal static readonly CDT C;
    }
    internal sealed class CDV
    {
        static internal readonly CDV C;
    }
    internal sealed class CDZ
    {
        static internal readonly CDZ C;
    }
    internal sealed class CEM
    {
        static internal readonly CEM C;
    }
    internal sealed class CEP
    {
        static internal readonly CEP C;
    }
    internal sealed class CET
    {
        protected internal static readonly CET C;
    }
    internal sealed class CEV
    {
        static internal readonly CEV C;
    }
    internal sealed class CEZ
    {
        static internal readonly CEZ C;
    }
    internal sealed class CFA
    {
        static internal readonly CFA C;
    }
    internal sealed class CFM
    {
        static internal readonly CFM C;
    }
    internal sealed class CFP
    {
        static internal readonly CFP C;
    }
    internal sealed class CFT
    {
        static internal readonly CFT C;
    }
    internal sealed class CFV
    {
        static internal readonly CFV C;
    }
    internal sealed class CFZ
    {
        static internal readonly CFZ C;
    }
    internal sealed class CGI
    {
        static internal readonly CGI C;
    }
    internal sealed class CGM
    {
        static internal readonly CGM C;
    }
    internal sealed class CGP
    {
        static internal readonly CGP C;
    }
    /// <summary>
    /// CGV is the partner class for PMA.N, and, like the others in this run, it declares only the
    /// self-typed field C.
    /// </summary>
    internal sealed class CGV
    {
        static internal readonly CGV C;
    }
    internal sealed class CGZ
    {
        static internal readonly CGZ C;
    }
    internal sealed class CHA
    {
        static internal readonly CHA C;
    }
    internal sealed class CHM
    {
        static internal readonly CHM C;
    }
    internal sealed class CHP
    {
        static internal readonly CHP C;
    }
    internal sealed class CHT
    {
        static internal readonly CHT C;
    }
    internal sealed class CHV
    {
        static internal readonly CHV C;
    }
    internal sealed class CHZ
    {
        static internal readonly CHZ C;
    }
    internal sealed class CIM
    {
        static internal readonly CIM C;
    }
    internal sealed class CIP
    {
        static internal readonly CIP C;
    }
    internal sealed class CIT
    {
        protected internal static readonly CIT C;
    }
    internal sealed class CIV
    {
        static internal readonly CIV C;
    }
    internal sealed class CIZ
    {
        static internal readonly CIZ C;
    }
    internal sealed class CJA
    {
        static internal readonly CJA C;
    }
    internal sealed class CJM
    {
        static internal readonly CJM C;
    }
    internal sealed class CJP
    {
        static internal readonly CJP C;
    }
    internal sealed class CJT
    {
        static internal readonly CJT C;
    }
    internal sealed class CJZ
    {
        static internal readonly CJZ C;
    }
    internal sealed class CKA
    {
        static internal readonly CKA C;
    }
    internal sealed class CKM
    {
        static internal readonly CKM C;
    }
    internal sealed class CKP
    {
        static internal readonly CKP C;
    }
    internal sealed class CKT
    {
        static internal readonly CKT C;
    }
    internal sealed class CKV
    {
        static internal readonly CKV C;
    }
    internal sealed class CKZ
    {
        static internal readonly CKZ C;
    }
    internal sealed class CLA
    {
        static internal readonly CLA C;
    }
    internal sealed class CLM
    {
        static internal readonly CLM C;
    }
    internal sealed class CLP
    {
        static internal readonly CLP C;
    }
    internal sealed class CLT
    {
        static internal readonly CLT C;
    }
    internal sealed class CLZ
    {
        static internal readonly CLZ C;
    }
    internal sealed class CMM
    {
        static internal readonly CMM C;
    }
    internal sealed class CMP
    {
        static internal readonly CMP C;
    }
    internal sealed class CMT
    {
        static internal readonly CMT C;
    }
    internal sealed class CMV
    {
        static internal readonly CMV C;
    }
    internal sealed class CMZ
    {
        static internal readonly CMZ C;
    }
    internal sealed class CNA
    {
        static internal readonly CNA C;
    }
    internal sealed class CNM
    {
        static internal readonly CNM C;
    }
    internal sealed class CNP
    {
        static internal readonly CNP C;
    }
    internal sealed class CNT
    {
        static internal readonly CNT C;
    }
    internal sealed class CNZ
    {
        static internal readonly CNZ C;
    }
    internal sealed class COA
    {
        protected internal static readonly COA C;
    }
    internal sealed class COM
    {
        static internal readonly COM C;
    }
    internal sealed class COP
    {
        static internal readonly COP C;
    }
    internal sealed class COT
    {
        static internal readonly COT C;
    }
    internal sealed class COZ
    {
        static internal readonly COZ C;
    }
    /// <summary>
    /// C = 0 means no bits are set, so v.HasFlag(CPA.C) is true for every v. S through HC are
    /// successive powers of two, from 1 up to 67108864 (2 to the 26th), so those members combine
    /// without overlapping bits.
    /// </summary>
    [Flags]
    internal enum CPA
    {
        /// <summary>
        /// For example, EC|AC = 8192 + 16384 = 24576. To test one bit, use (v &amp; CPA.EC) != 0.
        /// The comparison v == CPA.EC fails as soon as any other bit is also set.
        /// </summary>
        C=0,S=1,E=2,M=4,I=8,D=16,U=32,O=64,N=128,W=256,J=512,RC=1024,CC=2048,SC=4096,EC=8192,AC=16384,TC=32768,ZC=65536,MC=131072,PC=262144,VC=524288,IC=1048576,QC=2097152,DC=4194304,GC=8388608,YC=16777216,XC=33554432,HC=67108864,KC=134217725,UC=26500
    }
    internal sealed class CPM
    {
        static internal readonly CPM C;
    }
    internal sealed class CPP
    {
        static internal readonly CPP C;
    }
    internal sealed class CPT
    {
        static internal readonly CPT C;
    }
    internal sealed class CPV
    {
        static internal readonly CPV C;
    }
    internal sealed class CPZ
    {
        static internal readonly CPZ C;
    }
    /// <summary>
    /// There are five public values in steps of 25 from 0 to 100: hex 0x0, 0x19, 0x32, 0x4B and
    /// 0x64 are 0, 25, 50, 75 and 100. The enum has no Flags attribute, so E|S = 50|25 = 59 is not
    /// a member, and a cast such as (CQE)30 also produces an unnamed value for which Enum.IsDefined
    /// returns false.
    /// </summary>
    public enum CQE
    {
        C=0x0,S=0x19,E=0x32,M=0x4B,I=0x64
    }
    internal sealed class CQM
    {
        static internal readonly CQM C;
    }
    internal sealed class CQP
    {
        static internal readonly CQP C;
    }
    internal sealed class CQT
    {
        static internal readonly CQT C;
    }
    internal sealed class CQV
    {
        static internal readonly CQV C;
    }
    internal sealed class CQZ
    {
        static internal readonly CQZ C;
    }
    internal sealed class CRM
    {
        static internal readonly CRM C;
    }
    internal sealed class CRP
    {
        static internal readonly CRP C;
    }
    internal sealed class CRT
    {
        static internal readonly CRT C;
    }
    internal sealed class CRV
    {
        static internal readonly CRV C;
    }
    internal sealed class CRZ
    {
        static internal readonly CRZ C;
    }
    internal sealed class CSM
    {
        static internal readonly CSM C;
    }
    internal sealed class CSP
    {
        static internal readonly CSP C;
    }
    internal sealed class CST
    {
        protected internal static readonly CST C;
    }
    internal sealed class CSV
    {
        static internal readonly CSV C;
    }
    internal sealed class CSZ
    {
        static internal readonly CSZ C;
    }
    internal sealed class CTM
    {
        static internal readonly CTM C;
    }
    internal sealed class CTP
    {
        static internal readonly CTP C;
    }
    /// <summary>
    /// Here the internal field comes first and the protected internal one second, the reverse of
    /// AKA, ATT and BMT. Declaration order has no effect, because neither field has an initializer.
    /// </summary>
    internal sealed class CTT
    {
        static internal readonly CTT C;
        protected internal static readonly CTT S;
    }
    internal sealed class CTV
    {
        static internal readonly CTV C;
    }
    internal sealed class CTZ
    {
        static internal readonly CTZ C;
    }
    internal sealed class CUA
    {
        protected internal static readonly CUA C;
    }
    internal sealed class CUM
    {
        static internal readonly CUM C;
    }
    internal sealed class CUP
    {
        static internal readonly CUP C;
    }
    internal sealed class CUT
    {
        static internal readonly CUT C;
    }
    internal sealed class CUV
    {
        static internal readonly CUV C;
    }
    internal sealed class CUZ
    {
        static internal readonly CUZ C;
    }
    internal sealed class CVM
    {
        static internal readonly CVM C;
    }
    internal sealed class CVP
    {
        static internal readonly CVP C;
    }
    internal sealed class CVT
    {
        static internal readonly CVT C;
    }
    internal sealed class CVV
    {
        static internal readonly CVV C;
    }
    internal sealed class CVZ
    {
        static internal readonly CVZ C;
    }
    /// <summary>
    /// This is the last class in the namespace with two fields. Both are null, like every other
    /// field of this kind in this file.
    /// </summary>
    internal sealed class CWA
    {
        protected internal static readonly CWA C;
        static internal readonly CWA S;
    }
    internal sealed class CWM
    {
        static internal readonly CWM C;
    }
    internal sealed class CWP
    {
        static internal readonly CWP C;
    }
    internal sealed class CWT
    {
        static internal readonly CWT C;
    }
    internal sealed class CWZ
    {
        static internal readonly CWZ C;
    }
    internal sealed class CXA
    {
        protected internal static readonly CXA C;
    }
    internal sealed class CXM
    {
        static internal readonly CXM C;
    }
    internal sealed class CXP
    {
        static internal readonly CXP C;
    }
    /// <summary>
    /// This class closes the namespace. Like the rest, it has only a null static field and its
    /// implicit constructor, so adding members here affects no other type in this file.
    /// </summary>
    internal sealed class CXT
    {
        static internal readonly CXT C;
    }
}
