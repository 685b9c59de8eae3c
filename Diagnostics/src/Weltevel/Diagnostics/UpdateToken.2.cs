/*
 * Carries one update's details: release date, version, release type, size, download URL, notes,
 * button text, exe and zip hashes, and descriptions, all as plain get/set properties.
 */
namespace Weltevel.Diagnostics;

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
