/*
 * Shows a loading window with a rotating graphic and a status line that changes every 400 ms until
 * the host calls MainAppReady. That call stops the cycling and shows the ready text. Half a second
 * later it sets IsReady and raises ReadyToClose, and WaitUntilReadyAsync lets a caller await that
 * same moment.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using System.Threading.Tasks;

namespace ixmevel
{
    public partial class SplashScreen : Window
    {
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// Tick count that selects the status message. It starts at 0, so the first tick shows
        /// message 1.
        /// </summary>
        private int _counter = 0;

        public SplashScreen()
        {
            InitializeComponent();

            _timer = new DispatcherTimer();
            _timer.Interval = TimeSpan.FromMilliseconds(400);
            _timer.Tick += Timer_Tick;

            // Start animation on load (only in Loaded event)
            this.Loaded += SplashScreen_Loaded;
        }

        /// <summary>
        /// RotationAnimation must exist as a resource, or FindResource throws.
        /// </summary>
        private void SplashScreen_Loaded(object sender, RoutedEventArgs e)
        {
            // Start rotation animation
            var storyboard = (System.Windows.Media.Animation.Storyboard)this.FindResource("RotationAnimation");
            storyboard.Begin();

            // Begin update cycling
            _timer.Start();
        }

        private void Timer_Tick(object? sender, EventArgs e)
        {
            // Ticks 1 to 5 show a fixed sequence, so the last fixed message appears about 2 s
            // after load. From tick 6 on, even ticks show "Loading..." and odd ticks "Almost
            // ready...", so ticks 6 and 7 alternate.
            _counter++;

            // Update text periodically
            switch (_counter)
            {
                case 1:
                    LoadingText.Text = "Initializing...";
                    break;
                case 2:
                    LoadingText.Text = "Loading components...";
                    break;
                case 3:
                    LoadingText.Text = "Checking license...";
                    break;
                case 4:
                    LoadingText.Text = "Loading saved apps...";
                    break;
                case 5:
                    LoadingText.Text = "Preparing dashboard...";
                    break;
                default:
                    if (_counter % 2 == 0)
                    {
                        LoadingText.Text = "Loading...";
                    }
                    else
                    {
                        LoadingText.Text = "Almost ready...";
                    }
                    break;
            }
        }

        // Call this when main app is ready
        public void MainAppReady()
        {
            // Must run on the UI thread, because it sets LoadingText and the new DispatcherTimer
            // binds to the current thread's dispatcher.
            LoadingText.Text = "Ready!";
            _timer.Stop();
            
            // Signal that we're ready to close after a brief delay
            var closeTimer = new DispatcherTimer();
            closeTimer.Interval = TimeSpan.FromMilliseconds(500);
            closeTimer.Tick += (s, e) =>
            {
                // Stopping inside the handler makes the delayed signal fire only once.
                closeTimer.Stop();
                // IsReady is set before the event is raised, so handlers and later
                // WaitUntilReadyAsync callers both see the ready state.
                IsReady = true;
                ReadyToClose?.Invoke();
            };
            closeTimer.Start();
        }

        public bool IsReady { get; private set; } = false;
        public event Action? ReadyToClose;

        public async Task WaitUntilReadyAsync()
        {
            var tcs = new TaskCompletionSource<bool>();
            
            // Subscribes before checking IsReady. A signal raised after this point completes the
            // task, and a signal raised earlier is caught by the check below.
            ReadyToClose += () => tcs.SetResult(true);
            
            if (IsReady)
                tcs.SetResult(true);
                
            await tcs.Task;
        }
    }
}
