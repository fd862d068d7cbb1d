/*
 * Presents an available update and downloads the installer to a fixed file in the temp folder,
 * showing progress as it goes. When the download completes, the installer runs only if
 * WinVerifyTrust accepts its Authenticode signature. After launching it, the dialog asks Word to
 * quit so the add-in's files can be replaced; if Quit throws, the user is told to close Word by
 * hand. Errors at each stage show a message box and close the dialog.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Windows;

namespace DeepSeekWordAddIn
{
    public partial class UpdateDialog : Window
    {
        private string _downloadUrl;
        private bool _isMandatory;
        private string _tempFilePath;

        public UpdateDialog(string latestVersion, string url, string notes, bool isMandatory)
        {
            InitializeComponent();
            _downloadUrl = url;
            _isMandatory = isMandatory;

            string currentVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            lblVersion.Text = $"Versi Anda: v{currentVersion}  |  Terbaru: v{latestVersion}";
            lblNotes.Text = notes;

            // Jika mendesak (mandatory), paksa user mengupdate — sembunyikan tombol batal
            if (isMandatory)
            {
                btnCancel.Visibility = Visibility.Collapsed;
            }

            string fileName = "norveto-setup-update.exe";
            // Because the file name is fixed, each download overwrites the previous one at the
            // same temp path.
            _tempFilePath = Path.Combine(Path.GetTempPath(), fileName);
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Switches the dialog into download mode. The cancel button is disabled so the dialog
        /// cannot be dismissed through it during the transfer.
        /// </summary>
        private void btnAction_Click(object sender, RoutedEventArgs e)
        {
            // Beralih ke mode unduhan
            btnCancel.IsEnabled = false;
            lblWarning.Visibility = Visibility.Collapsed;
            lblStatus.Visibility = Visibility.Visible;
            progressBar.Visibility = Visibility.Visible;

            // Mulai unduhan
            progressBar.Value = 0;
            DownloadInstaller();
        }

        private void DownloadInstaller()
        {
            try
            {
                // The client is not disposed here because the download keeps going after this
                // method returns; the completion handler disposes it. An empty or malformed
                // _downloadUrl throws from the Uri constructor and is handled by the catch below.
                WebClient client = new WebClient();
                client.DownloadProgressChanged += WebClient_DownloadProgressChanged;
                client.DownloadFileCompleted += WebClient_DownloadFileCompleted;
                client.DownloadFileAsync(new Uri(_downloadUrl), _tempFilePath);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Gagal mengunduh update: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                Close();
            }
        }

        private void WebClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            this.Dispatcher.Invoke(() =>
            {
                progressBar.Value = e.ProgressPercentage;
                // The first division is on integers, so bytes are cut to whole kilobytes before
                // the floating divide. For example, 5,767,168 bytes becomes 5632 KB, shown as 5.50
                // MB. An unknown length of -1 truncates to 0 and shows 0.00 MB.
                double totalMB = e.TotalBytesToReceive / 1024 / 1024d;
                lblStatus.Text = $"Mengunduh... {e.ProgressPercentage}% ({e.BytesReceived / 1024 / 1024d:0.00} MB / {totalMB:0.00} MB)";
            });
        }

        private void WebClient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // Unduhan selesai atau gagal: WebClient tidak dipakai lagi
            ((WebClient)sender).Dispose();
            this.Dispatcher.Invoke(() =>
            {
                // Error is checked before Cancelled. Both outcomes close the dialog without
                // running anything.
                if (e.Error != null)
                {
                    MessageBox.Show($"Gagal mengunduh file:\n{e.Error.Message}", "Download Gagal", MessageBoxButton.OK, MessageBoxImage.Error);
                    this.Close();
                    return;
                }

                if (e.Cancelled)
                {
                    this.Close();
                    return;
                }

                lblStatus.Text = "Selesai! Aplikasi bersiap ditutup...";
                lblStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(20, 130, 60));

                // Jalankan installer EXE dan biarkan berjalan independen
                ExecuteInstaller();
            });
        }

        private void ExecuteInstaller()
        {
            try
            {
                // Hanya installer bertanda tangan digital yang sah (Authenticode) yang dijalankan
                if (!IsSignedAndTrusted(_tempFilePath))
                {
                    // A rejected file is deleted so it does not remain in the temp folder.
                    File.Delete(_tempFilePath);
                    MessageBox.Show("Installer update tidak lolos pemeriksaan tanda tangan digital dan tidak dijalankan.", "Update Gagal", MessageBoxButton.OK, MessageBoxImage.Error);
                    this.Close();
                    return;
                }

                // Launch installer file
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = _tempFilePath,
                    UseShellExecute = true
                };
                // The installer runs as its own process, so it keeps running when Word is asked to
                // quit below.
                Process.Start(startInfo);

                // Tutup Microsoft Word agar installer Setup.exe bisa menimpa file DLL-nya dengan aman tanpa locked files.
                try
                {
                    var app = Globals.ThisAddIn.Application;
                    app.Quit(Type.Missing, Type.Missing, Type.Missing);
                }
                catch
                {
                    // Jika gagal memanggil Quit, Word tidak dipaksa tutup agar dokumen yang belum disimpan tidak hilang
                    MessageBox.Show("Installer sudah berjalan. Simpan dokumen Anda, lalu tutup Microsoft Word untuk melanjutkan update.", "Update", MessageBoxButton.OK, MessageBoxImage.Information);
                    this.Close();
                }
            }
            catch (Exception ex)
            {
                // Any exception above ends up here, whether from the signature check, the delete
                // or Process.Start. The message includes the temp path so the user can start the
                // installer by hand.
                MessageBox.Show($"Gagal meluncurkan installer secara otomatis. File tersimpan di: {_tempFilePath}\nError: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                this.Close();
            }
        }

        // WinVerifyTrust (wintrust.dll) memeriksa tanda tangan Authenticode dan rantai sertifikatnya
        private static readonly Guid WintrustActionGenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        /// <summary>
        /// The managed copy of the native file-info structure. The initializer fills cbStruct with
        /// the structure's own size, and the path marshals as a Unicode string pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class WinTrustFileInfo
        {
            public int cbStruct = Marshal.SizeOf(typeof(WinTrustFileInfo));
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// Fields are marshalled in declaration order, so that order must match the native
        /// structure exactly. Fields without initializers stay zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private class WinTrustData
        {
            public int cbStruct = Marshal.SizeOf(typeof(WinTrustData));
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public int dwUIChoice = 2;      // WTD_UI_NONE
            public int fdwRevocationChecks; // WTD_REVOKE_NONE
            public int dwUnionChoice = 1;   // WTD_CHOICE_FILE
            public IntPtr pFile;
            public int dwStateAction;       // WTD_STATEACTION_IGNORE
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public int dwProvFlags;
            public int dwUIContext;
        }

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, WinTrustData pWVTData);

        /// <summary>
        /// Copies a file-info structure holding the path into unmanaged memory and points pFile at
        /// it. A zero return from WinVerifyTrust counts as a valid signature with a trusted chain;
        /// any other value returns false.
        /// </summary>
        private static bool IsSignedAndTrusted(string path)
        {
            IntPtr fileInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustFileInfo)));
            try
            {
                Marshal.StructureToPtr(new WinTrustFileInfo { pcwszFilePath = path }, fileInfo, false);
                return WinVerifyTrust(IntPtr.Zero, WintrustActionGenericVerifyV2, new WinTrustData { pFile = fileInfo }) == 0;
            }
            finally
            {
                // DestroyStructure frees the unmanaged path string that StructureToPtr allocated,
                // and only then is the block itself released.
                Marshal.DestroyStructure(fileInfo, typeof(WinTrustFileInfo));
                Marshal.FreeHGlobal(fileInfo);
            }
        }
    }
}
