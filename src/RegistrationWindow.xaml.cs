/*
 * Drives a WPF window that registers the current machine under a Gmail address. It shows the
 * machine name and device id, checks the typed address, runs
 * LicenseVerificationService.RegisterDeviceAsync on a thread-pool thread, and switches between a
 * loading panel, a status line and a success panel. The _isRegistering flag blocks repeat clicks
 * and window closing while a request or the success animation is in progress.
 * RegistrationSuccessful, together with the button's "Done" label, turns the same button into the
 * close action. Loading feedback is a storyboard of three staggered dot fades, with a pulsing
 * LoadingText as fallback, and closing without success shuts the application down.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using ixmevel.Services;
using System.Threading.Tasks;

namespace ixmevel
{
    public partial class RegistrationWindow : Window
    {
        /// <summary>
        /// Created in the constructor; it supplies CurrentDeviceId for display and performs the
        /// registration call.
        /// </summary>
        private readonly LicenseVerificationService _licenseService;
        /// <summary>
        /// True from the moment a valid address is submitted until a result branch clears it. It
        /// guards RegisterButton_Click against re-entry and makes OnClosing cancel. On success it
        /// is cleared only after the success animation's 2000 ms wait.
        /// </summary>
        private bool _isRegistering = false;
        /// <summary>
        /// Holds the running loading-dot storyboards. StartDotAnimations stores a one-element array
        /// here, and HideLoadingAnimation stops them and resets the field to null. Null means no
        /// dot animation is tracked.
        /// </summary>
        private Storyboard[]? _dotStoryboards;
        /// <summary>
        /// Set only after a successful registration and its success animation. The Done branch of
        /// RegisterButton_Click and OnClosing both read it.
        /// </summary>
        public bool RegistrationSuccessful { get; private set; } = false;

        public RegistrationWindow()
        {
            InitializeComponent();
            // Must exist before InitializeDeviceInfo runs, because that method reads
            // CurrentDeviceId from it; InitializeComponent runs first so the named XAML elements
            // exist.
            _licenseService = new LicenseVerificationService();
            InitializeDeviceInfo();
            Loaded += (s, e) =>
            {
                // No need to start animations here as they're started in ShowLoadingAnimation
            };
        }

        /// <summary>
        /// Fills the read-only device fields from Environment.MachineName and the service's device
        /// id. A double-click on the email box only shows the loading panel and dots; it starts no
        /// registration and leaves _isRegistering unchanged.
        /// </summary>
        private void InitializeDeviceInfo()
        {
            DeviceNameTextBlock.Text = Environment.MachineName;
            DeviceIdTextBlock.Text = _licenseService.CurrentDeviceId;

            EmailTextBox.MouseDoubleClick += (s, e) =>
            {
                // Double-click animation to test
                ShowLoadingAnimation();
            };
        }

        /// <summary>
        /// Handles both roles of the button. After success, with the label "Done", it closes the
        /// dialog with DialogResult true. Otherwise it checks the address, shows loading, awaits
        /// the service off the UI thread, and either resets or advances the UI depending on the
        /// result.
        /// </summary>
        private async void RegisterButton_Click(object sender, RoutedEventArgs e)
        {
            // If we're already showing success, close the window
            if (RegistrationSuccessful && RegisterButton.Content.ToString() == "Done")
            {
                // A ShowDialog caller receives true here. Because RegistrationSuccessful is
                // already true and _isRegistering is false, OnClosing lets this close go through
                // without shutting the application down.
                DialogResult = true;
                Close();
                return;
            }

            // Ignores clicks while a request or the success animation is still running.
            if (_isRegistering) return;

            var email = EmailTextBox.Text.Trim();

            // Validate email format
            if (string.IsNullOrEmpty(email))
            {
                ShowStatus("Please enter your Gmail address.", false);
                return;
            }

            if (!email.EndsWith("@gmail.com", StringComparison.OrdinalIgnoreCase))
            {
                ShowStatus("Please enter a valid Gmail address.", false);
                return;
            }

            // The flag stays set from here until one of the result branches below clears it, which
            // also makes OnClosing refuse to close the window.
            _isRegistering = true;
            RegisterButton.IsEnabled = false;
            RegisterButton.Content = "Registering...";

            // Show loading animation
            ShowLoadingAnimation();

            // Force UI update before starting registration
            UpdateLayout();
            // Invoking an empty delegate at Render priority from the UI thread lets queued
            // higher-priority work, such as layout, run first. This is meant to get the
            // "Registering..." label and loading panel onto the screen before the service call
            // starts.
            Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render);

            try
            {
                // Run registration on background thread to keep UI responsive
                var result = await Task.Run(async () =>
                {
                    // The service call runs on a thread-pool thread with email captured by the
                    // lambda. The result's Success and ErrorMessage decide which branch below
                    // runs.
                    return await _licenseService.RegisterDeviceAsync(email);
                });

                if (result.Success)
                {
                    // Show completion animation
                    await Dispatcher.InvokeAsync(async () =>
                    {
                        // The flag and button changes happen only after ShowSuccessAnimationAsync
                        // finishes its fixed 2000 ms wait. Until then the button stays disabled
                        // with "Registering..." and OnClosing keeps cancelling.
                        await ShowSuccessAnimationAsync();
                        RegistrationSuccessful = true;
                        // This exact text is what the first check in this method compares against
                        // to switch the button into its close role.
                        RegisterButton.Content = "Done"; // Show Done button for user
                        RegisterButton.IsEnabled = true;
                        _isRegistering = false;
                    });
                }
                else
                {
                    // On failure the loading UI is removed and the service's message is shown in
                    // red. The button returns to its initial state so the user can try again.
                    await Dispatcher.InvokeAsync(() =>
                    {
                        HideLoadingAnimation();
                        ShowStatus(result.ErrorMessage, false);
                        _isRegistering = false;
                        RegisterButton.IsEnabled = true;
                        RegisterButton.Content = "Register Device";
                    });
                }
            }
            catch (Exception ex)
            {
                // Any exception from the service call or the success path lands here. Its message
                // is shown with a "Registration failed:" prefix, and the button is reset as in the
                // failure branch.
                await Dispatcher.InvokeAsync(() =>
                {
                    HideLoadingAnimation();
                    ShowStatus($"Registration failed: {ex.Message}", false);
                    _isRegistering = false;
                    RegisterButton.IsEnabled = true;
                    RegisterButton.Content = "Register Device";
                });
            }
        }

        /// <summary>
        /// Writes a message to the status line, green for success and red otherwise; every call in
        /// this window passes false. ShowLoadingAnimation collapses the line again on the next
        /// attempt.
        /// </summary>
        private void ShowStatus(string message, bool isSuccess)
        {
            StatusTextBlock.Text = message;
            StatusTextBlock.Foreground = isSuccess ? Brushes.Green : Brushes.Red;
            StatusTextBlock.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Puts the panels into the loading state and starts the dots. It runs for each
        /// registration attempt and on the double-click, so it may be called while dots are already
        /// running; StartDotAnimations handles that by stopping the earlier storyboard.
        /// </summary>
        private void ShowLoadingAnimation()
        {
            // Set opacity to full when starting animations (fully opaque)
            ContentPanel.Opacity = 1.0;

            // Hide other elements and show loading panel (completely remove success panel)
            StatusTextBlock.Visibility = Visibility.Collapsed;
            // Collapsed here so a later attempt never shows the checkmark alongside the dots.
            SuccessPanel.Visibility = Visibility.Collapsed;
            LoadingPanel.Visibility = Visibility.Visible;
            LoadingPanel.Opacity = 1.0; // Make loading panel fully visible

            // Force UI update to ensure elements are properly positioned
            UpdateLayout();

            // Force immediate UI refresh to ensure LoadingText is properly positioned
            Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render);

            // Start dot animations (no delay needed since UI is already updated)
            StartDotAnimations();
        }

        /// <summary>
        /// Builds one forever-repeating storyboard with an 800 ms auto-reversing fade from 0.1 to
        /// 1.0 on each of Dot1, Dot2 and Dot3. The fades start at 0, 200 and 400 ms, so the
        /// brightness travels across the dots. If building or starting the storyboard throws, the
        /// method falls back to StartSimpleLoadingAnimation, which pulses LoadingText instead.
        /// </summary>
        private void StartDotAnimations()
        {
            try
            {
                // Stop any existing animations
                if (_dotStoryboards != null)
                {
                    // Stops storyboards from a previous call before the reference is replaced, so
                    // repeated calls do not leave earlier animations running untracked.
                    foreach (var existingStoryboard in _dotStoryboards)
                    {
                        existingStoryboard.Stop();
                    }
                }

                // Create animations using code-behind for more reliable targeting
                var storyboard = new Storyboard();
                // Each child also repeats forever on its own, so its start offset applies only
                // once. After that, every dot cycles every 1600 ms: 800 ms up, then 800 ms down.
                storyboard.RepeatBehavior = RepeatBehavior.Forever;

                // Dot 1 opacity animation (starts at 0s)
                var dot1OpacityAnimation = new DoubleAnimation
                {
                    From = 0.1,
                    To = 1.0,
                    Duration = TimeSpan.FromMilliseconds(800),
                    RepeatBehavior = RepeatBehavior.Forever,
                    AutoReverse = true
                };
                // The target is set as an element object rather than by name, so the storyboard
                // needs no name scope to resolve it.
                Storyboard.SetTarget(dot1OpacityAnimation, Dot1);
                Storyboard.SetTargetProperty(dot1OpacityAnimation, new PropertyPath("Opacity"));
                storyboard.Children.Add(dot1OpacityAnimation);

                // Dot 2 opacity animation (starts at 0.2s)
                var dot2OpacityAnimation = new DoubleAnimation
                {
                    From = 0.1,
                    To = 1.0,
                    Duration = TimeSpan.FromMilliseconds(800),
                    BeginTime = TimeSpan.FromMilliseconds(200),
                    RepeatBehavior = RepeatBehavior.Forever,
                    AutoReverse = true
                };
                Storyboard.SetTarget(dot2OpacityAnimation, Dot2);
                Storyboard.SetTargetProperty(dot2OpacityAnimation, new PropertyPath("Opacity"));
                storyboard.Children.Add(dot2OpacityAnimation);

                // Dot 3 opacity animation (starts at 0.4s)
                var dot3OpacityAnimation = new DoubleAnimation
                {
                    From = 0.1,
                    To = 1.0,
                    Duration = TimeSpan.FromMilliseconds(800),
                    BeginTime = TimeSpan.FromMilliseconds(400),
                    RepeatBehavior = RepeatBehavior.Forever,
                    AutoReverse = true
                };
                // Worked timing for this dot: it starts rising at 400 ms, peaks at 1.0 at 1200 ms,
                // and is back at 0.1 at 2000 ms, one 1600 ms cycle after starting.
                Storyboard.SetTarget(dot3OpacityAnimation, Dot3);
                Storyboard.SetTargetProperty(dot3OpacityAnimation, new PropertyPath("Opacity"));
                storyboard.Children.Add(dot3OpacityAnimation);

                // Start the animation
                storyboard.Begin();

                // Keep reference for cleanup
                _dotStoryboards = new[] { storyboard };
            }
            catch (Exception)
            {
                // Fallback: try to add a simple opacity animation to existing text only
                StartSimpleLoadingAnimation();
            }
        }

        /// <summary>
        /// Builds a repeating storyboard for one dot. Each 1600 ms cycle raises the dot's opacity
        /// from 0.3 to 1.0 and its scale from 0.8 to 1.2 by 400 ms, returns both by 800 ms, and
        /// holds them until 1600 ms, all with cubic ease-in-out. Opacity targets the ellipse, while
        /// ScaleX and ScaleY target the given transform object directly.
        /// </summary>
        private Storyboard CreateDotAnimation(Ellipse dot, ScaleTransform scaleTransform, TimeSpan beginTime)
        {
            var storyboard = new Storyboard();
            storyboard.RepeatBehavior = RepeatBehavior.Forever;
            // BeginTime delays only the first cycle; with RepeatBehavior Forever, each later cycle
            // starts right after the previous 1600 ms.
            storyboard.BeginTime = beginTime;

            // Opacity animation using DoubleAnimationUsingKeyFrames (same timing as scale)
            var opacityAnimation = new DoubleAnimationUsingKeyFrames();

            // Start at 0.3 opacity (hidden/shrinking)
            opacityAnimation.KeyFrames.Add(new EasingDoubleKeyFrame
            {
                Value = 0.3,
                KeyTime = KeyTime.FromTimeSpan(TimeSpan.Zero),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            });

            // Grow to full opacity over 400ms
            opacityAnimation.KeyFrames.Add(new EasingDoubleKeyFrame
            {
                Value = 1.0,
                KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(400)),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            });

            // Fade back to base by 800ms
            opacityAnimation.KeyFrames.Add(new EasingDoubleKeyFrame
            {
                Value = 0.3,
                KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(800)),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            });

            // Stay at base until 1600ms when the cycle repeats
            opacityAnimation.KeyFrames.Add(new EasingDoubleKeyFrame
            {
                Value = 0.3,
                KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1600)),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            });

            Storyboard.SetTarget(opacityAnimation, dot);
            Storyboard.SetTargetProperty(opacityAnimation, new PropertyPath("Opacity"));
            storyboard.Children.Add(opacityAnimation);

            // ScaleX animation
            var scaleXAnimation = new DoubleAnimationUsingKeyFrames();

            // Start at 0.8 scale (smaller/base)
            scaleXAnimation.KeyFrames.Add(new EasingDoubleKeyFrame
            {
                Value = 0.8,
                KeyTime = KeyTime.FromTimeSpan(TimeSpan.Zero),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            });

            // Grow to 1.2 scale in 400ms
            scaleXAnimation.KeyFrames.Add(new EasingDoubleKeyFrame
            {
                Value = 1.2,
                KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(400)),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            });

            // Shrink back to 0.8 by 800ms
            scaleXAnimation.KeyFrames.Add(new EasingDoubleKeyFrame
            {
                Value = 0.8,
                KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(800)),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            });

            // Stay small/base until 1600ms when the cycle repeats
            scaleXAnimation.KeyFrames.Add(new EasingDoubleKeyFrame
            {
                Value = 0.8,
                KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1600)),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            });

            Storyboard.SetTarget(scaleXAnimation, scaleTransform);
            Storyboard.SetTargetProperty(scaleXAnimation, new PropertyPath("ScaleX"));
            storyboard.Children.Add(scaleXAnimation);

            // ScaleY animation (same timing as ScaleX)
            var scaleYAnimation = new DoubleAnimationUsingKeyFrames();

            // Start at 0.8 scale (smaller/base)
            scaleYAnimation.KeyFrames.Add(new EasingDoubleKeyFrame
            {
                Value = 0.8,
                KeyTime = KeyTime.FromTimeSpan(TimeSpan.Zero),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            });

            // Grow to 1.2 scale in 400ms
            scaleYAnimation.KeyFrames.Add(new EasingDoubleKeyFrame
            {
                Value = 1.2,
                KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(400)),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            });

            // Shrink back to 0.8 by 800ms
            scaleYAnimation.KeyFrames.Add(new EasingDoubleKeyFrame
            {
                Value = 0.8,
                KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(800)),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            });

            // Stay small/base until 1600ms when the cycle repeats
            scaleYAnimation.KeyFrames.Add(new EasingDoubleKeyFrame
            {
                Value = 0.8,
                KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1600)),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            });

            Storyboard.SetTarget(scaleYAnimation, scaleTransform);
            Storyboard.SetTargetProperty(scaleYAnimation, new PropertyPath("ScaleY"));
            storyboard.Children.Add(scaleYAnimation);

            return storyboard;
        }

        /// <summary>
        /// Fallback loading effect on LoadingText alone, repeating every 1200 ms. It eases opacity
        /// 0.3→1.0→0.3 and scale 1.0→1.05→1.0, with the peak at 600 ms. Scale is reached through
        /// the RenderTransform.ScaleX and ScaleY paths, so LoadingText's RenderTransform must be a
        /// ScaleTransform when Begin is called.
        /// </summary>
        private void StartSimpleLoadingAnimation()
        {
            var storyboard = new Storyboard();
            storyboard.RepeatBehavior = RepeatBehavior.Forever;

            // Create infinite blinking animation for LoadingText opacity
            var opacityAnimation = new DoubleAnimationUsingKeyFrames();

            // Start at 30% opacity
            opacityAnimation.KeyFrames.Add(new EasingDoubleKeyFrame
            {
                Value = 0.3,
                KeyTime = KeyTime.FromTimeSpan(TimeSpan.Zero),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            });

            // Brighten to full opacity over 0.6 seconds
            opacityAnimation.KeyFrames.Add(new EasingDoubleKeyFrame
            {
                Value = 1.0,
                KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(600)),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            });

            // Return to 30% opacity over remaining 0.6 seconds
            opacityAnimation.KeyFrames.Add(new EasingDoubleKeyFrame
            {
                Value = 0.3,
                KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1200)),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            });

            Storyboard.SetTarget(opacityAnimation, LoadingText);
            Storyboard.SetTargetProperty(opacityAnimation, new PropertyPath("Opacity"));
            storyboard.Children.Add(opacityAnimation);

            var scaleXAnimation = new DoubleAnimationUsingKeyFrames();

            // Start at 100% scale
            scaleXAnimation.KeyFrames.Add(new EasingDoubleKeyFrame
            {
                Value = 1.0,
                KeyTime = KeyTime.FromTimeSpan(TimeSpan.Zero),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            });

            // Scale to 105% over 0.6 seconds
            scaleXAnimation.KeyFrames.Add(new EasingDoubleKeyFrame
            {
                Value = 1.05,
                KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(600)),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            });

            // Return to 100% scale over remaining 0.6 seconds
            scaleXAnimation.KeyFrames.Add(new EasingDoubleKeyFrame
            {
                Value = 1.0,
                KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1200)),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            });

            Storyboard.SetTarget(scaleXAnimation, LoadingText);
            // This path resolves only when RenderTransform is a ScaleTransform. The check below
            // replaces any other transform before the storyboard begins.
            Storyboard.SetTargetProperty(scaleXAnimation, new PropertyPath("RenderTransform.ScaleX"));
            storyboard.Children.Add(scaleXAnimation);

            // ScaleY animation (same timing as ScaleX)
            var scaleYAnimation = new DoubleAnimationUsingKeyFrames();

            // Start at 100% scale
            scaleYAnimation.KeyFrames.Add(new EasingDoubleKeyFrame
            {
                Value = 1.0,
                KeyTime = KeyTime.FromTimeSpan(TimeSpan.Zero),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            });

            // Scale to 105% over 0.6 seconds
            scaleYAnimation.KeyFrames.Add(new EasingDoubleKeyFrame
            {
                Value = 1.05,
                KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(600)),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            });

            // Return to 100% scale over remaining 0.6 seconds
            scaleYAnimation.KeyFrames.Add(new EasingDoubleKeyFrame
            {
                Value = 1.0,
                KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1200)),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            });

            Storyboard.SetTarget(scaleYAnimation, LoadingText);
            Storyboard.SetTargetProperty(scaleYAnimation, new PropertyPath("RenderTransform.ScaleY"));
            storyboard.Children.Add(scaleYAnimation);

            // Ensure LoadingText has a ScaleTransform
            if (LoadingText.RenderTransform == null || !(LoadingText.RenderTransform is ScaleTransform))
            {
                // The new transform is centred with origin (0.5, 0.5) so the text grows from its
                // middle. An existing ScaleTransform is kept as it is, along with its origin.
                LoadingText.RenderTransform = new ScaleTransform();
                LoadingText.RenderTransformOrigin = new Point(0.5, 0.5);
            }

            // Start the animation
            storyboard.Begin();
        }

        /// <summary>
        /// Same shape as CreateDotAnimation, but on a 1200 ms cycle that peaks at 300 ms and
        /// returns at 600 ms. Only property paths are set here, not targets, so the caller must set
        /// a target on each child before Begin: a dot for Opacity and a scale transform for ScaleX
        /// and ScaleY.
        /// </summary>
        private Storyboard CreateDotStoryboard(TimeSpan beginTime)
        {
            var storyboard = new Storyboard();
            storyboard.RepeatBehavior = RepeatBehavior.Forever;
            storyboard.BeginTime = beginTime;

            // Opacity animation using DoubleAnimationUsingKeyFrames (same timing as scale)
            var opacityAnimation = new DoubleAnimationUsingKeyFrames();
            // This constructor leaves EasingFunction unset, unlike the CubicEase frames in
            // CreateDotAnimation, so values change linearly between key frames.
            opacityAnimation.KeyFrames.Add(new EasingDoubleKeyFrame(0.3, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            opacityAnimation.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(300))));
            opacityAnimation.KeyFrames.Add(new EasingDoubleKeyFrame(0.3, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(600))));
            opacityAnimation.KeyFrames.Add(new EasingDoubleKeyFrame(0.3, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1200))));
            Storyboard.SetTargetProperty(opacityAnimation, new PropertyPath("Opacity"));

            // ScaleX animation using DoubleAnimationUsingKeyFrames
            var scaleXAnimation = new DoubleAnimationUsingKeyFrames();

            // Start at 0.8 scale (smaller/base)
            scaleXAnimation.KeyFrames.Add(new EasingDoubleKeyFrame(0.8, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            // Grow to 1.2 scale in 300ms
            scaleXAnimation.KeyFrames.Add(new EasingDoubleKeyFrame(1.2, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(300))));
            // Shrink back to 0.8 by 600ms
            scaleXAnimation.KeyFrames.Add(new EasingDoubleKeyFrame(0.8, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(600))));
            // Stay small/base until 1200ms when the cycle repeats
            scaleXAnimation.KeyFrames.Add(new EasingDoubleKeyFrame(0.8, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1200))));
            Storyboard.SetTargetProperty(scaleXAnimation, new PropertyPath("ScaleX"));

            // ScaleY animation using DoubleAnimationUsingKeyFrames
            var scaleYAnimation = new DoubleAnimationUsingKeyFrames();

            // Start at 0.8 scale (smaller/base)
            scaleYAnimation.KeyFrames.Add(new EasingDoubleKeyFrame(0.8, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            // Grow to 1.2 scale in 300ms
            scaleYAnimation.KeyFrames.Add(new EasingDoubleKeyFrame(1.2, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(300))));
            // Shrink back to 0.8 by 600ms (same timing as ScaleX)
            scaleYAnimation.KeyFrames.Add(new EasingDoubleKeyFrame(0.8, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(600))));
            // Stay small/base until 1200ms when the cycle repeats
            scaleYAnimation.KeyFrames.Add(new EasingDoubleKeyFrame(0.8, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1200))));
            Storyboard.SetTargetProperty(scaleYAnimation, new PropertyPath("ScaleY"));

            storyboard.Children.Add(opacityAnimation);
            storyboard.Children.Add(scaleXAnimation);
            storyboard.Children.Add(scaleYAnimation);

            return storyboard;
        }

        /// <summary>
        /// Hides the loading panel, stops the dot storyboards and removes animations on
        /// LoadingText's opacity. BeginInvoke only queues this work on the UI thread, even when
        /// called from it, so callers still see LoadingPanel visible until the dispatcher runs the
        /// queued work.
        /// </summary>
        private void HideLoadingAnimation()
        {
            // Ensure UI update happens on correct thread
            Dispatcher.BeginInvoke(() =>
            {
                // Hide loading panel
                LoadingPanel.Visibility = Visibility.Collapsed;

                // Stop all dot storyboards properly
                if (_dotStoryboards != null)
                {
                    try
                    {
                        foreach (var storyboard in _dotStoryboards)
                        {
                            storyboard.Stop();
                        }
                        // Cleared only after every storyboard has stopped. If Stop throws, the
                        // error is swallowed and the reference keeps its old value.
                        _dotStoryboards = null;
                    }
                    catch (Exception)
                    {
                        // Ignore any animation breakdown errors
                    }
                }

                // Clear any remaining animations
                LoadingText.BeginAnimation(UIElement.OpacityProperty, null);
            });
        }

        /// <summary>
        /// Queues the loading teardown and shows the success panel. The checkmark's ScaleTransform
        /// and opacity then animate from 0 to 1 over 300 ms, followed by a fixed 2000 ms wait.
        /// Because HideLoadingAnimation only queues its work, the loading panel is collapsed only
        /// once this method yields at the delay.
        /// </summary>
        private async Task ShowSuccessAnimationAsync()
        {
            // Hide loading animation
            HideLoadingAnimation();
            UpdateLayout();

            // Show success panel
            SuccessPanel.Visibility = Visibility.Visible;
            UpdateLayout();

            // Animate checkmark with bounce effect
            var scaleXAnimation = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(300))
            {
                EasingFunction = new BackEase { Amplitude = 0.3, EasingMode = EasingMode.EaseOut }
            };

            // BackEase with amplitude 0.3 in EaseOut mode overshoots slightly past 1 before
            // settling, which gives the bounce.
            var scaleYAnimation = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(300))
            {
                EasingFunction = new BackEase { Amplitude = 0.3, EasingMode = EasingMode.EaseOut }
            };

            var opacityAnimation = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(300));

            // The explicit From value of 0 means the checkmark starts at zero size and fully
            // transparent on every success, whatever its earlier values were.
            CheckMarkScale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleXAnimation);
            CheckMarkScale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleYAnimation);
            CheckMark.BeginAnimation(OpacityProperty, opacityAnimation);

            // Wait for animation to complete
            await Task.Delay(2000);
        }

        /// <summary>
        /// Cancels any close attempt while _isRegistering is set, including the title-bar close
        /// button. Otherwise, a close while RegistrationSuccessful is false requests application
        /// shutdown before the normal closing logic runs.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (_isRegistering)
            {
                e.Cancel = true;
                return;
            }

            if (!RegistrationSuccessful)
            {
                // Shutdown is only requested here; base.OnClosing still runs below, so this
                // window's own close also goes ahead.
                System.Windows.Application.Current.Shutdown();
            }

            base.OnClosing(e);
        }
    }
}
