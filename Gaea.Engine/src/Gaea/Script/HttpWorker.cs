/*
 * A static facade that forwards each call unchanged to one static D method on another class and
 * returns that result, adding no logic of its own. Every wrapper carries DebuggerStepThrough and
 * DebuggerNonUserCode, so a debugger passes over the wrapper when stepping. When the type is first
 * initialised, the class also builds one shared configuration object from a resolved name.
 */
using System.Diagnostics;
using NLog;

namespace Gaea.Script
{
    internal static class HttpWorker
    {
        private static string cache;

        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Static initialisers run in text order, so ConfigName is resolved before config uses it
        /// below. Moving config above this line would hand it null.
        /// </summary>
        internal static string ConfigName = LYU.D(2498);

        /// <summary>
        /// Created once, during type initialisation, and shared by every caller of this class.
        /// </summary>
        private static GLF config = new GLF(ConfigName);

        /// <summary>
        /// When value is omitted it defaults to true, and it is passed straight to IQB.D.
        /// </summary>
        [DebuggerNonUserCode]
        [DebuggerStepThrough]
        internal static bool OutReplicator(bool value = true)
        {
            return IQB.D(value);
        }

        [DebuggerNonUserCode]
        [DebuggerStepThrough]
        private static void ReportFailedViewport()
        {
            HQB.D();
        }

        [DebuggerStepThrough]
        [DebuggerNonUserCode]
        internal static bool CheckPath(string path)
        {
            return TQB.D(path);
        }

        [DebuggerNonUserCode]
        [DebuggerStepThrough]
        internal static bool RegistrationReceiveFilesProcessNow()
        {
            return EQB.D();
        }

        [DebuggerStepThrough]
        [DebuggerNonUserCode]
        internal static string ReceiveFilesProcessNowToHost()
        {
            return LQB.D();
        }

        [DebuggerNonUserCode]
        [DebuggerStepThrough]
        internal static bool IsAutoSwitch()
        {
            return KQB.D();
        }

        [DebuggerStepThrough]
        [DebuggerNonUserCode]
        internal static string ReceiveAgentPreNewsHost()
        {
            return GQB.D();
        }

        /// <summary>
        /// Two overloads share this name but forward to different targets. The parameterless one
        /// goes to SQB.D and the path overload goes to ZVB.D, so which one runs depends only on the
        /// arguments.
        /// </summary>
        [DebuggerStepThrough]
        [DebuggerNonUserCode]
        internal static string RetrieveHostWait()
        {
            return SQB.D();
        }

        /// <summary>
        /// The index is passed on unchecked, so any range rule belongs to WQB.D.
        /// </summary>
        [DebuggerNonUserCode]
        [DebuggerStepThrough]
        internal static string RetrieveHost(int index)
        {
            return WQB.D(index);
        }

        /// <summary>
        /// The struct is returned by value, so each caller gets its own copy of status, message and
        /// type.
        /// </summary>
        [DebuggerStepThrough]
        [DebuggerNonUserCode]
        internal static HttpAddress ReadHttpAddress()
        {
            return YVB.D();
        }

        [DebuggerStepThrough]
        [DebuggerNonUserCode]
        internal static string GetHttpMessageHtml()
        {
            return DVB.D();
        }

        [DebuggerStepThrough]
        [DebuggerNonUserCode]
        internal static string GetHttpAddressHtml()
        {
            return OVB.D();
        }

        [DebuggerStepThrough]
        [DebuggerNonUserCode]
        internal static bool NetworkCheck()
        {
            return FVB.D();
        }

        [DebuggerNonUserCode]
        [DebuggerStepThrough]
        internal static bool IsHostAvailable(string host)
        {
            return UVB.D(host);
        }

        [DebuggerNonUserCode]
        [DebuggerStepThrough]
        internal static bool IsSecondaryEnabled()
        {
            return BVB.D();
        }

        [DebuggerStepThrough]
        [DebuggerNonUserCode]
        internal static string FetchHostIndex()
        {
            return NVB.D();
        }

        [DebuggerStepThrough]
        [DebuggerNonUserCode]
        internal static void ReloadServers()
        {
            RVB.D();
        }

        [DebuggerStepThrough]
        [DebuggerNonUserCode]
        internal static DRF ReadHttpMessages()
        {
            return JVB.D();
        }

        [DebuggerStepThrough]
        [DebuggerNonUserCode]
        internal static bool IsRendering()
        {
            return QVB.D();
        }

        [DebuggerStepThrough]
        [DebuggerNonUserCode]
        internal static bool IsHealthy()
        {
            return VVB.D();
        }

        [DebuggerNonUserCode]
        [DebuggerStepThrough]
        internal static bool IsResetting()
        {
            return XVB.D();
        }

        [DebuggerStepThrough]
        [DebuggerNonUserCode]
        internal static bool IsInTaskManager()
        {
            return CVB.D();
        }

        /// <summary>
        /// The parameter type matches what ReadHttpMessages returns, so its result can be passed
        /// here directly.
        /// </summary>
        [DebuggerNonUserCode]
        [DebuggerStepThrough]
        internal static string Messages(DRF source)
        {
            return PVB.D(source);
        }

        [DebuggerNonUserCode]
        [DebuggerStepThrough]
        internal static string DataName(string name)
        {
            return MVB.D(name);
        }

        /// <summary>
        /// This path-taking overload forwards to ZVB.D, not to SQB.D.
        /// </summary>
        [DebuggerStepThrough]
        [DebuggerNonUserCode]
        internal static string RetrieveHostWait(string path)
        {
            return ZVB.D(path);
        }

        /// <summary>
        /// Members run from 1 to 10 and none is named 0, so default(HttpStatus), or an unset field
        /// of this type, holds a value outside the named set.
        /// </summary>
        internal enum HttpStatus : int
        {
            First = 1,
            Second = 2,
            Third = 3,
            Fourth = 4,
            Fifth = 5,
            Sixth = 6,
            Seventh = 7,
            Eighth = 8,
            Ninth = 9,
            Tenth = 10
        }
    }
}
