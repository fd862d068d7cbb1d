/*
 * Two modal WinForms dialogs and a drawing helper. TemplateDataDialog builds one labelled text box
 * per TemplateField and shows placeholders as grey text. On Generate it copies the trimmed values
 * into CollectedData, blanking any box that still holds its placeholder. BuildDataBlock then turns
 * the non-blank values into a labelled text block in field order. LicenseDialog mirrors
 * LicenseManager.Current: RefreshUI pushes that state into the controls after construction, after
 * a background online check, and after activation or deactivation, and the token bar reads the
 * same state when it paints. GraphicsExtensions supplies the rounded border used by the promo
 * panel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DeepSeekWordAddIn
{
    // ════════════════════════════════════════════════════════════════════════════
    //  TemplateDataDialog
    //  Ditampilkan setelah user pilih template tapi sebelum AI generate.
    //  Mengumpulkan data dari user dan inject ke prompt.
    // ════════════════════════════════════════════════════════════════════════════
    public class TemplateDataDialog : Form
    {
        /// <summary>
        /// Field definitions in caller order; they set the layout order, the output order of
        /// BuildDataBlock, and the placeholder lookup on Generate.
        /// </summary>
        private readonly List<TemplateField> _fields;
        private Panel _scrollPanel;
        private Button _btnGenerate;
        private Button _btnCancel;

        /// <summary>
        /// Stays empty until Generate is clicked, so after Cancel BuildDataBlock returns an empty
        /// string.
        /// </summary>
        public Dictionary<string, string> CollectedData { get; private set; }

        /// <summary>
        /// Keyed by TemplateField.Key; if two fields share a key, the later box overwrites the
        /// earlier entry, so only that box's text is collected.
        /// </summary>
        private readonly Dictionary<string, TextBox> _textBoxes
            = new Dictionary<string, TextBox>();

        /// <summary>
        /// The field list is enumerated during InitUI, so it must not be null; an empty list gives
        /// a dialog with just the header and buttons.
        /// </summary>
        public TemplateDataDialog(string templateName, List<TemplateField> fields)
        {
            _fields = fields;
            CollectedData = new Dictionary<string, string>();
            InitUI(templateName);
        }

        private void InitUI(string templateName)
        {
            Text            = "📝 Isi Data — " + templateName;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition   = FormStartPosition.CenterParent;
            MaximizeBox     = false;
            MinimizeBox     = false;
            BackColor       = Color.FromArgb(248, 249, 252);
            Font            = new Font("Segoe UI", 9f);

            // innerW = 460 - 2*20 - 16 = 404, so a box starting at x 20 ends at 424, inside the
            // 444-wide scroll panel.
            int W = 460;
            int PAD = 20;
            int innerW = W - PAD * 2 - 16;

            // ── Header ─────────────────────────────────────────────────────
            var header = new Panel { Dock = DockStyle.Top, Height = 60 };
            // The gradient is repainted over the whole header on every Paint, so it follows any
            // resize of the docked panel.
            header.Paint += (s, e) =>
            {
                using (var br = new System.Drawing.Drawing2D.LinearGradientBrush(
                    header.ClientRectangle,
                    Color.FromArgb(30, 60, 140),
                    Color.FromArgb(20, 40, 100),
                    System.Drawing.Drawing2D.LinearGradientMode.Horizontal))
                    e.Graphics.FillRectangle(br, header.ClientRectangle);
            };

            var lblTitle = new Label
            {
                Text      = "📝 Lengkapi Data Dokumen",
                Font      = new Font("Segoe UI", 12, FontStyle.Bold),
                ForeColor = Color.White,
                Location  = new Point(PAD, 10),
                AutoSize  = true,
            };
            var lblSub = new Label
            {
                Text      = "Data ini akan dimasukkan langsung ke dalam dokumen yang digenerate AI.",
                Font      = new Font("Segoe UI", 8),
                ForeColor = Color.FromArgb(180, 200, 240),
                Location  = new Point(PAD, 34),
                Size      = new Size(innerW, 18),
            };
            header.Controls.AddRange(new Control[] { lblTitle, lblSub });
            Controls.Add(header);

            // ── Hitung tinggi panel scroll ──────────────────────────────────
            int totalH = 0;
            // A height estimate of 90 px per multiline field and 58 per single-line field; two
            // single-line fields and one multiline give 58+58+90+10 = 216.
            foreach (var f in _fields)
                totalH += f.IsMultiline ? 90 : 58;
            totalH += 10;

            // The scroll panel never exceeds 380 px; eight single-line fields need 8*58+10 = 474,
            // so they get 380 px and AutoScroll handles the rest.
            int scrollH = Math.Min(totalH, 380);

            // Positioned absolutely at y 60, directly under the 60-px header, rather than docked.
            _scrollPanel = new Panel
            {
                Location   = new Point(0, 60),
                Size       = new Size(W - 16, scrollH),
                AutoScroll = true,
                BackColor  = Color.FromArgb(248, 249, 252),
            };
            Controls.Add(_scrollPanel);

            // Running vertical position inside the scroll panel, independent of the totalH
            // estimate above.
            int y = 10;
            foreach (var field in _fields)
            {
                // Label
                var lbl = new Label
                {
                    Text      = field.Label + ":",
                    Font      = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                    ForeColor = Color.FromArgb(50, 60, 90),
                    Location  = new Point(PAD, y),
                    AutoSize  = true,
                };
                _scrollPanel.Controls.Add(lbl);
                y += 20;

                // TextBox
                var txt = new TextBox
                {
                    Location    = new Point(PAD, y),
                    Size        = new Size(innerW, field.IsMultiline ? 50 : 24),
                    Multiline   = field.IsMultiline,
                    Font        = new Font("Segoe UI", 9f),
                    BorderStyle = BorderStyle.FixedSingle,
                    BackColor   = Color.White,
                };

                // Set placeholder warna abu
                if (!string.IsNullOrEmpty(field.Placeholder))
                {
                    // The placeholder becomes the real Text, so an untouched box still equals
                    // field.Placeholder when Generate compares against it.
                    txt.Text      = field.Placeholder;
                    txt.ForeColor = Color.Gray;

                    // Clears only when the text is still exactly the placeholder, so text the user
                    // typed is kept on re-entry.
                    txt.Enter += (s, ev) =>
                    {
                        if (txt.Text == field.Placeholder)
                        {
                            txt.Text      = "";
                            txt.ForeColor = Color.Black;
                        }
                    };
                    // A box left empty or all whitespace gets the placeholder back; a box whose
                    // text the user set to the placeholder itself is then treated as blank on
                    // Generate.
                    txt.Leave += (s, ev) =>
                    {
                        if (string.IsNullOrWhiteSpace(txt.Text))
                        {
                            txt.Text      = field.Placeholder;
                            txt.ForeColor = Color.Gray;
                        }
                    };
                }

                _scrollPanel.Controls.Add(txt);
                // This map, not the panel's control list, is what the Generate handler reads.
                _textBoxes[field.Key] = txt;

                // Adds the box height plus 14 px of gap; with the 20 px label step, a single-line
                // field advances 58 and a multiline one 84.
                y += (field.IsMultiline ? 50 : 24) + 14;
            }

            // ── Tombol ─────────────────────────────────────────────────────
            int footerY = 60 + scrollH + 12;

            _btnGenerate = new Button
            {
                Text      = "🚀  Generate Dokumen",
                Location  = new Point(PAD, footerY),
                Size      = new Size(200, 34),
                FlatStyle = FlatStyle.Flat,
                Font      = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = Color.FromArgb(30, 100, 220),
                Cursor    = Cursors.Hand,
            };
            _btnGenerate.FlatAppearance.BorderSize = 0;
            // Reads every box into CollectedData, then closes with OK so that ShowDialog reports
            // the user confirmed.
            _btnGenerate.Click += (s, e) =>
            {
                // Kumpulkan data dari setiap textbox
                foreach (var kvp in _textBoxes)
                {
                    // Leading and trailing spaces are dropped before the placeholder check and
                    // before storing.
                    string val = kvp.Value.Text.Trim();
                    // Abaikan placeholder
                    var field = _fields.Find(x => x.Key == kvp.Key);
                    if (field != null && val == field.Placeholder)
                        val = "";
                    CollectedData[kvp.Key] = val;
                }
                // DialogResult must be set before Close so that ShowDialog returns OK rather than
                // Cancel.
                DialogResult = DialogResult.OK;
                Close();
            };

            _btnCancel = new Button
            {
                Text      = "Batal",
                Location  = new Point(PAD + 210, footerY),
                Size      = new Size(100, 34),
                FlatStyle = FlatStyle.Flat,
                Font      = new Font("Segoe UI", 9f),
                ForeColor = Color.FromArgb(100, 110, 140),
                Cursor    = Cursors.Hand,
            };
            _btnCancel.FlatAppearance.BorderColor = Color.FromArgb(200, 205, 220);
            // Cancel leaves CollectedData empty.
            _btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };

            Controls.AddRange(new Control[] { _btnGenerate, _btnCancel });
            // Height covers the footer y plus the 34-px buttons and a 16-px bottom margin.
            ClientSize = new Size(W, footerY + 50);
        }

        /// <summary>
        /// Bangun string data block yang akan di-prepend ke message user sebelum generate.
        /// </summary>
        public string BuildDataBlock()
        {
            // An empty string is returned after Cancel, so prepending the result to a message
            // changes nothing.
            if (CollectedData == null || CollectedData.Count == 0)
                return "";

            var sb = new StringBuilder();
            // The leading blank lines separate the block from whatever message text comes before
            // it.
            sb.AppendLine("\n\n=== DATA PENULIS / DOKUMEN ===");
            // Walks _fields rather than CollectedData, so lines follow field order and use each
            // field's Label; blank values produce no line.
            foreach (var field in _fields)
            {
                string val = CollectedData.ContainsKey(field.Key)
                    ? CollectedData[field.Key] : "";
                if (!string.IsNullOrWhiteSpace(val))
                    sb.AppendLine(field.Label + ": " + val);
            }
            // The closing instruction is appended whenever any data was collected, even if every
            // value turned out blank.
            sb.AppendLine("=== GUNAKAN DATA DI ATAS DALAM DOKUMEN. Jangan gunakan placeholder [nama], [NIM], dsb. ===");
            return sb.ToString();
        }
    }
}


namespace DeepSeekWordAddIn
{
    /// <summary>
    /// Has no license state of its own; every view is rebuilt from LicenseManager.Current, so
    /// RefreshUI must run after any change to that state.
    /// </summary>
    public class LicenseDialog : Form
    {
        private const string WhatsAppUrl =
            "https://wa.me/620000000000?text=Halo%2C%20saya%20mau%20beli%20token%20NorveTo%20Academic!";

        /// <summary>
        /// Opened through the shell by the buy link below.
        /// </summary>
        private const string BuyUrl = "https://www.shop.example/#pricing";

        // ── Controls ──────────────────────────────────────────────────────
        private Panel       _headerPanel;
        private Label       _lblTitle;
        private Label       _lblSubtitle;
        private Label       _lblTierBadge;
        private Panel       _bodyPanel;
        private Label       _lblStatus;
        private Label       _lblTokenDisplay;
        private Panel       _tokenBarPanel;
        private Label       _lblKeyTitle;
        private TextBox     _txtKey;
        private Button      _btnActivate;
        private Button      _btnDeactivate;
        private Panel       _promoPanel;
        private Button      _btnClose;

        // ══════════════════════════════════════════════════════════════════
        //  Constructor
        // ══════════════════════════════════════════════════════════════════
        public LicenseDialog()
        {
            // The controls must exist before RefreshUI writes to them. When a key is already
            // stored, the constructor also starts an online check without awaiting it.
            InitializeComponent();
            RefreshUI();

            // Validasi ke server di background kalau sudah ada key
            if (LicenseManager.Current.HasKey)
                _ = LoadOnlineTokensAsync();
        }

        /// <summary>
        /// Refreshes the view once the server check finishes; the constructor discards the returned
        /// task.
        /// </summary>
        private async Task LoadOnlineTokensAsync()
        {
            await LicenseManager.ValidateOnlineAsync();
            // The await can finish before the handle exists or after the dialog is closed. The
            // check skips those cases, and BeginInvoke moves RefreshUI back onto the UI thread.
            if (IsHandleCreated && !IsDisposed)
                BeginInvoke((Action)RefreshUI);
        }

        // ══════════════════════════════════════════════════════════════════
        //  InitializeComponent
        // ══════════════════════════════════════════════════════════════════
        private void InitializeComponent()
        {
            Text            = "NorveTo Academic — Lisensi Token";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition   = FormStartPosition.CenterParent;
            MaximizeBox     = false;
            MinimizeBox     = false;
            ClientSize      = new Size(450, 560);
            BackColor       = Color.FromArgb(10, 12, 22);
            Font            = new Font("Segoe UI", 9f);
            AutoScaleMode   = AutoScaleMode.Dpi;

            // ── Header ────────────────────────────────────────────────
            _headerPanel       = new Panel { Dock = DockStyle.Top, Height = 90, BackColor = Color.Transparent };
            _headerPanel.Paint += HeaderPanel_Paint;

            _lblTitle = new Label
            {
                Text      = "NorveTo Academic",
                Font      = new Font("Segoe UI", 15, FontStyle.Bold),
                ForeColor = Color.White,
                AutoSize  = true,
                Location  = new Point(20, 14),
            };
            _lblSubtitle = new Label
            {
                Text      = "AI Academic Assistant — Token License",
                Font      = new Font("Segoe UI", 8.5f),
                ForeColor = Color.FromArgb(148, 163, 184),
                AutoSize  = true,
                Location  = new Point(22, 46),
            };
            _lblTierBadge = new Label
            {
                Font      = new Font("Segoe UI", 8, FontStyle.Bold),
                AutoSize  = false,
                Size      = new Size(70, 22),
                TextAlign = ContentAlignment.MiddleCenter,
                Location  = new Point(360, 16),
                BackColor = Color.FromArgb(30, 58, 138),
                ForeColor = Color.FromArgb(186, 230, 253),
            };
            _lblTierBadge.Paint += (s, e) =>
            {
                var rect = new Rectangle(0, 0, _lblTierBadge.Width - 1, _lblTierBadge.Height - 1);
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using (var b = new SolidBrush(Color.FromArgb(30, 58, 138)))
                using (var path = new System.Drawing.Drawing2D.GraphicsPath())
                {
                    int r = 10;
                    path.AddArc(rect.X, rect.Y, r * 2, r * 2, 180, 90);
                    path.AddArc(rect.Right - r * 2, rect.Y, r * 2, r * 2, 270, 90);
                    path.AddArc(rect.Right - r * 2, rect.Bottom - r * 2, r * 2, r * 2, 0, 90);
                    path.AddArc(rect.X, rect.Bottom - r * 2, r * 2, r * 2, 90, 90);
                    path.CloseFigure();
                    e.Graphics.FillPath(b, path);
                    using (var p = new Pen(Color.FromArgb(59, 130, 246), 1f))
                        e.Graphics.DrawPath(p, path);
                }
                TextRenderer.DrawText(e.Graphics, _lblTierBadge.Text, _lblTierBadge.Font, rect,
                    Color.FromArgb(186, 230, 253),
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            };

            _headerPanel.Controls.AddRange(new Control[]
            {
                _lblTitle, _lblSubtitle, _lblTierBadge,
            });
            Controls.Add(_headerPanel);

            // ── Body ──────────────────────────────────────────────────
            _bodyPanel = new Panel
            {
                Dock      = DockStyle.Fill,
                BackColor = Color.FromArgb(14, 18, 36),
            };
            Controls.Add(_bodyPanel);
            _bodyPanel.BringToFront();

            int y = 20;

            // Status
            _lblStatus = new Label
            {
                Location  = new Point(20, y),
                Size      = new Size(410, 22),
                Font      = new Font("Segoe UI", 9f, FontStyle.Italic),
                ForeColor = Color.FromArgb(100, 180, 255),
                TextAlign = ContentAlignment.MiddleLeft,
            };
            y += 26;

            // Token display (angka besar)
            _lblTokenDisplay = new Label
            {
                Location  = new Point(20, y),
                Size      = new Size(300, 42),
                Font      = new Font("Segoe UI", 28, FontStyle.Bold),
                ForeColor = Color.FromArgb(56, 189, 248),
                TextAlign = ContentAlignment.MiddleLeft,
            };
            y += 46;

            // Token bar
            _tokenBarPanel = new Panel
            {
                Location  = new Point(20, y),
                Size      = new Size(410, 6),
                BackColor = Color.FromArgb(22, 30, 58),
            };
            _tokenBarPanel.Paint += TokenBar_Paint;
            y += 20;

            var sep1 = MakeSeparator(y); y += 16;

            // License Key
            _lblKeyTitle = new Label
            {
                Text      = "License Key:",
                Location  = new Point(20, y),
                AutoSize  = true,
                Font      = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(148, 163, 184),
            };
            y += 22;

            _txtKey = new TextBox
            {
                Location    = new Point(20, y),
                Size        = new Size(410, 28),
                Font        = new Font("Consolas", 11f),
                BackColor   = Color.FromArgb(18, 24, 48),
                ForeColor   = Color.FromArgb(186, 230, 253),
                BorderStyle = BorderStyle.FixedSingle,
                CharacterCasing = CharacterCasing.Upper,
                MaxLength   = 30,
            };
            _txtKey.KeyUp += (s, e) => { if (e.KeyCode == Keys.Return) BtnActivate_Click(s, EventArgs.Empty); };
            y += 36;

            _btnActivate = MakeButton("Aktifkan License Key", 20, y, 200, primary: true);
            _btnActivate.Click += BtnActivate_Click;

            _btnDeactivate = MakeButton("Hapus Lisensi", 228, y, 202, primary: false);
            _btnDeactivate.Click += BtnDeactivate_Click;
            y += 44;

            var sep2 = MakeSeparator(y); y += 16;

            // Promo
            _promoPanel = new Panel
            {
                Location  = new Point(20, y),
                Size      = new Size(410, 150),
                BackColor = Color.FromArgb(22, 28, 58),
            };
            _promoPanel.Paint += PromoPanel_Paint;

            var lblPromoTitle = new Label
            {
                Text      = "BELI TOKEN — AKTIF SELAMANYA",
                Font      = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = Color.FromArgb(255, 215, 60),
                Location  = new Point(14, 12),
                Size      = new Size(382, 20),
            };

            var items = new[] {
                ("Mini",    "25 token",  "Rp 50.000",  "Rp 2.000/token"),
                ("Starter", "50 token",  "Rp 90.000",  "Rp 1.800/token"),
                ("Pro",     "150 token", "Rp 225.000", "Rp 1.500/token"),
                ("Max",     "500 token", "Rp 650.000", "Rp 1.300/token"),
            };

            int iy = 36;
            foreach (var (name, tok, price, per) in items)
            {
                var lbl = new Label
                {
                    Text      = string.Format("  {0,-8} {1,-12} {2,-14} {3}", name, tok, price, per),
                    Font      = new Font("Consolas", 8.5f),
                    ForeColor = Color.FromArgb(170, 195, 255),
                    Location  = new Point(10, iy),
                    Size      = new Size(390, 20),
                    AutoSize  = false,
                };
                _promoPanel.Controls.Add(lbl);
                iy += 22;
            }
            _promoPanel.Controls.AddRange(new Control[] { lblPromoTitle });
            y += _promoPanel.Height + 14;

            var lnkBuy = new LinkLabel
            {
                Text      = "Beli token & dapatkan license key",
                Location  = new Point(20, y),
                Size      = new Size(410, 22),
                Font      = new Font("Segoe UI", 9, FontStyle.Bold),
                LinkColor = Color.FromArgb(80, 190, 255),
                TextAlign = ContentAlignment.MiddleCenter,
            };
            lnkBuy.LinkClicked += (s, e) =>
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(BuyUrl) { UseShellExecute = true });
            y += 34;

            _btnClose = MakeButton("✕  Tutup", 165, y, 120, primary: false);
            _btnClose.Click += (s, e) => Close();

            _bodyPanel.Controls.AddRange(new Control[]
            {
                _lblStatus, _lblTokenDisplay, _tokenBarPanel,
                sep1, _lblKeyTitle, _txtKey,
                _btnActivate, _btnDeactivate,
                sep2, _promoPanel, lnkBuy, _btnClose,
            });
        }

        // ══════════════════════════════════════════════════════════════════
        //  RefreshUI
        // ══════════════════════════════════════════════════════════════════
        private void RefreshUI()
        {
            // Re-reads the shared state each call, so the view always matches the latest
            // activation, deactivation or online check.
            var info = LicenseManager.Current;

            // An IsPro license shows paid tokens and locks the key box; otherwise free-tier usage
            // is shown.
            if (info.IsPro)
            {
                _lblTierBadge.Text      = "TOKEN";
                _lblTierBadge.BackColor = Color.FromArgb(30, 100, 220);
                _lblTierBadge.ForeColor = Color.White;
                _lblStatus.Text         = "✅  License aktif" +
                    (string.IsNullOrEmpty(info.CustomerName) ? "" : "  —  Hai, " + info.CustomerName + "!");
                _lblStatus.ForeColor    = Color.FromArgb(80, 220, 140);
                _lblTokenDisplay.Text      = string.Format("{0}  token tersisa", info.TokensRemaining);
                // Above 10 shows blue, 4 to 10 amber, 3 or fewer red; for example, 5 remaining
                // shows amber.
                _lblTokenDisplay.ForeColor = info.TokensRemaining > 10 ? Color.FromArgb(80, 210, 255)
                                           : info.TokensRemaining > 3  ? Color.FromArgb(255, 200, 60)
                                           : Color.FromArgb(255, 90, 90);
                // The key box is filled and made read-only, so the active key can't be edited
                // until it is removed.
                _txtKey.Text            = info.LicenseKey;
                _txtKey.ReadOnly        = true;
                _btnActivate.Enabled    = false;
                _btnDeactivate.Enabled  = true;
                // The buy panel is shown only when fewer than 30 tokens are left.
                _promoPanel.Visible     = info.TokensRemaining < 30;
            }
            else
            {
                _lblTierBadge.Text      = "FREE";
                _lblStatus.Text         = "";
                // Shows remaining free uses against LicenseInfo.FreeTierLimit, for example 2/3
                // when FreeTierLimit is 3.
                _lblTokenDisplay.Text   = string.Format("{0}/{1}  token gratis", info.FreeRemaining, LicenseInfo.FreeTierLimit);
                _txtKey.ReadOnly        = false;
                _btnActivate.Enabled    = true;
                _btnDeactivate.Enabled  = false;
                _promoPanel.Visible     = true;
            }
            // The bar has no cached value and reads LicenseManager.Current in its Paint handler,
            // so invalidating it is enough to redraw it with the new state.
            _tokenBarPanel.Invalidate();
        }

        // ══════════════════════════════════════════════════════════════════
        //  Event Handlers
        // ══════════════════════════════════════════════════════════════════
        private async void BtnActivate_Click(object sender, EventArgs e)
        {
            // CharacterCasing.Upper has already uppercased the input and MaxLength caps it at 30
            // characters.
            string key = _txtKey.Text.Trim();
            if (string.IsNullOrEmpty(key))
            {
                Flash(_lblStatus, "⚠  Masukkan license key terlebih dahulu.", Color.FromArgb(255, 180, 50));
                return;
            }

            // The button is disabled and relabelled while the awaited activation runs, then
            // restored below whatever the outcome.
            _btnActivate.Enabled = false;
            _btnActivate.Text    = "⏳  Memvalidasi...";

            // Item1 is the success flag and Item2 the message shown on failure.
            var r = await LicenseManager.ActivateLicenseAsync(key);
            bool success = r.Item1;
            string msg   = r.Item2;

            _btnActivate.Enabled = true;
            _btnActivate.Text    = "Aktifkan License Key";

            if (success)
            {
                // The view is refreshed before the message box so the dialog behind it already
                // shows the new token count.
                RefreshUI();
                var info = LicenseManager.Current;
                MessageBox.Show(
                    "🎉 License key berhasil diaktifkan!\n\n" +
                    "Token tersisa: " + info.TokensRemaining + "\n\n" +
                    "Selamat menggunakan NorveTo Academic!",
                    "Aktivasi Berhasil",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                // The failure text stays in the status label until the next RefreshUI overwrites
                // it.
                Flash(_lblStatus, "❌  " + msg, Color.FromArgb(255, 90, 90));
            }
        }

        /// <summary>
        /// Runs only after the user confirms Yes; any other answer leaves the license untouched.
        /// </summary>
        private void BtnDeactivate_Click(object sender, EventArgs e)
        {
            var confirm = MessageBox.Show(
                "Hapus license key dari perangkat ini?\n" +
                "Token kamu tidak hilang — bisa diaktifkan lagi kapanpun.",
                "Hapus Lisensi", MessageBoxButtons.YesNo, MessageBoxIcon.Question);

            if (confirm == DialogResult.Yes)
            {
                // The key box is cleared by hand because RefreshUI's non-IsPro branch does not
                // reset _txtKey.Text.
                LicenseManager.DeactivateLicense();
                _txtKey.Text = "";
                RefreshUI();
            }
        }

        // ══════════════════════════════════════════════════════════════════
        //  Paint helpers
        // ══════════════════════════════════════════════════════════════════
        private void HeaderPanel_Paint(object sender, PaintEventArgs e)
        {
            // A diagonal gradient, then a 2-px accent line along the bottom edge at Bottom - 1 so
            // it stays inside the panel.
            var r = _headerPanel.ClientRectangle;
            using (var br = new System.Drawing.Drawing2D.LinearGradientBrush(
                r, Color.FromArgb(15, 23, 80), Color.FromArgb(6, 12, 40),
                System.Drawing.Drawing2D.LinearGradientMode.ForwardDiagonal))
                e.Graphics.FillRectangle(br, r);
            using (var p = new Pen(Color.FromArgb(59, 130, 246), 2f))
                e.Graphics.DrawLine(p, 0, r.Bottom - 1, r.Width, r.Bottom - 1);
        }

        private void TokenBar_Paint(object sender, PaintEventArgs e)
        {
            // State is read at paint time, which is why RefreshUI only needs to invalidate this
            // panel.
            var info = LicenseManager.Current;
            var r    = _tokenBarPanel.ClientRectangle;
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            using (var bg = new SolidBrush(Color.FromArgb(22, 30, 58)))
                e.Graphics.FillRectangle(bg, r);

            float fraction = 0f;
            // For Pro, the fraction is remaining over total; a total of 0 leaves it at 0 so there
            // is no division by zero. For non-Pro it is measured against FreeTierLimit, for
            // example FreeRemaining 2 gives 0.67.
            if (info.IsPro && info.TokensTotal > 0)
                fraction = (float)info.TokensRemaining / info.TokensTotal;
            else if (!info.IsPro)
                fraction = (float)info.FreeRemaining / LicenseInfo.FreeTierLimit;

            // Clamps to 0..1, so 120 remaining of a 100 total still draws a full bar.
            fraction = Math.Max(0f, Math.Min(1f, fraction));

            // At zero, only the background stays and no gradient brush is created.
            if (fraction > 0)
            {
                // Truncates toward zero; a 410-px bar at 0.25 fills 102 px.
                int fillW = (int)(r.Width * fraction);
                // Above 0.3 is blue, above 0.1 amber, otherwise red; c2 below is the matching
                // darker end of each gradient.
                Color c1 = fraction > 0.3f ? Color.FromArgb(56, 189, 248)
                         : fraction > 0.1f ? Color.FromArgb(251, 191, 36)
                         : Color.FromArgb(248, 113, 113);
                Color c2 = fraction > 0.3f ? Color.FromArgb(99, 102, 241)
                         : fraction > 0.1f ? Color.FromArgb(245, 158, 11)
                         : Color.FromArgb(239, 68, 68);

                // The brush rectangle is one pixel wider than the fill, so it keeps a nonzero
                // width even when fillW truncates to 0, which LinearGradientBrush requires.
                using (var br = new System.Drawing.Drawing2D.LinearGradientBrush(
                    new Rectangle(r.X, r.Y, fillW + 1, r.Height), c1, c2,
                    System.Drawing.Drawing2D.LinearGradientMode.Horizontal))
                    e.Graphics.FillRectangle(br, r.X, r.Y, fillW, r.Height);
            }
        }

        private void PromoPanel_Paint(object sender, PaintEventArgs e)
        {
            // Fills the whole panel, then draws a radius-10 border inset by one pixel so the right
            // and bottom edges fall inside the client area.
            var r = _promoPanel.ClientRectangle;
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (var b = new SolidBrush(Color.FromArgb(20, 28, 58)))
                e.Graphics.FillRectangle(b, r);
            using (var p = new Pen(Color.FromArgb(55, 80, 160), 1f))
                e.Graphics.DrawRoundedRectangle(p, r.X, r.Y, r.Width - 1, r.Height - 1, 10);
        }

        /// <summary>
        /// A 1-px-high coloured label serves as a horizontal rule across the 410-px content width.
        /// </summary>
        private Label MakeSeparator(int y) =>
            new Label { Location = new Point(20, y), Size = new Size(410, 1), BackColor = Color.FromArgb(40, 50, 90) };

        /// <summary>
        /// All buttons are 34 px high; the primary style is bold with a blue fill and indigo
        /// border, the other a muted grey style.
        /// </summary>
        private Button MakeButton(string text, int x, int y, int w, bool primary)
        {
            return new Button
            {
                Text      = text,
                Location  = new Point(x, y),
                Size      = new Size(w, 34),
                FlatStyle = FlatStyle.Flat,
                Font      = new Font("Segoe UI", 9f, primary ? FontStyle.Bold : FontStyle.Regular),
                ForeColor = primary ? Color.White : Color.FromArgb(148, 163, 184),
                BackColor = primary ? Color.FromArgb(37, 99, 235) : Color.FromArgb(22, 30, 58),
                Cursor    = Cursors.Hand,
                FlatAppearance = { BorderSize = 1,
                    BorderColor = primary ? Color.FromArgb(99, 102, 241) : Color.FromArgb(44, 55, 100),
                    MouseOverBackColor = primary ? Color.FromArgb(79, 70, 229) : Color.FromArgb(30, 40, 80) },
            };
        }

        /// <summary>
        /// Only sets text and colour; the message stays until RefreshUI or another Flash replaces
        /// it.
        /// </summary>
        private void Flash(Label lbl, string msg, Color c) { lbl.Text = msg; lbl.ForeColor = c; }
    }

    // ════════════════════════════════════════════════════════════════════════
    //  Graphics extension
    // ════════════════════════════════════════════════════════════════════════
    internal static class GraphicsExtensions
    {
        /// <summary>
        /// Joins four quarter arcs of diameter 2*radius clockwise from the top-left corner, and
        /// CloseFigure adds the straight sides. For a 409x149 rectangle with radius 10, the
        /// right-hand arcs start at x 389. Width and height need to be at least 2*radius for the
        /// corners not to overlap.
        /// </summary>
        public static void DrawRoundedRectangle(this Graphics g, Pen pen,
            int x, int y, int width, int height, int radius)
        {
            using (var path = new System.Drawing.Drawing2D.GraphicsPath())
            {
                path.AddArc(x, y, radius * 2, radius * 2, 180, 90);
                path.AddArc(x + width - radius * 2, y, radius * 2, radius * 2, 270, 90);
                path.AddArc(x + width - radius * 2, y + height - radius * 2, radius * 2, radius * 2, 0, 90);
                path.AddArc(x, y + height - radius * 2, radius * 2, radius * 2, 90, 90);
                path.CloseFigure();
                g.DrawPath(pen, path);
            }
        }
    }
}
