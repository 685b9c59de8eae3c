/*
 * Shows and edits the network build settings: the network jobs folder, a port and a list of worker
 * addresses, one per line. LoadSettings fills the controls from Preferences.Active and makes sure
 * a NetworkBuilds object exists, which SaveSettings relies on when it writes the port and the
 * address list back. On save, only lines of the form address:port are kept, and the rest are
 * listed in a message box.
 */
using System.Net;
using System.Text;
using Gaea.UI;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.UI;
using PeldaFen;

// ReSharper disable AccessToModifiedClosure

// ReSharper disable AccessToDisposedClosure

namespace DalsaTec.Gaea.Dialogs.Options;

/// <summary>
/// Interaction logic for NetworkTab.xaml
/// </summary>
public partial class NetworkTab : IOptionsTab
{
    public NetworkTab()
    {
        this.InitializeComponent();
    }

    #region IOptionsTab Members

    public void LoadSettings()
    {
        fbcJobs.SelectedItem = Preferences.Active.Locations?.NetworkJobs;
        // Falls back to port 212 when no network build settings are stored.
        numPort.Value = Preferences.Active.NetWorkBuilds?.Port ?? 212;
        LoadIPs();
    }

    private void LoadIPs()
    {
        List<string> ips = Preferences.Active.NetWorkBuilds?.IPs;
        // With no stored list the text box is left untouched, but the settings object is created
        // so SaveSettings can write to it.
        if (ips == null)
        {
            Preferences.Active.NetWorkBuilds ??= new NetworkBuilds();
            return;
        }

        StringBuilder sb = new();
        foreach (string ip in ips)
        {
            sb.AppendLine(ip);
        }

        txtNetworkWorkers.Text = sb.ToString();
    }

    public void SaveSettings()
    {
        Preferences.Active.Locations.NetworkJobs = fbcJobs.SelectedItem;
        Preferences.Active.NetWorkBuilds.Port = (int)numPort.Value;
        SaveIPs();
    }

    private void SaveIPs()
    {
        // Empty lines, including a trailing newline, are dropped before validation.
        string[] lines = txtNetworkWorkers.Text.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries) ?? [];
        List<string> ips = [];
        StringBuilder potentialBad = new();
        foreach (string line in lines)
        {
            string[] ipAndPort = line.Split(':');
            if ((ipAndPort.Length == 2 && IPAddress.TryParse(ipAndPort[0], out IPAddress _))
                && int.TryParse(ipAndPort[1], out int _))
            {
                ips.Add(line);
            }
            else
            {
                potentialBad.AppendLine(line);
            }
        }

        if (potentialBad.Length > 0)
        {
            this.MBox($"""
                  These lines appear to be incorrect :

                  {potentialBad}
                  """, "Line Error");
        }

        // Valid lines are saved even when some were rejected, and rejected lines are not stored.
        Preferences.Active.NetWorkBuilds.IPs = ips;
    }

    public void ResetDefaults()
    {
        //NA
    }

    #endregion
}
