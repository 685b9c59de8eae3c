/*
 * Holds one usage report for the running application. The constructor captures the OS, an encoded
 * user id, memory, screen size, and CLR and app versions; callers then add timestamped feature
 * entries and free-form custom data. WriteReport writes everything as a UsageReport XML element
 * through a WBJ wrapper around the output stream, and ReadReport parses the same shape back. Send,
 * SendReport and SendPendingReports all end in PostReport, which needs AssociatedLicense set.
 * Times are UTC and are kept current by UpdateTimes on every write or feature record.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using WinForms = System.Windows.Forms;



namespace A
{
    class UsageReport
    {
        /// <summary>
        /// Holds FeatureUsage items only, since RecordFeatureUsage and WriteReport cast each
        /// element to that type.
        /// </summary>
        internal ArrayList features;

        /// <summary>
        /// Stores report-level name/value pairs, written as Data elements before the features.
        /// </summary>
        internal Hashtable customData;

        /// <summary>
        /// ReadReport fills this with a fresh GUID rather than a value from the XML. WriteReport
        /// does not write it.
        /// </summary>
        internal string reportId;

        private int systemMemory;

        private string userId = string.Empty;

        private string os = string.Empty;

        private DateTime startTime = DateTime.MinValue;

        private DateTime endTime = DateTime.MinValue;

        /// <summary>
        /// Kept in step with the license by the AssociatedLicense setter; ReadReport sets it
        /// directly.
        /// </summary>
        internal string associatedLicenseId = string.Empty;

        private string screenResolution = string.Empty;

        private string appName = string.Empty;

        private float appVersion = 0f;

        private float clrVersion = 0f;

        /// <summary>
        /// Marks the end time of features that were started but not yet ended. EndFeature finds
        /// open entries by exact equality with this value, so it must not change between
        /// StartFeature and EndFeature.
        /// </summary>
        internal static DateTime OpenEnd;

        /// <summary>
        /// Must be set before Send or PostReport, because PostReport uses it directly for the
        /// settings path and the KP call.
        /// </summary>
        internal XFJ license;

        /// <summary>
        /// Every new report captures the current machine's data, including one built by ReadReport
        /// before its fields are overwritten.
        /// </summary>
        public UsageReport()
        {
            ResetUsageData();
        }

        public ArrayList Features => features;

        public string ReportId => reportId;

        public string UserId
        {
            get
            {
                return userId;
            }
            set
            {
                userId = value;
            }
        }

        public string OS
        {
            get
            {
                return os;
            }
            set
            {
                os = value;
            }
        }

        public DateTime StartTime
        {
            get
            {
                return startTime;
            }
            set
            {
                startTime = value;
            }
        }

        public DateTime EndTime
        {
            get
            {
                return endTime;
            }
            set
            {
                endTime = value;
            }
        }

        public int SystemMemory
        {
            get
            {
                return systemMemory;
            }
            set
            {
                systemMemory = value;
            }
        }

        public string ScreenResolution
        {
            get
            {
                return screenResolution;
            }
            set
            {
                screenResolution = value;
            }
        }

        public string AppName
        {
            get
            {
                return appName;
            }
            set
            {
                appName = value;
            }
        }

        public float AppVersion
        {
            get
            {
                return appVersion;
            }
            set
            {
                appVersion = value;
            }
        }

        public float CLRVersion
        {
            get
            {
                return clrVersion;
            }
            set
            {
                clrVersion = value;
            }
        }

        /// <summary>
        /// Captures machine and application details. Failures in the memory/screen lookup and in
        /// reading the entry assembly are swallowed, leaving those fields at their defaults (0,
        /// empty string, 0f).
        /// </summary>
        private void ResetUsageData()
        {
            features = new ArrayList();
            customData = new Hashtable();

            // OS


            os = Environment.OSVersion.ToString();

            // User info

            userId = Environment.UserName;

            // The user name is passed with a fixed number to GBJ.N. When bytes come back, they
            // replace the plain name as Base64; otherwise the plain name is kept.
            byte[] data = GBJ.N(userId, 32771u);

            if (data != null && data.Length > 0)
            {
                userId = Convert.ToBase64String(data);
            }

            try
            {
                // Memory and screen share one try, so if QSJ.PY throws, the resolution is left
                // empty too. The resolution string looks like "1920 x 1080".
                systemMemory = (int)QSJ.PY();
                Rectangle bds = WinForms.Screen.PrimaryScreen.Bounds;
                screenResolution = bds.Width.ToString() + " x " + bds.Height.ToString();
            }
            catch
            {
            }
            clrVersion = ConvertVersionToFloat(Environment.Version);
            try
            {
                // GetEntryAssembly can return null, for example when called from unmanaged host
                // code. The resulting exception is caught here, and the name and version stay
                // empty.
                Assembly a = Assembly.GetEntryAssembly();
                AssemblyName name = a.GetName();
                appName = name.Name;
                appVersion = ConvertVersionToFloat(name.Version);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Folds Major and Minor into one float, using tenths for minors below 10 and hundredths
        /// otherwise, e.g. 3.4 gives 3.4 and 3.25 gives 3.25. Build and Revision are ignored.
        /// </summary>
        private float ConvertVersionToFloat(Version ver)
        {
            float iVer = ver.Major;
            if (ver.Minor < 10)
            {
                iVer += (float)ver.Minor / 10.0f;
            }
            else
            {
                iVer += (float)ver.Minor / 100.0f;
            }
            return iVer;
        }

        public IDictionary CustomData => customData;

        /// <summary>
        /// Refreshes the times, then writes one UsageReport element with the session attributes, a
        /// Data child per custom entry and a Feature child per recorded feature. Times are written
        /// as tick counts and numbers with the invariant culture, so they read the same in any
        /// locale. Any exception returns false, and output written before the failure stays in the
        /// stream.
        /// </summary>
        public bool WriteReport(Stream outputStream)
        {
            IDictionary usageData;
            Stream s;
            XmlWriter writer;
            string sVal;
            try
            {
                this.UpdateTimes();
                s = new WBJ(outputStream);
                writer = new XmlTextWriter(s, new UTF8Encoding(false));
                writer.WriteStartElement("UsageReport");
                writer.WriteAttributeString("UserID", userId);
                writer.WriteAttributeString("AssociatedLicenseID", associatedLicenseId);
                writer.WriteAttributeString("OS", os);

                // convert data to appropriate strings
                writer.WriteAttributeString("StartTime", startTime.Ticks.ToString(CultureInfo.InvariantCulture.NumberFormat));
                writer.WriteAttributeString("EndTime", endTime.Ticks.ToString(CultureInfo.InvariantCulture.NumberFormat));
                writer.WriteAttributeString("SystemMemory", systemMemory.ToString(CultureInfo.InvariantCulture.NumberFormat));
                writer.WriteAttributeString("ScreenResolution", screenResolution);
                writer.WriteAttributeString("AppName", appName);
                writer.WriteAttributeString("AppVersion", appVersion.ToString(CultureInfo.InvariantCulture.NumberFormat));
                writer.WriteAttributeString("CLRVersion", clrVersion.ToString(CultureInfo.InvariantCulture.NumberFormat));
                // store custom data
                foreach (DictionaryEntry entry in CustomData)
                {
                    writer.WriteStartElement("Data");
                    writer.WriteAttributeString("Name", entry.Key as string);
                    // A null custom value is written as the literal text {null}, while a null
                    // feature value below omits the Value attribute altogether.
                    writer.WriteAttributeString("Value", entry.Value == null ? "{null}" : entry.Value.ToString());
                    writer.WriteEndElement();
                }
                // loop and write out all features
                foreach (FeatureUsage feature in Features)
                {
                    writer.WriteStartElement("Feature");
                    writer.WriteAttributeString("Name", feature.name);
                    writer.WriteAttributeString("StartTime", feature.StartTime.Ticks.ToString(CultureInfo.InvariantCulture.NumberFormat));
                    writer.WriteAttributeString("EndTime", feature.endTime.Ticks.ToString(CultureInfo.InvariantCulture.NumberFormat));
                    // store custom data
                    if (feature.HasData)
                    {
                        usageData = feature.Data;
                        foreach (DictionaryEntry entry in usageData)
                        {
                            sVal = entry.Value != null ? entry.Value.ToString() : null;
                            writer.WriteStartElement("Data");
                            writer.WriteAttributeString("Name", entry.Key.ToString());
                            if (sVal != null)
                                writer.WriteAttributeString("Value", sVal);
                            writer.WriteEndElement();
                        }
                    }
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
                writer.Flush();
                // Closing the writer finishes the document. Send reads the MemoryStream with
                // ToArray afterwards, which stays valid even once a MemoryStream is closed.
                writer.Close();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Rebuilds a report from XML in the shape WriteReport produces. Missing attributes take
        /// defaults: StartTime MinValue, EndTime MaxValue, CLRVersion 2, and feature times the
        /// current UTC time. The report id and each feature id are new GUIDs, so reading the same
        /// file twice gives different ids. Any failure returns null.
        /// </summary>
        internal static UsageReport ReadReport(Stream inputStream)
        {
            try
            {
                // The constructor fills the machine fields from the current computer first. Each
                // field is then overwritten by the XML value or by the default given below.
                UsageReport report = new UsageReport();
                Stream s = new WBJ(inputStream);
                XmlReader reader = new XmlTextReader(s);
                XBJ root = XBJ.D(reader);
                XBJ reportNode = root.I;
                report.reportId = Guid.NewGuid().ToString("D");
                // read usage report
                report.userId = reportNode.C("UserID", string.Empty);
                report.associatedLicenseId = reportNode.C("AssociatedLicenseID", string.Empty);
                report.os = reportNode.C("OS", string.Empty);
                report.startTime = reportNode.C("StartTime", DateTime.MinValue);
                report.endTime = reportNode.C("EndTime", DateTime.MaxValue);
                report.systemMemory = reportNode.C("SystemMemory", 0);
                report.screenResolution = reportNode.C("ScreenResolution", string.Empty);
                report.appName = reportNode.C("AppName", string.Empty);
                report.appVersion = reportNode.C("AppVersion", 0f);
                report.clrVersion = reportNode.C("CLRVersion", 2f);
                // loop through whole xml doc
                foreach (XBJ node in reportNode.S)
                {
                    // if node is a feature node
                    if (node.N == "Feature")
                    {
                        // parse out feature data
                        var name = node.C("Name", string.Empty);
                        var start = node.C("StartTime", DateTime.UtcNow);
                        var end = node.C("EndTime", DateTime.UtcNow);
                        var feat = new FeatureUsage(name, start, end);
                        feat.id = Guid.NewGuid().ToString("D");
                        // if we have child nodes, loop through them to get our custom data
                        if (node.O)
                        {
                            foreach (XBJ dataNode in node.S)
                            {
                                // Child entries without a Name are skipped, and a repeated name
                                // keeps its last value.
                                name = dataNode.C("Name", null);
                                if (name != null)
                                {
                                    var value = dataNode.C("Value", null);
                                    feat.Data[name] = value;
                                }
                            }
                        }
                        // add feature node
                        report.features.Add(feat);
                    }
                    else if (node.N == "Data")
                    {
                        // parse our custom data
                        string name = node.C("Name", string.Empty);
                        string value = node.C("Value", string.Empty);
                        if (name != null)
                            report.customData[name] = value;
                    }
                }
                return report;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// StartTime is set once, on the first write or feature record; EndTime moves to now on
        /// every call.
        /// </summary>
        private void UpdateTimes()
        {
            if (startTime == DateTime.MinValue)
                startTime = DateTime.UtcNow;
            endTime = DateTime.UtcNow;
        }

        public FeatureUsage RecordFeature(string featureName) => RecordFeatureUsage(featureName, DBJ.N);

        public FeatureUsage StartFeature(string featureName) => RecordFeatureUsage(featureName, DBJ.J);

        public FeatureUsage EndFeature(string featureName) => RecordFeatureUsage(featureName, DBJ.W);

        /// <summary>
        /// The RecordFeature kind adds an instant entry with start and end both now, and the
        /// StartFeature kind adds an entry ending at OpenEnd. Any other kind closes the most recent
        /// open entry with the same name, searching from the end of the list. Returns null if no
        /// open entry matches, so ending a feature that was never started changes nothing.
        /// </summary>
        internal FeatureUsage RecordFeatureUsage(string featureName, DBJ kind)
        {
            FeatureUsage feat = null;
            UpdateTimes();
            DateTime now = DateTime.UtcNow;
            if (kind == DBJ.N)
            {
                feat = new FeatureUsage(featureName, now, now);
                Features.Add(feat);
            }
            else if (kind == DBJ.J)
            {
                feat = new FeatureUsage(featureName, now, OpenEnd);
                Features.Add(feat);
            }
            else
            {
                for (int i = Features.Count - 1; i >= 0; i--)
                {
                    FeatureUsage candidate = Features[i] as FeatureUsage;

                    if (candidate.endTime == OpenEnd && candidate.name == featureName)
                    {
                        candidate.endTime = now;
                        feat = candidate;
                        break;
                    }
                }
            }
            return feat;
        }

        /// <summary>
        /// Setting the license also refreshes associatedLicenseId from its UG value, or clears it
        /// when the license is null.
        /// </summary>
        public XFJ AssociatedLicense
        {
            get
            {
                return license;
            }
            set
            {
                license = value;
                if (license != null)
                    associatedLicenseId = license.UG.ToString();
                else
                    associatedLicenseId = string.Empty;
            }
        }

        public bool SendReport(string filename)
        {
            using FileStream s = File.OpenRead(filename);
            return SendReport(s);
        }

        /// <summary>
        /// Reads the whole stream into a buffer sized by s.Length, so the stream must support
        /// Length. Read may return fewer bytes than asked, hence the loop. If the stream ends
        /// early, the report is not posted and false is returned.
        /// </summary>
        public bool SendReport(Stream s)
        {
            var reportData = new byte[s.Length];
            int total = 0, n;
            while (total < reportData.Length && (n = s.Read(reportData, total, reportData.Length - total)) > 0)
                total += n;
            if (total == reportData.Length)
                return PostReport(reportData);
            return false;
        }


        /// <summary>
        /// Counters are reset first. Each file with the given extension that posts successfully is
        /// counted and deleted; failed ones stay for a later run. An exception from PostReport ends
        /// the loop and leaves the counters as far as they got.
        /// </summary>
        public void SendPendingReports(string pendingDirectory, string reportExtension, ref int iSent, ref int iError)
        {
            iSent = 0;
            iError = 0;
            if (!Directory.Exists(pendingDirectory))
                return;
            var files = Directory.GetFiles(pendingDirectory, "*" + reportExtension);
            foreach (var file in files)
            {
                if (SendReport(file))
                {
                    iSent++;
                    File.Delete(file);
                }
                else
                    iError++;
            }
        }

        /// <summary>
        /// Needs AssociatedLicense, and QBJ.JY(license.ZW) must be false; otherwise it throws
        /// InvalidOperationException before anything is written. The report is built in memory, so
        /// a failed WriteReport returns false without posting anything.
        /// </summary>
        public bool Send()
        {
            if (license == null)
                throw new InvalidOperationException("AssociatedLicense property not set.");
            if (QBJ.JY(license.ZW))
                throw new InvalidOperationException("CryptoLicense.LicenseServiceURL property not set.");
            var s = new MemoryStream();
            if (WriteReport(s))
            {
                var reportData = s.ToArray();
                return PostReport(reportData);
            }
            return false;
        }

        public bool SendReportData(byte[] reportData) => PostReport(reportData);

        /// <summary>
        /// Sends the report as Base64 together with license.ZJ through license.KP, and expects the
        /// reply to be the number of raw bytes received. For a 1200-byte report the request carries
        /// 1600 Base64 characters and the reply must be "1200". Any other number throws, and a
        /// non-numeric reply throws from int.Parse, so this returns true or throws and never
        /// returns false.
        /// </summary>
        internal bool PostReport(byte[] reportData)
        {
            string encodedData = Convert.ToBase64String(reportData);
            string[] paramNames = new string[] { "usageData", "settingsFilePath" };
            string[] paramValues = { encodedData, license.ZJ };
            string response = license.KP("SendUsageReport", paramNames, paramValues);
            int bytesReceived = int.Parse(response);
            if (bytesReceived != reportData.Length)
                throw new Exception(string.Format("Data send/receive mismatch. Sent: {0}, Received: {1}", reportData.Length, bytesReceived));
            return true;
        }
    }
}
