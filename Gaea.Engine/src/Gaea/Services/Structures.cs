/*
 * Collects application usage data, times code sections and reports usage through a license object.
 * FeatureUsage records hold a name, start and end times and optional string data. UsageData
 * gathers system and application details when constructed, adds FeatureUsage records through the
 * StartFeature variants, and writes everything as a UsageReport XML document with Save; Load
 * rebuilds it through XmlComposite. The Send methods Base64-encode a saved report and pass it to
 * the License object, which must be set first. PerformanceTimer measures high-resolution counter
 * ticks, and LogSettings holds a static log mode and log text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml; 
using A;
using Gaea.Services.Faultline;

namespace Gaea.Services
{
	/// <summary>
	/// A single tracked feature usage with its start and end time and optional data.
	/// </summary>
	internal class FeatureUsage
	{
		/// <summary>
		/// Load assigns a fresh GUID string here. Records created by StartFeature keep a null id.
		/// </summary>
		internal string m_id;
		internal DateTime m_startTime;
		internal DateTime m_endTime;
		internal string m_name;
		/// <summary>
		/// Stays null until Data is read, so HasData can report no data without allocating.
		/// </summary>
		internal Hashtable m_data;

		internal FeatureUsage( string name, DateTime startTime, DateTime endTime )
		{
			m_name = name;
			m_startTime = startTime;
			m_endTime = endTime;
		}

		public string Id
		{
			get
			{
				return m_id;
			}
		}

		public DateTime StartTime
		{
			get
			{
				return m_startTime;
			}
		}

		public DateTime EndTime
		{
			get
			{
				return m_endTime;
			}
		}

		public string Name
		{
			get
			{
				return m_name;
			}
		}

		public IDictionary Data
		{
			get
			{
				if (m_data == null)
				{
					m_data = new Hashtable();
				}
				return m_data;
			}
		}

		internal bool HasData
		{
			get
			{
				return m_data != null && m_data.Count > 0;
			}
		}
	}

	public static class LogSettings
	{
		internal static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
		private static string logText = "";
		/// <summary>
		/// GetLogModeName returns the enum member name of this value, Normal by default.
		/// </summary>
		private static LogModes logMode = LogModes.Normal;

		internal static LogModes LogMode
		{
			get
			{
				return logMode;
			}
			set
			{
				logMode = value;
			}
		}

		internal static void Reset()
		{
			logText = string.Empty;
		}

		internal static string GetLogText()
		{
			return logText;
		}

		internal static string GetLogModeName()
		{
			return logMode.ToString();
		}
	}

    /// <summary>
    /// Collects the QueryPerformanceCounter ticks from Start to each Stop and converts them to
    /// milliseconds using the counter frequency.
    /// </summary>
    internal class PerformanceTimer
    {
        /// <summary>
        /// One entry per Stop, each the tick count since the last Start.
        /// </summary>
        private List<long> _ticksList;
        /// <summary>
        /// Sum of the intervals in ticks, used by TotalTime and AverageTime.
        /// </summary>
        private double _ticks;
        private int _iterations;
        private double _millis;
        private long _maxTicks;
        private long _minTicks;
        private long _startCount;

        public PerformanceTimer()
        {
            _ticksList = new List<long>();
            _iterations = 0;

            long freq;
            QueryPerformanceFrequency(out freq);
            // Milliseconds per counter tick. For example, a 10,000,000 Hz counter gives 0.0001 ms
            // per tick, so 25,000 ticks read as 2.5 ms.
            _millis = 1000.0 / freq;
        }

        /// <summary>
        /// Windows kernel32 entry points, so the timer works only on Windows.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("Kernel32.dll")]
        private static extern bool QueryPerformanceCounter(out long lpPerformanceCount);

        [System.Runtime.InteropServices.DllImport("Kernel32.dll")]
        private static extern bool QueryPerformanceFrequency(out long lpFrequency);

        private List<long> TimeCountList
        {
            get { return _ticksList; }
        }

        public double AverageTime
        {
            get
            {
                // Before any Stop this computes 0 divided by 0 and returns NaN.
                return _ticks * _millis / _iterations;
            }
        }

        public double TotalTime
        {
            get
            {
                return _ticks * _millis;
            }
        }

        /// <summary>
        /// Before any Stop these use the sentinels set by Reset, so MaxTime is a huge negative
        /// value and MinTime a huge positive one.
        /// </summary>
        public double MaxTime
        {
            get { return _maxTicks * _millis; }
        }

        public double MinTime
        {
            get { return _minTicks * _millis; }
        }

        /// <summary>
        /// Throws ArgumentOutOfRangeException when no Stop has run since the last Start, because
        /// the list is empty.
        /// </summary>
        public double LastTime
        {
            get
            {
                return _ticksList[_ticksList.Count - 1] * _millis;
            }
        }
        /// <summary>
        /// Resets every total before reading the counter, so each Start begins a new series.
        /// Several Stops after one Start all measure from that start: Stops at 2 ms and 5 ms record
        /// 2 and 5 ms, not 2 and 3.
        /// </summary>
        public void Start()
        {
            Reset();
            QueryPerformanceCounter(out _startCount);
        }

        public void Stop()
        {
            AddCount();
        }

        public void Reset()
        {
            _ticks = 0;
            _iterations = 0;
            _ticksList.Clear();
            _maxTicks = long.MinValue;
            _minTicks = long.MaxValue;
        }

        private void AddCount()
        {
            long count;

            QueryPerformanceCounter(out count);
            // Converts the absolute counter reading into ticks elapsed since Start.
            count -= _startCount;
            _ticks += count;
            _ticksList.Add(count);
            if (count < _minTicks)
            {
                _minTicks = count;
            }
            if (count > _maxTicks)
            {
                _maxTicks = count;
            }
            _iterations++;
        }
    }

	//------------------------------------------------------------------------
	/// <summary>
	/// Class holding all grouped info collected necessary to determine and report on usage
	/// </summary>
	//------------------------------------------------------------------------
	internal class UsageData
	{
		private string m_userId = string.Empty;
		private string m_os = string.Empty;
		/// <summary>
		/// MinValue marks a start time not yet stamped, which FixupTimes checks for.
		/// </summary>
		private DateTime m_startTime = DateTime.MinValue;
		private DateTime m_endTime = DateTime.MinValue;

		internal ArrayList m_featureCountArrayList;
		internal Hashtable m_hashtable;
		internal string m_id;
		/// <summary>
		/// Shared end time given to records opened by StartFeatureSessionEnd. The default branch of
		/// StartFeature finds open records by comparing against it.
		/// </summary>
		internal static DateTime s_sessionEnd;
		internal APA m_license;
		internal string m_associatedLicenseId = string.Empty;

		/// <summary> initializes our ArrayList and Hashtable members and sets OS, system
		/// and calling application info
		/// </summary>
		public UsageData()
		{
			Init();
		}


		public ArrayList FeatureCounts
		{
			get
			{
				return m_featureCountArrayList;
			}
		}

		public string Id
		{
			get
			{
				return m_id;
			}
		}

		public string UserId
		{
			get
			{
				return m_userId;
			}

			set
			{
				m_userId = value;
			}
		}

		public string OS
		{
			get
			{
				return m_os;
			}

			set
			{
				m_os = value;
			}
		}


		public DateTime StartTime
		{
			get
			{
				return m_startTime;
			}

			set
			{
				m_startTime = value;
			}
		}


		public DateTime EndTime
		{
			get
			{
				return m_endTime;
			}

			set
			{
				m_endTime = value;
			} 
		}


		public int SystemMemory
		{
			get
			{
				return m_sysMem;
			}
			set
			{
				m_sysMem = value;
			}
		}

		public string ScreenResolution
		{
			get
			{
				return m_screenResolution;
			}
			set
			{
				m_screenResolution = value;
			}
		}


		public string AppName
		{
			get
			{
				return m_appName;
			}
			set
			{
				m_appName = value;
			}
		}

		public float AppVersion
		{
			get
			{
				return m_appVersion;
			}
			set
			{
				m_appVersion = value;
			}
		}

		public float CLRVersion
		{
			get
			{
				return m_CLRVersion;
			}
			set
			{
				m_CLRVersion = value;
			}
		}

	private string m_appName = string.Empty;
	private float m_appVersion = 0.0f;
	private float m_CLRVersion = 0.0f;
	private int  m_sysMem = 0;
		
		private string m_screenResolution = string.Empty;

		/// <summary>
		/// Runs from the constructor, so Load's new object also gathers local values first. Load
		/// then replaces every one of them with file values or defaults.
		/// </summary>
		private void Init()
		{
			m_featureCountArrayList = new ArrayList();
			m_hashtable = new Hashtable();

			m_os = Environment.OSVersion.ToString();
			m_userId = Environment.UserName;

			// If QVA.C returns any bytes, the stored user id is their Base64 text. Otherwise the
			// plain Environment.UserName stays.
			byte [] buffer = QVA.C( m_userId, 32771u);
			if (buffer != null && buffer.Length > 0)
			{
				m_userId = Convert.ToBase64String( buffer );
			}

			// get system info.  If it fails, we just keep the default values.
			try
			{
			    // Any failure in this block keeps the defaults. If reading the memory value fails,
			    // the resolution is not read either.
			    m_sysMem = (int)PIA.PC();

				System.Drawing.Rectangle bounds = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
			    m_screenResolution = bounds.Width + " x "
                    + bounds.Height;
			}
			catch 
			{
			}

			// calc CLR version.
			m_CLRVersion = VerCalc( Environment.Version );

			//
			// get calling appname/version
			// 
			try
			{
                // GetEntryAssembly can return null. The resulting exception is caught, and the
                // name and version stay empty and 0.
                System.Reflection.Assembly entryAssembly = System.Reflection.Assembly.GetEntryAssembly();
			    System.Reflection.AssemblyName assemblyName = entryAssembly.GetName();
				m_appName = assemblyName.Name;
				m_appVersion = VerCalc( assemblyName.Version );
			}
			catch 
			{
			}
		}

		// combines major and minor versions as a float with whole numbers continuing
		// to left of decimal and minor version increments to the right of the decimal.
		private float VerCalc( System.Version version )
		{
			// A minor version below 10 goes into the tenths, otherwise into the hundredths: 4.5
			// gives 4.5 and 4.12 gives 4.12.
			float ver = version.Major;

			if ( version.Minor < 10 )
			{
				ver += (int)version.Minor / 10.0f;
			}
			else
			{
				ver += (int)version.Minor / 100.0f;
			}
			return ver;
		}

		public IDictionary ApplicationInformation
		{
			get
			{
				return m_hashtable;
			}
		}

		//----------------------------------------------------------------------------------
		/// <summary>
		/// Save the feature usage data to an XML stream.
		/// </summary>
		/// <param name="stream">A stream in which to save the file. This can be any kind of
		/// stream that supports writing. The XML generated will be encoded with UTF-8 encoding.</param>
		/// <returns>
		/// <para>Returns false if an exception was thrown while saving the data. For example, this could
		/// happen if the stream was not writable, or the disk was full.</para>
		/// </returns>
		//----------------------------------------------------------------------------------
		public bool Save( Stream stream )
		{
			try
			{
				// Stamps EndTime with the current time before writing, so every save moves it
				// forward.
				FixupTimes();
				IVA writer = new IVA(stream);
                // UTF8Encoding(false) writes no byte-order mark.
                XmlWriter xmlWriter = new XmlTextWriter(writer, new System.Text.UTF8Encoding(false));

				xmlWriter.WriteStartElement("UsageReport");
				xmlWriter.WriteAttributeString("UserID", m_userId );
				xmlWriter.WriteAttributeString("AssociatedLicenseID", m_associatedLicenseId);
				xmlWriter.WriteAttributeString("OS", m_os);
				// Times are written as invariant-culture tick counts. Load reads them back through
				// the DateTime GetAttribute overload.
				xmlWriter.WriteAttributeString(  "StartTime", m_startTime.Ticks.ToString( System.Globalization.CultureInfo.InvariantCulture.NumberFormat ) );
				xmlWriter.WriteAttributeString(  "EndTime", m_endTime.Ticks.ToString( System.Globalization.CultureInfo.InvariantCulture.NumberFormat ) );
				xmlWriter.WriteAttributeString( "SystemMemory", m_sysMem.ToString( System.Globalization.CultureInfo.InvariantCulture.NumberFormat ));
				xmlWriter.WriteAttributeString("ScreenResolution", m_screenResolution);
				xmlWriter.WriteAttributeString("AppName", m_appName);
				xmlWriter.WriteAttributeString("AppVersion", m_appVersion.ToString( System.Globalization.CultureInfo.InvariantCulture.NumberFormat ));
				xmlWriter.WriteAttributeString("CLRVersion", m_CLRVersion.ToString( System.Globalization.CultureInfo.InvariantCulture.NumberFormat ));

				// Each application entry becomes a Data child. A null value is written as the
				// literal text {null}, which Load reads back as that text.
				foreach(DictionaryEntry appInfo in m_hashtable)
				{
					xmlWriter.WriteStartElement("Data");
					xmlWriter.WriteAttributeString("Name", appInfo.Key as string);
					xmlWriter.WriteAttributeString("Value", (appInfo.Value == null) ? "{null}" : appInfo.Value.ToString());
					xmlWriter.WriteEndElement();
				}

				foreach(FeatureUsage featureCount in m_featureCountArrayList)
				{
					xmlWriter.WriteStartElement("Feature");
					xmlWriter.WriteAttributeString("Name", featureCount.m_name);  
					xmlWriter.WriteAttributeString("StartTime", featureCount.m_startTime.Ticks.ToString( System.Globalization.CultureInfo.InvariantCulture.NumberFormat ) );
					xmlWriter.WriteAttributeString("EndTime", featureCount.m_endTime.Ticks.ToString( System.Globalization.CultureInfo.InvariantCulture.NumberFormat ) );

					if (featureCount.HasData)
					{
						foreach(DictionaryEntry data in featureCount.m_data)
						{
							// A feature data entry with a null value gets no Value attribute, and
							// Load turns the missing attribute back into null.
							string value = (data.Value != null) ? data.Value.ToString() : null;
							xmlWriter.WriteStartElement("Data");
							xmlWriter.WriteAttributeString("Name", data.Key.ToString()  ); 
							if (value != null)
							{
								xmlWriter.WriteAttributeString("Value", value);
							}
							xmlWriter.WriteEndElement();
						}
					}

					xmlWriter.WriteEndElement();

				}

				xmlWriter.WriteEndElement();
				xmlWriter.Flush();
				xmlWriter.Close();
			}
			catch 
			{
				// Any exception, from the stream or the writer, makes Save return false instead of
				// throwing.
				return false;
			}

			return true;

		}

		/// <summary>
		/// Returns null if anything throws. For example, a stream with no element leaves FirstSub
		/// null, and reading its attributes fails.
		/// </summary>
		internal static UsageData Load( Stream stream )
		{
			UsageData ua;

            try
            {
                ua = new UsageData();

                IVA reader = new IVA(stream);
                XmlReader xmlReader = new XmlTextReader(reader) { DtdProcessing = DtdProcessing.Prohibit };
                XmlComposite xComp = XmlComposite.Composite(xmlReader);
                XmlComposite composite = xComp.FirstSub;

                // Each load gets a new GUID, so loading the same stream twice gives different ids.
                ua.m_id = Guid.NewGuid().ToString("D");

                ua.m_userId = composite.GetAttribute("UserID", string.Empty);
                ua.m_associatedLicenseId = composite.GetAttribute("AssociatedLicenseID", string.Empty);
                ua.m_os = composite.GetAttribute("OS", string.Empty);
                ua.m_startTime = composite.GetAttribute("StartTime", DateTime.MinValue);
                // A missing or unreadable EndTime becomes DateTime.MaxValue, and a missing
                // CLRVersion becomes 2.0.
                ua.m_endTime = composite.GetAttribute("EndTime", DateTime.MaxValue);
                ua.m_sysMem = composite.GetAttribute("SystemMemory", (int)0);
                ua.m_screenResolution = composite.GetAttribute("ScreenResolution", string.Empty);
                ua.m_appName = composite.GetAttribute("AppName", string.Empty);
                ua.m_appVersion = composite.GetAttribute("AppVersion", (float)0.0f);
                ua.m_CLRVersion = composite.GetAttribute("CLRVersion", (float)2.0f);

                // Only direct children named Feature or Data are used; other elements are ignored.
                foreach (XmlComposite ftCount in composite.Items)
                {
                    if (ftCount.m_elementName == "Feature")
                    {
                        string name = ftCount.GetAttribute("Name", string.Empty);
                        // Feature times missing from the file default to the current UTC time at
                        // load.
                        DateTime startTime = ftCount.GetAttribute("StartTime", DateTime.UtcNow);
                        DateTime endTime = ftCount.GetAttribute("EndTime", DateTime.UtcNow);

                        FeatureUsage featureCount = new FeatureUsage(name, startTime, endTime);

                        featureCount.m_id = Guid.NewGuid().ToString("D");

                        if (ftCount.HasSubElements)
                        {
                            foreach (XmlComposite data in ftCount.Items)
                            {
                                name = data.GetAttribute("Name", (string)null);

                                if (name != null)
                                {
                                    string value = data.GetAttribute("Value", (string)null);

                                    // A later Data child with the same Name replaces an earlier
                                    // one.
                                    featureCount.Data[name] = value;
                                }
                            }
                        }

                        ua.m_featureCountArrayList.Add(featureCount);
                    }
                    else if (ftCount.m_elementName == "Data")
                    {
                        string propname = ftCount.GetAttribute("Name", string.Empty);
                        string value = ftCount.GetAttribute("Value", string.Empty);

                        if (propname != null)
                        {
                            ua.m_hashtable[propname] = value;
                        }
                    }
                }
            }
            catch 
            {
                return null;
            }

			return ua;
		}

		/// <summary>
		/// The first call fixes the start time to now, because MinValue means it was never set.
		/// Every call moves the end time to now.
		/// </summary>
		private void FixupTimes()
		{
			if (m_startTime == DateTime.MinValue)	// no features tracked yet
			{
				m_startTime = DateTime.UtcNow;
			}
			m_endTime = DateTime.UtcNow;
		}

		/// <summary>
		/// Passes RIA.C, whose switch branch adds a record with start and end both set to now.
		/// </summary>
		public FeatureUsage StartFeature( string name )
		{
			return StartFeature( name, RIA.C ); 
		}

		public FeatureUsage StartFeatureSessionEnd( string name )
		{
			return StartFeature( name, RIA.S ); 
		}

		public FeatureUsage StartFeatureOnce( string name )
		{
			return StartFeature( name, RIA.E ); 
		}

		/// <summary>
		/// The switch handles RIA.C and RIA.S only. Every other value, including the RIA.E passed
		/// by StartFeatureOnce, takes the default branch, which closes an open record of that name
		/// and adds nothing.
		/// </summary>
		internal FeatureUsage StartFeature( string name, RIA preventionString )
		{
			FeatureUsage featureCount=null;

			FixupTimes();

			DateTime dtNow = DateTime.UtcNow;

			switch (preventionString)
			{
				case RIA.C:
					featureCount = new FeatureUsage( name, dtNow, dtNow );
					m_featureCountArrayList.Add( featureCount );
					break;
				case RIA.S:
					// The end is set to the shared s_sessionEnd marker, which the default branch
					// later matches to find this record.
					featureCount = new FeatureUsage( name, dtNow, s_sessionEnd );
					m_featureCountArrayList.Add( featureCount );
					break;
				default:
					// search array for this feature - if present, record its end time
					for (int i = m_featureCountArrayList.Count - 1; i >= 0; i--)
					{
						FeatureUsage ftCount = m_featureCountArrayList[i] as FeatureUsage;

						if (ftCount.m_endTime == s_sessionEnd && ftCount.m_name == name)
						{
							// found it - record new time
							ftCount.m_endTime = dtNow;
							featureCount = ftCount;
							break;
						}
					}
					break;
			}
			return featureCount;
		}

		public APA License
		{
			get
			{
				return m_license;
			}
			// Keeps m_associatedLicenseId in step with the license. Setting null clears it to
			// empty, which Save then writes as the AssociatedLicenseID attribute.
			set
			{
				m_license = value;
				if (m_license != null)
				{
					m_associatedLicenseId = m_license.NZ.ToString();
				}
				else
				{
					m_associatedLicenseId = string.Empty;
				}
			}
		}

		public bool SendSync(string filePath)
		{
			using(FileStream fileStream = File.OpenRead(filePath))
			{
				return SendSync(fileStream);
			}
		}
		
		/// <summary>
		/// Reads Length, so the stream must support it. The whole content must arrive in one Read
		/// call; otherwise the method returns false without sending.
		/// </summary>
		public bool SendSync( Stream stream )
		{
			byte [] buffer = new byte[stream.Length];
			
			return stream.Read( buffer, 0, buffer.Length ) == buffer.Length && SendSync( buffer );
		}

		/// <summary>
		/// Counts every matching file and deletes only the ones sent successfully. An exception
		/// from sending ends the loop and propagates, with the ref counts left as far as they got.
		/// </summary>
		public void SendAllReports( string dirPath, string reportExtension, ref int successfulReports, ref int totalReportCount )
		{
			successfulReports = 0;
			totalReportCount = 0;
			if (!Directory.Exists( dirPath ))
				return;
			
			// The pattern is * plus the extension, so passing .rpt searches for *.rpt.
			string[] files = Directory.GetFiles(  dirPath, "*" + reportExtension );
			
			foreach( string file in files )
			{
				totalReportCount++;
				if ( SendSync( file ) )
				{
					successfulReports++;
					File.Delete ( file );
				}
			}
		}

		public bool SendUsageReport()
		{
			// Both checks run before anything is saved. A failed Save returns false without
			// sending.
			if (License == null)
			{
				throw new InvalidOperationException("AssociatedLicense property not set.");
			}

			if (VVA.EC(License.ET))
				throw new InvalidOperationException("CryptoLicense.LicenseServiceURL property not set.");

			MemoryStream memStream = new MemoryStream();
			
			if (Save(memStream))
			{
				byte [] buffer = memStream.ToArray();
				return SendSync( buffer );
			}

			return false;
		}

		/// <summary>
		/// Calls SendSync directly and returns its result, so it blocks until the call completes.
		/// </summary>
		public bool SendReportAsync( byte [] buffer )
		{
			return SendSync( buffer );
		}

		/// <summary>
		/// Base64 turns the binary report into text for the string-based call. The reply is parsed
		/// as a byte count that must equal the buffer length: 1,024 sent and 1,024 returned gives
		/// true, while any mismatch or non-numeric reply throws. The method never returns false.
		/// </summary>
		internal bool SendSync( byte[] buffer )
		{
			string encodedBuffer = Convert.ToBase64String( buffer );	// accomodate XML limitations

			string [] argNames = {"usageData", "settingsFilePath"};
			string [] argValues = { encodedBuffer, License.EE };

			const string methodName = "SendUsageReport";

			string returnVal = License.XP(methodName, argNames, argValues);
			

			int bytes = int.Parse( returnVal );

			if (bytes != buffer.Length)
			{
				throw new Exception( string.Format("Data send/receive mismatch. Sent: {0}, Received: {1}", buffer.Length, bytes));
			}
			
			return true;
		}
	}
}
