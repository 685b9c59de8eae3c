/*
 * Records one build's file, resolution, node count, result, start and end times and per-node
 * elapsed times, deriving duration and fastest and slowest entries on each read.
 */
using System.Linq;

namespace DalsaTec.Gaea.Engine.Swarm
{
	public class BuildReport
	{
		private string filename;
		private int resolution;
		private int nodeCount;
		private string result;
		private System.DateTime startTime;
		private System.DateTime endTime;
		private System.Collections.Generic.List<System.Tuple<string, System.TimeSpan>> secondsTaken = new System.Collections.Generic.List<System.Tuple<string, System.TimeSpan>>();
		public string Filename { get => filename; set => filename = value; }
		public int Resolution { get => resolution; set => resolution = value; }
		public int NodeCount { get => nodeCount; set => nodeCount = value; }
		public string Result { get => result; set => result = value; }
		public System.DateTime StartTime { get => startTime; set => startTime = value; }
		public System.DateTime EndTime { get => endTime; set => endTime = value; }
		/// <summary>
		/// Negative if EndTime was set before StartTime.
		/// </summary>
		public System.TimeSpan Duration => EndTime.Subtract(StartTime);
		public System.Collections.Generic.List<System.Tuple<string, System.TimeSpan>> SecondsTaken { get => secondsTaken; set => secondsTaken = value; }
		/// <summary>
		/// On ties the earliest entry in the list wins; an empty list gives null.
		/// </summary>
		public System.Tuple<string, System.TimeSpan> FastestNode => SecondsTaken.MinBy(x => x.Item2);
		public System.Tuple<string, System.TimeSpan> SlowestNode => SecondsTaken.MaxBy(x => x.Item2);
	}
}
