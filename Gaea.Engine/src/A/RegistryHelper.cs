/*
 * Exposes settings queries and actions as static members of DVE, each of which only invokes the C
 * member of its own holder type and returns what comes back. DVE holds no logic of its own beyond
 * the string S and the APA built from it. YVE is an immutable result carrying a status, a message
 * and an integer type, and its property getters also pass the instance by reference to such a
 * member instead of reading the private fields directly. QVE numbers a fixed set of stored values.
 */
using System;
using NLog;

namespace A
{
    /// <summary>
    /// Accessors for stored settings.
    /// </summary>
    internal static class DVE
    {
        /// <summary>
        ///  Just logger variable
        /// </summary>
        private static NLog.Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Permission code
        /// </summary>
        internal static string S = "PERMISSION_KEY_PLACEHOLDER";

        /// <summary>
        /// Static field initializers run in textual order, so S already holds its value when the
        /// APA constructor receives it; placing this line above S would pass null.
        /// </summary>
        private static APA permission = new APA(S);

        internal static bool M()
        {
            return FUT.C.Invoke();
        }

        internal static bool I()
        {
            return NUT.C.Invoke();
        }

        internal static bool D()
        {
            return BUT.C.Invoke();
        }

        /// <summary>
        /// Unlike the other accessors this one is private, so only code inside DVE can trigger it.
        /// </summary>
        private static void U()
        {
            WUT.C.Invoke();
        }


        internal static string O()
        {
            return LUT.C.Invoke();
        }

        /// <summary>
        /// N, VC, OC, FC, UC and NC hand the caller's value on unchanged; DVE adds no checking of
        /// its own, so whatever handling null or empty input gets happens in the invoked member.
        /// </summary>
        internal static bool N(string value)
        {
            return JUT.C.Invoke(value);
        }

        internal static bool W()
        {
            return ROT.C.Invoke();
        }

        internal static string J()
        {
            return COT.C.Invoke();
        }

        internal static string RC()
        {
            return SOT.C.Invoke();
        }

        internal static bool CC()
        {
            return EOT.C.Invoke();
        }

        internal static string SC()
        {
            return AOT.C.Invoke();
        }

        internal static string EC()
        {
            return TOT.C.Invoke();
        }

        internal static string AC(int index)
        {
            return ZOT.C.Invoke(index);
        }

        /// <summary>
        /// The returned YVE exposes Status, DisplayMessage and Type, each read through a further
        /// delegate rather than straight from its fields.
        /// </summary>
        internal static YVE TC()
        {
            return MOT.C.Invoke();
        }

        internal static string ZC()
        {
            return POT.C.Invoke();
        }

        internal static string MC()
        {
            return VOT.C.Invoke();
        }

        internal static bool PC()
        {
            return IOT.C.Invoke();
        }

        internal static bool VC(string value)
        {
            return QOT.C.Invoke(value);
        }

        internal static bool IC()
        {
            return DOT.C.Invoke();
        }

        internal static string QC()
        {
            return GOT.C.Invoke();
        }

        internal static void DC()
        {
            YOT.C.Invoke();
        }

        internal static GVE GC()
        {
            return XOT.C.Invoke();
        }

        internal static bool YC()
        {
            return HOT.C.Invoke();
        }

        internal static bool XC()
        {
            return KOT.C.Invoke();
        }

        internal static bool HC()
        {
            return UOT.C.Invoke();
        }

        internal static bool KC()
        {
            return OOT.C.Invoke();
        }

        internal static string UC(GVE value)
        {
            return FOT.C.Invoke(value);
        }



        internal static string OC(string value)
        {
            return NOT.C.Invoke(value);
        }

        internal static string FC(string value)
        {
            return BOT.C.Invoke(value);
        }

        internal static GVE NC(GVE value)
        {
            return WOT.C.Invoke(value);
        }

        /// <summary>
        /// Enum of common stored values
        /// </summary>
        internal enum QVE
        {
            /// <summary>
            /// Numbering starts at 1, so members run from C = 1 to W = 10, and default(QVE), which
            /// is 0, matches no named member.
            /// </summary>
            C = 1,
            S,
            E,
            M,
            I,
            D,
            U,
            O,
            N,
            W,
        }
    }

    /// <summary>
    /// Result returned from settings queries
    /// </summary>
    internal struct YVE
    {
        private readonly CPA status;
        private readonly string message;
        private readonly int type;

        /// <summary>
        /// type defaults to 0 when a caller gives only status and message; all three fields are
        /// readonly, so a YVE can't change after construction.
        /// </summary>
        internal YVE(CPA status, string message, int type = 0)
        {
            this.status = status;
            this.message = message;
            this.type = type;
        }

        /// <summary>
        /// Status of the inquiry
        /// </summary> <see cref="CPA"/>
        public CPA Status
        {
            get
            {
                // Inside a struct getter this is a reference to the instance, so ref this lets the
                // delegate read the instance the property is called on.
                return LOT.C.Invoke(ref this);
            }
        }

        /// <summary>
        /// Message string
        /// </summary>
        public string DisplayMessage
        {
            get
            {
                return JOT.C.Invoke(ref this);
            }
        }

        public int Type
        {
            get
            {
                return RFT.C.Invoke(ref this);
            }
        }
    }
}
