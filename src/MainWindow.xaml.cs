/*
 * Keeps a persisted list of launchable program entries and shows them as tiles in a window. The
 * list lives in one ObservableCollection that the tile container binds to. It is loaded from a
 * JSON file under the user's application data folder at startup, and every change (add, edit,
 * delete, clear, reorder, file drop) writes the whole list back and refreshes the count and
 * empty-state text. Dropped .lnk files are resolved to their targets through COM. IconExtractor
 * caches each program's first icon as a PNG beside the list file.
 */
using System;
using System.Windows;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Collections.ObjectModel;
using System.Drawing; // For icon extraction
using System.Drawing.Imaging; // For image format saving
using System.Runtime.InteropServices; // For DLL imports
using System.IO;
using System.Text.Json;
using System.Diagnostics;
using System.Collections.Generic;

namespace ixmevel
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Single source of the tiles; bound as ItemsSource in the constructor, so adding, removing
        /// or moving items here updates the grid directly.
        /// </summary>
        private ObservableCollection<ApplicationInfo> _applications;
        /// <summary>
        /// Set once in the constructor to applications.json inside the app-data folder, which is
        /// created there before any load or save.
        /// </summary>
        private readonly string ApplicationsFilePath;
        /// <summary>
        /// Guards AppTile_MouseMove so a second drag is not started while DoDragDrop is still
        /// running for the first.
        /// </summary>
        private bool _isDragging = false;
        /// <summary>
        /// Mouse position, in window coordinates, where the left button went down on a tile; the
        /// drag threshold is measured from it.
        /// </summary>
        private System.Windows.Point _startPoint;

        public MainWindow()
        {
            // Must run first so the named controls used below (ApplicationsContainer,
            // AppCountText, EmptyStateBorder) exist.
            InitializeComponent();
            
            // Initialize application storage path
            string appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelsaDexOrganizer");
            Directory.CreateDirectory(appDataPath);
            ApplicationsFilePath = Path.Combine(appDataPath, "applications.json");
            
            // Initialize collections
            _applications = new ObservableCollection<ApplicationInfo>();
            // The binding is set before LoadApplications so loaded items appear without any extra
            // refresh.
            ApplicationsContainer.ItemsSource = _applications;
            
            // Load saved applications and ensure UI is updated
            LoadApplications();
            UpdateUI();
            
            // Explicit status text update for startup
            if (_applications.Count > 0)
            {
                // The handler is chosen now from the loaded count. Column layout waits for Loaded
                // because ActualWidth is still 0 before layout, which UpdateGridColumns ignores.
                Loaded += (s, e) => {
                    UpdateGridColumns();
                    // With 1 item this reads "Loaded 1 saved application"; with 3 it reads "Loaded
                    // 3 saved applications".
                    StatusText.Text = $"Loaded {_applications.Count} saved application{(_applications.Count != 1 ? "s" : "")}";
                };
            }
            else
            {
                // Update grid columns on load
                Loaded += (s, e) => {
                    UpdateGridColumns();
                };
            }
        }

        /// <summary>
        /// Appends the entries from the JSON file to the collection. A missing file, unreadable
        /// file or invalid JSON is swallowed, so the window simply starts empty.
        /// </summary>
        private void LoadApplications()
        {
            try
            {
                if (File.Exists(ApplicationsFilePath))
                {
                    string jsonData = File.ReadAllText(ApplicationsFilePath);
                    // The JSON is deserialized in full before any item is added, so a parse
                    // failure adds nothing.
                    var applications = JsonSerializer.Deserialize<List<ApplicationInfo>>(jsonData);
                    // A file holding the JSON literal null yields null here and is treated like an
                    // empty list.
                    if (applications != null)
                    {
                        foreach (var app in applications)
                        {
                            _applications.Add(app);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Load failed - continue with empty state
            }
        }

        /// <summary>
        /// Rewrites the whole file from the current collection each time. Any I/O or serialization
        /// error is swallowed, so callers get no signal that the write failed.
        /// </summary>
        private void SaveApplications()
        {
            try
            {
                var applications = _applications.ToList();
                string jsonData = JsonSerializer.Serialize(applications, new JsonSerializerOptions { WriteIndented = true });
                
                // Ensure directory exists before saving
                string? directory = Path.GetDirectoryName(ApplicationsFilePath);
                // The folder is created in the constructor too, but it is checked again here in
                // case it was removed while the window was open.
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                
                File.WriteAllText(ApplicationsFilePath, jsonData);
            }
            catch (Exception)
            {
                // Save failed - silently continue to avoid disrupting user experience
            }
        }

        /// <summary>
        /// Call after every change to the collection. Example: 0 items shows "(0 applications)" and
        /// the empty-state border; 1 shows "(1 application)" with the border collapsed.
        /// </summary>
        private void UpdateUI()
        {
            // Update application count
            AppCountText.Text = $"({_applications.Count} application{(_applications.Count != 1 ? "s" : "")})";
            
            // Show/hide empty state - apps grid is always visible
            EmptyStateBorder.Visibility = _applications.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Adds the dialog's entry only when ShowDialog returns true. A cancel or close leaves the
        /// list and the file unchanged.
        /// </summary>
        private void AddApplication_Click(object sender, RoutedEventArgs e)
        {
            var addDialog = new AddApplicationDialog();
            
            if (addDialog.ShowDialog() == true)
            {
                var newApp = addDialog.ApplicationInfo;
                _applications.Add(newApp);
                // Saved before UpdateUI so the file matches the list even if refreshing the
                // display throws.
                SaveApplications();
                UpdateUI();
                
                StatusText.Text = $"Added '{newApp.Name}' successfully";
            }
        }

        /// <summary>
        /// The tile Button's Tag carries its ApplicationInfo. Clicks from any other sender, or with
        /// a different Tag, are ignored.
        /// </summary>
        private void ApplicationTile_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is ApplicationInfo app)
            {
                try
                {
                    // Check if the application file exists
                    if (File.Exists(app.ExecutablePath))
                    {
                        // Launch the application
                        var processStartInfo = new ProcessStartInfo
                        {
                            FileName = app.ExecutablePath,
                            Arguments = app.Arguments ?? "",
                            WorkingDirectory = Path.GetDirectoryName(app.ExecutablePath) ?? "",
                            UseShellExecute = true
                        };
                        
                        // UseShellExecute lets the shell open non-.exe paths such as .bat or .cmd.
                        // The working directory is the program's own folder, or empty if no folder
                        // can be derived.
                        Process.Start(processStartInfo);
                        StatusText.Text = $"Launched '{app.Name}'";
                    }
                    else
                    {
                        // Nothing is started when the stored path no longer exists; the path is
                        // shown so the user can edit the entry.
                        StatusText.Text = $"File not found: {app.ExecutablePath}";
                    }
                }
                catch (Exception ex)
                {
                    // Start failures such as a denied launch are reported in the status bar
                    // instead of being thrown.
                    StatusText.Text = $"Error launching application: {ex.Message}";
                }
            }
        }

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            // Open settings window
            var settingsWindow = new SettingsWindow();
            // Owner ties the modal settings window to this window. The help window below gets no
            // owner.
            settingsWindow.Owner = this;
            settingsWindow.ShowDialog();
        }

        private void Help_Click(object sender, RoutedEventArgs e)
        {
            new HelpWindow().ShowDialog();
        }

        /// <summary>
        /// async void is the usual form for event handlers. After the await the code resumes on the
        /// UI thread, so StatusText and the dialogs can be touched directly.
        /// </summary>
        private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
        {
            StatusText.Text = "Checking for updates...";
            
            try
            {
                var updateInfo = await UpdateManager.CheckForUpdatesAsync();
                
                // A null result is handled the same as "no update available".
                if (updateInfo != null && updateInfo.UpdateAvailable)
                {
                    StatusText.Text = $"Update available: v{updateInfo.LatestVersion}";
                    
                    // Show update window
                    var updateWindow = new UpdateWindow(updateInfo);
                    updateWindow.ShowDialog();
                }
                else
                {
                    StatusText.Text = "You're using the latest version";
                    MessageBox.Show("You are already using the latest version of RHCE Tools Organizer.", 
                                  "No Updates Available", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                StatusText.Text = "Failed to check for updates";
                MessageBox.Show($"Failed to check for updates: {ex.Message}", 
                              "Update Check Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Clears every entry without asking for confirmation, then persists the empty list.
        /// </summary>
        private void ClearAll_Click(object sender, RoutedEventArgs e)
        {
            if (_applications.Count == 0)
            {
                StatusText.Text = "No applications to clear";
                return;
            }
            
            // The count is taken before Clear so the status message can report how many entries
            // were removed.
            int appCount = _applications.Count;
            
            // Clear all applications
            _applications.Clear();
            SaveApplications();
            UpdateUI();
            
            StatusText.Text = $"Cleared {appCount} application{(appCount != 1 ? "s" : "")} from dashboard";
        }

        /// <summary>
        /// Edit and the other context-menu handlers get the target entry from the MenuItem's Tag.
        /// </summary>
        private void EditApplication_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem && menuItem.Tag is ApplicationInfo app)
            {
                var editDialog = new EditApplicationDialog(app);
                
                if (editDialog.ShowDialog() == true)
                {
                    // IndexOf matches by reference, since ApplicationInfo does not override
                    // Equals. A negative index means the entry is no longer in the list, and the
                    // result is then dropped.
                    var index = _applications.IndexOf(app);
                    if (index >= 0)
                    {
                        // The indexer set replaces the item in place, so the collection raises a
                        // Replace change and the tile keeps its position.
                        _applications[index] = editDialog.ApplicationInfo;
                        SaveApplications();
                        UpdateUI();
                        StatusText.Text = $"Updated '{editDialog.ApplicationInfo.Name}' successfully";
                    }
                }
            }
        }

        /// <summary>
        /// Removes without confirmation. Remove on an item that is not present does nothing, but
        /// the list is still saved and the UI refreshed.
        /// </summary>
        private void DeleteApplication_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem && menuItem.Tag is ApplicationInfo app)
            {
                _applications.Remove(app);
                SaveApplications();
                UpdateUI();

                StatusText.Text = $"Removed '{app.Name}' from dashboard";
            }
        }

        /// <summary>
        /// Opens Explorer with the program file selected, using the /select switch and a quoted
        /// path so paths with spaces work.
        /// </summary>
        private void OpenFileLocation_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem && menuItem.Tag is ApplicationInfo app)
            {
                try
                {
                    if (File.Exists(app.ExecutablePath))
                    {
                        // Open File Explorer and select the file
                        var directory = Path.GetDirectoryName(app.ExecutablePath);
                        // When no folder can be derived from the path, nothing is started and the
                        // status text is left unchanged.
                        if (!string.IsNullOrEmpty(directory))
                        {
                            var processStartInfo = new ProcessStartInfo
                            {
                                FileName = "explorer.exe",
                                Arguments = $"/select,\"{app.ExecutablePath}\"",
                                UseShellExecute = true
                            };
                            
                            Process.Start(processStartInfo);
                            StatusText.Text = $"Opened file location for '{app.Name}'";
                        }
                    }
                    else
                    {
                        StatusText.Text = $"File not found: {app.ExecutablePath}";
                    }
                }
                catch (Exception ex)
                {
                    StatusText.Text = $"Error opening file location: {ex.Message}";
                }
            }
        }

        /// <summary>
        /// DragMove is only valid while the left button is down, hence the ButtonState check.
        /// </summary>
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        // Drag and Drop functionality
        private void AppTile_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Recorded on the preview (tunnelling) event so the start point is captured even
            // though the Button handles its own click events.
            _startPoint = e.GetPosition(null);
            _isDragging = false;
        }

        private void AppTile_MouseMove(object sender, MouseEventArgs e)
        {
            // A drag starts only once the pointer has moved past the system drag threshold on
            // either axis while the button is held. Small jitters still count as clicks.
            if (e.LeftButton == MouseButtonState.Pressed && !_isDragging)
            {
                System.Windows.Point currentPoint = e.GetPosition(null);
                Vector diff = _startPoint - currentPoint;

                if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                    Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
                {
                    // Set before DoDragDrop, which blocks until the drop ends. Move events raised
                    // during that loop therefore skip this branch.
                    _isDragging = true;
                    
                    if (sender is Button draggedButton && draggedButton.Tag is ApplicationInfo draggedApp)
                    {
                        // The custom format name "ApplicationInfo" must match the checks in
                        // AppTile_DragEnter and AppTile_Drop.
                        DataObject dragData = new DataObject("ApplicationInfo", draggedApp);
                        DragDrop.DoDragDrop(draggedButton, dragData, DragDropEffects.Move);
                    }
                    
                    _isDragging = false;
                }
            }
        }

        /// <summary>
        /// Dims a tile under a drag carrying an entry. Any other data, such as files from Explorer,
        /// gets no effect here.
        /// </summary>
        private void AppTile_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent("ApplicationInfo") && sender is Button button)
            {
                e.Effects = DragDropEffects.Move;
                
                // Visual feedback - highlight drop target
                button.Opacity = 0.7;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }

        /// <summary>
        /// Restores full opacity when the drag leaves the tile without dropping; AppTile_Drop does
        /// the same on a drop.
        /// </summary>
        private void AppTile_DragLeave(object sender, DragEventArgs e)
        {
            if (sender is Button button)
            {
                // Reset visual feedback
                button.Opacity = 1.0;
            }
        }

        /// <summary>
        /// Reorders by moving the dragged entry into the target tile's index. Example: dragging
        /// index 0 onto index 3 shifts items 1 to 3 up by one and puts the dragged item at 3.
        /// </summary>
        private void AppTile_Drop(object sender, DragEventArgs e)
        {
            if (sender is Button dropTarget)
            {
                // Reset visual feedback
                dropTarget.Opacity = 1.0;
                
                if (e.Data.GetDataPresent("ApplicationInfo") && dropTarget.Tag is ApplicationInfo targetApp)
                {
                    // Dropping a tile onto itself is skipped, as is any payload that is not an
                    // ApplicationInfo.
                    if (e.Data.GetData("ApplicationInfo") is ApplicationInfo draggedApp && draggedApp != targetApp)
                    {
                        // Find indices
                        int draggedIndex = _applications.IndexOf(draggedApp);
                        int targetIndex = _applications.IndexOf(targetApp);
                        
                        if (draggedIndex >= 0 && targetIndex >= 0)
                        {
                            // Move the item
                            _applications.Move(draggedIndex, targetIndex);
                            // Only the file is saved, since the count is unchanged and UpdateUI
                            // would show the same text.
                            SaveApplications();
                            
                            StatusText.Text = $"Moved '{draggedApp.Name}' to new position";
                        }
                    }
                }
            }
        }

        // File Drag & Drop Handlers
        private void MainWindow_DragEnter(object sender, DragEventArgs e)
        {
            // Shows the overlay and allows Copy when at least one dragged file has an accepted
            // extension. A mix of files still qualifies, and the others are filtered again on
            // drop.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // For the FileDrop format the data is an array of full paths.
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (files.Any(IsValidApplicationFile))
                {
                    e.Effects = DragDropEffects.Copy;
                    DragDropOverlay.Visibility = Visibility.Visible;
                }
                else
                {
                    e.Effects = DragDropEffects.None;
                }
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }

        /// <summary>
        /// Hides the overlay when the drag leaves the window without dropping.
        /// </summary>
        private void MainWindow_DragLeave(object sender, DragEventArgs e)
        {
            DragDropOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Adds each dropped file that passes the extension check and resolves to an entry,
        /// skipping any whose ExecutablePath already exists, compared without case. Shortcuts
        /// compare by their resolved target.
        /// </summary>
        private void MainWindow_Drop(object sender, DragEventArgs e)
        {
            DragDropOverlay.Visibility = Visibility.Collapsed;
            
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                int addedCount = 0;
                
                foreach (var file in files)
                {
                    if (IsValidApplicationFile(file))
                    {
                        var appInfo = CreateApplicationInfoFromFile(file);
                        // The duplicate check sees items added earlier in the same loop, so
                        // dropping both C:\a.exe and C:\A.EXE adds only one entry.
                        if (appInfo != null && !_applications.Any(a => a.ExecutablePath.Equals(appInfo.ExecutablePath, StringComparison.OrdinalIgnoreCase)))
                        {
                            _applications.Add(appInfo);
                            addedCount++;
                        }
                    }
                }
                
                // Saves and refreshes once after the loop rather than once per file.
                if (addedCount > 0)
                {
                    SaveApplications();
                    UpdateUI();
                    StatusText.Text = $"Added {addedCount} application{(addedCount != 1 ? "s" : "")} from drag and drop";
                }
                else
                {
                    StatusText.Text = "No new applications added - duplicates or unsupported files";
                }
            }
        }

        /// <summary>
        /// Accepts .exe, .lnk, .bat and .cmd in any letter case, e.g. "Tool.EXE". A path with no
        /// extension yields "" and is rejected.
        /// </summary>
        private bool IsValidApplicationFile(string filePath)
        {
            string extension = System.IO.Path.GetExtension(filePath).ToLower();
            return extension == ".exe" || 
                   extension == ".lnk" || 
                   extension == ".bat" || 
                   extension == ".cmd";
        }

        /// <summary>
        /// Builds an entry for a dropped file, or returns null so the caller skips it. Any
        /// exception, including one from shortcut resolution or icon extraction, also gives null.
        /// </summary>
        private ApplicationInfo? CreateApplicationInfoFromFile(string filePath)
        {
            try
            {
                string executablePath = filePath;
                string name = System.IO.Path.GetFileNameWithoutExtension(filePath);
                
                // Handle shortcuts (.lnk files)
                if (System.IO.Path.GetExtension(filePath).ToLower() == ".lnk")
                {
                    // A shortcut whose target is empty or no longer exists is dropped entirely
                    // rather than stored as a .lnk path.
                    string? resolvedPath = ResolveShortcutTarget(filePath);
                    if (!string.IsNullOrEmpty(resolvedPath) && File.Exists(resolvedPath))
                    {
                        executablePath = resolvedPath;
                        // The name still comes from the shortcut's own file name, not from the
                        // target's.
                        name = System.IO.Path.GetFileNameWithoutExtension(filePath);
                    }
                    else
                    {
                        return null; // Skip if we can't resolve the shortcut
                    }
                }

                var appInfo = new ApplicationInfo
                {
                    Name = name,
                    Description = $"Auto-added from {System.IO.Path.GetFileName(filePath)}",
                    ExecutablePath = executablePath,
                    Arguments = "",
                    DateAdded = DateTime.Now
                };

                // Extract and save icon
                string? iconPath = IconExtractor.ExtractIcon(executablePath);
                // With no icon extracted, IconPath keeps its default empty string.
                if (!string.IsNullOrEmpty(iconPath))
                {
                    appInfo.IconPath = iconPath;
                }

                return appInfo;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Loads the .lnk through the WScript.Shell COM object, using late binding via dynamic, and
        /// reads TargetPath. Any COM or lookup failure returns null.
        /// </summary>
        private string? ResolveShortcutTarget(string shortcutPath)
        {
            try
            {
                // Use COM to resolve shortcut target
                dynamic? shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!);
                // CreateShortcut on an existing .lnk path loads that shortcut's stored settings,
                // so TargetPath reflects the file on disk.
                dynamic? shortcut = shell?.CreateShortcut(shortcutPath);
                if (shortcut != null)
                {
                    string? targetPath = shortcut.TargetPath;
                    // An empty TargetPath is returned as null so callers only need one check.
                    return string.IsNullOrEmpty(targetPath) ? null : targetPath;
                }
            }
            catch
            {
                // Ignore errors and return null
            }
            return null;
        }

        private void ApplicationsContainer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Update the UniformGrid columns when the window is resized
            UpdateGridColumns();
        }

        /// <summary>
        /// Picks a column count from the container width. Example: width 1000 gives (1000 - 40) /
        /// 208 = 4.6, truncated to 4. Widths under 248 still give 1, and the result is capped at
        /// 12.
        /// </summary>
        private void UpdateGridColumns()
        {
            if (ApplicationsContainer.ActualWidth > 0)
            {
                // Calculate columns based on available width (minus margins)
                double availableWidth = ApplicationsContainer.ActualWidth - 40; // Account for margins
                double tileWidth = 208; // Tile width + margins
                int columns = Math.Max(1, Math.Min(12, (int)(availableWidth / tileWidth)));
                
                // A new ItemsPanelTemplate is built each time, because a template cannot be
                // changed once it is in use. It is only swapped in when a panel template is
                // already set.
                if (ApplicationsContainer.ItemsPanel != null)
                {
                    var itemsPanel = new ItemsPanelTemplate();
                    var frameworkElementFactory = new FrameworkElementFactory(typeof(UniformGrid));
                    frameworkElementFactory.SetValue(UniformGrid.ColumnsProperty, columns);
                    itemsPanel.VisualTree = frameworkElementFactory;
                    ApplicationsContainer.ItemsPanel = itemsPanel;
                }
            }
        }

        /// <summary>
        /// Saves the list once more as the window closes, after which normal closing handling runs.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Save applications before closing
            SaveApplications();
            base.OnClosing(e);
        }
    }
    // Enhanced ApplicationInfo class with icon path
    public class ApplicationInfo
    {
        /// <summary>
        /// Plain settable properties so System.Text.Json can fill them. Fields missing from the
        /// JSON keep these defaults; DateAdded then falls back to the load time.
        /// </summary>
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string ExecutablePath { get; set; } = "";
        public string Arguments { get; set; } = "";
        public string IconPath { get; set; } = ""; // For extracted icons
        public DateTime DateAdded { get; set; } = DateTime.Now;
    }

