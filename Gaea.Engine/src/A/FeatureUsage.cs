/*
 * Holds one named usage record with start and end times and an optional key/value table. The table
 * is created only on first access through Data, so HasData can tell an untouched record from one
 * that holds entries.
 */
using System;
using System.Collections;

namespace A
{
    class FeatureUsage
    {
        internal string id;

        internal DateTime startTime;

        internal DateTime endTime;

        internal string name;

        internal Hashtable data;

        internal FeatureUsage(string name, DateTime startTime, DateTime endTime)
        {
            this.name = name;
            this.startTime = startTime;
            this.endTime = endTime;
        }

        public string Id => id;

        public DateTime StartTime => startTime;

        public DateTime EndTime => endTime;

        public string Name => name;

        public IDictionary Data
        {
            get
            {
                if (data == null)
                {
                    data = new Hashtable();
                }
                return data;
            }
        }

        /// <summary>
        /// Checking the field directly avoids allocating a table just to test whether it is empty.
        /// </summary>
        internal bool HasData => data != null && data.Count > 0;
    }
}
