/*
 * Support-ticket dialog. On load it decrypts the second line of Settings.dat into txn, shows its
 * first four characters, and fills the email box from UserEmail.txt. Submitting requires a
 * subject, details and an email containing "@", saves the email, then runs the details through
 * CrashCommentValidator and lists its reasons if rejected. View opens a PackageViewer on the path
 * and zip fields, which callers set before the window loads.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Security.Principal;
namespace Weltevel.Diagnostics
{
    public partial class Ticket : Window
    {
        public Ticket()
        {
            InitializeComponent();
            // The file reads run on Loaded, after InitializeComponent has built the controls they
            // fill.
            Loaded += Ticket_Loaded;
        }

        private void Ticket_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // A missing file or an undecryptable line lands in the catch, which sets txn to
                // "XXX". With one line or fewer, txn stays null and the label keeps its default
                // text.
                string[] lines = File.ReadAllLines(Paths.Data + "Settings.dat");
                if (lines.Length > 1)
                {
                    txn = Simcrypt.Decrypt(lines[1]);
                    // A decrypted value shorter than four characters makes Substring throw, which
                    // lands in the same catch.
                    lblTxn.Text = "ID: " + txn.Substring(0, 4) + "";
                }
            }
            catch (Exception ex)
            {
                txn = "XXX";
            }

            try
            {
                if (File.Exists(Paths.Data + "UserEmail.txt"))
                {
                    txtEmail.Text = File.ReadAllText(Paths.Data + "UserEmail.txt");
                }
            }
            catch (Exception ex) { }

            // Passing nulls reuses the click handler to match the AdditionalDetails panel's
            // visibility to the checkbox's initial state.
            checkBox1_Click(null, null);
        }

        public string zip;
        public string path;
        public string txn;
         
        private void SubmitTicket_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtSubject.Text))
            {
                MessageBox.Show("The Subject is required.", "New Support Ticket", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (string.IsNullOrWhiteSpace(txtDetails.Text))
            {
                MessageBox.Show("Details are required.", "New Support Ticket", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (string.IsNullOrWhiteSpace(txtEmail.Text) || !txtEmail.Text.Contains("@"))
            {
                MessageBox.Show("A valid email address is required.", "New Support Ticket", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // The email is saved before the details check, so it persists even when the details
            // are rejected.
            File.WriteAllText(Paths.Data + "UserEmail.txt", txtEmail.Text);

            var validation = CrashCommentValidator.Evaluate(txtDetails.Text);
            if (!validation.IsAccepted)
            {
                // Joining with newline-dash makes the message read as a list: two reasons A and B
                // give "- A\n- B".
                var reasons = string.Join("\n- ", validation.Reasons);
                MessageBox.Show("Please add more details before submitting:\n- " + reasons,
                    "New Support Ticket", MessageBoxButton.OK,
                    validation.Verdict == CommentVerdict.Warn ? MessageBoxImage.Warning : MessageBoxImage.Error);
                return;
            }
        }

        private void View_Click(object sender, RoutedEventArgs e)
        {
            PackageViewer v = new PackageViewer()
            {
                Path = path,
                Package = zip,
                Owner = this
            };
            v.ShowDialog();
        }

        private void rdoPriority4_Checked(object sender, RoutedEventArgs e)
        {
            if (rdoPriority4.IsChecked ?? false)
            {
                MessageBoxResult result = MessageBox.Show("It is recommended that Critical should only be selected when a first-time user is experiencing an issue on the main screen.  It is expected that a ticket with this priority will take less than 12 hours for a response.\n\nAre you sure you want to select this option?", "WARNING", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                // Answering No moves the selection back to rdoPriority2; Yes keeps the Critical
                // choice.
                if (result == MessageBoxResult.No)
                {
                    rdoPriority2.IsChecked = true;
                }
            }
        }

        private void checkBox1_Click(object sender, RoutedEventArgs e)
        {
            // A null IsChecked counts as unchecked, so the panel collapses.
            AdditionalDetails.Visibility = checkBox1.IsChecked ?? false ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("The current steps will not be saved, and the report will remain.  Do you want to cancel the ticket?", "New Support Ticket", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
                return;
            this.Close();
        }
    }
}