/// <summary>
/// Saves a program's icon as a PNG under the app-data Icons folder and returns that file path, or
/// null. The shell32 ExtractIcon call comes first; when it throws, ExtractAssociatedIcon is tried.
/// </summary>
public static class IconExtractor
{
    /// <summary>
    /// The private extern overload takes three arguments. Calls with a single path resolve to the
    /// public ExtractIcon below.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Auto)]
    private static extern IntPtr ExtractIcon(IntPtr hInst, string lpszExeFileName, int nIconIndex);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyIcon(IntPtr hIcon);

    /// <summary>
    /// Subfolder of the same app-data folder that holds applications.json.
    /// </summary>
    private static readonly string IconsDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "PelsaDexOrganizer", "Icons");

    /// <summary>
    /// Returns null at once for a path that does not exist, without touching the Icons folder.
    /// </summary>
    public static string? ExtractIcon(string executablePath)
    {
        if (!File.Exists(executablePath))
            return null;

        try
        {
            // Ensure icons directory exists
            if (!Directory.Exists(IconsDirectory))
            {
                Directory.CreateDirectory(IconsDirectory);
            }

            // Generate unique filename for the icon
            string fileName = Path.GetFileNameWithoutExtension(executablePath);
            // The name is built from the file name and the full path's hash. An existing PNG under
            // that name is returned without extracting again.
            string iconPath = Path.Combine(IconsDirectory, $"{fileName}_{executablePath.GetHashCode()}.png");

            // If icon already exists, return it
            if (File.Exists(iconPath))
            {
                // A cached PNG is returned as-is, so a changed icon in the program is not picked
                // up again.
                return iconPath;
            }

            // Extract the icon
            IntPtr iconHandle = ExtractIcon(IntPtr.Zero, executablePath, 0);
            
            // Handle values of zero and 1 both count as no icon. In that case the method falls
            // through to null without trying the fallback.
            if (iconHandle != IntPtr.Zero && iconHandle != new IntPtr(1))
            {
                try
                {
                    // The bitmap is saved while the handle is still alive; the finally block then
                    // releases it with DestroyIcon whether or not the save succeeded.
                    using (Icon icon = Icon.FromHandle(iconHandle))
                    using (Bitmap bitmap = icon.ToBitmap())
                    {
                        // Save as PNG
                        bitmap.Save(iconPath, ImageFormat.Png);
                        return iconPath;
                    }
                }
                finally
                {
                    DestroyIcon(iconHandle);
                }
            }
        }
        catch (Exception)
        {
            // Fallback: try to get default icon
            return TryGetDefaultIcon(executablePath);
        }

        return null;
    }

    /// <summary>
    /// Used only when the main extraction throws. It writes under a name containing _default_ and
    /// overwrites any earlier file without checking for a cache.
    /// </summary>
    private static string? TryGetDefaultIcon(string executablePath)
    {
        try
        {
            // Try to extract using Icon.ExtractAssociatedIcon as fallback
            var icon = Icon.ExtractAssociatedIcon(executablePath);
            // A null result, or an exception while extracting or saving, ends with null and no
            // icon path.
            if (icon != null)
            {
                string fileName = Path.GetFileNameWithoutExtension(executablePath);
                string iconPath = Path.Combine(IconsDirectory, $"{fileName}_default_{executablePath.GetHashCode()}.png");

                using (icon)
                using (Bitmap bitmap = icon.ToBitmap())
                {
                    bitmap.Save(iconPath, ImageFormat.Png);
                    return iconPath;
                }
            }
        }
        catch (Exception)
        {
            // Final fallback failed
        }

        return null;
    }
}
}
