/*
 * Shows a waiting window whose looping animations start once it has loaded. An async loop changes
 * the status text every second through three messages. StopLoading cancels the shared token
 * source, which ends that loop, and then closes the window on its dispatcher thread.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace DeepSeekWordAddIn
{
    public partial class AcademicLoadingWindow : Window
    {
        /// <summary>
        /// There is one source per window and StopLoading cancels it without replacing it, so the
        /// text loop cannot run again on the same instance.
        /// </summary>
        private CancellationTokenSource _cts = new CancellationTokenSource();

        // 3 fase pesan: 0-2 detik, 3-5, dan 6 hingga selesai
        private readonly string[] _phases = new string[]
        {
            "Menganalisis topik...",
            "Menyusun kerangka argumen...",
            "Menyempurnakan tata bahasa..."
        };

        public AcademicLoadingWindow()
        {
            InitializeComponent();
            this.Loaded += OnWindowLoaded;
        }

        private void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            SafeBeginStoryboard("PulseAnim");
            SafeBeginStoryboard("Dot1Anim");
            SafeBeginStoryboard("Dot2Anim");
            SafeBeginStoryboard("Dot3Anim");
            // The task is discarded. The loop handles its own cancellation by breaking out when
            // the delay is cancelled.
            _ = RunTextLoopAsync(_cts.Token);
        }

        /// <summary>
        /// A missing key or a resource that is not a Storyboard is skipped. Any exception from
        /// Begin is swallowed so the window still opens.
        /// </summary>
        private void SafeBeginStoryboard(string key)
        {
            try
            {
                if (this.Resources[key] is System.Windows.Media.Animation.Storyboard sb)
                {
                    sb.Begin(this);
                }
            }
            catch { /* Ignore startup storyboard issues */ }
        }

        private async Task RunTextLoopAsync(CancellationToken token)
        {
            int elapsedSeconds = 0;
            while (!token.IsCancellationRequested)
            {
                // Seconds 0–2 give index 0 and 3–5 give index 1; from 6 on it stays at 2. For
                // example, elapsedSeconds 4 shows the second message.
                int phaseIndex = elapsedSeconds < 3 ? 0 : (elapsedSeconds < 6 ? 1 : 2);
                string msg = _phases[phaseIndex];

                this.Dispatcher.Invoke(() =>
                {
                    // The token is checked again inside the dispatcher call, so a cancel that
                    // lands after the loop's check leaves the label untouched.
                    if (!token.IsCancellationRequested)
                    {
                        lblStatus.Text = msg;
                    }
                });

                try
                {
                    await Task.Delay(1000, token);
                }
                catch (TaskCanceledException)
                {
                    break;
                }
                elapsedSeconds++;
            }
        }

        public void StopLoading()
        {
            _cts.Cancel();
            this.Dispatcher.Invoke(() =>
            {
                if (this.IsLoaded)
                {
                    this.Close();
                }
            });
        }

        public async Task StartLoadingAsync()
        {
            await Task.CompletedTask;
        }
    }
}
