/*
 * Runs the support ticket window. On load it fills the transaction label from the second line of a
 * data file and the e-mail box from a saved file, then shows or hides the details panel to match
 * its checkbox. OK checks the subject, details and e-mail in that order, stops at the first
 * failure, saves the e-mail and then passes the details to CrashCommentValidator. The log button
 * opens PackageViewer with the public path and zip fields, which this class never sets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;

namespace Weltevel.Diagnostics
{
	public partial class Ticket : Window
	{
		public string zip;
		public string path;
		public string TransactionId;
		public Ticket()
		{
			InitializeComponent();
			Loaded += Window_Loaded;
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			try
			{
				string[] lines = File.ReadAllLines(Paths.Data + Il2CppUnity.JPOU);
				// A one-line file leaves TransactionId null and the label empty. A missing file,
				// or a decrypted id shorter than four characters that makes Substring throw, lands
				// in the catch and takes the fallback value.
				if (lines.Length > 1)
				{
					TransactionId = Simcrypt.Decrypt(lines[1]);
					lblTxn.Text = Il2CppUnity.RNKX + TransactionId.Substring(0, 4) + Il2CppUnity.NUIO;
				}
			}
			catch (Exception)
			{
				TransactionId = Il2CppUnity.IKYD;
			}
			try
			{
				if (File.Exists(Paths.Data + Il2CppUnity.QWBZ))
				{
					txtEmail.Text = File.ReadAllText(Paths.Data + Il2CppUnity.QWBZ);
				}
			}
			catch (Exception) { }
			
			// Called with null arguments to apply the checkbox's starting state; the handler never
			// reads sender or e.
			checkBox1_Checked(null, null);
		}   

		private void btnOK_Click(object sender, RoutedEventArgs e)
		{
			
			if (string.IsNullOrWhiteSpace(txtSubject.Text))
			{
				MessageBox.Show(Il2CppUnity.ZAEX, Il2CppUnity.QERZ, MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}

			if (string.IsNullOrWhiteSpace(txtDetails.Text))
			{
				MessageBox.Show(Il2CppUnity.ILNQ, Il2CppUnity.QERZ, MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}
			
			
			if (string.IsNullOrWhiteSpace(txtEmail.Text) || !txtEmail.Text.Contains(Il2CppUnity.WVAK))
			{
				MessageBox.Show(Il2CppUnity.JICO, Il2CppUnity.QERZ, MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}

			// Saved before the details are validated, so the address is kept even when the report
			// is then rejected.
			File.WriteAllText(Paths.Data + Il2CppUnity.IMHA, txtEmail.Text);

			var verdict = CrashCommentValidator.Evaluate(txtDetails.Text);
			if (!verdict.IsAccepted)
			{
				
				var reasonsText = string.Join(Il2CppUnity.NGQH, verdict.Reasons);
				// Reasons are joined with one separator constant; a Warn verdict shows a warning
				// icon, and every other rejection shows an error icon.
				MessageBox.Show(
					Il2CppUnity.UYLP + reasonsText,
					Il2CppUnity.QERZ,
					MessageBoxButton.OK,
					
					verdict.Verdict == CommentVerdict.Warn ? MessageBoxImage.Warning : MessageBoxImage.Error
				);
				return;
			}
			
		}   

		private void lnkLog_Click(object sender, RoutedEventArgs e)
		{
			var Logs = new PackageViewer() { Path = path, Package = zip, Owner = this };
			Logs.ShowDialog();
		}

		private void rdoPriority4_Checked(object sender, RoutedEventArgs e)
		{
			if (rdoPriority4.IsChecked.GetValueOrDefault())
			{
				
				MessageBoxResult mdRes = MessageBox.Show(
				Il2CppUnity.YQXN,
				Il2CppUnity.CDIS,
				MessageBoxButton.YesNo,
				MessageBoxImage.Warning);

				if (mdRes == MessageBoxResult.No)
				{
					
					// Declining moves the choice to priority 2, and because the buttons share one
					// panel and so one group, this unchecks priority 4.
					rdoPriority2.IsChecked = true;
				}
			}            
		}

		private void checkBox1_Checked(object sender, RoutedEventArgs e)
		{
			AdditionalDetails.Visibility = checkBox1.IsChecked.GetValueOrDefault() ? Visibility.Visible : Visibility.Collapsed;
		}

		private void btnCancel_Click(object sender, RoutedEventArgs e)
		{
			MessageBoxResult mdResult = MessageBox.Show(
				Il2CppUnity.DEXC,
				Il2CppUnity.IHUK,
				MessageBoxButton.YesNo,
				MessageBoxImage.Warning);

			if (mdResult == MessageBoxResult.No)
				return;

			Close();
		}    
	}
}
