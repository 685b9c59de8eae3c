/*
 * Holds the details of one update release in settable properties, including version, size,
 * download address, hashes and notes, so that Newtonsoft.Json can fill them by property name.
 */
using System;
using System.Net.Http;
using System.Windows;
using Newtonsoft.Json;


namespace Weltevel.Diagnostics
{
	public class UpdateToken
	{
		public DateTime Date { get; set; }
		public Version Version { get; set; }
		public string ReleaseType { get; set; }
		public long Size { get; set; }
		public string URL { get; set; }
		public string Notes { get; set; }
		public string ButtonText { get; set; }
		public string exeHash { get; set; }
		public string zipHash { get; set; }
		public string VirusTotal { get; set; }
		public string ShortDescription { get; set; }
	}
}
