using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using ixmevel.Services;

namespace ixmevel
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// OnExplicitShutdown keeps the process alive while the splash and the registration dialog
        /// open and close before any MainWindow exists. Each path below either switches the mode or
        /// calls Shutdown itself.
        /// </summary>
        public App()
        {
            // Configure application to remain running even when main window deactivates
            this.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        }

        /// <summary>
        /// The splash is shown before any branch, so every path, including both catch paths, must
        /// close it.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            
            // Check for test mode
            var isTestMode = e.Args.Contains("--test") || e.Args.Contains("/test");
            
            // Show custom splash screen
            var customSplashScreen = new SplashScreen();
            customSplashScreen.Show();
            
            try
            {
                // "--test" or "/test" skips license verification entirely, and the title gets a
                // suffix to show it.
                if (isTestMode)
                {
                    // Skip license check in test mode
                    var mainWindow = new MainWindow();
                    // MainWindow is assigned before the mode switches to OnMainWindowClose,
                    // because that mode tracks Application.MainWindow.
                    MainWindow = mainWindow;
                    mainWindow.Title += " - TEST MODE (Bypassed License Check)";
                    
                    // Set shutdown mode to OnMainWindowClose for normal app behavior
                    this.ShutdownMode = ShutdownMode.OnMainWindowClose;
                    mainWindow.Show();
                    
                    // Signal main app is ready and wait for splash to finish
                    customSplashScreen.MainAppReady();
                    // The order is: show the main window, signal the splash, await it, then close
                    // it, so the splash stays up over the main window until its wait completes.
                    await customSplashScreen.WaitUntilReadyAsync();
                    customSplashScreen.Close();
                    return;
                }

                // Perform license verification
                var licenseService = new LicenseVerificationService();
                var licenseStatus = await licenseService.VerifyLicenseAsync();

                // Both flags must be true; any other combination goes to registration.
                if (licenseStatus.IsValid && licenseStatus.IsRegistered)
                {
                    // Device is licensed, start main application
                    var mainWindow = new MainWindow();
                    MainWindow = mainWindow;
                    
                    // Set shutdown mode to OnMainWindowClose for normal app behavior
                    this.ShutdownMode = ShutdownMode.OnMainWindowClose;
                    mainWindow.Show();
                    
                    // Signal main app is ready and wait for splash to finish
                    customSplashScreen.MainAppReady();
                    await customSplashScreen.WaitUntilReadyAsync();
                    // The update check starts only after the splash has closed and is not awaited.
                    // It catches its own exceptions, so none return here.
                    customSplashScreen.Close();

                    // Check for updates in background after main window is shown
                    _ = CheckForUpdatesAsync();
                }
                else
                {
                    // Device is not licensed, show registration window
                    var registrationWindow = new RegistrationWindow();
                    
                    // Show registration window and wait for result
                    var result = registrationWindow.ShowDialog();
                    
                    // A true dialog result alone is not enough; RegistrationSuccessful must also
                    // be set.
                    if (result == true && registrationWindow.RegistrationSuccessful)
                    {
                        // Registration successful, start main application
                        var mainWindow = new MainWindow();
                        MainWindow = mainWindow;
                        
                        // Set shutdown mode to OnMainWindowClose for normal app behavior
                        this.ShutdownMode = ShutdownMode.OnMainWindowClose;
                        mainWindow.Show();
                        
                        // Signal main app is ready and wait for splash to finish
                        customSplashScreen.MainAppReady();
                        await customSplashScreen.WaitUntilReadyAsync();
                        customSplashScreen.Close();

                        // Check for updates in background after main window is shown
                        _ = CheckForUpdatesAsync();
                    }
                    else
                    {
                        // Registration cancelled or failed, close application
                        customSplashScreen.Close();
                        // An explicit Shutdown is needed because ShutdownMode is still
                        // OnExplicitShutdown on this path, and the process would otherwise keep
                        // running with no window.
                        Shutdown();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from the paths above, including license verification, ends here
                // and opens the main window with an emergency suffix.
                System.Diagnostics.Debug.WriteLine($"App startup error: {ex}");
                
                // In case of any error, allow access for testing
                try
                {
                    var mainWindow = new MainWindow();
                    MainWindow = mainWindow;
                    mainWindow.Title += " - EMERGENCY TEST MODE";
                    
                    // Set shutdown mode to OnMainWindowClose for normal app behavior
                    this.ShutdownMode = ShutdownMode.OnMainWindowClose;
                    mainWindow.Show();
                    
                    // Signal main app is ready for emergency mode
                    customSplashScreen.MainAppReady();
                    await customSplashScreen.WaitUntilReadyAsync();
                    customSplashScreen.Close();
                }
                catch (Exception ex2)
                {
                    System.Diagnostics.Debug.WriteLine($"Emergency mode also failed: {ex2}");
                    customSplashScreen.Close();
                    // If even the emergency window fails, the splash is closed and the app shuts
                    // down.
                    Shutdown();
                }
            }
        }

        /// <summary>
        /// Check for application updates in the background
        /// </summary>
        private async Task CheckForUpdatesAsync()
        {
            try
            {
                // Checks run at most once per 24 hours. LastUpdateCheck is saved only after a
                // check finishes without throwing, so a failed check is retried on the next
                // launch.
                var lastCheckTime = ixmevel.Properties.Settings.Default.LastUpdateCheck;

                // Only check once per day (24 hours)
                if (DateTime.Now - lastCheckTime < TimeSpan.FromHours(24))
                {
                    return;
                }

                // Wait a few seconds to let the main window fully load
                await Task.Delay(3000);

                // Check for updates
                var updateInfo = await UpdateManager.CheckForUpdatesAsync();

                // A null result is treated the same as no update.
                if (updateInfo != null && updateInfo.UpdateAvailable)
                {
                    // Check if user has skipped this version
                    if (ixmevel.Properties.Settings.Default.SkippedVersion == updateInfo.LatestVersion)
                    {
                        // This returns before LastUpdateCheck is saved, so a skipped version
                        // triggers a new check on every startup.
                        return;
                    }

                    // Show update window on UI thread
                    Dispatcher.Invoke(() =>
                    {
                        // Invoke runs synchronously and ShowDialog blocks, so the check time is
                        // saved only after the user closes the update window.
                        var updateWindow = new UpdateWindow(updateInfo);
                        updateWindow.ShowDialog();
                    });
                }

                // Update last check time
                ixmevel.Properties.Settings.Default.LastUpdateCheck = DateTime.Now;
                ixmevel.Properties.Settings.Default.Save();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Auto-update check failed: {ex}");
                // Silent fail - don't bother user if update check fails
            }
        }
    }
}
