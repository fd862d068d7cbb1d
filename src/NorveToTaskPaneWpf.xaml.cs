/*
 * Runs a Word task pane with three workflows: AI writing against a local Ollama server or backend
 * Gemini models, answering essay or multiple-choice questions, and a cloud library of document
 * templates that are filled in with Word find-and-replace. Each AI run checks the LicenseManager
 * token quota and builds a system prompt, either from _templates or from the question prompts. It
 * also builds a user prompt that may embed the current Word selection, sends both to the chosen
 * provider, and hands the reply to DocumentFormatter before refreshing the quota badge. Both run
 * handlers read _isGeminiProvider, which only the provider combo handler sets, while
 * _applyingTemplate keeps the template and mode combos from resetting each other. Every UI change
 * goes through Dispatcher.Invoke helpers, so they can be called after awaits. On Loaded the pane
 * loads model lists first, then the template library, then starts an update check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Word = Microsoft.Office.Interop.Word;

namespace DeepSeekWordAddIn
{
    public partial class NorveToTaskPaneWpf : System.Windows.Controls.UserControl
    {
        // ── Ollama ────────────────────────────────────────────────────────────
        private const string OllamaBase    = "http://localhost:11434";
        /// <summary>
        /// The tags endpoint is read by LoadModelsAsync to list installed models; the generate
        /// endpoint is posted to by CallOllamaAsync.
        /// </summary>
        private const string OllamaTagsUrl = OllamaBase + "/api/tags";
        private const string OllamaGenUrl  = OllamaBase + "/api/generate";
        /// <summary>
        /// Only cmbProvider_SelectionChanged assigns this, from the provider index. The run
        /// handlers read it to route requests and to enforce the token-holder rule, and the
        /// LoadModelsAsync failure branch reads it to choose the provider index.
        /// </summary>
        private bool _isGeminiProvider = false; // false = Ollama, true = Gemini

        /// <summary>
        /// Two static clients are shared by every pane instance. The 10-second one serves model
        /// listing, preview images and template downloads. The 300-second one is used only for
        /// Ollama generation, where a non-streamed completion returns nothing until the whole text
        /// is done.
        /// </summary>
        private static readonly HttpClient _http    = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        private static readonly HttpClient _httpGen = new HttpClient { Timeout = TimeSpan.FromSeconds(300) };

        // ── System Prompt (didukung ketat oleh AI sesuai instruksi) ───────────
        private const string BaseSystemPrompt =
            "Kamu adalah asisten penulis akademik profesional. " +
            "Selalu gunakan Bahasa Indonesia formal, baku, dan sesuai EYD. " +
            "Saat menulis dokumen, gunakan penanda format PERSIS seperti berikut di awal setiap baris:\n" +
            "  [H1] → Judul dokumen atau judul bab utama\n" +
            "  [H2] → Sub-judul atau sub-bab\n" +
            "  [H3] → Sub-sub-bab\n" +
            "  [BODY] → Paragraf isi / penjelasan\n" +
            "  [QUOTE] → Kutipan atau referensi\n" +
            "JANGAN gunakan Markdown (**, ##, -, *). " +
            "JANGAN tulis penjelasan meta atau ucapan terima kasih. " +
            "Langsung mulai dokumen.";

        // ── System Prompt: Jawab Soal Essay ──────────────────────────────────
        private const string EssaySystemPrompt =
            "Kamu adalah tutor akademik profesional yang sangat ahli dalam menjawab soal essay. " +
            "Jawab pertanyaan dengan lengkap, terstruktur, mendalam, dan menggunakan bahasa akademik formal sesuai EYD. " +
            "Saat menjawab, gunakan penanda format PERSIS seperti berikut di awal setiap baris:\n" +
            "  [H1] → Judul jawaban\n" +
            "  [H2] → Sub-judul / bagian jawaban\n" +
            "  [H3] → Sub-sub-bagian\n" +
            "  [BODY] → Paragraf isi jawaban\n" +
            "  [QUOTE] → Kutipan atau referensi\n" +
            "JANGAN gunakan Markdown (**, ##, -, *). " +
            "JANGAN tulis penjelasan meta.\n\n" +
            "FORMAT JAWABAN WAJIB:\n" +
            "[H2] Jawaban\n" +
            "[BODY] (jawaban utama yang lengkap, mendalam, dan komprehensif — min. 3 paragraf)\n" +
            "[H2] Penjelasan\n" +
            "[BODY] (penjelasan detail mengapa jawaban tersebut benar, dengan contoh atau bukti pendukung)\n" +
            "[H2] Poin-Poin Kunci\n" +
            "[BODY] (ringkasan poin-poin penting yang harus diingat)\n" +
            "Pastikan jawaban akademis, akurat, dan bisa dipertanggungjawabkan.";

        // ── System Prompt: Jawab Soal Pilihan Ganda ──────────────────────────
        private const string MultipleChoiceSystemPrompt =
            "Kamu adalah tutor akademik profesional yang sangat ahli dalam menjawab soal pilihan ganda. " +
            "Analisis setiap opsi jawaban secara kritis dan pilih yang paling tepat. " +
            "Saat menjawab, gunakan penanda format PERSIS seperti berikut di awal setiap baris:\n" +
            "  [H1] → Judul jawaban\n" +
            "  [H2] → Sub-judul / bagian jawaban\n" +
            "  [H3] → Sub-sub-bagian\n" +
            "  [BODY] → Paragraf isi jawaban\n" +
            "  [QUOTE] → Kutipan atau referensi\n" +
            "JANGAN gunakan Markdown (**, ##, -, *). " +
            "JANGAN tulis penjelasan meta.\n\n" +
            "FORMAT JAWABAN WAJIB:\n" +
            "[H2] Jawaban: [HURUF JAWABAN YANG BENAR]\n" +
            "[BODY] (tuliskan jawaban yang benar beserta teks lengkap opsinya)\n" +
            "[H2] Penjelasan\n" +
            "[BODY] (penjelasan detail dan mendalam mengapa jawaban tersebut benar)\n" +
            "[H2] Analisis Setiap Opsi\n" +
            "[BODY] A. [isi opsi] — [BENAR/SALAH]: [penjelasan singkat]\n" +
            "[BODY] B. [isi opsi] — [BENAR/SALAH]: [penjelasan singkat]\n" +
            "[BODY] C. [isi opsi] — [BENAR/SALAH]: [penjelasan singkat]\n" +
            "[BODY] D. [isi opsi] — [BENAR/SALAH]: [penjelasan singkat]\n" +
            "[BODY] E. [isi opsi] — [BENAR/SALAH]: [penjelasan singkat] (jika ada opsi E)\n" +
            "Pastikan analisis akurat dan bisa dipertanggungjawabkan secara akademis.";

        // ── Template Dokumen Akademik ─────────────────────────────────────────
        private static readonly TemplateDefinition[] _templates = BuildTemplates();

        /// <summary>
        /// Array position is the contract. The constructor adds labels to cmbTemplate in this
        /// order, and both cmbTemplate_SelectionChanged and btnRun_Click index _templates by the
        /// combo's SelectedIndex, so reordering or inserting entries shifts every mapping.
        /// ModeIndex picks the cmbMode entry the template switches to: 1 writes new text from the
        /// prompt alone, 0 works on the selected Word text.
        /// </summary>
        private static TemplateDefinition[] BuildTemplates()
        {
            // Entries 1–12 use generate mode and 13–18 use selection mode. Every SystemPrompt
            // except the translation entry starts with BaseSystemPrompt, so all of them ask for
            // the [H1]/[H2]/[H3]/[BODY]/[QUOTE] line markers that
            // DocumentFormatter.WriteFormattedDocument consumes when auto-format is on.
            return new TemplateDefinition[]
            {
                // ▸ Idx 0: Placeholder
                new TemplateDefinition
                {
                    // The placeholder's empty UserPrompt is never copied into the prompt box,
                    // because cmbTemplate_SelectionChanged returns for index 0. Its SystemPrompt
                    // is still what btnRun_Click uses when no template is chosen.
                    Label = "-- pilih template --", ModeIndex = 0, UserPrompt = "",
                    SystemPrompt = BaseSystemPrompt
                },
                // ▸ Idx 1: Makalah Ilmiah
                new TemplateDefinition
                {
                    Label = "📄 Makalah Ilmiah", ModeIndex = 1,
                    UserPrompt = "Tulis makalah ilmiah lengkap tentang topik: ",
                    SystemPrompt = BaseSystemPrompt +
                        "\n\nSTRUKTUR WAJIB makalah lengkap:\n" +
                        "[H1] JUDUL MAKALAH\n" +
                        "[BODY] Nama Penulis | Institusi | Tahun\n" +
                        "[H2] Abstrak\n" +
                        "[BODY] (150–250 kata, merangkum seluruh isi)\n" +
                        "[H2] Kata Kunci\n" +
                        "[BODY] (5-7 kata kunci relevan)\n" +
                        "[H2] BAB I – PENDAHULUAN\n" +
                        "[H3] 1.1 Latar Belakang\n" +
                        "[H3] 1.2 Rumusan Masalah\n" +
                        "[H3] 1.3 Tujuan Penulisan\n" +
                        "[H3] 1.4 Manfaat Penulisan\n" +
                        "[H2] BAB II – TINJAUAN PUSTAKA\n" +
                        "[H2] BAB III – PEMBAHASAN\n" +
                        "[H2] BAB IV – KESIMPULAN DAN SARAN\n" +
                        "[H2] DAFTAR PUSTAKA\n" +
                        "TOTAL minimal 2000 kata. Gunakan bahasa akademik formal."
                },
                // ▸ Idx 2: BAB Skripsi / Tesis
                new TemplateDefinition
                {
                    Label = "🎓 BAB Skripsi / Tesis", ModeIndex = 1,
                    UserPrompt = "Tulis BAB (sebutkan nomor dan judul bab) tentang: ",
                    SystemPrompt = BaseSystemPrompt +
                        "\n\nKETENTUAN BAB SKRIPSI/TESIS:\n" +
                        "- Tulis satu bab utuh sesuai permintaan\n" +
                        "- Min. 4 sub-bab dengan hierarki jelas\n" +
                        "- Setiap sub-bab min. 3 paragraf substantif\n" +
                        "- Gunakan kalimat akademik formal dan kohesif\n" +
                        "- Sertakan sitasi dalam format (Penulis, Tahun)\n" +
                        "- Akhiri dengan rangkuman bab\n" +
                        "Format:\n" +
                        "[H1] BAB [NOMOR] – [JUDUL BAB]\n" +
                        "[H2] [Nomor]. [Judul Sub-bab]\n" +
                        "[H3] [Nomor].[Nomor] [Judul Sub-sub-bab]\n" +
                        "[BODY] Isi paragraf...\n" +
                        "Tulis minimal 1500 kata."
                },
                // ▸ Idx 3: Laporan Praktikum
                new TemplateDefinition
                {
                    Label = "🔬 Laporan Praktikum", ModeIndex = 1,
                    UserPrompt = "Buat laporan praktikum tentang: ",
                    SystemPrompt = BaseSystemPrompt +
                        "\n\nSTRUKTUR LAPORAN PRAKTIKUM LENGKAP:\n" +
                        "[H1] LAPORAN PRAKTIKUM – [NAMA PRAKTIKUM]\n" +
                        "[BODY] Nama: [nama] | NIM: [NIM] | Kelompok: [X]\n" +
                        "[BODY] Program Studi: [prodi] | Tanggal: [tanggal]\n" +
                        "[H2] I. TUJUAN PRAKTIKUM\n" +
                        "[H2] II. LANDASAN TEORI\n" +
                        "[H2] III. ALAT DAN BAHAN\n" +
                        "[H2] IV. PROSEDUR KERJA\n" +
                        "[H2] V. HASIL PENGAMATAN\n" +
                        "[H2] VI. PEMBAHASAN\n" +
                        "[H2] VII. KESIMPULAN\n" +
                        "[H2] DAFTAR PUSTAKA"
                },
                // ▸ Idx 4: Abstrak Jurnal
                new TemplateDefinition
                {
                    Label = "📰 Abstrak Jurnal Ilmiah", ModeIndex = 1,
                    UserPrompt = "Tulis abstrak jurnal ilmiah untuk penelitian tentang: ",
                    SystemPrompt = BaseSystemPrompt +
                        "\n\nKETENTUAN ABSTRAK JURNAL:\n" +
                        "- Panjang: 200–250 kata\n" +
                        "- Struktur IMRAD:\n" +
                        "  Introduction → Methods → Results → Discussion\n" +
                        "- Kata kunci: 5–7\n" +
                        "Format output:\n" +
                        "[H1] ABSTRAK\n" +
                        "[BODY] (isi abstrak 200-250 kata)\n" +
                        "[H2] Kata Kunci\n" +
                        "[H1] ABSTRACT (versi Bahasa Inggris)\n" +
                        "[H2] Keywords"
                },
                // ▸ Idx 5: Proposal Penelitian
                new TemplateDefinition
                {
                    Label = "📋 Proposal Penelitian", ModeIndex = 1,
                    UserPrompt = "Buat proposal penelitian lengkap tentang: ",
                    SystemPrompt = BaseSystemPrompt +
                        "\n\nSTRUKTUR PROPOSAL PENELITIAN:\n" +
                        "[H1] PROPOSAL PENELITIAN – [JUDUL]\n" +
                        "[H2] A. LATAR BELAKANG\n" +
                        "[H2] B. RUMUSAN MASALAH\n" +
                        "[H2] C. TUJUAN PENELITIAN\n" +
                        "[H2] D. MANFAAT PENELITIAN\n" +
                        "[H2] E. TINJAUAN PUSTAKA\n" +
                        "[H2] F. METODOLOGI PENELITIAN\n" +
                        "[H2] G. JADWAL PENELITIAN\n" +
                        "[H2] H. DAFTAR PUSTAKA"
                },
                // ▸ Idx 6: Surat Resmi
                new TemplateDefinition
                {
                    Label = "✉️ Surat Resmi", ModeIndex = 1,
                    UserPrompt = "Buat surat resmi/dinas untuk keperluan: ",
                    SystemPrompt = BaseSystemPrompt +
                        "\n\nFORMAT SURAT RESMI:\n" +
                        "[H1] KOP SURAT (nama institusi, alamat, telepon)\n" +
                        "[BODY] Nomor: [diisi]\n" +
                        "[BODY] Perihal: [topik]\n" +
                        "[BODY] Lampiran: -\n" +
                        "[BODY] [Tempat], [Tanggal]\n" +
                        "[BODY] Yth.\n" +
                        "[BODY] [penerima]\n" +
                        "[H2] Dengan hormat,\n" +
                        "[BODY] (pembuka)\n" +
                        "[BODY] (isi)\n" +
                        "[BODY] (penutup)\n" +
                        "[BODY] Hormat kami,\n" +
                        "[BODY] [jabatan]\n" +
                        "[BODY] [nama]\n" +
                        "Bahasa sopan, formal, to-the-point."
                },
                // ▸ Idx 7: Essay Argumentatif
                new TemplateDefinition
                {
                    Label = "📝 Esai Argumentatif", ModeIndex = 1,
                    UserPrompt = "Tulis esai argumentatif tentang: ",
                    SystemPrompt = BaseSystemPrompt +
                        "\n\nSTRUKTUR ESAI ARGUMENTATIF:\n" +
                        "[H1] [JUDUL ESAI]\n" +
                        "[H2] Pendahuluan\n" +
                        "[H2] Argumen 1\n" +
                        "[H2] Argumen 2\n" +
                        "[H2] Argumen 3\n" +
                        "[H2] Sanggahan\n" +
                        "[H2] Kesimpulan\n" +
                        "Tulis minimal 1000 kata."
                },
                // ▸ Idx 8: Kerangka Dokumen
                new TemplateDefinition
                {
                    Label = "📊 Kerangka Dokumen", ModeIndex = 1,
                    UserPrompt = "Buat outline/kerangka dokumen untuk: ",
                    SystemPrompt = BaseSystemPrompt +
                        "\n\nBuat kerangka dokumen DETAIL dan HIERARKIS.\n" +
                        "Setiap item: keterangan singkat + estimasi jumlah kata.\n" +
                        "[H1] JUDUL DOKUMEN\n" +
                        "[H2] BAB/Bagian Utama\n" +
                        "[H3] Sub-bagian\n" +
                        "[BODY] → Keterangan: [apa yang dibahas] (~xxx kata)"
                },
                // ▸ Idx 9: Tinjauan Literatur
                new TemplateDefinition
                {
                    Label = "📑 Tinjauan Literatur", ModeIndex = 1,
                    UserPrompt = "Tulis tinjauan literatur/literature review tentang: ",
                    SystemPrompt = BaseSystemPrompt +
                        "\n\nSTRUKTUR TINJAUAN LITERATUR:\n" +
                        "[H1] TINJAUAN LITERATUR – [TOPIK]\n" +
                        "[H2] 1. Pendahuluan\n" +
                        "[H2] 2. Metodologi Pencarian Literatur\n" +
                        "[H2] 3. Hasil Tinjauan\n" +
                        "[H2] 4. Diskusi dan Gap Penelitian\n" +
                        "[H2] 5. Kesimpulan\n" +
                        "[H2] DAFTAR PUSTAKA\n" +
                        "Min. 10 referensi. Format APA 7th."
                },
                // ▸ Idx 10: Outline PPT
                new TemplateDefinition
                {
                    Label = "🎤 Outline PPT", ModeIndex = 1,
                    UserPrompt = "Buat outline presentasi lengkap untuk topik: ",
                    SystemPrompt = BaseSystemPrompt +
                        "\n\nSTRUKTUR OUTLINE PRESENTASI (15-20 slide):\n" +
                        "[H1] PRESENTASI: [JUDUL]\n" +
                        "[H2] Slide 1 – Judul Presentasi\n" +
                        "[H2] Slide 2 – Outline / Daftar Isi\n" +
                        "[H2] Slide 3-4 – Pendahuluan\n" +
                        "[BODY] Speaker Notes: [catatan]\n" +
                        "[H2] Slide 5-8 – Isi Utama\n" +
                        "[H2] Slide 9-12 – Pembahasan Detail\n" +
                        "[H2] Slide 13-14 – Kesimpulan & Saran\n" +
                        "[H2] Slide 15 – Daftar Pustaka\n" +
                        "Setiap slide maks 5-6 poin. Sertakan speaker notes."
                },
                // ▸ Idx 11: Studi Kasus
                new TemplateDefinition
                {
                    Label = "📈 Studi Kasus", ModeIndex = 1,
                    UserPrompt = "Buat analisis studi kasus tentang: ",
                    SystemPrompt = BaseSystemPrompt +
                        "\n\nSTRUKTUR STUDI KASUS AKADEMIK:\n" +
                        "[H1] STUDI KASUS: [JUDUL]\n" +
                        "[H2] 1. Ringkasan Eksekutif\n" +
                        "[H2] 2. Latar Belakang Kasus\n" +
                        "[H2] 3. Identifikasi Masalah\n" +
                        "[H2] 4. Analisis\n" +
                        "[H2] 5. Alternatif Solusi\n" +
                        "[H2] 6. Rekomendasi\n" +
                        "[H2] 7. Rencana Implementasi\n" +
                        "[H2] 8. Kesimpulan\n" +
                        "[H2] DAFTAR PUSTAKA"
                },
                // ▸ Idx 12: Laporan KKN/Magang
                new TemplateDefinition
                {
                    Label = "📜 Laporan KKN/Magang", ModeIndex = 1,
                    UserPrompt = "Buat laporan KKN/magang/kerja praktik di: ",
                    SystemPrompt = BaseSystemPrompt +
                        "\n\nSTRUKTUR LAPORAN KKN/MAGANG:\n" +
                        "[H1] LAPORAN KERJA PRAKTIK / KKN\n" +
                        "[BODY] Nama: [nama] | NIM: [NIM]\n" +
                        "[H2] BAB I – PENDAHULUAN\n" +
                        "[H2] BAB II – PROFIL INSTANSI/LOKASI\n" +
                        "[H2] BAB III – PELAKSANAAN KEGIATAN\n" +
                        "[H2] BAB IV – KESIMPULAN DAN SARAN\n" +
                        "[H2] LAMPIRAN"
                },
                // ▸ Idx 13: Ringkasan
                new TemplateDefinition
                {
                    Label = "✂️ Ringkasan Terstruktur", ModeIndex = 0,
                    UserPrompt = "Ringkas teks yang dipilih menjadi ringkasan terstruktur.",
                    SystemPrompt = BaseSystemPrompt +
                        "\n\nTugas: Buat RINGKASAN teks yang diberikan.\n" +
                        "[H2] Ringkasan Eksekutif\n" +
                        "[H2] Poin-Poin Utama\n" +
                        "[H2] Kesimpulan\n" +
                        "JANGAN tambah informasi di luar teks asli."
                },
                // ▸ Idx 14: Perbaiki Tata Bahasa
                new TemplateDefinition
                {
                    Label = "✏️ Perbaiki Tata Bahasa", ModeIndex = 0,
                    UserPrompt = "Perbaiki tata bahasa dan ejaan teks yang dipilih.",
                    SystemPrompt = BaseSystemPrompt +
                        "\n\nTugas: Perbaiki tata bahasa, ejaan, tanda baca.\n" +
                        "[H2] Teks yang Telah Diperbaiki\n" +
                        "[H2] Catatan Perbaikan"
                },
                // ▸ Idx 15: Translate to English
                new TemplateDefinition
                {
                    Label = "🌐 Terjemahkan → Inggris", ModeIndex = 0,
                    UserPrompt = "Terjemahkan teks yang dipilih ke Bahasa Inggris akademik.",
                    SystemPrompt =
                        "You are a professional academic translator. " +
                        "Translate Indonesian text into formal academic English. " +
                        "Preserve meaning and structure.\n" +
                        "[H1] English Translation\n[BODY] (translated text)\n" +
                        "[H2] Glossary of Key Terms"
                },
                // ▸ Idx 16: Critical Analysis
                new TemplateDefinition
                {
                    Label = "🔍 Analisis Kritis", ModeIndex = 0,
                    UserPrompt = "Analisis teks yang dipilih secara kritis.",
                    SystemPrompt = BaseSystemPrompt +
                        "\n\nTugas: ANALISIS KRITIS teks yang diberikan.\n" +
                        "[H2] Gambaran Umum\n" +
                        "[H2] Kekuatan Argumen\n" +
                        "[H2] Kelemahan dan Kesenjangan\n" +
                        "[H2] Kajian Mendalam\n" +
                        "[H2] Rekomendasi"
                },
                // ▸ Idx 17: Paraphrase Academic
                new TemplateDefinition
                {
                    Label = "🔄 Parafrase Akademik", ModeIndex = 0,
                    UserPrompt = "Parafrase teks yang dipilih dengan gaya akademik.",
                    SystemPrompt = BaseSystemPrompt +
                        "\n\nTugas: Tulis ulang (PARAFRASE) teks.\n" +
                        "[H2] Hasil Parafrase\n[BODY] (teks hasil parafrase)"
                },
                // ▸ Idx 18: Buat Daftar Pustaka
                new TemplateDefinition
                {
                    Label = "🧮 Buat Daftar Pustaka", ModeIndex = 0,
                    UserPrompt = "Konversi teks referensi yang dipilih ke format daftar pustaka APA.",
                    SystemPrompt = BaseSystemPrompt +
                        "\n\nTugas: Konversi teks referensi/sitasi menjadi DAFTAR PUSTAKA berformat APA 7th Edition."
                }
            };
        }

        // ── State ─────────────────────────────────────────────────────────────
        private List<string> _ollamaModels = new List<string>();
        /// <summary>
        /// This is true only while cmbTemplate_SelectionChanged sets cmbMode.SelectedIndex. That
        /// assignment raises cmbMode_SelectionChanged synchronously, and without the flag the mode
        /// handler would reset cmbTemplate back to the placeholder right after the user picked a
        /// template.
        /// </summary>
        private bool _applyingTemplate;

        // ── Constructor ───────────────────────────────────────────────────────
        public NorveToTaskPaneWpf()
        {
            // This must run before the combo is filled below, because cmbTemplate and the other
            // named controls only exist once the XAML is loaded.
            InitializeComponent();
            // The OR adds TLS 1.2 to the process-wide set of allowed protocols without removing
            // any already enabled, so the HTTPS calls to the backend can negotiate it.
            System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;

            // Each step is awaited in turn, so the template library request starts only after both
            // model lists are loaded. The update check is started without being awaited and gets
            // the dispatcher so it can report back on the UI thread.
            this.Loaded += async (s, e) =>
            {
                await LoadModelsAsync();
                await LoadLibraryAsync();
                UpdaterService.CheckForUpdatesAsync(this.Dispatcher);
            };

            // Isi ComboBox template dropdown
            cmbTemplate.Items.Clear();
            // Labels are added in array order so each combo index equals the matching _templates
            // index.
            foreach (var t in _templates)
                cmbTemplate.Items.Add(t.Label);
            // Selecting index 0 raises cmbTemplate_SelectionChanged, which returns at once for the
            // placeholder, so the prompt box and mode stay untouched at startup.
            cmbTemplate.SelectedIndex = 0;
        }

        /// <summary>Dipanggil ThisAddIn setelah lisensi divalidasi</summary>
        public void RefreshLicenseUI()
        {
            // The whole update runs through Invoke so this public method can be called from
            // ThisAddIn or from any awaited continuation.
            this.Dispatcher.Invoke(() =>
            {
                var lic = LicenseManager.Current;
                // For the paid tier the count is coloured by remaining balance: above 10 is green,
                // 4 to 10 amber, 3 or fewer red. For example, 11 tokens shows green and 3 shows
                // red.
                if (lic.IsPro)
                {
                    lblTierBadge.Text       = "TOKEN";
                    lblTierBadge.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
                    bdTierBadge.Background  = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(30, 90, 210));
                    lblUsageInfo.Text       = $"{lic.TokensRemaining} token tersisa";
                    lblUsageInfo.Foreground = lic.TokensRemaining > 10
                        ? new System.Windows.Media.SolidColorBrush(
                            System.Windows.Media.Color.FromRgb(50, 190, 100))
                        : lic.TokensRemaining > 3
                            ? new System.Windows.Media.SolidColorBrush(
                                System.Windows.Media.Color.FromRgb(230, 170, 30))
                            : new System.Windows.Media.SolidColorBrush(
                                System.Windows.Media.Color.FromRgb(220, 60, 60));
                }
                else
                {
                    lblTierBadge.Text       = "FREE";
                    lblTierBadge.Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(67, 56, 202));
                    bdTierBadge.Background  = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(224, 231, 255));
                    // For the free tier, more than one remaining token shows amber and one or zero
                    // shows red. For example, with 2 left the label reads "2/limit" in amber.
                    int rem = lic.FreeRemaining;
                    lblUsageInfo.Text       = $"{rem}/{LicenseInfo.FreeTierLimit} token gratis tersisa";
                    lblUsageInfo.Foreground = rem > 1
                        ? new System.Windows.Media.SolidColorBrush(
                            System.Windows.Media.Color.FromRgb(200, 140, 30))
                        : new System.Windows.Media.SolidColorBrush(
                            System.Windows.Media.Color.FromRgb(220, 50, 50));
                }

                // Evaluasi ulang tampilan provider AI
                UpdateProviderAvailability();
            });
        }

        /// <summary>
        /// The handler is called with null arguments. It reads only the controls, not sender or e,
        /// so it recomputes _isGeminiProvider from the current provider index and shows or hides
        /// the Ollama model controls to match.
        /// </summary>
        private void UpdateProviderAvailability()
        {
            cmbProvider_SelectionChanged(null, null); // Force re-evaluation of provider visibility
        }

        // ── Event Handlers ────────────────────────────────────────────────────
        private void btnLicense_Click(object sender, RoutedEventArgs e)
        {
            // The dialog is modal, so RefreshLicenseUI runs only after it closes and picks up
            // whatever licence change it made.
            using (var dlg = new LicenseDialog()) { dlg.ShowDialog(); }
            RefreshLicenseUI(); // Refresh badge setelah dialog ditutup
        }

        private void btnClaimFree_Click(object sender, RoutedEventArgs e)
        {
            // This is modal like the licence dialog, and the badge is refreshed after it closes in
            // case a free allowance was claimed.
            var dlg = new ClaimFreeDialog();
            dlg.ShowDialog();
            RefreshLicenseUI();
        }

        private void btnClear_Click(object sender, RoutedEventArgs e)
        {
            txtPrompt.Text = string.Empty;
        }

        private void cmbProvider_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // SelectionChanged can fire while InitializeComponent is still building the tree,
            // before these fields are assigned, so the handler bails out until both combos exist.
            if (cmbProvider == null || cmbModel == null) return;
            // LoadModelsAsync puts the Ollama entry first and the Gemini labels after it. Index 0
            // therefore means Ollama, and index -1 (an empty or cleared list) also counts as
            // Ollama.
            _isGeminiProvider = cmbProvider.SelectedIndex >= 1; // Only idx 1+ (Gemini) enables cloud mode
            // The model picker and refresh button list only Ollama models, so they are hidden
            // whenever a Gemini label is selected.
            var visibility = _isGeminiProvider ? Visibility.Collapsed : Visibility.Visible;
            lblModelTitle.Visibility = visibility;
            cmbModel.Visibility      = visibility;
            btnRefresh.Visibility    = visibility;
        }

        private void cmbMode_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // This guards against calls made during XAML initialisation, before the checkbox and
            // template combo are created.
            if (chkInsert == null || cmbTemplate == null) return;
            // Impor/Sisip hanya relevan untuk mode edit/transformasi (idx 0).
            chkInsert.Visibility = cmbMode.SelectedIndex == 0
                ? Visibility.Visible : Visibility.Collapsed;
            // Saat user ganti mode secara manual → reset template ke placeholder
            // Hanya saat user-initiated (bukan dari pemilihan template)
            if (e != null && !_applyingTemplate)
                cmbTemplate.SelectedIndex = 0;
        }

        private void cmbTemplate_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Like the other handlers, this one can run before all three controls are built.
            if (cmbTemplate == null || txtPrompt == null || cmbMode == null) return;
            var idx = cmbTemplate.SelectedIndex;
            // Index 0 (placeholder) and -1 (no selection) leave the prompt text and mode as they
            // are.
            if (idx <= 0 || idx >= _templates.Length) return;

            var tpl = _templates[idx];

            // Isi prompt dari template
            txtPrompt.Text   = tpl.UserPrompt;
            // Set mode berdasarkan template
            _applyingTemplate = true;
            // This can raise cmbMode_SelectionChanged synchronously while the flag is set, which
            // updates chkInsert without resetting the template. If the mode already equals
            // ModeIndex, no event fires.
            cmbMode.SelectedIndex = tpl.ModeIndex; // SelectionChanged fires → chkInsert auto
            _applyingTemplate = false;
        }

        /// <summary>
        /// This re-runs the full model discovery, which rebuilds both the provider and model
        /// combos.
        /// </summary>
        private async void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            await LoadModelsAsync();
        }

        /// <summary>
        /// The method fetches the Ollama tag list, then the Gemini labels, and rebuilds both combos
        /// on the UI thread. Any exception in the inner try, including HTTP failure, a non-success
        /// status, bad JSON, or GeminiService throwing, falls into the catch. The catch reloads the
        /// Gemini labels and shows a model placeholder that btnRun_Click rejects. SetRefreshBusy
        /// brackets the whole call, so the refresh button is re-enabled on every exit.
        /// </summary>
        private async Task LoadModelsAsync()
        {
            SetStatus("Mengambil daftar model dari Ollama...", System.Windows.Media.Colors.Gray);
            SetRefreshBusy(true);

            try
            {
                HttpResponseMessage response;
                JArray? modelsArray;
                try
                {
                    response = await _http.GetAsync(OllamaTagsUrl);
                    response.EnsureSuccessStatusCode();
                    var body = await response.Content.ReadAsStringAsync();

                    var json = JObject.Parse(body);
                    // A missing or non-array "models" field gives null, which leaves the name list
                    // empty. Entries without a "name" are skipped. For example, a reply with two
                    // entries where one lacks a name yields one model.
                    modelsArray = json["models"] as JArray;

                    var names = new List<string>();
                    if (modelsArray != null)
                        foreach (var m in modelsArray)
                            if (m["name"] != null) names.Add(m["name"]!.ToString());

                    _ollamaModels = names;
                    // Gemini labels are loaded whether or not Ollama answered. If this call
                    // throws, the catch branch below calls it a second time.
                    await GeminiService.LoadModelsAsync();

                    this.Dispatcher.Invoke(() =>
                    {
                        // The selected label is remembered as text because Items.Clear drops the
                        // selection, and that change also runs cmbProvider_SelectionChanged with
                        // index -1.
                        var oldSelectedProvider = cmbProvider.SelectedItem as string;
                        cmbProvider.Items.Clear();
                        cmbProvider.Items.Add("🦙 Ollama (Offline)");
                        foreach (var label in GeminiService.ModelLabels)
                            cmbProvider.Items.Add(label);

                        // The old label is restored only if the freshly loaded list still contains
                        // the same string; otherwise selection falls back to Ollama.
                        if (oldSelectedProvider != null && cmbProvider.Items.Contains(oldSelectedProvider))
                            cmbProvider.SelectedItem = oldSelectedProvider;
                        else
                            cmbProvider.SelectedIndex = 0;

                        cmbModel.Items.Clear();
                        if (names.Count == 0)
                        {
                            // This placeholder starts with "(belum", which the model validation in
                            // both run handlers rejects, so it cannot be sent to Ollama as a model
                            // name.
                            cmbModel.Items.Add("(belum ada model)");
                            cmbModel.SelectedIndex = 0;
                            SetStatus("Ollama berjalan tapi belum ada model.",
                                System.Windows.Media.Colors.DarkOrange);
                        }
                        else
                        {
                            foreach (var n in names)
                                cmbModel.Items.Add(n);
                            // The first installed model is preselected so a run can start without
                            // touching the picker.
                            cmbModel.SelectedIndex = 0;
                            SetStatus(
                                $"✓ Teks Generator Siap. {_ollamaModels.Count} Ollama & {GeminiService.ModelLabels.Count} server models.",
                                System.Windows.Media.Color.FromRgb(20, 130, 60));
                        }
                    });
                }
                catch
                {
                    // An exception thrown here is not caught in this method; it leaves through the
                    // finally, which still re-enables the refresh button.
                    await GeminiService.LoadModelsAsync();

                    this.Dispatcher.Invoke(() =>
                    {
                        cmbProvider.Items.Clear();
                        cmbProvider.Items.Add("🦙 Ollama (Offline)");
                        foreach (var label in GeminiService.ModelLabels)
                            cmbProvider.Items.Add(label);
                        // Index 1 (the first Gemini label) is chosen only when at least one Gemini
                        // label exists and _isGeminiProvider is true at this point; otherwise
                        // Ollama is selected.
                        cmbProvider.SelectedIndex = cmbProvider.Items.Count > 1 && _isGeminiProvider ? 1 : 0;

                        cmbModel.Items.Clear();
                        // The placeholder starts with "Ollama", which is one of the prefixes the
                        // run handlers refuse as a model name.
                        cmbModel.Items.Add("Ollama tidak terdeteksi");
                        cmbModel.SelectedIndex = 0;
                        SetStatus("⚠ Ollama tidak ditemukan. (Cek Provider Server)",
                            System.Windows.Media.Colors.DarkOrange);
                    });
                }
            }
            finally
            {
                // This runs on success and on failure alike, so the refresh button and progress
                // bar never stay in the busy state.
                this.Dispatcher.Invoke(() => SetRefreshBusy(false));
            }
        }
        /// <summary>
        /// The loading label is shown before the cloud template list is fetched, and
        /// RenderTemplates hides it again once the list is in GeminiService.Templates.
        /// </summary>
        private async Task LoadLibraryAsync()
        {
            this.Dispatcher.Invoke(() => lblTemplateLoading.Visibility = System.Windows.Visibility.Visible);
            await GeminiService.LoadTemplatesAsync();
            this.Dispatcher.Invoke(() => RenderTemplates());
        }

        /// <summary>
        /// One clickable card is built per cloud template. Each card holds a cover box that starts
        /// with "Loading...", the name, and a cost-and-category line. The template object is stored
        /// in the card's Tag so BtnUseTemplate_Click can recover it, and each cover image is
        /// fetched separately without blocking the rest of the list.
        /// </summary>
        private async void RenderTemplates()
        {
            // Clearing first keeps a repeated load from stacking duplicate cards.
            pnlTemplatesContainer.Children.Clear();
            lblTemplateLoading.Visibility = System.Windows.Visibility.Collapsed;

            if (GeminiService.Templates.Count == 0)
            {
                var txt = new System.Windows.Controls.TextBlock
                {
                    Text = "Belum ada template yang tersedia di cloud.",
                    Foreground = System.Windows.Media.Brushes.Gray,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    Margin = new Thickness(0, 20, 0, 0)
                };
                pnlTemplatesContainer.Children.Add(txt);
                return;
            }

            foreach (var tpl in GeminiService.Templates)
            {
                var card = new System.Windows.Controls.Border
                {
                    Background = System.Windows.Media.Brushes.Transparent,
                    Margin = new Thickness(6, 6, 6, 15),
                    Width = 125,
                    Cursor = System.Windows.Input.Cursors.Hand,
                    ToolTip = tpl.Description ?? tpl.Name,
                    Tag = tpl
                };
                // MouseLeftButtonUp supplies MouseButtonEventArgs, which derives from
                // RoutedEventArgs, so the click handler's broader parameter type still binds to
                // this event.
                card.MouseLeftButtonUp += BtnUseTemplate_Click;
                // A light fill on hover and a transparent one on leave give the card its only
                // pointer feedback.
                card.MouseEnter += (s, e) => card.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(241, 245, 249));
                card.MouseLeave += (s, e) => card.Background = System.Windows.Media.Brushes.Transparent;

                var sp = new System.Windows.Controls.StackPanel();

                // 3D Document Cover Mockup Box
                var coverBorder = new System.Windows.Controls.Border
                {
                    Width = 120,
                    Height = 160,
                    Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(248, 250, 252)),
                    BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(203, 213, 225)),
                    BorderThickness = new Thickness(1),
                    ClipToBounds = true,
                    Margin = new Thickness(0, 4, 0, 0),
                    CornerRadius = new System.Windows.CornerRadius(6)
                };
                // Direction 270 puts the shadow below the cover, giving the page-like look.
                coverBorder.Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 10,
                    ShadowDepth = 2,
                    Opacity = 0.12,
                    Direction = 270
                };
                // This text sits in a grid that LoadTemplatePreviewCoverAsync replaces wholesale,
                // either with the image or with a "No Preview" label.
                var loadingTxt = new System.Windows.Controls.TextBlock
                {
                    Text = "Loading...",
                    Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 116, 139)),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };
                var coverGrid = new System.Windows.Controls.Grid();
                coverGrid.Children.Add(loadingTxt);
                coverBorder.Child = coverGrid;
                sp.Children.Add(coverBorder);

                sp.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = tpl.Name,
                    FontWeight = System.Windows.FontWeights.SemiBold,
                    FontSize = 11.5,
                    TextWrapping = System.Windows.TextWrapping.Wrap,
                    TextAlignment = System.Windows.TextAlignment.Center,
                    Margin = new Thickness(0, 8, 0, 2),
                    Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(15, 23, 42))
                });
                sp.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = $"{tpl.TokenCost} Token • {tpl.Category}",
                    FontSize = 9.5,
                    Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 116, 139)),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center
                });

                card.Child = sp;
                // The preview load started after this is deliberately not awaited, so every card
                // appears at once and covers fill in as their downloads finish.
                pnlTemplatesContainer.Children.Add(card);

                // Async load preview cover
                _ = LoadTemplatePreviewCoverAsync(tpl, coverBorder);
            }
        }

        /// <summary>
        /// A null PreviewUrl becomes an empty string. The request then fails, and the catch shows
        /// "No Preview" instead of leaving "Loading..." on the card.
        /// </summary>
        private async Task LoadTemplatePreviewCoverAsync(DocumentTemplateInfo tpl, System.Windows.Controls.Border coverBorder)
        {
            string previewUrl = tpl.PreviewUrl ?? string.Empty;

            try
            {
                // The download uses the 10-second client, so a slow image host ends in the "No
                // Preview" branch.
                var bytes = await _http.GetByteArrayAsync(previewUrl);
                await this.Dispatcher.InvokeAsync(() =>
                {
                    // With OnLoad caching the pixels are decoded during EndInit, which lets the
                    // memory stream be disposed at the end of the using. Freeze then makes the
                    // bitmap immutable.
                    using (var ms = new MemoryStream(bytes))
                    {
                        var bmp = new System.Windows.Media.Imaging.BitmapImage();
                        bmp.BeginInit();
                        bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                        bmp.StreamSource = ms;
                        bmp.EndInit();
                        bmp.Freeze();

                        // Tampilkan halaman pratinjau penuh
                        var image = new System.Windows.Controls.Image
                        {
                            Source = bmp,
                            Stretch = System.Windows.Media.Stretch.UniformToFill
                        };
                        // Assigning Child replaces the grid that held the loading text.
                        coverBorder.Child = image;
                    }
                });
            }
            catch
            {
                // Download, decode and UI errors all end here, so each card ends up with either an
                // image or this label.
                await this.Dispatcher.InvokeAsync(() =>
                {
                    coverBorder.Child = new System.Windows.Controls.TextBlock
                    {
                        Text = "No Preview",
                        Foreground = System.Windows.Media.Brushes.Gray,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                        VerticalAlignment = System.Windows.VerticalAlignment.Center
                    };
                });
            }
        }

        /// <summary>
        /// The handler checks the quota against the template's TokenCost and asks the backend to
        /// spend the tokens and return a download address. It then saves the .docx to the temp
        /// folder, collects field values in a dialog, opens the file in Word and replaces each
        /// {{key}} placeholder in every story. Tokens are charged by UseTemplateAsync before the
        /// data dialog is shown.
        /// </summary>
        private async void BtnUseTemplate_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The sender must be a FrameworkElement whose Tag is a DocumentTemplateInfo, as set up
            // in RenderTemplates; anything else is ignored.
            if (!(sender is System.Windows.FrameworkElement btn) || btn.Tag is not DocumentTemplateInfo tpl) return;

            var lic = LicenseManager.Current;

            // Blokir user jika sisa token tidak mencukupi harga template
            if (!lic.CanGenerate)
            {
                // When CanGenerate is false the licence dialog opens so tokens can be bought, and
                // the badge is refreshed after it closes.
                SetStatusLib("⛔ Token habis! Beli token untuk melanjutkan.", System.Windows.Media.Colors.Red);
                using var dlg = new LicenseDialog();
                dlg.ShowDialog();
                RefreshLicenseUI();
                return;
            }

            // The balance that counts depends on tier: paid tokens for the paid tier, free
            // allowance otherwise. For example, a template costing 5 with 3 remaining stops here
            // and opens the licence dialog.
            int sisa = lic.IsPro ? lic.TokensRemaining : lic.FreeRemaining;

            if (sisa < tpl.TokenCost)
            {
                SetStatusLib($"⛔ Token tidak cukup. Anda butuh {tpl.TokenCost} token, sisa: {sisa}", System.Windows.Media.Colors.Red);
                using var dlg = new LicenseDialog();
                dlg.ShowDialog();
                RefreshLicenseUI();
                return;
            }

            SetStatusLib($"⏳ Mengunduh template {tpl.Name}...", System.Windows.Media.Color.FromRgb(37, 99, 235));
            SetBusyLib(true);

            try
            {
                // Call server to decrement tokens and get Download URL
                var (downloadUrl, remaining, err) = await GeminiService.UseTemplateAsync(lic.LicenseKey, tpl.Id);
                // A non-null error means the backend refused or failed, so nothing is downloaded.
                // The finally still hides the progress bar.
                if (err != null)
                {
                    SetStatusLib("❌ " + err, System.Windows.Media.Colors.Red);
                    return;
                }

                // Update client quota display
                LicenseManager.Current.TokensRemaining = remaining;
                // The backend's remaining count is written into the shared licence object first,
                // so the refreshed badge shows the charged balance.
                this.Dispatcher.Invoke(() => RefreshLicenseUI());

                // Download docx to Temp folder
                string tempPath = Path.Combine(Path.GetTempPath(), $"norveto_{tpl.Id}_{DateTime.Now.Ticks}.docx");
                // The temp name combines the template id with the current tick count, so repeated
                // uses of one template write to different files. The download uses the 10-second
                // client, and a non-success status throws into the outer catch.
                using (var res = await _http.GetAsync(downloadUrl))
                {
                    res.EnsureSuccessStatusCode();
                    var bytes = await res.Content.ReadAsByteArrayAsync();
                    File.WriteAllBytes(tempPath, bytes);
                }

                // At this point the tokens are already spent and the file is on disk; only field
                // entry remains.
                SetStatusLib("📝 File siap. Membuka form data...", System.Windows.Media.Colors.DarkOrange);

                // Open Form on UI Thread
                this.Dispatcher.Invoke(() =>
                {
                    // The dialog's fields come from the template's placeholder list. A null list
                    // becomes empty, in which case the dialog has no fields and no replacement
                    // loop runs.
                    using var dlg = new TemplateDataDialog(tpl.Name, tpl.Placeholders ?? new List<TemplateField>());
                    // The result is compared with the Windows Forms DialogResult, so this dialog
                    // is a Windows Forms form shown from the WPF pane.
                    if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        SetStatusLib("🚀 Mengisi dokumen...", System.Windows.Media.Color.FromRgb(37, 99, 235));

                        // The downloaded copy in the temp folder is what Word opens and edits.
                        var doc = Globals.ThisAddIn.Application.Documents.Open(tempPath);

                        foreach (var kvp in dlg.CollectedData)
                        {
                            // Each key is wrapped in double braces to match the template text, and
                            // its value is cut to its first 250 characters. For example, a
                            // 300-character address is shortened to 250 before replacement; a null
                            // value becomes empty and deletes the placeholder.
                            string placeholder = "{{" + kvp.Key + "}}";
                            string text = kvp.Value ?? "";
                            if (text.Length > 250) text = text.Substring(0, 250);

                            // StoryRanges yields only the first range of each story type.
                            // Following NextStoryRange reaches the linked ranges of that type,
                            // such as further headers, footers or text boxes, so placeholders
                            // there are replaced too.
                            foreach (Word.Range storyRange in doc.StoryRanges)
                            {
                                Word.Range currentRange = storyRange;
                                while (currentRange != null)
                                {
                                    var find = currentRange.Find;
                                    find.ClearFormatting();
                                    find.Text = placeholder;
                                    find.Replacement.ClearFormatting();
                                    find.Replacement.Text = text;
                                    find.MatchCase = false;
                                    find.MatchWholeWord = false;
                                    find.MatchWildcards = false;
                                    find.MatchSoundsLike = false;
                                    find.MatchAllWordForms = false;
                                    find.Forward = true;
                                    // ReplaceAll with wdFindContinue replaces every occurrence
                                    // within the current story range in one Execute call.
                                    find.Wrap = Word.WdFindWrap.wdFindContinue;
                                    find.Format = false;

                                    // Execute takes fifteen by-ref arguments. Only Replace is
                                    // given; every other slot gets Missing, so the Find settings
                                    // assigned above apply.
                                    object replaceAll = Word.WdReplace.wdReplaceAll;
                                    object missing = System.Type.Missing;
                                    try
                                    {
                                        // A failure in one story is swallowed so the remaining
                                        // stories and keys are still processed.
                                        find.Execute(ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref replaceAll, ref missing, ref missing, ref missing, ref missing);
                                    }
                                    catch { }

                                    currentRange = currentRange.NextStoryRange;
                                }
                            }
                        }

                        SetStatusLib($"✓ Selesai! Sisa token: {remaining}", System.Windows.Media.Color.FromRgb(20, 130, 60));
                    }
                    else
                    {
                        // Cancelling skips opening the document, but the tokens charged by
                        // UseTemplateAsync earlier are not returned.
                        SetStatusLib("Batal. (Catatan: Token tetap terpotong)", System.Windows.Media.Colors.Gray);
                    }
                });
            }
            catch (Exception ex)
            {
                // Download, file write and Word automation errors all end here. The finally still
                // clears the busy indicator.
                SetStatusLib("❌ Error: " + ex.Message, System.Windows.Media.Colors.Red);
            }
            finally
            {
                SetBusyLib(false);
            }
        }

        /// <summary>
        /// The library tab has its own status label, so messages here do not overwrite the AI tab
        /// status.
        /// </summary>
        private void SetStatusLib(string msg, System.Windows.Media.Color c)
        {
            this.Dispatcher.Invoke(() => {
                lblStatusLib.Text       = msg;
                lblStatusLib.Foreground = new System.Windows.Media.SolidColorBrush(c);
            });
        }

        /// <summary>
        /// Only the library progress bar changes; the template cards stay clickable while a
        /// download runs.
        /// </summary>
        private void SetBusyLib(bool isBusy)
        {
            this.Dispatcher.Invoke(() => {
                progressLib.Visibility = isBusy
                    ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            });
        }

        /// <summary>
        /// The handler validates the prompt, quota, provider and model, then reads the Word
        /// selection. In edit mode it wraps the selection with the instruction and picks the system
        /// prompt from the template index. It then calls Gemini through the backend or Ollama
        /// directly and writes the reply into Word. The loading window and busy state are undone in
        /// the finally, which also runs on each early return inside the try.
        /// </summary>
        private async void btnRun_Click(object sender, RoutedEventArgs e)
        {
            // Trimming means a prompt of only spaces is treated as empty and rejected.
            var userPrompt = txtPrompt.Text.Trim();
            if (string.IsNullOrEmpty(userPrompt))
            {
                SetStatus("⚠ Isi instruksi atau pilih template terlebih dahulu.", System.Windows.Media.Colors.DarkOrange);
                return;
            }

            // ── 1. Cek lisensi / kuota token ─────────────────────────
            var lic = LicenseManager.Current;
            // CanGenerate is checked before anything is sent; when it fails the licence dialog is
            // offered and the badge refreshed.
            if (!lic.CanGenerate)
            {
                string msg = lic.IsPro
                    ? "⛔ Token habis! Beli token tambahan via WhatsApp."
                    : $"⛔ Token gratis habis ({LicenseInfo.FreeTierLimit} token). Beli token untuk lanjut!";
                SetStatus(msg, System.Windows.Media.Colors.Red);
                using var dlg = new LicenseDialog();
                dlg.ShowDialog();
                RefreshLicenseUI();
                return;
            }

            // ── 1b. Proteksi: Gemini AI hanya untuk pengguna bertoken ──
            if (_isGeminiProvider && !lic.IsPro)
            {
                // Gemini requests are charged against paid tokens on the backend, so free-tier
                // users are stopped here even when CanGenerate is true.
                SetStatus(
                    "⛔ Gemini AI hanya tersedia untuk pengguna bertoken.\n"
                    + "Klik 🔑 Lisensi untuk beli token.",
                    System.Windows.Media.Colors.Red);
                return;
            }

            // ── 2. Validasi model yang dipilih ────────────────────────
            string modelName = cmbModel.SelectedItem?.ToString() ?? "";
            // Placeholder entries put in the model combo by LoadModelsAsync are rejected by
            // prefix. For example, "Ollama tidak terdeteksi" starts with "Ollama" and "(belum ada
            // model)" with "(belum". Gemini runs skip this check because the model picker is
            // hidden for them.
            if (!_isGeminiProvider && (string.IsNullOrEmpty(modelName) || modelName.StartsWith("Ollama")
                || modelName.StartsWith("Memuat") || modelName.StartsWith("(belum")
                || modelName.StartsWith("(tidak")))
            {
                SetStatus("⚠ Pilih model Ollama yang valid terlebih dahulu.",
                    System.Windows.Media.Colors.DarkOrange);
                return;
            }

            // 3. Ambil seleksi dokumen Word
            var wordApp = Globals.ThisAddIn.Application;
            string selectedText = string.Empty;
            // Reading the selection through COM can throw, for example when no document is open.
            // In that case it is treated as no selection. So is a collapsed one (Start == End),
            // whose Selection.Text is the character after the cursor.
            try { selectedText = wordApp.Selection?.Start == wordApp.Selection?.End ? "" : wordApp.Selection.Text?.Trim() ?? ""; } catch { }

            // Mode index 1 writes new text from the prompt alone; index 0 transforms the selection
            // and therefore needs one.
            bool isGenerate = cmbMode.SelectedIndex == 1;
            bool autoFormat = chkFormat.IsChecked == true;
            bool insertAfter = chkInsert.IsChecked == true;

            // Validasi: edit/transformasi perlu seleksi
            if (!isGenerate && string.IsNullOrEmpty(selectedText))
            {
                SetStatus("⚠ Pilih teks di dokumen Word terlebih dahulu.",
                    System.Windows.Media.Colors.DarkOrange);
                return;
            }

            // ── 4. Tentukan system prompt dari template terpilih ──────
            string fullPrompt = isGenerate
                ? userPrompt
                : "Berikut adalah teks yang perlu diproses:\n\n" + selectedText +
                  "\n\nInstruksi: " + userPrompt;

            // An out-of-range index such as -1 falls back to BaseSystemPrompt; index 0 gives the
            // same prompt through the placeholder entry. In edit mode the prompt above carries the
            // selected text first and the instruction after it.
            int tplIdx = cmbTemplate.SelectedIndex;
            string systemPrompt = tplIdx >= 0 && tplIdx < _templates.Length
                ? _templates[tplIdx].SystemPrompt
                : BaseSystemPrompt;

            // The label is sent as the model identifier: the selected Gemini label goes to the
            // backend, the Ollama model name to CallOllamaAsync.
            string providerLabel = _isGeminiProvider
                ? cmbProvider.SelectedItem?.ToString() ?? "Gemini"
                : cmbModel.SelectedItem?.ToString() ?? "Ollama";
            SetStatus("⏳ Menghubungi " + providerLabel + "... Mohon tunggu.", System.Windows.Media.Color.FromRgb(25, 80, 175));
            // Locking the controls also locks the provider combo, so the routing decided above
            // cannot change mid-request.
            SetBusy(true);

            AcademicLoadingWindow? loadingWnd = null;
            this.Dispatcher.Invoke(() =>
            {
                // Owning the loading window by Word's active window keeps it above Word. If no
                // active window can be read, the exception is ignored and the window is shown
                // unowned.
                loadingWnd = new AcademicLoadingWindow();
                try
                {
                    var hwnd = (IntPtr)Globals.ThisAddIn.Application.ActiveWindow.Hwnd;
                    new System.Windows.Interop.WindowInteropHelper(loadingWnd).Owner = hwnd;
                }
                catch { }
                loadingWnd.Show();
                // The animation is started without awaiting it, so it runs while the request is in
                // flight; StopLoading in the finally ends it.
                loadingWnd.StartLoadingAsync();
            });

            try
            {
                string result = string.Empty;

                if (_isGeminiProvider)
                {
                    // The backend returns the generated text, the new paid balance and an error
                    // string. A non-null error aborts before anything is written to Word.
                    var (resText, newRemaining, resErr) = await GeminiService.GenerateViaBackendAsync(
                        lic.LicenseKey, providerLabel, systemPrompt, fullPrompt);

                    if (resErr != null)
                    {
                        SetStatus("⚠ " + resErr, System.Windows.Media.Colors.Red);
                        SetBusy(false);
                        // Returning inside the try still runs the finally, which stops the loading
                        // window.
                        return;
                    }

                    result = resText;
                    LicenseManager.Current.TokensRemaining = newRemaining;
                }
                else
                {
                    // For Ollama the token is recorded only after the generation succeeds, so a
                    // failed or timed-out request is not charged. If recording fails, the
                    // generated text is discarded without being written.
                    result = await CallOllamaAsync(providerLabel, systemPrompt, fullPrompt);
                    var (ok, consumeErr) = await LicenseManager.ConsumeTokenAsync("ollama_generate");
                    if (!ok) { SetStatus("⚠ Gagal catat token: " + consumeErr, System.Windows.Media.Colors.DarkOrange); SetBusy(false); return; }
                }

                // Word is written on the UI thread. Auto-format passes the template label to the
                // formatter. Generate mode without formatting passes true, and edit mode passes
                // the insert checkbox value read before the request.
                this.Dispatcher.Invoke(() =>
                {
                    if (autoFormat)
                    {
                        // Tulis dengan pemformatan heading/body/quote otomatis
                        string? templateLabel = tplIdx >= 0 && tplIdx < _templates.Length
                            ? _templates[tplIdx].Label : null;
                        // A null label reaches the formatter only when the template index is out
                        // of range.
                        DocumentFormatter.WriteFormattedDocument(wordApp, result, templateLabel);
                    }
                    else if (isGenerate)
                    {
                        // Timpa proses teks biasa
                        DocumentFormatter.WritePlainText(wordApp, result, true);
                    }
                    else
                    {
                        // Impor / Sisip
                        DocumentFormatter.WritePlainText(wordApp, result, insertAfter);
                    }

                    // Sisipkan watermark teratur HANYA untuk user Free
                    if (!lic.IsPro)
                        DocumentFormatter.InsertWatermark(wordApp);
                });

                // Refresh badge kuota
                RefreshLicenseUI();
                // The remaining count is read from LicenseManager.Current after RefreshLicenseUI,
                // picking the paid or free figure by tier.
                int sisa = lic.IsPro ? LicenseManager.Current.TokensRemaining : LicenseManager.Current.FreeRemaining;
                SetStatus($"✓ Selesai! Sisa token: {sisa}", System.Windows.Media.Color.FromRgb(20, 130, 60));
            }
            catch (Exception ex)
            {
                // Network, timeout, JSON and Word errors all surface here as a status message
                // instead of escaping the async void handler.
                SetStatus("❌ Error: " + ex.Message, System.Windows.Media.Colors.Red);
            }
            finally
            {
                // This runs on every exit path, including the early returns, so the controls are
                // always re-enabled.
                SetBusy(false);
                this.Dispatcher.Invoke(() =>
                {
                    loadingWnd?.StopLoading();
                });
            }
        }

        /// <summary>
        /// Ollama's generate endpoint receives one combined prompt string, so the system prompt is
        /// simply placed before the user prompt with a blank line between them. With stream false
        /// the reply is a single JSON object whose "response" field holds the whole text; a missing
        /// field gives an empty string. num_predict caps the output at 4096 tokens.
        /// </summary>
        private async Task<string> CallOllamaAsync(
            string model, string systemPrompt, string userPrompt)
        {
            // Gabungkan system prompt + user prompt untuk Ollama
            string combined = systemPrompt + "\n\n" + userPrompt;

            var reqBody = new { model, prompt = combined, stream = false,
                options = new { temperature = 0.7, num_predict = 4096 } };

            var content = new System.Net.Http.StringContent(
                JsonConvert.SerializeObject(reqBody), Encoding.UTF8, "application/json");

            // This uses the 300-second client; a non-success status throws from
            // EnsureSuccessStatusCode into the caller's catch.
            var response = await _httpGen.PostAsync(OllamaGenUrl, content);
            response.EnsureSuccessStatusCode();

            var json = JObject.Parse(await response.Content.ReadAsStringAsync());
            return json["response"]?.ToString() ?? "";
        }

        /// <summary>
        /// The selection is read inside Invoke so the method can be called from a non-UI thread;
        /// with no selection it returns an empty string.
        /// </summary>
        public string GetModelName()
        {
            string name = string.Empty;
            this.Dispatcher.Invoke(() => name = cmbModel.SelectedItem?.ToString() ?? "");
            return name;
        }

        /// <summary>
        /// Items are matched by exact string. A blank name, or one not in the current list, leaves
        /// the selection unchanged.
        /// </summary>
        public void SetModelName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return;
            this.Dispatcher.Invoke(() =>
            {
                for (int i = 0; i < cmbModel.Items.Count; i++)
                    if (cmbModel.Items[i].ToString() == name) { cmbModel.SelectedIndex = i; return; }

                // Jika model tidak ditemukan di daftar, abaikan
            });
        }

        // ── UI Helpers ────────────────────────────────────────────────────────
        private void SetStatus(string msg, System.Windows.Media.Color c)
        {
            // Each status update creates a new brush from the given colour, on the UI thread.
            this.Dispatcher.Invoke(() => {
                lblStatus.Text       = msg;
                lblStatus.Foreground = new System.Windows.Media.SolidColorBrush(c);
            });
        }

        private void SetBusy(bool isBusy)
        {
            this.Dispatcher.Invoke(() => {
                btnRun.IsEnabled    = !isBusy;
                btnClear.IsEnabled  = !isBusy;
                cmbMode.IsEnabled   = !isBusy;
                cmbTemplate.IsEnabled = !isBusy;
                // The provider box is locked during a run so _isGeminiProvider cannot change while
                // a request is in flight; so is the refresh button, which rebuilds the provider list.
                cmbProvider.IsEnabled = !isBusy;
                btnRefresh.IsEnabled = !isBusy;
                // The progress bar is shared with SetRefreshBusy, so a model refresh and a run
                // both drive the same indicator.
                progress.Visibility = isBusy
                    ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            });
        }

        /// <summary>
        /// Only the refresh button is locked here, so a prompt can still be edited while models
        /// load.
        /// </summary>
        private void SetRefreshBusy(bool isBusy)
        {
            this.Dispatcher.Invoke(() => {
                btnRefresh.IsEnabled = !isBusy;
                progress.Visibility  = isBusy
                    ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            });
        }

        // ── Tab AI Jawab Soal: Event Handlers ─────────────────────────────────
        private void cmbQuestionType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The handler can fire during XAML initialisation before the options card exists.
            if (pnlOptionsCard == null) return;
            // Index 1 is multiple choice, which shows the A–E option boxes; any other index hides
            // them for essay questions.
            bool isPg = cmbQuestionType.SelectedIndex == 1;
            pnlOptionsCard.Visibility = isPg ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// The result is appended to the question system prompt. Text with no space, or with a
        /// space at position 0, is returned whole. For example, an item "📐 Matematika" yields
        /// "Matematika", and "Umum / Lainnya" yields an empty string so no subject context is
        /// added.
        /// </summary>
        private string GetSubjectContext()
        {
            if (cmbSubject == null) return "";
            var selected = cmbSubject.SelectedItem as System.Windows.Controls.ComboBoxItem;
            if (selected == null) return "";
            string text = selected.Content?.ToString() ?? "";
            // Remove emoji prefix (up to the first space) and trim
            int spaceIdx = text.IndexOf(' ');
            string subject = spaceIdx > 0 ? text.Substring(spaceIdx + 1).Trim() : text;
            return subject == "Umum / Lainnya" ? "" : subject;
        }

        /// <summary>
        /// This follows the same quota, provider and model checks as btnRun_Click, but builds its
        /// prompts from the question type, optional subject and answer options. Ollama runs are
        /// recorded under their own consumption tag, and the answer tab uses its own status, busy
        /// and checkbox controls.
        /// </summary>
        private async void btnRunAnswer_Click(object sender, RoutedEventArgs e)
        {
            string userPrompt = txtQuestion.Text.Trim();
            string selectedText = string.Empty;
            var wordApp = Globals.ThisAddIn.Application;

            try { selectedText = wordApp.Selection?.Start == wordApp.Selection?.End ? "" : wordApp.Selection.Text?.Trim() ?? ""; } catch { }

            // Typed text takes priority; the Word selection is used only when the question box is
            // empty.
            string question = !string.IsNullOrEmpty(userPrompt) ? userPrompt : selectedText;
            if (string.IsNullOrEmpty(question))
            {
                SetStatusAnswer("⚠ Ketik pertanyaan atau pilih teks soal di dokumen Word.",
                    System.Windows.Media.Colors.DarkOrange);
                return;
            }

            var lic = LicenseManager.Current;
            if (!lic.CanGenerate)
            {
                string msg = lic.IsPro
                    ? "⛔ Token habis! Beli token tambahan via WhatsApp."
                    : $"⛔ Token gratis habis ({LicenseInfo.FreeTierLimit} token). Beli token untuk lanjut!";
                SetStatusAnswer(msg, System.Windows.Media.Colors.Red);
                using var dlg = new LicenseDialog();
                dlg.ShowDialog();
                RefreshLicenseUI();
                return;
            }

            // As in btnRun_Click, Gemini answers need paid tokens, so free-tier users are stopped
            // before the prompt is built.
            if (_isGeminiProvider && !lic.IsPro)
            {
                SetStatusAnswer("⛔ Gemini AI hanya tersedia untuk pengguna bertoken.\nKlik 🔑 Lisensi untuk beli token.",
                    System.Windows.Media.Colors.Red);
                return;
            }

            // Build system prompt
            bool isPg = cmbQuestionType.SelectedIndex == 1;
            string subject = GetSubjectContext();
            // Multiple choice and essay each get a system prompt with a fixed answer layout made
            // of [H2]/[BODY] sections.
            string systemPrompt = isPg ? MultipleChoiceSystemPrompt : EssaySystemPrompt;

            if (!string.IsNullOrEmpty(subject))
            {
                // The subject is named twice, once as context and once as the field whose
                // curriculum the answer should follow.
                systemPrompt += $"\n\nKONTEKS MATA PELAJARAN: {subject}. Jawab sesuai kurikulum dan standar akademik bidang {subject}.";
            }

            // Build user prompt
            var sb = new System.Text.StringBuilder();
            if (isPg)
            {
                sb.AppendLine("Berikut adalah soal pilihan ganda:");
                sb.AppendLine();
                sb.AppendLine(question);

                string optA = txtOptA.Text.Trim();
                string optB = txtOptB.Text.Trim();
                string optC = txtOptC.Text.Trim();
                string optD = txtOptD.Text.Trim();
                string optE = txtOptE.Text.Trim();

                // The options block is added only when A or B has text. For example, filling only
                // C and D leaves the prompt without options; filling A and C lists "A." and "C."
                // and skips the empty B.
                if (!string.IsNullOrEmpty(optA) || !string.IsNullOrEmpty(optB))
                {
                    sb.AppendLine();
                    sb.AppendLine("Opsi jawaban:");
                    if (!string.IsNullOrEmpty(optA)) sb.AppendLine($"A. {optA}");
                    if (!string.IsNullOrEmpty(optB)) sb.AppendLine($"B. {optB}");
                    if (!string.IsNullOrEmpty(optC)) sb.AppendLine($"C. {optC}");
                    if (!string.IsNullOrEmpty(optD)) sb.AppendLine($"D. {optD}");
                    if (!string.IsNullOrEmpty(optE)) sb.AppendLine($"E. {optE}");
                }

                sb.AppendLine();
                // This closing instruction is appended whether or not options were listed.
                sb.AppendLine("Tentukan jawaban yang paling tepat dan jelaskan alasannya.");
            }
            else
            {
                sb.AppendLine("Berikut adalah soal essay yang perlu dijawab:");
                sb.AppendLine();
                sb.AppendLine(question);
                sb.AppendLine();
                sb.AppendLine("Jawab pertanyaan di atas secara lengkap, mendalam, dan terstruktur.");
            }

            // The question always appears after its intro line and a blank line, for either
            // question type.
            string fullPrompt = sb.ToString();

            // Determine provider label
            string providerLabel;
            if (_isGeminiProvider)
                providerLabel = cmbProvider.SelectedItem?.ToString() ?? "Gemini";
            else
            {
                string modelName = cmbModel.SelectedItem?.ToString() ?? "";
                // This uses the same placeholder prefixes as btnRun_Click. The message points back
                // to the AI tab because the provider and model controls live there.
                if (string.IsNullOrEmpty(modelName) || modelName.StartsWith("Ollama") || modelName.StartsWith("Memuat")
                    || modelName.StartsWith("(belum") || modelName.StartsWith("(tidak"))
                {
                    SetStatusAnswer("⚠ Pilih model AI yang valid terlebih dahulu (Tab AI Assistant → Provider/Model).",
                        System.Windows.Media.Colors.DarkOrange);
                    return;
                }
                providerLabel = modelName;
            }

            string questionType = isPg ? "Pilihan Ganda" : "Essay";
            SetStatusAnswer($"⏳ Menjawab soal {questionType} via {providerLabel}... Mohon tunggu.",
                System.Windows.Media.Color.FromRgb(25, 80, 175));
            SetBusyAnswer(true);

            AcademicLoadingWindow? loadingWnd = null;
            this.Dispatcher.Invoke(() =>
            {
                loadingWnd = new AcademicLoadingWindow();
                try
                {
                    var hwnd = (IntPtr)Globals.ThisAddIn.Application.ActiveWindow.Hwnd;
                    new System.Windows.Interop.WindowInteropHelper(loadingWnd).Owner = hwnd;
                }
                catch { }
                loadingWnd.Show();
                loadingWnd.StartLoadingAsync();
            });

            try
            {
                string result = string.Empty;

                if (_isGeminiProvider)
                {
                    var (resText, newRemaining, resErr) = await GeminiService.GenerateViaBackendAsync(
                        lic.LicenseKey, providerLabel, systemPrompt, fullPrompt);

                    if (resErr != null)
                    {
                        SetStatusAnswer("⚠ " + resErr, System.Windows.Media.Colors.Red);
                        SetBusyAnswer(false);
                        return;
                    }

                    result = resText;
                    LicenseManager.Current.TokensRemaining = newRemaining;
                }
                else
                {
                    result = await CallOllamaAsync(providerLabel, systemPrompt, fullPrompt);
                    var (ok, consumeErr) = await LicenseManager.ConsumeTokenAsync("ai_jawab_soal");
                    if (!ok) { SetStatusAnswer("⚠ Gagal catat token: " + consumeErr, System.Windows.Media.Colors.DarkOrange); SetBusyAnswer(false); return; }
                }

                // The checkboxes are read after the await; the continuation of this UI event
                // handler resumes on the dispatcher thread.
                bool autoFormat = chkFormatAnswer.IsChecked == true;
                bool insertAfter = chkInsertAnswer.IsChecked == true;

                this.Dispatcher.Invoke(() =>
                {
                    if (autoFormat)
                    {
                        // No template label is passed, since answers do not come from the writing
                        // templates.
                        DocumentFormatter.WriteFormattedDocument(wordApp, result, null);
                    }
                    else
                    {
                        DocumentFormatter.WritePlainText(wordApp, result, insertAfter);
                    }

                    // Watermark untuk user Free
                    if (!lic.IsPro)
                        DocumentFormatter.InsertWatermark(wordApp);
                });

                RefreshLicenseUI();
                int sisa = lic.IsPro ? LicenseManager.Current.TokensRemaining : LicenseManager.Current.FreeRemaining;
                SetStatusAnswer($"✓ Jawaban berhasil ditulis! Sisa token: {sisa}", System.Windows.Media.Color.FromRgb(20, 130, 60));
            }
            catch (Exception ex)
            {
                SetStatusAnswer("❌ Error: " + ex.Message, System.Windows.Media.Colors.Red);
            }
            finally
            {
                SetBusyAnswer(false);
                // The loading window is stopped on every path, including the early returns inside
                // the try.
                this.Dispatcher.Invoke(() => loadingWnd?.StopLoading());
            }
        }

        /// <summary>
        /// The answer tab has its own status label, separate from the AI and library tabs.
        /// </summary>
        private void SetStatusAnswer(string msg, System.Windows.Media.Color c)
        {
            this.Dispatcher.Invoke(() => {
                lblStatusAnswer.Text       = msg;
                lblStatusAnswer.Foreground = new System.Windows.Media.SolidColorBrush(c);
            });
        }

        /// <summary>
        /// The question box is left editable during a run; the run button and both combos are
        /// locked.
        /// </summary>
        private void SetBusyAnswer(bool isBusy)
        {
            this.Dispatcher.Invoke(() => {
                btnRunAnswer.IsEnabled       = !isBusy;
                cmbQuestionType.IsEnabled    = !isBusy;
                cmbSubject.IsEnabled         = !isBusy;
                progressAnswer.Visibility    = isBusy ? Visibility.Visible : Visibility.Collapsed;
            });
        }
    }
}
