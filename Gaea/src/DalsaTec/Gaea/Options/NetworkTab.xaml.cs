/*
 * Edits the network job folder, the network port and the list of known workers, which the text box
 * shows one address:port entry per line. LoadSettings also makes sure that User.Current.Network
 * exists. SaveSettings relies on this because it writes the port and the worker list without null
 * checks, so LoadSettings has to run first.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace DalsaTec.Gaea.Options;

public partial class NetworkTab : UserControl, IOptionsTab
{
    public NetworkTab()
    {
        InitializeComponent();
    }

    public void LoadSettings()
    {
        fbcJobs.SelectedItem = User.Current.Locations?.NetworkJobs;
        // When there is no Network object yet, the port box shows 35771.
        numPort.Value = User.Current.Network?.Port ?? 35771;
        LoadIPs();
    }

    private void LoadIPs()
    {
        List<string> knownWorkers = User.Current.Network?.KnownWorkers;

        // A missing worker list leaves the text box as it is. The ??= creates a Network object
        // only when Network itself is null.
        if (knownWorkers == null)
        {
            User.Current.Network ??= new();
            return;
        }

        StringBuilder output = new();
        foreach (string ip in knownWorkers)
        {
            output.AppendLine(ip);
        }

        txtNetworkWorkers.Text = output.ToString();
    }

    public void SaveSettings()
    {
        User.Current.Locations.NetworkJobs = fbcJobs.SelectedItem;
        User.Current.Network.Port = numPort.Value;
        SaveIPs();
    }

    private void SaveIPs()
    {
        string[] inputString = txtNetworkWorkers.Text.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        List<string> cleanWorkers = [];

        StringBuilder badWorkers = new();
        foreach (string worker in inputString)
        {
            // Separate out the address and port.
            string[] segments = worker.Split(':');

            // Test that it actually looks like an IP address. Poor man's validation.
            if (segments.Length == 2 && IPAddress.TryParse(segments[0], out _) && int.TryParse(segments[1], out _))
            {
                cleanWorkers.Add(worker);
            }
            else
            {
                badWorkers.AppendLine(worker);
            }
        }

        if (badWorkers.Length > 0)
        {
            MboxService.MBox(this, string.Format(Gaea.Resources.Localization.Messages.Network_InvalidWorkers_Msg, badWorkers), "Gaea");
        }

        // Rejected entries are reported and then dropped, so the saved list holds only the entries
        // that passed.
        User.Current.Network.KnownWorkers = cleanWorkers;
    }

    public void ResetDefaults()
    {
    }
}
