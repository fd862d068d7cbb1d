/*
 * Reads three trimmed text fields and refuses to go on if any is blank. Otherwise it calls
 * LicenseManager.ClaimFreeTokenAsync. On success it shows the returned message and closes; on
 * failure it shows that message in red and turns the claim button back on for another try.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace DeepSeekWordAddIn
{
    public partial class ClaimFreeDialog : Window
    {
        public ClaimFreeDialog()
        {
            InitializeComponent();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private async void BtnClaim_Click(object sender, RoutedEventArgs e)
        {
            string name = txtName.Text.Trim();
            string email = txtEmail.Text.Trim();
            string wa = txtWa.Text.Trim();

            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(email) || string.IsNullOrEmpty(wa))
            {
                lblStatus.Text = "Harap lengkapi semua data.";
                lblStatus.Foreground = new SolidColorBrush(Colors.Red);
                return;
            }

            // The button stays disabled while the request runs, so a second click cannot send a
            // duplicate claim.
            btnClaim.IsEnabled = false;
            btnClaim.Content = "Memproses...";
            lblStatus.Text = "Menghubungi server...";
            lblStatus.Foreground = new SolidColorBrush(Color.FromRgb(37, 99, 235));

            var result = await LicenseManager.ClaimFreeTokenAsync(name, email, wa);
            
            // Item1 is the success flag and Item2 is the message shown in either outcome.
            bool success = result.Item1;
            string msg = result.Item2;

            if (success)
            {
                MessageBox.Show(msg, "Berhasil", MessageBoxButton.OK, MessageBoxImage.Information);
                this.Close();
            }
            else
            {
                // On failure the dialog stays open with the typed values kept, so the user can
                // correct them and retry.
                lblStatus.Text = msg;
                lblStatus.Foreground = new SolidColorBrush(Colors.Red);
                btnClaim.IsEnabled = true;
                btnClaim.Content = "Klaim Sekarang";
            }
        }
    }
}
