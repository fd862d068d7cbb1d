/*
 * Provides a Word side panel that builds a prompt and sends it either to a local Ollama server or
 * through GeminiService, then writes the reply into the active document through DocumentFormatter.
 * The prompt is made from the chosen template's system prompt and the user's instruction, and in
 * transform mode it also includes the selected document text. On load and on refresh,
 * LoadModelsAsync asks Ollama for its model tags and asks GeminiService for its labels, then
 * rebuilds the provider and model combo boxes. The provider, mode and template combos depend on
 * each other, and _isGeminiProvider holds the current provider choice for the run handler. Every
 * run is gated by LicenseManager.Current, and an Ollama run records a token only after a reply has
 * arrived.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

// ================================================================
//  OllamaControl - Custom Action Pane Panel (tema terang)
// ================================================================
namespace DeepSeekWordAddIn
{
    /// <summary>
    /// Each instance keeps its own controls and model cache. The HttpClients and the template table
    /// are static, so all instances share them.
    /// </summary>
    public class OllamaControl : UserControl
    {

        // ── Endpoint Ollama ───────────────────────────────────────
        private const string OllamaBase = "http://localhost:11434";
        /// <summary>
        /// LoadModelsAsync reads this reply as JSON and looks for a "models" array whose items
        /// carry a "name" field.
        /// </summary>
        private const string OllamaTagsUrl = OllamaBase + "/api/tags";
        /// <summary>
        /// CallOllamaAsync posts here with stream set to false, so the whole reply comes back as
        /// one JSON object with the text in its "response" field.
        /// </summary>
        private const string OllamaGenUrl = OllamaBase + "/api/generate";

        // ── HttpClient (thread-safe, dibuat sekali) ───────────────
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        /// <summary>
        /// Generation gets its own client because a long document can take minutes, and the
        /// 10-second timeout on _http would cancel such a request. Because the client is static,
        /// its connection handling is reused across runs.
        /// </summary>
        private static readonly HttpClient _httpGen = new HttpClient { Timeout = TimeSpan.FromSeconds(300) }; // Timeout khusus generate

        // ── Layout ────────────────────────────────────────────────
        private const int PAD = 12;
        /// <summary>
        /// The control width is CW plus PAD on both sides: 280 + 2 × 12 = 304 pixels. Full-width
        /// controls start at x = PAD and span CW.
        /// </summary>
        private const int CW = 280;  // content width
        /// <summary>
        /// Height of the run and clear buttons.
        /// </summary>
        private const int ROW = 28;


        // ── Controls ─────────────────────────────────────────────
        private Label _lblHeader;
        /// <summary>
        /// Build leaves this label without text. RefreshLicenseUI sets its text and colours from
        /// the license tier.
        /// </summary>
        private Label _lblTierBadge;
        /// <summary>
        /// RefreshLicenseUI fills this label with the remaining token count and colours it by how
        /// many are left.
        /// </summary>
        private Label _lblUsageInfo;
        private Button _btnLicense;
        private Label _lblProvider;
        /// <summary>
        /// Index 0 is always the Ollama entry, and every later entry is a label from
        /// GeminiService.ModelLabels. CmbProvider_Changed treats any index above 0 as the server
        /// provider.
        /// </summary>
        private ComboBox _cmbProvider;
        private Label _lblAI;
        /// <summary>
        /// Holds either real Ollama model names or a single placeholder text. BtnRun_Click
        /// recognises the placeholders by their prefix and refuses to run with them.
        /// </summary>
        private ComboBox _cmbModel;
        private Button _btnRefresh;
        private Label _lblMode;
        /// <summary>
        /// Index 0 is transform and index 1 is generate, the same numbering as
        /// TemplateDefinition.ModeIndex.
        /// </summary>
        private ComboBox _cmbMode;
        private Label _lblTemplate;
        /// <summary>
        /// Items are added in _templates order, so SelectedIndex is used directly as an index into
        /// that array.
        /// </summary>
        private ComboBox _cmbTemplate;
        private Label _lblPrompt;
        private TextBox _txtPrompt;
        /// <summary>
        /// Shown only in transform mode. BtnRun_Click reads it only on the plain-text transform
        /// path.
        /// </summary>
        private CheckBox _chkInsert;
        /// <summary>
        /// When checked, the reply goes through DocumentFormatter.WriteFormattedDocument, which
        /// receives the template label. When unchecked, it is written as plain text.
        /// </summary>
        private CheckBox _chkFormat;
        private Button _btnRun;
        private Button _btnClear;
        private Label _lblStatus;
        /// <summary>
        /// A marquee bar that both SetBusy and SetRefreshBusy show and hide.
        /// </summary>
        private ProgressBar _progress;

        // ================================================================
        //  BASE SYSTEM PROMPT
        //  Penanda format: [H1] [H2] [H3] [BODY] [QUOTE]
        // ================================================================
        private const string BaseSystemPrompt =
            @"Kamu adalah asisten penulis akademik profesional. Selalu gunakan Bahasa Indonesia formal, baku, dan sesuai EYD. " +
            @"Saat menulis dokumen, gunakan penanda format PERSIS seperti berikut di awal setiap baris:
  [H1] → Judul dokumen atau judul bab utama
  [H2] → Sub-judul atau sub-bab
  [H3] → Sub-sub-bab
  [BODY] → Paragraf isi / penjelasan
  [QUOTE] → Kutipan atau referensi
JANGAN gunakan Markdown (**, ##, -, *). JANGAN tulis penjelasan meta atau ucapan terima kasih. Langsung mulai dokumen.";

        // ================================================================
        //  PROMPT TEMPLATES  – template yang ditargetkan untuk mahasiswa
        // ================================================================
        private static readonly TemplateDefinition[] _templates = BuildTemplates();

        /// <summary>
        /// Entry 0 is a placeholder with an empty user prompt, and the combo handlers treat index 0
        /// as "no template". Entries with ModeIndex 1 are generate templates that append a required
        /// [H1]/[H2]/[H3]/[BODY] outline to BaseSystemPrompt. Entries with ModeIndex 0 work on the
        /// selected text. The array order is the combo order, so inserting an entry shifts every
        /// later index.
        /// </summary>
        private static TemplateDefinition[] BuildTemplates()
        {
            return new[]
            {
                // ---- Placeholder default ----
                new TemplateDefinition {
                    // Its SystemPrompt is BaseSystemPrompt, so a run without a chosen template
                    // still sends the format-marker rules.
                    Label = "-- pilih template --",
                    ModeIndex = 0,
                    UserPrompt = "",
                    SystemPrompt = BaseSystemPrompt
                },

                // ============================================================
                //  SECTION 1 – MODE GENERATE: Dokumen Baru
                // ============================================================

                new TemplateDefinition {
                    Label = "📄 Makalah Ilmiah",
                    ModeIndex = 1,
                    UserPrompt = "Tulis makalah ilmiah lengkap tentang topik: ",
                    SystemPrompt =
                        BaseSystemPrompt + "\n\n" +
                        @"STRUKTUR WAJIB makalah lengkap:
[H1] JUDUL MAKALAH (kapital semua, spesifik dan deskriptif)
[BODY] Nama Penulis | Institusi | Tahun
[H2] Abstrak
[BODY] (150–250 kata, merangkum seluruh isi)
[H2] Kata Kunci
[BODY] (5-7 kata kunci relevan)
[H2] BAB I – PENDAHULUAN
[H3] 1.1 Latar Belakang
[BODY] (min. 3 paragraf: konteks umum → masalah spesifik → urgensi)
[H3] 1.2 Rumusan Masalah
[BODY] (3-5 pertanyaan penelitian spesifik)
[H3] 1.3 Tujuan Penulisan
[BODY] (tujuan umum dan khusus)
[H3] 1.4 Manfaat Penulisan
[BODY] (manfaat teoritis dan praktis)
[H2] BAB II – TINJAUAN PUSTAKA
[H3] 2.1 Landasan Teori
[BODY] (min. 4 sub-teori relevan, masing-masing 2-3 paragraf)
[H3] 2.2 Penelitian Terdahulu
[BODY] (min. 3 penelitian relevan dengan perbandingan)
[H3] 2.3 Kerangka Berpikir
[BODY] (sintesis teori dan alur logika)
[H2] BAB III – PEMBAHASAN
[H3] 3.1 – 3.4 (min. 4 sub-bab analisis mendalam, masing-masing 3+ paragraf)
[H2] BAB IV – KESIMPULAN DAN SARAN
[H3] 4.1 Kesimpulan
[H3] 4.2 Saran
[H2] DAFTAR PUSTAKA (format APA 7th edition, min. 8 sumber)
TOTAL minimal 2000 kata. Gunakan bahasa akademik formal."
                },

                new TemplateDefinition {
                    Label = "🎓 BAB Skripsi / Tesis",
                    ModeIndex = 1,
                    UserPrompt = "Tulis BAB (sebutkan nomor dan judul bab) tentang: ",
                    SystemPrompt =
                        BaseSystemPrompt + "\n\n" +
                        @"KETENTUAN BAB SKRIPSI/TESIS:
- Tulis satu bab utuh sesuai permintaan
- Min. 4 sub-bab dengan hierarki jelas
- Setiap sub-bab min. 3 paragraf substantif
- Gunakan kalimat akademik formal dan kohesif
- Sertakan sitasi dalam format (Penulis, Tahun)
- Akhiri dengan rangkuman bab
Format:
[H1] BAB [NOMOR] – [JUDUL BAB]
[H2] [Nomor]. [Judul Sub-bab]
[H3] [Nomor].[Nomor] [Judul Sub-sub-bab]
[BODY] Isi paragraf...
Tulis minimal 1500 kata."
                },

                new TemplateDefinition {
                    Label = "🔬 Laporan Praktikum",
                    ModeIndex = 1,
                    UserPrompt = "Buat laporan praktikum tentang: ",
                    SystemPrompt =
                        BaseSystemPrompt + "\n\n" +
                        @"STRUKTUR LAPORAN PRAKTIKUM LENGKAP:
[H1] LAPORAN PRAKTIKUM – [NAMA PRAKTIKUM]
[BODY] Nama: [nama] | NIM: [NIM] | Kelompok: [X]
[BODY] Program Studi: [prodi] | Tanggal: [tanggal]
[H2] I. TUJUAN PRAKTIKUM
[BODY] (spesifik, terukur)
[H2] II. LANDASAN TEORI
[BODY] (min. 4 paragraf teori mendalam dengan sitasi)
[H2] III. ALAT DAN BAHAN
[BODY] (daftar lengkap dengan spesifikasi)
[H2] IV. PROSEDUR KERJA
[BODY] (langkah terperinci, terurut)
[H2] V. HASIL PENGAMATAN
[BODY] (data dalam bentuk deskripsi tabel)
[H2] VI. PEMBAHASAN
[BODY] (analisis mendalam min. 5 paragraf: interpretasi, perbandingan teori, sumber error)
[H2] VII. KESIMPULAN
[BODY] (ringkasan temuan)
[H2] DAFTAR PUSTAKA"
                },

                new TemplateDefinition {
                    Label = "📰 Abstrak Jurnal Ilmiah",
                    ModeIndex = 1,
                    UserPrompt = "Tulis abstrak jurnal ilmiah untuk penelitian tentang: ",
                    SystemPrompt =
                        BaseSystemPrompt + "\n\n" +
                        @"KETENTUAN ABSTRAK JURNAL:
- Panjang: 200–250 kata
- Struktur IMRAD:
  Introduction → Methods → Results → Discussion
- Kata kunci: 5–7
Format output:
[H1] ABSTRAK
[BODY] (isi abstrak 200-250 kata)
[H2] Kata Kunci
[BODY] (5-7 kata kunci dipisah titik koma)
[H1] ABSTRACT (versi Bahasa Inggris)
[BODY] (terjemahan abstrak)
[H2] Keywords
[BODY] (terjemahan kata kunci)"
                },

                new TemplateDefinition {
                    Label = "📋 Proposal Penelitian",
                    ModeIndex = 1,
                    UserPrompt = "Buat proposal penelitian lengkap tentang: ",
                    SystemPrompt =
                        BaseSystemPrompt + "\n\n" +
                        @"STRUKTUR PROPOSAL PENELITIAN:
[H1] PROPOSAL PENELITIAN – [JUDUL]
[H2] A. LATAR BELAKANG
[BODY] (masalah, relevansi, urgensi – min. 4 paragraf)
[H2] B. RUMUSAN MASALAH
[BODY] (3-5 pertanyaan penelitian)
[H2] C. TUJUAN PENELITIAN
[BODY] (tujuan umum & khusus)
[H2] D. MANFAAT PENELITIAN
[H3] D.1 Manfaat Teoritis
[H3] D.2 Manfaat Praktis
[H2] E. TINJAUAN PUSTAKA
[BODY] (kajian teori & penelitian terdahulu – min. 5 paragraf)
[H2] F. METODOLOGI PENELITIAN
[H3] F.1 Jenis dan Pendekatan
[H3] F.2 Populasi dan Sampel
[H3] F.3 Teknik Pengumpulan Data
[H3] F.4 Teknik Analisis Data
[H2] G. JADWAL PENELITIAN
[BODY] (tabel jadwal 6 bulan)
[H2] H. DAFTAR PUSTAKA"
                },

                new TemplateDefinition {
                    Label = "✉ Surat Resmi",
                    ModeIndex = 1,
                    UserPrompt = "Buat surat resmi/dinas untuk keperluan: ",
                    SystemPrompt =
                        BaseSystemPrompt + "\n\n" +
                        @"FORMAT SURAT RESMI:
[H1] KOP SURAT (nama institusi, alamat, telepon)
[BODY] Nomor: [diisi]
[BODY] Perihal: [topik]
[BODY] Lampiran: -
[BODY] [Tempat], [Tanggal]
[BODY] Yth.
[BODY] [penerima]
[H2] Dengan hormat,
[BODY] (pembuka)
[BODY] (isi)
[BODY] (penutup)
[BODY] Hormat kami,
[BODY] [jabatan]
[BODY] [nama]
Bahasa sopan, formal, to-the-point."
                },

                new TemplateDefinition {
                    Label = "📝 Esai Argumentatif",
                    ModeIndex = 1,
                    UserPrompt = "Tulis esai argumentatif tentang: ",
                    SystemPrompt =
                        BaseSystemPrompt + "\n\n" +
                        @"STRUKTUR ESAI ARGUMENTATIF:
[H1] [JUDUL ESAI]
[H2] Pendahuluan
[BODY] (hook, konteks, tesis)
[H2] Argumen 1 – [judul]
[BODY] (klaim + bukti + analisis – min. 2 paragraf)
[H2] Argumen 2 – [judul]
[BODY] (klaim + bukti + analisis – min. 2 paragraf)
[H2] Argumen 3 – [judul]
[BODY] (klaim + bukti + analisis – min. 2 paragraf)
[H2] Sanggahan
[BODY] (counter-argument + bantahan)
[H2] Kesimpulan
[BODY] (penegasan tesis + implikasi + ajakan)
Tulis minimal 1000 kata. Gunakan data dan fakta credible."
                },

                new TemplateDefinition {
                    Label = "📊 Outline / Kerangka Dokumen",
                    ModeIndex = 1,
                    UserPrompt = "Buat outline/kerangka dokumen untuk: ",
                    SystemPrompt =
                        BaseSystemPrompt + "\n\n" +
                        @"Buat kerangka dokumen DETAIL dan HIERARKIS.
Setiap item: keterangan singkat + estimasi jumlah kata.
[H1] JUDUL DOKUMEN
[H2] BAB/Bagian Utama
[H3] Sub-bagian
[BODY] → Keterangan: [apa yang dibahas] (~xxx kata)"
                },

                new TemplateDefinition {
                    Label = "📑 Tinjauan Literatur",
                    ModeIndex = 1,
                    UserPrompt = "Tulis tinjauan literatur/literature review tentang: ",
                    SystemPrompt =
                        BaseSystemPrompt + "\n\n" +
                        @"STRUKTUR TINJAUAN LITERATUR:
[H1] TINJAUAN LITERATUR – [TOPIK]
[H2] 1. Pendahuluan
[BODY] (latar belakang topik, cakupan review, tujuan)
[H2] 2. Metodologi Pencarian Literatur
[BODY] (database yang digunakan, kata kunci, kriteria inklusi/eksklusi)
[H2] 3. Hasil Tinjauan
[H3] 3.1 Tema 1
[BODY] (min. 3 sumber, bandingkan temuan)
[H3] 3.2 Tema 2
[BODY] (min. 3 sumber)
[H3] 3.3 Tema 3
[BODY] (min. 3 sumber)
[H2] 4. Diskusi dan Gap Penelitian
[BODY] (sintesis temuan, identifikasi gap, arah penelitian masa depan)
[H2] 5. Kesimpulan
[H2] DAFTAR PUSTAKA
Min. 10 referensi. Format APA 7th."
                },

                new TemplateDefinition {
                    Label = "🎤 Outline Presentasi / PPT",
                    ModeIndex = 1,
                    UserPrompt = "Buat outline presentasi lengkap untuk topik: ",
                    SystemPrompt =
                        BaseSystemPrompt + "\n\n" +
                        @"STRUKTUR OUTLINE PRESENTASI (15-20 slide):
[H1] PRESENTASI: [JUDUL]
[H2] Slide 1 – Judul Presentasi
[BODY] (judul, nama, institusi, tanggal)
[H2] Slide 2 – Outline / Daftar Isi
[BODY] (daftar topik)
[H2] Slide 3-4 – Pendahuluan
[BODY] (latar belakang, rumusan masalah)
[BODY] Speaker Notes: [catatan untuk presenter]
[H2] Slide 5-8 – Isi Utama
[BODY] (poin-poin utama per slide)
[BODY] Speaker Notes: [catatan]
[H2] Slide 9-12 – Pembahasan Detail
[BODY] (analisis, data, grafik)
[H2] Slide 13-14 – Kesimpulan & Saran
[H2] Slide 15 – Daftar Pustaka
[H2] Slide 16 – Terima Kasih & Q&A
Setiap slide maks 5-6 poin. Sertakan speaker notes."
                },

                new TemplateDefinition {
                    Label = "📈 Studi Kasus",
                    ModeIndex = 1,
                    UserPrompt = "Buat analisis studi kasus tentang: ",
                    SystemPrompt =
                        BaseSystemPrompt + "\n\n" +
                        @"STRUKTUR STUDI KASUS AKADEMIK:
[H1] STUDI KASUS: [JUDUL]
[H2] 1. Ringkasan Eksekutif
[BODY] (gambaran umum kasus, 1 paragraf)
[H2] 2. Latar Belakang Kasus
[BODY] (konteks, sejarah, pihak terlibat)
[H2] 3. Identifikasi Masalah
[BODY] (masalah utama dan sampingan)
[H2] 4. Analisis
[H3] 4.1 Analisis SWOT / PESTEL
[H3] 4.2 Analisis Mendalam
[BODY] (bukti, data, teori pendukung)
[H2] 5. Alternatif Solusi
[BODY] (min. 3 alternatif dengan pro/kontra)
[H2] 6. Rekomendasi
[BODY] (solusi terpilih + justifikasi)
[H2] 7. Rencana Implementasi
[BODY] (tahapan, timeline, KPI)
[H2] 8. Kesimpulan
[H2] DAFTAR PUSTAKA"
                },

                new TemplateDefinition {
                    Label = "📜 Laporan KKN / Magang",
                    ModeIndex = 1,
                    UserPrompt = "Buat laporan KKN/magang/kerja praktik di: ",
                    SystemPrompt =
                        BaseSystemPrompt + "\n\n" +
                        @"STRUKTUR LAPORAN KKN/MAGANG:
[H1] LAPORAN KERJA PRAKTIK / KKN
[BODY] Nama: [nama] | NIM: [NIM]
[BODY] Program Studi: [prodi] | Lokasi: [lokasi]
[BODY] Periode: [tanggal mulai – selesai]
[H2] BAB I – PENDAHULUAN
[H3] 1.1 Latar Belakang
[H3] 1.2 Tujuan
[H3] 1.3 Manfaat
[H2] BAB II – PROFIL INSTANSI/LOKASI
[H3] 2.1 Sejarah
[H3] 2.2 Visi dan Misi
[H3] 2.3 Struktur Organisasi
[H2] BAB III – PELAKSANAAN KEGIATAN
[H3] 3.1 Jadwal Kegiatan
[H3] 3.2 Uraian Kegiatan
[H3] 3.3 Permasalahan dan Solusi
[H2] BAB IV – KESIMPULAN DAN SARAN
[H2] LAMPIRAN
[BODY] (daftar lampiran: surat tugas, dokumentasi, dll.)"
                },

                // ============================================================
                //  SECTION 2 – MODE TRANSFORM: Mengolah Teks yang Dipilih
                // ============================================================

                new TemplateDefinition {
                    Label = "✂ Ringkasan Terstruktur",
                    ModeIndex = 0,
                    UserPrompt = "Ringkas teks yang dipilih menjadi ringkasan terstruktur.",
                    SystemPrompt =
                        BaseSystemPrompt + "\n\n" +
                        @"Tugas: Buat RINGKASAN dari teks yang diberikan.
[H2] Ringkasan Eksekutif
[BODY] (1 paragraf inti, maks 100 kata)
[H2] Poin-Poin Utama
[BODY] Poin 1-5
[H2] Kesimpulan
[BODY] (kalimat penutup)
JANGAN tambah informasi di luar teks asli."
                },

                new TemplateDefinition {
                    Label = "✏ Perbaiki Tata Bahasa",
                    ModeIndex = 0,
                    UserPrompt = "Perbaiki tata bahasa dan ejaan teks yang dipilih.",
                    SystemPrompt =
                        BaseSystemPrompt + "\n\n" +
                        @"Tugas: Perbaiki tata bahasa, ejaan, tanda baca.
- JANGAN ubah makna
- Gunakan EYD terbaru
[H2] Teks yang Telah Diperbaiki
[BODY] (teks diperbaiki)
[H2] Catatan Perbaikan
[BODY] (ringkasan perubahan)"
                },

                new TemplateDefinition {
                    Label = "🌐 Terjemahkan → Inggris",
                    ModeIndex = 0,
                    UserPrompt = "Terjemahkan teks yang dipilih ke Bahasa Inggris akademik.",
                    SystemPrompt =
                        @"You are a professional academic translator. Translate Indonesian text into formal academic English. Preserve meaning and structure.
[H2] English Translation
[BODY] (translated text)
[H2] Glossary of Key Terms
[BODY] (Indonesian → English, 5-10 terms)"
                },

                new TemplateDefinition {
                    Label = "🔍 Analisis Kritis",
                    ModeIndex = 0,
                    UserPrompt = "Analisis teks yang dipilih secara kritis.",
                    SystemPrompt =
                        BaseSystemPrompt + "\n\n" +
                        @"Tugas: ANALISIS KRITIS teks yang diberikan.
[H2] Gambaran Umum
[H2] Kekuatan Argumen
[H2] Kelemahan dan Kesenjangan
[H2] Kajian Mendalam
[H2] Rekomendasi
Bersikap objektif dan berimbang."
                },

                new TemplateDefinition {
                    Label = "🔄 Parafrase Akademik",
                    ModeIndex = 0,
                    UserPrompt = "Parafrase teks yang dipilih dengan gaya akademik.",
                    SystemPrompt =
                        BaseSystemPrompt + "\n\n" +
                        @"Tugas: Tulis ulang (PARAFRASE) teks.
- Pertahankan ide pokok
- Kosakata & struktur BERBEDA
- Panjang 100-110% asli
[H2] Hasil Parafrase
[BODY] (teks hasil parafrase)
JANGAN tambah kata pembuka."
                },

                new TemplateDefinition {
                    Label = "🧮 Buat Daftar Pustaka",
                    ModeIndex = 0,
                    UserPrompt = "Konversi teks referensi yang dipilih ke format daftar pustaka APA 7th Edition.",
                    SystemPrompt =
                        BaseSystemPrompt + "\n\n" +
                        @"Tugas: Konversi teks yang berisi referensi/sitasi menjadi DAFTAR PUSTAKA.
Format: APA 7th Edition.
- Urutkan alfabet berdasarkan nama belakang penulis pertama
- Gunakan hanging indent (BODY untuk setiap entri)
- Jika informasi kurang, tandai [PERLU DILENGKAPI]
[H2] DAFTAR PUSTAKA
[BODY] (setiap entri satu baris)"
                }
            };
        }

        // Cached models
        private List<string> _ollamaModels = new List<string>();
        /// <summary>
        /// Set only by CmbProvider_Changed, and true whenever the provider index is above 0.
        /// BtnRun_Click uses it to pick the backend, and the fallback branch of LoadModelsAsync
        /// uses it to decide which provider to reselect.
        /// </summary>
        private bool _isGeminiProvider = false;

        // ================================================================
        //  CONSTRUCTOR
        // ================================================================
        public OllamaControl()
        {
            // Build must run first, because LoadModelsAsync writes into the combos and status
            // label that Build creates.
            Build();
            // Load is raised before the control is first shown, so the network fetch starts only
            // after the UI exists. Exceptions from the Ollama request are handled inside
            // LoadModelsAsync.
            Load += async (s, e) => await LoadModelsAsync();
        }

        // ================================================================
        //  BUILD – tema terang dan elegan
        // ================================================================
        private void Build()
        {
            // Paired with ResumeLayout(false) at the end, so adding many controls does not trigger
            // a layout pass for each one.
            SuspendLayout();

            // ---- Root background ----
            BackColor = Color.FromArgb(248, 249, 252);
            // Child controls that set no font of their own inherit this 9-point font.
            Font = new Font("Segoe UI", 9f);
            // 12 + 280 + 12 = 304 pixels.
            Width = CW + PAD * 2;

            // y is the running top coordinate. Each block is placed at y and then advances it by
            // its own height plus a gap.
            var y = PAD;

            // ================================================================
            //  HEADER (Logo + Title + Tier Badge)
            // ================================================================
            _lblHeader = new Label
            {
                Text = "🎓 IxvoVo Academic",
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                ForeColor = Color.FromArgb(25, 80, 175),
                Location = new Point(PAD, y),
                Size = new Size(220, 22)
            };

            // Placed at x = 12 + 230 = 242, just to the right of the 220-pixel header, and nudged
            // 2 pixels down to line up with the header text.
            _lblTierBadge = new Label
            {
                Font = new Font("Segoe UI", 7f, FontStyle.Bold),
                Size = new Size(50, 18),
                TextAlign = ContentAlignment.MiddleCenter,
                Location = new Point(PAD + 230, y + 2)
            };
            // Moves past the 22-pixel header row.
            y += 22;

            var lblSubtitle = new Label
            {
                Text = "AI Document Generator for Students",
                Font = new Font("Segoe UI", 7.5f, FontStyle.Italic),
                ForeColor = Color.FromArgb(120, 140, 180),
                Location = new Point(PAD, y),
                Size = new Size(CW, 16)
            };
            // Moves past the 16-pixel subtitle plus a 2-pixel gap.
            y += 18;

            // Kept at 210 pixels wide so it ends before the license button at x = 226.
            _lblUsageInfo = new Label
            {
                Font = new Font("Segoe UI", 7.5f),
                ForeColor = Color.FromArgb(200, 140, 30),
                Location = new Point(PAD, y),
                Size = new Size(210, 16)
            };

            // Its right edge is at 226 + 66 = 292, which equals PAD + CW, so it lines up with the
            // content edge. It sits 2 pixels higher than the usage label to centre against it.
            _btnLicense = new Button
            {
                Text = "🔑 Lisensi",
                Location = new Point(226, y - 2),
                Size = new Size(66, 20),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 7f, FontStyle.Bold),
                ForeColor = Color.FromArgb(50, 100, 225),
                BackColor = Color.FromArgb(229, 239, 255),
                Cursor = Cursors.Hand
            };
            _btnLicense.FlatAppearance.BorderColor = Color.FromArgb(180, 210, 245);
            // ShowDialog is modal and blocks until the dialog closes. Calling RefreshLicenseUI
            // afterwards shows any key or token change made in the dialog.
            _btnLicense.Click += (s, e) =>
            {
                using (var dlg = new LicenseDialog())
                    dlg.ShowDialog(this);
                RefreshLicenseUI();
            };

            // Moves past the usage row to the divider.
            y += 22;

            // ============================================================
            //  Divider
            // ============================================================
            var hdiv = new Label
            {
                BorderStyle = BorderStyle.Fixed3D,
                Location = new Point(PAD, y),
                Size = new Size(CW, 1),
                BackColor = Color.FromArgb(200, 210, 230)
            };
            // A small gap below the 1-pixel divider before the first combo row.
            y += 8;

            // ============================================================
            //  Provider, Model, Mode, Template...
            // ============================================================
            _lblProvider = SmallLabel("Provider", PAD, y);
            // Starts 62 pixels right of the label column, and its width CW - 64 ends 2 pixels
            // before the content edge.
            _cmbProvider = new ComboBox
            {
                Location = new Point(PAD + 62, y - 1),
                Width = CW - 64,
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.System
            };
            // The Ollama entry must stay first, because index 0 is how the rest of the code
            // recognises the Ollama provider.
            _cmbProvider.Items.Add("🦙 Ollama (Offline)");
            // Fills the server entries from whatever GeminiService.ModelLabels holds at
            // construction time. LoadModelsAsync rebuilds the list later.
            foreach (var label in GeminiService.ModelLabels)
                _cmbProvider.Items.Add(label);
            _cmbProvider.SelectedIndex = 0; // default ollama until server responds
            // Subscribed after the initial selection, so setting index 0 does not raise the
            // handler. RefreshLicenseUI at the end of Build calls the handler once instead.
            _cmbProvider.SelectedIndexChanged += CmbProvider_Changed;

            y += 34;

            _lblAI = SmallLabel("Model", PAD, y);
            int refreshW = 30;
            // Worked example: (280 - 62) - 30 - 4 = 184 pixels. The refresh button then sits at 12
            // + 62 + 184 + 4 = 262, and its right edge is 262 + 30 = 292.
            int cmbW = (CW - 62) - refreshW - 4;  // lebar dikurangi agar pas di area instruksi

            _cmbModel = new ComboBox
            {
                Location = new Point(PAD + 62, y - 1),
                Width = cmbW,
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.System
            };
            // A placeholder that BtnRun_Click rejects by its prefix until LoadModelsAsync replaces
            // it.
            _cmbModel.Items.Add("Memuat...");
            _cmbModel.SelectedIndex = 0;

            _btnRefresh = new Button
            {
                Text = "↻",
                Location = new Point(PAD + 62 + cmbW + 4, y - 1),
                Size = new Size(refreshW, 26),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10f),
                ForeColor = Color.FromArgb(25, 80, 175),
                BackColor = Color.FromArgb(229, 239, 255),
                Cursor = Cursors.Hand
            };
            _btnRefresh.FlatAppearance.BorderColor = Color.FromArgb(180, 210, 245);
            // Reruns the same load as the Load event and rebuilds both the provider and model
            // lists.
            _btnRefresh.Click += async (s, e) => await LoadModelsAsync();

            y += 34;

            _lblMode = SmallLabel("Mode", PAD, y);
            _cmbMode = new ComboBox
            {
                Location = new Point(PAD + 62, y - 1),
                Width = CW - 64,
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.System
            };
            // The item order defines the mode numbers, and BtnRun_Click treats index 1 as
            // generate.
            _cmbMode.Items.AddRange(new object[] { "🔄 Transform Teks", "✨ Generate Baru" });
            // Set before the handler is attached, so no template reset happens during
            // construction.
            _cmbMode.SelectedIndex = 0;
            _cmbMode.SelectedIndexChanged += CmbMode_Changed;

            y += 34;

            _lblTemplate = SmallLabel("Template", PAD, y);
            _cmbTemplate = new ComboBox
            {
                Location = new Point(PAD + 62, y - 1),
                Width = CW - 64,
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.System
            };
            // Adds only the labels. The full definitions are looked up by index when needed.
            foreach (var tpl in _templates)
                _cmbTemplate.Items.Add(tpl.Label);
            // Selecting the placeholder before subscribing leaves the prompt box empty at start.
            _cmbTemplate.SelectedIndex = 0;
            _cmbTemplate.SelectedIndexChanged += CmbTemplate_Changed;

            // The gap is 4 pixels larger than other rows, which leaves room for the prompt
            // caption.
            y += 38;

            _lblPrompt = SmallLabel("Instruksi / Topik", PAD, y);
            y += 20;

            _txtPrompt = new TextBox
            {
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                Location = new Point(PAD, y),
                Size = new Size(CW, 100),
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Segoe UI", 9f),
            };
            // The layout continues below the 100-pixel box plus a 6-pixel gap.
            y += _txtPrompt.Height + 6;

            _chkInsert = new CheckBox
            {
                Text = "Sisipkan setelah teks pilihan",
                Checked = true,
                Location = new Point(PAD, y),
                AutoSize = true,
                Font = new Font("Segoe UI", 8.5f)
            };
            // With AutoSize, the checkbox height is known right after construction, so it can be
            // used for the next row.
            y += _chkInsert.Height + 2;

            _chkFormat = new CheckBox
            {
                Text = "⚡ Format otomatis (Heading / Body)",
                Checked = true,
                Location = new Point(PAD, y),
                AutoSize = true,
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = Color.FromArgb(30, 120, 60)
            };
            // A larger 10-pixel gap before the button row.
            y += _chkFormat.Height + 10;

            // The width is 280 - 74 = 206 pixels, which ends at x = 218. That leaves a 4-pixel gap
            // before the clear button at 12 + 280 - 70 = 222.
            _btnRun = new Button
            {
                Text = "🚀  Jalankan AI",
                Location = new Point(PAD, y),
                Size = new Size(CW - 74, ROW),
                BackColor = Color.FromArgb(25, 95, 210),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            _btnRun.FlatAppearance.BorderSize = 0;
            _btnRun.Click += BtnRun_Click;

            _btnClear = new Button
            {
                Text = "Hapus",
                Location = new Point(PAD + CW - 70, y),
                Size = new Size(70, ROW),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 8.5f),
                Cursor = Cursors.Hand
            };
            _btnClear.FlatAppearance.BorderColor = Color.FromArgb(200, 200, 210);
            // Clears only the instruction text. The template, mode and provider choices stay as
            // they are.
            _btnClear.Click += (s, e) => _txtPrompt.Clear();

            y += 34;

            // Hidden until a run or a model load shows it.
            _progress = new ProgressBar
            {
                Style = ProgressBarStyle.Marquee,
                Location = new Point(PAD, y),
                Size = new Size(CW, 4),
                Visible = false
            };
            y += 10;

            _lblStatus = new Label
            {
                Text = "Memuat...",
                // Status texts hold a plain "&" ("... Ollama & ... server models").
                UseMnemonic = false,
                Location = new Point(PAD, y),
                Size = new Size(CW, 50),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Italic),
                ForeColor = Color.Gray
            };

            // Every control is added in one call while layout is suspended.
            Controls.AddRange(new Control[]
            {
                _lblHeader, _lblTierBadge, lblSubtitle, _lblUsageInfo, _btnLicense, hdiv,
                _lblProvider, _cmbProvider,
                _lblAI, _cmbModel, _btnRefresh,
                _lblMode, _cmbMode,
                _lblTemplate, _cmbTemplate,
                _lblPrompt, _txtPrompt,
                _chkInsert, _chkFormat, _btnRun, _btnClear,
                _progress, _lblStatus
            });

            // The control height follows the last row: y plus the 50-pixel status label plus the
            // bottom padding.
            Height = y + _lblStatus.Height + PAD;
            // Passing false skips an immediate layout pass. Every child already has an absolute
            // position.
            ResumeLayout(false);

            // Initial tier UI
            RefreshLicenseUI();
        }

        // ================================================================
        //  LICENSE UI UPDATE
        // ================================================================
        public void RefreshLicenseUI()
        {
            // All tier, count and quota values shown in the panel come from this object.
            var info = LicenseManager.Current;
            // Paid tier: the badge and the usage line show the purchased token balance.
            if (info.IsPro)
            {
                _lblTierBadge.Text = "🪙 TOKEN";
                _lblTierBadge.BackColor = Color.FromArgb(30, 90, 210);
                _lblTierBadge.ForeColor = Color.White;
                string tokenText = $"🪙 {info.TokensRemaining} token tersisa";
                _lblUsageInfo.Text = tokenText;
                // Worked example: 11 or more tokens shows green, 4 to 10 shows amber, and 3 or
                // fewer shows red.
                _lblUsageInfo.ForeColor = info.TokensRemaining > 10
                    ? Color.FromArgb(50, 190, 100)
                    : info.TokensRemaining > 3
                        ? Color.FromArgb(230, 170, 30)
                        : Color.FromArgb(220, 60, 60);
            }
            else
            {
                _lblTierBadge.Text = "FREE";
                _lblTierBadge.BackColor = Color.FromArgb(220, 230, 250);
                _lblTierBadge.ForeColor = Color.FromArgb(80, 100, 160);
                // Free tier: the usage line shows remaining against LicenseInfo.FreeTierLimit.
                int rem = info.FreeRemaining;
                _lblUsageInfo.Text = $"🆓 {rem}/{LicenseInfo.FreeTierLimit} token gratis tersisa";
                // Amber while more than one free token is left, red at one or zero.
                _lblUsageInfo.ForeColor = rem > 1
                    ? Color.FromArgb(200, 140, 30)
                    : Color.FromArgb(220, 50, 50);
            }
            // Re-runs the provider logic so the visibility of the model row matches the current
            // provider selection.
            UpdateProviderAvailability();
        }

        /// <summary>
        /// Calls the provider handler directly with a null sender. The handler reads only the
        /// combo, so the sender does not matter.
        /// </summary>
        private void UpdateProviderAvailability()
        {
            // Reuses the same logic that SelectedIndexChanged triggers, so both paths apply
            // identical rules.
            CmbProvider_Changed(null, EventArgs.Empty);
        }

        // ================================================================
        //  CMB PROVIDER CHANGED
        // ================================================================
        private void CmbProvider_Changed(object sender, EventArgs e)
        {
            // Worked example: index 0 gives false and shows the model row. Index 2 gives true and
            // hides it, because the provider label itself names the server model.
            _isGeminiProvider = _cmbProvider.SelectedIndex > 0;
            // The Ollama model list and its refresh button matter only when Ollama is the
            // provider.
            _lblAI.Visible = !_isGeminiProvider;
            _cmbModel.Visible = !_isGeminiProvider;
            _btnRefresh.Visible = !_isGeminiProvider;
        }

        // ================================================================
        //  LOAD MODELS
        // ================================================================
        private async Task LoadModelsAsync()
        {
            // Shown before the network call so the user sees the fetch has started.
            SetStatus("Mengambil daftar model dari Ollama...", Color.Gray);
            // Disables refresh and shows the marquee for the duration of the load.
            SetRefreshBusy(true);
            try
            {
                try
                {
                    // Uses the 10-second client. A timeout, refused connection or error status
                    // throws and jumps to the catch branch, which treats Ollama as absent.
                    var resp = await _http.GetAsync(OllamaTagsUrl);
                    // A non-success HTTP status is turned into an exception here, so it also takes
                    // the fallback path.
                    resp.EnsureSuccessStatusCode();
                    // Reads the whole body before parsing it.
                    var json = await resp.Content.ReadAsStringAsync();
                    // The "as" cast yields null when "models" is missing or is not an array.
                    // Invalid JSON makes Parse throw into the catch branch.
                    var models = JObject.Parse(json)["models"] as JArray;

                    // Items without a "name" are skipped, so the list can be shorter than the
                    // array.
                    var ollamaNames = new List<string>();
                    if (models != null)
                        foreach (var m in models)
                            if (m["name"] != null)
                                ollamaNames.Add(m["name"].ToString());

                    // The whole list is replaced, not merged. It is used later only for the count
                    // in the status text.
                    _ollamaModels = ollamaNames;

                    // Fetch Gemini models dynamically
                    await GeminiService.LoadModelsAsync();

                    // Invoke runs the combo updates on the thread that owns the control and waits
                    // until they finish.
                    Invoke(new Action(() =>
                    {
                        // Refresh provider dropdown
                        string currentSel = _cmbProvider.SelectedItem?.ToString();
                        // The provider list is rebuilt from scratch with the Ollama entry first,
                        // the same layout that Build creates.
                        _cmbProvider.Items.Clear();
                        _cmbProvider.Items.Add("🦙 Ollama (Offline)");
                        foreach (var label in GeminiService.ModelLabels)
                            _cmbProvider.Items.Add(label);
                        
                        // Setting the selection raises SelectedIndexChanged when it changes, which
                        // updates _isGeminiProvider. A label that is no longer offered falls back
                        // to the Ollama entry at index 0.
                        if (currentSel != null && _cmbProvider.Items.Contains(currentSel))
                            _cmbProvider.SelectedItem = currentSel;
                        else
                            _cmbProvider.SelectedIndex = 0;

                        // The model list is refilled only from this fetch, so stale names from an
                        // earlier load do not remain.
                        _cmbModel.Items.Clear();
                        // Ollama answered but reported no models.
                        if (ollamaNames.Count == 0)
                        {
                            // This placeholder starts with "(belum", which BtnRun_Click rejects.
                            _cmbModel.Items.Add("(belum ada model)");
                            // Selects the placeholder so the combo does not show an empty
                            // selection.
                            _cmbModel.SelectedIndex = 0;
                            // Orange signals that Ollama is reachable but has no models installed.
                            SetStatus("Ollama berjalan tapi belum ada model.", Color.DarkOrange);
                            // Returns only from the lambda. The outer finally still clears the
                            // refresh busy state.
                            return;
                        }
                        // Lists the names in the order Ollama returned them.
                        _cmbModel.Items.AddRange(ollamaNames.ToArray());
                        // Preselects the first model in that order.
                        _cmbModel.SelectedIndex = 0;
                        // Reports both counts, for example "2 Ollama & 3 server models".
                        SetStatus($"✓ Teks Generator Siap. {_ollamaModels.Count} Ollama & {GeminiService.ModelLabels.Count} server models.", Color.FromArgb(20, 130, 60));
                    }));
                }
                catch
                {
                    // Ollama is unreachable, but the server models are still loaded so the server
                    // providers remain usable.
                    await GeminiService.LoadModelsAsync();

                    // The UI update is marshalled to the control's thread, just as in the success
                    // branch.
                    Invoke(new Action(() =>
                    {
                        // The same provider rebuild as in the success branch, with the Ollama
                        // entry first.
                        _cmbProvider.Items.Clear();
                        _cmbProvider.Items.Add("🦙 Ollama (Offline)");
                        // Adds the server labels after the Ollama entry.
                        foreach (var label in GeminiService.ModelLabels)
                            _cmbProvider.Items.Add(label);
                        
                        // Worked example: if a server provider was active and three labels were
                        // loaded, Count is 4, so index 1 is selected. With no labels, or with
                        // Ollama active, index 0 is selected.
                        _cmbProvider.SelectedIndex = _cmbProvider.Items.Count > 1 && _isGeminiProvider ? 1 : 0;

                        // Old model names are removed because Ollama could not confirm them.
                        _cmbModel.Items.Clear();
                        // This placeholder starts with "Ollama", which BtnRun_Click rejects.
                        _cmbModel.Items.Add("Ollama tidak terdeteksi");
                        // Selects the placeholder so the combo shows why no model is available.
                        _cmbModel.SelectedIndex = 0;
                        // Orange signals that Ollama is missing and points the user to the server
                        // provider.
                        SetStatus("⚠ Ollama tidak ditemukan. (Cek Provider Server)", Color.DarkOrange);
                    }));
                }
            }
            finally
            {
                // Whichever branch ran, the refresh button is re-enabled and the marquee hidden on
                // the control's thread.
                Invoke(new Action(() => SetRefreshBusy(false)));
            }
        }

        // ================================================================
        //  RUN AI
        // ================================================================
        private async void BtnRun_Click(object sender, EventArgs e)
        {
            // Trimmed, so an instruction made only of whitespace counts as empty.
            string promptText = _txtPrompt.Text.Trim();
            // A template fills this box, so an empty box means neither a template nor typed text
            // was given.
            if (string.IsNullOrEmpty(promptText))
            {
                // Orange warns without opening any dialog.
                SetStatus("⚠ Isi instruksi atau pilih template terlebih dahulu.", Color.DarkOrange);
                // Returns before any quota check, so nothing is consumed.
                return;
            }

            // Tier check
            var lic = LicenseManager.Current;
            // When no quota is left, the run stops and the license dialog opens so the user can
            // add tokens.
            if (!lic.CanGenerate)
            {
                // The message depends on the tier. The free message quotes
                // LicenseInfo.FreeTierLimit.
                string quotaMsg = lic.IsPro
                    ? "⛔ Token habis! Beli token tambahan via WhatsApp."
                    : $"⛔ Token gratis habis ({LicenseInfo.FreeTierLimit} token). Beli token untuk lanjut!";
                // Red marks that the run cannot go ahead without more tokens.
                SetStatus(quotaMsg, Color.Red);
                // The dialog is modal, so the refresh below runs only after it closes.
                using (var dlg = new LicenseDialog())
                    dlg.ShowDialog(this);
                // Shows any new tokens from the dialog. The user must click run again.
                RefreshLicenseUI();
                // The run stops here even if tokens were added in the dialog.
                return;
            }

            // The server provider requires the paid tier, even when free tokens remain.
            if (_isGeminiProvider && !lic.IsPro)
            {
                // The message breaks onto a second line to point at the license button.
                SetStatus("⛔ Gemini AI hanya tersedia untuk pengguna bertoken.\nKlik 🔑 Lisensi untuk beli token.", Color.Red);
                // Returns before the busy state starts, so the inputs stay enabled.
                return;
            }

            // Only the Ollama path needs a model from the model combo.
            if (!_isGeminiProvider)
            {
                // A missing selection becomes an empty string and is rejected below.
                string modelName = _cmbModel.SelectedItem?.ToString() ?? "";
                // Rejects the placeholder texts set by Build and LoadModelsAsync, which begin with
                // "Ollama", "Memuat", "(belum" or "(tidak".
                if (string.IsNullOrEmpty(modelName) || modelName.StartsWith("Ollama") ||
                    modelName.StartsWith("Memuat") || modelName.StartsWith("(belum") ||
                    modelName.StartsWith("(tidak"))
                {
                    // Orange asks the user to pick a real model.
                    SetStatus("⚠ Pilih model Ollama yang valid terlebih dahulu.", Color.DarkOrange);
                    // Returns before any request or token use.
                    return;
                }
            }

            // The Word application object, used to read the selection now and to write the reply
            // later.
            var wordApp = Globals.ThisAddIn.Application;
            // When nothing is selected, Word's Selection.Text is the character after the cursor, so
            // a collapsed selection (Start == End) counts as empty; a selected text is trimmed.
            string selectedText = wordApp.Selection?.Start == wordApp.Selection?.End ? "" : wordApp.Selection.Text?.Trim() ?? "";
            // Read before the await so the mode cannot change mid-run. SetBusy also disables the
            // mode combo.
            bool isGenerate = _cmbMode.SelectedIndex == 1;
            // Read now, before the await. _chkInsert is read only at write time, and SetBusy
            // disables neither checkbox.
            bool autoFormat = _chkFormat.Checked;

            // Transform mode has nothing to work on without selected text.
            if (!isGenerate && string.IsNullOrEmpty(selectedText))
            {
                // Orange asks the user to select text in the document.
                SetStatus("⚠ Pilih teks di dokumen Word terlebih dahulu.", Color.DarkOrange);
                // Returns before any request is sent.
                return;
            }

            // Worked example: in transform mode, selected text "abc" with instruction "Ringkas"
            // becomes the header line, a blank line, "abc", a blank line, then "Instruksi:
            // Ringkas". Generate mode sends the instruction alone.
            string userPrompt = isGenerate
                ? promptText
                : "Berikut adalah teks yang perlu diproses:\n\n" + selectedText +
                  "\n\nInstruksi: " + promptText;

            // Captured once and reused when writing, so the system prompt and the formatter label
            // come from the same template.
            int tplIdx = _cmbTemplate.SelectedIndex;
            // An index of -1, meaning nothing selected, falls back to BaseSystemPrompt. Index 0
            // gives the same text through the placeholder entry.
            string systemPrompt = (tplIdx >= 0 && tplIdx < _templates.Length)
                ? _templates[tplIdx].SystemPrompt
                : BaseSystemPrompt;

            // For the server provider, the provider label itself names the model. For Ollama, the
            // model combo does.
            string model = _isGeminiProvider ? _cmbProvider.SelectedItem.ToString() : _cmbModel.SelectedItem.ToString();
            // Names the chosen model in the waiting message.
            SetStatus("⏳ Menghubungi " + model + "... Mohon tunggu.", Color.FromArgb(25, 80, 175));
            // Disables the inputs so the provider, mode and template cannot change during the
            // await.
            SetBusy(true);

            try
            {
                // Filled by one of the two backend branches below.
                string result;

                // Panggil AI (Gemini via Server atau Ollama Lokal)
                if (_isGeminiProvider)
                {
                    // The backend returns the text, the new token balance and an error message. A
                    // non-null error means no text should be written.
                    var (resText, newRemaining, resErr) = await GeminiService.GenerateViaBackendAsync(
                        lic.LicenseKey, _cmbProvider.SelectedItem.ToString(), systemPrompt, userPrompt);
                    // A backend error stops the run before anything is written to the document.
                    if (resErr != null)
                    {
                        // Shows the backend's own error text in red.
                        SetStatus("⚠ " + resErr, Color.Red);
                        // Restores the UI before the early return. The finally block calls
                        // SetBusy(false) again, which only reapplies the same state.
                        SetBusy(false);
                        // Nothing is written and the local balance is left unchanged.
                        return;
                    }
                    // Keeps the text for the shared write step below.
                    result = resText;
                    // The balance is taken from the server's answer and not computed here.
                    LicenseManager.Current.TokensRemaining = newRemaining;
                }
                else
                {
                    // An HTTP error or timeout throws into the catch block below, so no token is
                    // consumed for a failed request.
                    result = await CallOllamaAsync(_cmbModel.SelectedItem.ToString(), systemPrompt, userPrompt);

                    // Decrement token ONLY AFTER successful generate
                    var (ok, consumeErr) = await LicenseManager.ConsumeTokenAsync("ollama_generate");
                    // When the token cannot be recorded, the reply is dropped and nothing is
                    // written to the document.
                    if (!ok)
                    {
                        // Orange, with the error text from LicenseManager.
                        SetStatus("⚠ Gagal catat token: " + consumeErr, Color.DarkOrange);
                        // Restores the UI before the early return. The finally block reapplies the
                        // same state.
                        SetBusy(false);
                        // The generated reply is discarded.
                        return;
                    }
                }

                // Tulis ke dokumen Word
                Invoke(new Action(() =>
                {
                    // Formatted output goes through DocumentFormatter regardless of mode. The
                    // insert checkbox is not consulted on this path.
                    if (autoFormat)
                    {
                        // Uses the same index as the system prompt, so the formatter receives the
                        // label of the template that shaped the reply. Index -1 gives null.
                        string tplLabel = (tplIdx >= 0 && tplIdx < _templates.Length)
                            ? _templates[tplIdx].Label
                            : null;
                        // Receives the template label, or null when no template is selected.
                        DocumentFormatter.WriteFormattedDocument(wordApp, result, tplLabel);
                    }
                    else if (isGenerate)
                        DocumentFormatter.WritePlainText(wordApp, result, true);
                    else
                        DocumentFormatter.WritePlainText(wordApp, result, _chkInsert.Checked);

                    // Tambah watermark untuk user free
                    if (!lic.IsPro)
                        DocumentFormatter.InsertWatermark(wordApp);
                }));

                // Re-reads the license so the badge and the counter reflect the token just used.
                RefreshLicenseUI();
                // Chooses the counter that matches the tier captured before the run.
                int remaining = lic.IsPro ? LicenseManager.Current.TokensRemaining : LicenseManager.Current.FreeRemaining;
                // Green confirms success and shows the remaining count.
                SetStatus($"✓ Selesai!  Sisa token: {remaining}", Color.FromArgb(20, 130, 60));
            }
            catch (Exception ex)
            {
                // Catches failures from the request, JSON parsing or writing to Word, and shows
                // them as the status. The finally block still re-enables the UI.
                SetStatus("❌ Error: " + ex.Message, Color.Red);
            }
            finally
            {
                // Re-enables the inputs after every outcome that reaches the try block.
                SetBusy(false);
            }
        }

        // ================================================================
        //  CALL OLLAMA
        // ================================================================
        private async Task<string> CallOllamaAsync(string model, string systemPrompt, string userPrompt)
        {
            // Ollama receives one prompt string, with the system instructions and the user text
            // joined by a blank line, not a separate system field.
            string combined = systemPrompt + "\n\n" + userPrompt;
            // The lowercase property names serialize to the exact keys of Ollama's generate
            // request. num_predict caps the reply at 4096 generated tokens.
            var body = new
            {
                model = model,
                prompt = combined,
                stream = false,
                options = new { temperature = 0.7, num_predict = 4096 }
            };
            // The anonymous object is serialized as a UTF-8 JSON body.
            var content = new StringContent(
                JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            // Uses the 300-second client.
            var resp = await _httpGen.PostAsync(OllamaGenUrl, content);
            // A non-success status throws into BtnRun_Click's catch block, before any token is
            // consumed.
            resp.EnsureSuccessStatusCode();

            // Reads the whole non-streamed reply as one JSON string.
            var json = await resp.Content.ReadAsStringAsync();
            // A reply without "response" yields an empty string, not null.
            return JObject.Parse(json)["response"]?.ToString() ?? "";
        }

        // ================================================================
        //  HELPERS
        // ================================================================

        public string GetModelName() => _cmbModel.SelectedItem?.ToString() ?? "";

        /// <summary>
        /// Selects the given model only if it is already one of the combo items. Blank names and
        /// unknown names leave the selection unchanged.
        /// </summary>
        public void SetModelName(string name)
        {
            // A blank name is ignored.
            if (string.IsNullOrWhiteSpace(name)) return;
            // IndexOf needs an exact match with an item.
            int i = _cmbModel.Items.IndexOf(name);
            // Selection changes only when the name was found.
            if (i >= 0) _cmbModel.SelectedIndex = i;
        }

        /// <summary>
        /// Worked example: picking a template with ModeIndex 1 while in transform mode makes
        /// CmbTemplate_Changed set mode 1, which raises this handler. Because the template's
        /// ModeIndex equals the new mode, it returns without resetting, so the two handlers do not
        /// undo each other.
        /// </summary>
        private void CmbMode_Changed(object sender, EventArgs e)
        {
            // The insert checkbox applies only to transform mode.
            _chkInsert.Visible = _cmbMode.SelectedIndex == 0;
            // The template checked against the new mode.
            int idx = _cmbTemplate.SelectedIndex;
            // A real template that fits the new mode is kept.
            if (idx > 0 && idx < _templates.Length && _templates[idx].ModeIndex == _cmbMode.SelectedIndex)
                return;
            // A template from the other mode is reset to the placeholder. That raises
            // CmbTemplate_Changed, which does nothing for index 0, so the prompt text stays.
            _cmbTemplate.SelectedIndex = 0;
        }

        /// <summary>
        /// Choosing a real template replaces the instruction text and switches to the template's
        /// mode. Index 0 leaves both unchanged.
        /// </summary>
        private void CmbTemplate_Changed(object sender, EventArgs e)
        {
            // The placeholder at index 0 is skipped by the check below.
            int idx = _cmbTemplate.SelectedIndex;
            // Only real templates change the prompt and the mode.
            if (idx > 0 && idx < _templates.Length)
            {
                // Overwrites anything the user had typed.
                _txtPrompt.Text = _templates[idx].UserPrompt;
                // Raises CmbMode_Changed, which keeps this template because its ModeIndex matches.
                _cmbMode.SelectedIndex = _templates[idx].ModeIndex;
            }
        }

        /// <summary>
        /// Can be called from any thread. A call off the control's thread re-runs itself through
        /// Invoke.
        /// </summary>
        private void SetStatus(string msg, Color c)
        {
            // The re-entrant call runs on the control's thread and performs the update itself.
            if (InvokeRequired) { Invoke(new Action(() => SetStatus(msg, c))); return; }
            // The status label has UseMnemonic set to false, so text is shown as given.
            _lblStatus.Text = msg;
            // The colour signals the severity of the message.
            _lblStatus.ForeColor = c;
        }

        /// <summary>
        /// Can be called from any thread, re-entering through Invoke just like SetStatus.
        /// </summary>
        private void SetBusy(bool b)
        {
            // The re-entrant call runs on the control's thread and applies the state itself.
            if (InvokeRequired) { Invoke(new Action(() => SetBusy(b))); return; }
            // Prevents a second run from starting while the first is waiting.
            _btnRun.Enabled = !b;
            // The clear button is disabled along with run.
            _btnClear.Enabled = !b;
            // The mode and template combos are locked so the captured mode and template index stay
            // in step with the controls.
            _cmbMode.Enabled = !b;
            // Keeps the template combo locked along with the mode combo.
            _cmbTemplate.Enabled = !b;
            // Keeps the provider fixed for the whole run.
            _cmbProvider.Enabled = !b;
            // No model reload can start during a run; the progress bar is shared with
            // SetRefreshBusy, so one already running when the run starts still hides it early.
            _btnRefresh.Enabled = !b;
            // Uses the same marquee as SetRefreshBusy.
            _progress.Visible = b;
        }

        /// <summary>
        /// Has no InvokeRequired check. LoadModelsAsync calls it directly before its first await
        /// and through Invoke in its finally block.
        /// </summary>
        private void SetRefreshBusy(bool b)
        {
            // Stops a second reload from starting while one is running.
            _btnRefresh.Enabled = !b;
            // Uses the same marquee that SetBusy controls.
            _progress.Visible = b;
        }

        /// <summary>
        /// Factory for the caption labels. The 5-pixel offset lines the caption text up with combos
        /// placed at y - 1.
        /// </summary>
        private static Label SmallLabel(string t, int x, int y) => new Label
        {
            Text = t,
            Location = new Point(x, y + 5),
            AutoSize = true,
            Font = new Font("Segoe UI", 8f),
            ForeColor = Color.FromArgb(90, 100, 130)
        };
    }
}
