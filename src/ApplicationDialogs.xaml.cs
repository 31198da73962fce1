/*
 * Two WPF dialogs collect or edit an application entry (name, description, executable path,
 * arguments and icon path) and hand it back through the ApplicationInfo property, with
 * DialogResult true on save and false on cancel. Both follow the same flow. Browsing for an
 * executable fills a blank name from the file name and tries to extract an icon. A live preview
 * mirrors the name and description, with placeholder text when they are blank. Saving needs a
 * non-blank name and an executable file that exists; otherwise focus moves to the failing box and
 * the dialog stays open. The add dialog builds a fresh record stamped with the current time, while
 * the edit dialog works on a copy of the record passed in and keeps its DateAdded.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.IO;

namespace ixmevel
{
    public partial class AddApplicationDialog : Window
    {
        /// <summary>
        /// Starts as an empty ApplicationInfo, so a caller reading it after Cancel gets a non-null
        /// object; only Add_Click replaces it with the filled record.
        /// </summary>
        public ApplicationInfo ApplicationInfo { get; private set; }

        public AddApplicationDialog()
        {
            InitializeComponent();
            ApplicationInfo = new ApplicationInfo();
            
            // Set up real-time preview updates
            NameTextBox.TextChanged += (s, e) => UpdatePreview();
            // Both boxes feed the same preview; a name filled in by BrowseExecutable_Click also
            // reaches it, because setting Text raises TextChanged.
            DescriptionTextBox.TextChanged += (s, e) => UpdatePreview();
        }

        private void UpdatePreview()
        {
            // Whitespace-only input counts as empty, so a name of three spaces previews as the
            // placeholder; any other input is shown untrimmed.
            PreviewName.Text = string.IsNullOrWhiteSpace(NameTextBox.Text) ? "Application Name" : NameTextBox.Text;
            PreviewDescription.Text = string.IsNullOrWhiteSpace(DescriptionTextBox.Text) ? "Application description" : DescriptionTextBox.Text;
        }

        private void BrowseExecutable_Click(object sender, RoutedEventArgs e)
        {
            // FilterIndex is 1-based, so 1 selects the first description|pattern pair, the .exe
            // filter.
            var openFileDialog = new OpenFileDialog
            {
                Title = "Select Application Executable",
                Filter = "Executable files (*.exe)|*.exe|All files (*.*)|*.*",
                FilterIndex = 1
            };

            if (openFileDialog.ShowDialog() == true)
            {
                ExecutablePathTextBox.Text = openFileDialog.FileName;
                
                // Auto-populate name if empty
                if (string.IsNullOrWhiteSpace(NameTextBox.Text))
                {
                    // Only a blank name is filled in, so a name the user typed is never
                    // overwritten; for example, C:\Tools\app.exe gives app.
                    NameTextBox.Text = Path.GetFileNameWithoutExtension(openFileDialog.FileName);
                }

                // Extract and set icon
                ExtractAndSetIcon(openFileDialog.FileName);
            }
        }

        /// <summary>
        /// Any non-empty path from the extractor replaces the current icon path, including one
        /// picked earlier through BrowseIcon_Click. A null or empty result, or an exception, leaves
        /// the box unchanged, so a failed extraction never blocks choosing the executable.
        /// </summary>
        private void ExtractAndSetIcon(string executablePath)
        {
            try
            {
                string? iconPath = IconExtractor.ExtractIcon(executablePath);
                if (!string.IsNullOrEmpty(iconPath))
                {
                    IconPathTextBox.Text = iconPath;
                }
            }
            catch (Exception)
            {
                // Silently fail if icon extraction doesn't work
            }
        }

        private void BrowseIcon_Click(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new OpenFileDialog
            {
                Title = "Select Icon File",
                Filter = "Image files (*.ico;*.png;*.jpg;*.jpeg)|*.ico;*.png;*.jpg;*.jpeg|Icon files (*.ico)|*.ico|All files (*.*)|*.*",
                FilterIndex = 1
            };

            if (openFileDialog.ShowDialog() == true)
            {
                IconPathTextBox.Text = openFileDialog.FileName;
            }
        }

        /// <summary>
        /// Checks run in the order name, path present, then file exists. The first failure focuses
        /// that box and returns without a message, leaving the dialog open with no DialogResult
        /// set.
        /// </summary>
        private void Add_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(NameTextBox.Text))
            {
                NameTextBox.Focus();
                return;
            }

            if (string.IsNullOrWhiteSpace(ExecutablePathTextBox.Text))
            {
                ExecutablePathTextBox.Focus();
                return;
            }

            if (!File.Exists(ExecutablePathTextBox.Text))
            {
                ExecutablePathTextBox.Focus();
                return;
            }

            // The new record replaces the placeholder; each text value is trimmed before storing,
            // and DateAdded records when the entry was created.
            ApplicationInfo = new ApplicationInfo
            {
                Name = NameTextBox.Text.Trim(),
                Description = DescriptionTextBox.Text.Trim(),
                ExecutablePath = ExecutablePathTextBox.Text.Trim(),
                Arguments = ArgumentsTextBox.Text.Trim(),
                IconPath = IconPathTextBox.Text.Trim(),
                DateAdded = DateTime.Now
            };

            // Setting DialogResult to true is what makes ShowDialog return true to the caller,
            // which then reads ApplicationInfo.
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }

    public partial class EditApplicationDialog : Window
    {
        public ApplicationInfo ApplicationInfo { get; private set; }

        public EditApplicationDialog(ApplicationInfo applicationInfo)
        {
            InitializeComponent();
            // Copies the six fields into a new object, so Save_Click changes only the copy and the
            // caller's instance stays as it was if the user cancels; DateAdded is carried over
            // rather than reset.
            ApplicationInfo = new ApplicationInfo
            {
                Name = applicationInfo.Name,
                Description = applicationInfo.Description,
                ExecutablePath = applicationInfo.ExecutablePath,
                Arguments = applicationInfo.Arguments,
                IconPath = applicationInfo.IconPath,
                DateAdded = applicationInfo.DateAdded
            };
            // Fields are loaded before the preview is refreshed, so the preview shows the loaded
            // name and description rather than placeholders.
            LoadApplicationData();
            UpdatePreview();
        }

        private void LoadApplicationData()
        {
            NameTextBox.Text = ApplicationInfo.Name;
            DescriptionTextBox.Text = ApplicationInfo.Description;
            ExecutablePathTextBox.Text = ApplicationInfo.ExecutablePath;
            ArgumentsTextBox.Text = ApplicationInfo.Arguments;
            IconPathTextBox.Text = ApplicationInfo.IconPath;
        }

        /// <summary>
        /// The optional sender and event arguments give this method a TextChanged handler shape
        /// while still letting it be called with no arguments.
        /// </summary>
        private void UpdatePreview(object? sender = null, TextChangedEventArgs? e = null)
        {
            PreviewName.Text = string.IsNullOrWhiteSpace(NameTextBox.Text) ? "Application Name" : NameTextBox.Text;
            PreviewDescription.Text = string.IsNullOrWhiteSpace(DescriptionTextBox.Text) ? "Application description" : DescriptionTextBox.Text;
        }

        private void BrowseExecutable_Click(object sender, RoutedEventArgs e)
        {
            // CheckFileExists makes the picker itself reject a file name that does not exist.
            var openFileDialog = new OpenFileDialog
            {
                Title = "Select Application Executable",
                Filter = "Executable Files (*.exe)|*.exe|All Files (*.*)|*.*",
                CheckFileExists = true
            };

            if (openFileDialog.ShowDialog() == true)
            {
                ExecutablePathTextBox.Text = openFileDialog.FileName;
                
                if (string.IsNullOrWhiteSpace(NameTextBox.Text))
                {
                    NameTextBox.Text = System.IO.Path.GetFileNameWithoutExtension(openFileDialog.FileName);
                    // Refreshed directly because this class attaches no TextChanged handler in its
                    // own code.
                    UpdatePreview();
                }

                // Extract and set icon
                ExtractAndSetIcon(openFileDialog.FileName);
            }
        }

        private void ExtractAndSetIcon(string executablePath)
        {
            try
            {
                string? iconPath = IconExtractor.ExtractIcon(executablePath);
                if (!string.IsNullOrEmpty(iconPath))
                {
                    IconPathTextBox.Text = iconPath;
                }
            }
            catch (Exception)
            {
                // Silently fail if icon extraction doesn't work
            }
        }

        private void BrowseIcon_Click(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new OpenFileDialog
            {
                Title = "Select Icon File",
                Filter = "Image Files (*.png;*.jpg;*.jpeg;*.ico;*.bmp)|*.png;*.jpg;*.jpeg;*.ico;*.bmp|All Files (*.*)|*.*",
                CheckFileExists = true
            };

            if (openFileDialog.ShowDialog() == true)
            {
                IconPathTextBox.Text = openFileDialog.FileName;
            }
        }

        /// <summary>
        /// Uses the same rules and order as AddApplicationDialog.Add_Click, but returns false after
        /// focusing the first failing box.
        /// </summary>
        private bool ValidateForm()
        {
            if (string.IsNullOrWhiteSpace(NameTextBox.Text))
            {
                NameTextBox.Focus();
                return false;
            }

            if (string.IsNullOrWhiteSpace(ExecutablePathTextBox.Text))
            {
                ExecutablePathTextBox.Focus();
                return false;
            }

            if (!File.Exists(ExecutablePathTextBox.Text))
            {
                ExecutablePathTextBox.Focus();
                return false;
            }

            return true;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // An invalid form leaves the dialog open; a valid one updates the copied record in
            // place and keeps its DateAdded.
            if (ValidateForm())
            {
                ApplicationInfo.Name = NameTextBox.Text.Trim();
                ApplicationInfo.Description = DescriptionTextBox.Text.Trim();
                ApplicationInfo.ExecutablePath = ExecutablePathTextBox.Text.Trim();
                ApplicationInfo.Arguments = ArgumentsTextBox.Text.Trim();
                ApplicationInfo.IconPath = IconPathTextBox.Text.Trim();

                DialogResult = true;
                Close();
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
