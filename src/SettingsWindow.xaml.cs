/*
 * Fills a settings window with read-only diagnostics: build and system details, this machine's
 * device identifier, the license state with registration details, and whether the database service
 * can be reached. The Loaded handler and the Refresh button both run the same load sequence. That
 * sequence fills each section in turn and awaits the license check before starting the database
 * test, so the two network checks never overlap within one pass. Each section catches its own
 * failures and writes fallback text into its own controls, so one failing source leaves the others
 * filled. Both service instances are created once per window and reused on every refresh.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ixmevel.Services;

namespace ixmevel
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Supplies the license verdict and the device ID. The same ID is shown in the device
        /// section and used for the registration lookup, so both always refer to the same device.
        /// </summary>
        private readonly LicenseVerificationService _licenseService;
        /// <summary>
        /// Serves both the registration-details lookup and the connection test.
        /// </summary>
        private readonly DatabaseService _databaseService;

        public SettingsWindow()
        {
            InitializeComponent();
            _licenseService = new LicenseVerificationService();
            _databaseService = new DatabaseService();
            
            // Loading waits for Loaded so the window is laid out and shown before the awaited
            // network checks run.
            this.Loaded += SettingsWindow_Loaded;
        }

        /// <summary>
        /// This handler must be async void to fit the event signature. LoadSettingsDataAsync
        /// catches every exception itself, so nothing escapes to the dispatcher.
        /// </summary>
        private async void SettingsWindow_Loaded(object sender, RoutedEventArgs e)
        {
            await LoadSettingsDataAsync();
        }

        /// <summary>
        /// The two synchronous sections appear at once. The license section then finishes,
        /// including its registration lookup, before the database check starts. The outer catch
        /// swallows anything the per-section handlers let through and leaves already written text
        /// in place.
        /// </summary>
        private async Task LoadSettingsDataAsync()
        {
            try
            {
                // Load application info
                LoadApplicationInfo();

                // Load device info
                LoadDeviceInfo();

                // Load license status
                await LoadLicenseStatusAsync();

                // Load database status
                await LoadDatabaseStatusAsync();
            }
            catch (Exception)
            {
                // Handle any errors gracefully
            }
        }

        /// <summary>
        /// If anything here throws, all three controls get fixed fallback text, even ones that were
        /// already set.
        /// </summary>
        private void LoadApplicationInfo()
        {
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                var version = assembly.GetName().Version;
                
                VersionText.Text = $"RHCE Tools Organizer v{version?.Major}.{version?.Minor}.{version?.Build}";
                
                // Build date is approximated from assembly write time
                var buildDate = System.IO.File.GetLastWriteTime(assembly.Location);
                // Shown in local time with a 24-hour clock.
                BuildDateText.Text = buildDate.ToString("yyyy-MM-dd HH:mm:ss");
                
                // System info
                var osVersion = Environment.OSVersion.VersionString;
                var machineName = Environment.MachineName;
                var userName = Environment.UserName;
                
                SystemInfoText.Text = $"OS: {osVersion}\nMachine: {machineName}\nUser: {userName}";
            }
            catch (Exception)
            {
                VersionText.Text = "RHCE Tools Organizer v1.0";
                BuildDateText.Text = "Unknown";
                SystemInfoText.Text = "Unable to load system information";
            }
        }

        /// <summary>
        /// The ID comes from the license service and the name from the static DeviceIdGenerator. A
        /// failure in either one sets both lines to the unable-to-load text.
        /// </summary>
        private void LoadDeviceInfo()
        {
            try
            {
                DeviceIdText.Text = $"Device ID: {_licenseService.CurrentDeviceId}";
                DeviceNameText.Text = $"Device Name: {DeviceIdGenerator.GetDeviceName()}";
            }
            catch (Exception)
            {
                DeviceIdText.Text = "Device ID: Unable to load";
                DeviceNameText.Text = "Device Name: Unable to load";
            }
        }

        private async Task LoadLicenseStatusAsync()
        {
            try
            {
                // Show loading state
                LicenseStatusText.Text = "Checking license status...";
                // The pending message borrows the success style until the verdict arrives.
                LicenseStatusText.Style = (Style)FindResource("StatusSuccessStyle");

                var licenseStatus = await _licenseService.VerifyLicenseAsync();

                // Both flags must be true. A valid but unregistered result, or a registered but
                // invalid one, takes the unregistered branch.
                if (licenseStatus.IsValid && licenseStatus.IsRegistered)
                {
                    // Registered state
                    LicenseStatusText.Text = "✅ Application is registered and licensed";
                    LicenseStatusText.Style = (Style)FindResource("StatusSuccessStyle");
                    
                    RegistrationDetailsPanel.Visibility = Visibility.Visible;
                    UnregisteredPanel.Visibility = Visibility.Collapsed;
                    
                    // Load registration details from database
                    await LoadRegistrationDetailsAsync();
                }
                else
                {
                    // Unregistered state
                    LicenseStatusText.Text = "❌ Application is not registered";
                    LicenseStatusText.Style = (Style)FindResource("StatusErrorStyle");
                    
                    RegistrationDetailsPanel.Visibility = Visibility.Collapsed;
                    UnregisteredPanel.Visibility = Visibility.Visible;
                    
                    // Update error message if available
                    if (!string.IsNullOrEmpty(licenseStatus.ErrorMessage))
                    {
                        // Finds the message by position in the layout: the panel's first child
                        // must be a Border wrapping a StackPanel, and that panel's second child
                        // must be a TextBlock. If the layout differs, a cast yields null and the
                        // default text stays.
                        var errorPanel = (UnregisteredPanel.Children[0] as Border)?.Child as StackPanel;
                        if (errorPanel != null && errorPanel.Children.Count > 1)
                        {
                            var errorTextBlock = errorPanel.Children[1] as TextBlock;
                            if (errorTextBlock != null)
                            {
                                errorTextBlock.Text = licenseStatus.ErrorMessage;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Reached when verification throws or a style resource is missing. The panels are
                // set as for an unregistered result.
                LicenseStatusText.Text = "❌ Error checking license status";
                LicenseStatusText.Style = (Style)FindResource("StatusErrorStyle");
                RegistrationDetailsPanel.Visibility = Visibility.Collapsed;
                UnregisteredPanel.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// A null result means no record was found and shows "not available". An exception shows
        /// the error-loading text instead.
        /// </summary>
        private async Task LoadRegistrationDetailsAsync()
        {
            try
            {
                string deviceId = _licenseService.CurrentDeviceId;
                var registrationInfo = await _databaseService.GetDeviceRegistrationInfoAsync(deviceId);
                
                if (registrationInfo != null)
                {
                    RegisteredEmailText.Text = $"Registered Gmail: {registrationInfo.Email}";
                    RegistrationDateText.Text = $"Registration Date: {registrationInfo.RegistrationDate:yyyy-MM-dd HH:mm:ss}";
                    LastAccessText.Text = $"Last Access: {registrationInfo.LastAccess:yyyy-MM-dd HH:mm:ss}";
                }
                else
                {
                    RegisteredEmailText.Text = "Registered Gmail: Not available";
                    RegistrationDateText.Text = "Registration Date: Not available";
                    LastAccessText.Text = "Last Access: Not available";
                }
            }
            catch (Exception)
            {
                RegisteredEmailText.Text = "Registered Gmail: Error loading";
                RegistrationDateText.Text = "Registration Date: Error loading";
                LastAccessText.Text = "Last Access: Error loading";
            }
        }

        /// <summary>
        /// The pending message uses the success style until TestConnectionAsync answers. A false
        /// result and an exception produce different text, and only the exception path shows the
        /// failure's own message.
        /// </summary>
        private async Task LoadDatabaseStatusAsync()
        {
            try
            {
                // Show checking status
                DatabaseStatusText.Text = "Checking database connection...";
                DatabaseStatusText.Style = (Style)FindResource("StatusSuccessStyle");

                bool isConnected = await _databaseService.TestConnectionAsync();

                if (isConnected)
                {
                    DatabaseStatusText.Text = "✅ Database connection successful";
                    DatabaseStatusText.Style = (Style)FindResource("StatusSuccessStyle");
                    DatabaseDetailsText.Text = "Connected to license verification server\nStatus: Online";
                }
                else
                {
                    DatabaseStatusText.Text = "❌ Database connection failed";
                    DatabaseStatusText.Style = (Style)FindResource("StatusErrorStyle");
                    DatabaseDetailsText.Text = "Unable to connect to license verification server\nStatus: Offline\nPlease check your internet connection";
                }
            }
            catch (Exception ex)
            {
                DatabaseStatusText.Text = "❌ Error checking database connection";
                DatabaseStatusText.Style = (Style)FindResource("StatusErrorStyle");
                DatabaseDetailsText.Text = $"Error: {ex.Message}";
            }
        }

        /// <summary>
        /// Reruns the whole sequence. Each section overwrites its own controls, so nothing needs
        /// resetting first.
        /// </summary>
        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            await LoadSettingsDataAsync();
        }

        private void TestDatabase_Click(object sender, RoutedEventArgs e)
        {
            // Opened modally with this window as owner. ShowDialog blocks input to the settings
            // window until the test window closes.
            var databaseTestWindow = new DatabaseConnectionTest();
            databaseTestWindow.Owner = this;
            databaseTestWindow.ShowDialog();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
