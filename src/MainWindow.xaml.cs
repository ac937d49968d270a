/*
 * Serves as the code-behind of the main WPF window of an ADB desktop tool, turning clicks, list
 * selections and key presses into calls on one shared AdbService and one LicenseService and
 * writing results to the log box. Device selection drives most of the flow: RefreshDevicesAsync
 * fills the device combo, and selecting a device loads its properties, packages, storage listing
 * and root profile. Most handlers read CurrentSerial and return early when no device is selected.
 * Package, APK, permission and storage data live in collections bound to grids, so handlers change
 * those collections and not the grids. Batch and advanced actions first pass through
 * RequireProFeature, which checks the license state.
 */
using System;
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using System.Windows.Media;
using AdbStudio.Services;
using AdbStudio.Models;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace AdbStudio;

public partial class MainWindow : Window
{
    // Standard local user app data directories for ADB Studio captures and presets
    private static string UserDataDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AdbStudio");
    /// <summary>
    /// Each of these paths is rebuilt on every access from UserDataDir; the constructor creates the
    /// folders once at startup.
    /// </summary>
    private string ScreenshotsDir => Path.Combine(UserDataDir, "screenshots");
    private string VideosDir => Path.Combine(UserDataDir, "video");
    private string PresetsDir => Path.Combine(UserDataDir, "presets");
    private string DownloadsDir => Path.Combine(UserDataDir, "downloads");

    /// <summary>
    /// Set by CheckUpdates_Click when the server reports an update; DownloadUpdate_Click reads it
    /// and does nothing while it is null or blank.
    /// </summary>
    private string? _pendingUpdateDownloadUrl;
    /// <summary>
    /// Last profile returned by LoadRootProfileAsync. The root advisor handlers fall back to fixed
    /// search pages or an empty guide text while it is null, and ClearDeviceDetails leaves it set.
    /// </summary>
    private DeviceRootProfile? _currentRootProfile;

    private readonly AdbService _adb = new();
    private readonly LicenseService _license = new();
    /// <summary>
    /// Full package list of the selected device. ReloadPackagesCoreAsync replaces this reference,
    /// so it is a plain list and every change must be followed by ApplyPackageFilter to reach the
    /// grid.
    /// </summary>
    private List<AppPackage> _allPackages = new();
    /// <summary>
    /// Bound to PackagesGrid in the constructor; ApplyPackageFilter refills it from _allPackages
    /// and never replaces the instance, so the binding stays valid.
    /// </summary>
    private readonly ObservableCollection<AppPackage> _filteredPackages = new();
    /// <summary>
    /// Local APK file paths waiting for installation. Both ways of adding skip a path already
    /// queued, and a successful install removes its entry.
    /// </summary>
    private readonly ObservableCollection<string> _apkQueue = new();
    private readonly ObservableCollection<AppPermission> _permissions = new();
    private readonly ObservableCollection<RemoteFileItem> _storageItems = new();
    /// <summary>
    /// Every command sent from the terminal input box, oldest first; "cls" and "clear" are handled
    /// locally and never stored.
    /// </summary>
    private readonly List<string> _terminalHistory = new();
    /// <summary>
    /// Cursor into _terminalHistory. After each dispatched command it equals Count, one past the
    /// newest entry, so the first Up arrow shows the newest command. It starts at -1, at which Up
    /// does nothing.
    /// </summary>
    private int _terminalHistoryIndex = -1;

    /// <summary>
    /// Binds the collections to their grids, prepares the local data folders, restores settings and
    /// license state, and hooks terminal output before the window appears. The first device scan
    /// waits for the Loaded event.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        PackagesGrid.ItemsSource = _filteredPackages;
        ApkQueueList.ItemsSource = _apkQueue;
        PermissionsGrid.ItemsSource = _permissions;
        StorageGrid.ItemsSource = _storageItems;

        // Ensure all local user directories exist and seed user presets folder with bundled defaults
        try
        {
            // The user folders are created before seeding presets, because the copy below writes
            // into PresetsDir.
            Directory.CreateDirectory(ScreenshotsDir);
            Directory.CreateDirectory(VideosDir);
            Directory.CreateDirectory(PresetsDir);
            Directory.CreateDirectory(DownloadsDir);

            // Presets shipped next to the executable are copied only when no file of that name
            // exists, so presets the user has edited or replaced are never overwritten. Any
            // exception in this block skips the remaining steps of the block silently.
            string bundledPresetsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "presets");
            if (Directory.Exists(bundledPresetsPath))
            {
                foreach (string file in Directory.GetFiles(bundledPresetsPath))
                {
                    string destFile = Path.Combine(PresetsDir, Path.GetFileName(file));
                    if (!File.Exists(destFile))
                        File.Copy(file, destFile);
                }
            }
        }
        catch { }

        // Registry values are read before the license UI is drawn, so a server address stored
        // there is already set on _license.
        LoadInstallerRegistryParameters();
        MachineIdBox.Text = _license.MachineId;
        UpdateLicenseUiState();

        InfoAdbPathText.Text = $"ADB: {Path.GetFileName(_adb.AdbPath)}";
        // Shows a fixed text when the scrcpy executable exists and the raw configured path when it
        // does not, so a missing file can be located from the label.
        InfoScrcpyPathText.Text = $"scrcpy: {(File.Exists(_adb.ScrcpyPath) ? "Bundled Ready" : _adb.ScrcpyPath)}";

        // Terminal output can arrive from the service at any time; OnTerminalOutputReceived
        // marshals it onto the UI thread.
        _adb.TerminalOutputReceived += OnTerminalOutputReceived;
        TerminalViewportBox.Text = "========================================================================\r\n" +
                                   " ADB Studio v1.3 Built-in Terminal Ready\r\n" +
                                   " - In 'ADB Command Mode', type adb commands (e.g. 'devices -l', 'shell pm list packages')\r\n" +
                                   " - Switch to 'Persistent Interactive Linux Shell' [PRO] for a continuous device shell\r\n" +
                                   " - Use Up / Down arrow keys in the input box to cycle command history\r\n" +
                                   "========================================================================\r\n\r\n";

        // Stops the interactive shell when the window closes.
        Closed += (_, _) =>
        {
            _adb.StopInteractiveShell();
        };

        // The device scan runs on Loaded, after the window and its controls exist, so the log box
        // and device combo are ready when the scan writes to them.
        Loaded += async (_, _) =>
        {
            await RefreshDevicesAsync();
        };
    }

    /// <summary>
    /// Reads optional values from HKCU\Software\AdbStudio. A missing key, a missing value, a
    /// non-string value or a blank string leaves the current UI text unchanged, and any registry
    /// error is swallowed.
    /// </summary>
    private void LoadInstallerRegistryParameters()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\AdbStudio");
            if (key != null)
            {
                if (key.GetValue("DefaultWifiEndpoint") is string wifiEp && !string.IsNullOrWhiteSpace(wifiEp))
                {
                    WifiIpBox.Text = wifiEp;
                }
                if (key.GetValue("LicenseServerUrl") is string serverUrl && !string.IsNullOrWhiteSpace(serverUrl))
                {
                    // A stored address containing "localhost" or the matching host name, compared
                    // without case, is replaced by a fixed server address before it is assigned to
                    // _license and shown in the server box.
                    if (serverUrl.Contains("localhost", StringComparison.OrdinalIgnoreCase) || 
                        serverUrl.Contains("licence.vendor-portal.example", StringComparison.OrdinalIgnoreCase))
                    {
                        serverUrl = "https://vendor-portal.example";
                    }
                    _license.ServerBaseUrl = serverUrl;
                    LicenseServerUrlBox.Text = serverUrl;
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Redraws the sidebar edition card and the license banner from the license state. Pro styling
    /// needs both IsPro and a non-null ActiveLicense, because the Pro text reads the customer email
    /// and key from that license.
    /// </summary>
    private void UpdateLicenseUiState()
    {
        if (_license.IsPro && _license.ActiveLicense != null)
        {
            SidebarEditionCard.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#ECFDF5"));
            SidebarEditionCard.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#A7F3D0"));
            SidebarEditionTitle.Text = "PRO EDITION ACTIVE";
            SidebarEditionTitle.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#047857"));
            SidebarEditionSubtitle.Text = $"Licensed to {_license.ActiveLicense.CustomerEmail}\nAll Pro features & updates unlocked";
            
            LicenseStatusBannerText.Text = $"Active Status: PRO EDITION ({_license.ActiveLicense.LicenseKey}) — Lifetime Updates Included";
            LicenseStatusBannerText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#059669"));
        }
        else
        {
            SidebarEditionCard.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EFF6FF"));
            SidebarEditionCard.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#BFDBFE"));
            SidebarEditionTitle.Text = "FREE EDITION";
            SidebarEditionTitle.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1D4ED8"));
            SidebarEditionSubtitle.Text = "Single-item mode • Unlock Pro for Batch, Presets & 60fps";

            LicenseStatusBannerText.Text = "Current Status: FREE EDITION (Limited to single-item actions & 720p/30fps mirror)";
            LicenseStatusBannerText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2563EB"));
        }
    }

    /// <summary>
    /// Returns true at once for a Pro license. Otherwise it shows the upsell dialog and always
    /// returns false, even when the user chooses Yes; Yes only switches to tab 7, so the calling
    /// action is never carried out in that call.
    /// </summary>
    private bool RequireProFeature(string featureName)
    {
        if (_license.IsPro) return true;

        var result = MessageBox.Show(
            $"'{featureName}' is a Pro Edition feature.\n\n" +
            $"Free Edition includes single-item management, standard 720p/30fps mirroring, and basic commands.\n" +
            $"Pro Edition unlocks unlimited Batch operations, Debloat Presets, 1080p/60fps+ Screen-Off Remote Control, Interactive Linux Shell, and lifetime updates.\n\n" +
            $"Would you like to open the License & Updates page to activate Pro now?",
            "ADB Studio Pro Feature",
            MessageBoxButton.YesNo,
            MessageBoxImage.Information);

        if (result == MessageBoxResult.Yes)
        {
            SelectSidebarTab(7); // License & Updates tab
        }
        return false;
    }

    /// <summary>
    /// Sidebar buttons keep their tab index in Tag; a tag that does not parse as an integer is
    /// ignored.
    /// </summary>
    private void SidebarNav_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && int.TryParse(btn.Tag?.ToString(), out int index))
        {
            SelectSidebarTab(index);
        }
    }

    private void NavLicense_Click(object sender, RoutedEventArgs e)
    {
        SelectSidebarTab(7);
    }

    /// <summary>
    /// Selects a tab and highlights the matching sidebar button. The array maps button i to tab i
    /// for tabs 0 to 8; each other button gets a transparent background and the inactive text
    /// brush.
    /// </summary>
    private void SelectSidebarTab(int index)
    {
        MainTabs.SelectedIndex = index;
        
        // Reset sidebar button styles
        Button[] sideBtns = { NavBtn0, NavBtn1, NavBtn2, NavBtn3, NavBtn4, NavBtn5, NavBtn6, NavBtn7, NavBtn8 };
        for (int i = 0; i < sideBtns.Length; i++)
        {
            if (i == index)
            {
                sideBtns[i].Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EFF6FF"));
                sideBtns[i].Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1D4ED8"));
            }
            else
            {
                sideBtns[i].Background = Brushes.Transparent;
                sideBtns[i].Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#334155"));
            }
        }

        // Tab 6 holds the terminal, so switching to it puts the caret in the command input at
        // once.
        if (index == 6)
        {
            TerminalInputBox.Focus();
        }
    }

    /// <summary>
    /// Uses InvokeAsync so the thread raising output is not blocked while the text box appends and
    /// scrolls.
    /// </summary>
    private void OnTerminalOutputReceived(string text)
    {
        // Thread-safe control update using Dispatcher
        Dispatcher.InvokeAsync(() =>
        {
            TerminalViewportBox.AppendText(text);
            TerminalViewportBox.ScrollToEnd();
        });
    }

    /// <summary>
    /// Serial of the device selected in DeviceCombo, or null when nothing is selected; device
    /// actions read this at the moment they run.
    /// </summary>
    private string? CurrentSerial => DeviceCombo.SelectedItem is DeviceInfo d ? d.Serial : null;

    /// <summary>
    /// Appends one timestamped line to LogBox. Dispatcher.Invoke blocks the caller until the line
    /// is written, so log lines from any thread stay in call order.
    /// </summary>
    private void Log(string message)
    {
        Dispatcher.Invoke(() =>
        {
            LogBox.AppendText($"[{DateTime.Now:HH:mm:ss}] {message}{Environment.NewLine}");
            LogBox.ScrollToEnd();
        });
    }

    /// <summary>
    /// Rebuilds the device list from the service. With at least one device the first is selected,
    /// which raises DeviceCombo_SelectionChanged and so loads that device's details; with none, all
    /// device-derived views are reset. Exceptions are logged, not thrown.
    /// </summary>
    private async Task RefreshDevicesAsync()
    {
        try
        {
            Log("Scanning for ADB devices...");
            var devices = await _adb.GetDevicesAsync();
            DeviceCombo.ItemsSource = devices;
            if (devices.Count > 0)
            {
                DeviceCombo.SelectedIndex = 0;
                Log($"Found {devices.Count} device(s).");
            }
            else
            {
                ClearDeviceDetails();
                Log("No devices detected. Ensure USB Debugging is enabled or connect via Wi-Fi.");
            }
        }
        catch (Exception ex)
        {
            Log($"Error checking devices: {ex.Message}");
        }
    }

    /// <summary>
    /// Resets every device-derived label to its placeholder and empties both package collections,
    /// the permission lists and the storage listing. The root profile stays for use in fastboot.
    /// </summary>
    private void ClearDeviceDetails()
    {
        // Each label returns to its placeholder so no value from a disconnected device stays on
        // screen.
        InfoModelText.Text = "Model: -";
        InfoAndroidText.Text = "Android: -";
        InfoSdkText.Text = "SDK: -";
        InfoCpuText.Text = "ABI: -";
        InfoBatteryText.Text = "Battery: -";
        InfoRootText.Text = "User: Standard (shell)";
        InfoRootText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#64748B"));
        _allPackages.Clear();
        _filteredPackages.Clear();
        PackageCountText.Text = "0 packages";
        // Clearing the item source empties the permission package picker along with the permission
        // grid below.
        PermPackageCombo.ItemsSource = null;
        _permissions.Clear();
        _storageItems.Clear();
        StorageUsageText.Text = string.Empty;
    }

    /// <summary>
    /// Redraws the root toggle and the user label from _adb.UseRoot. The terminal prompt is changed
    /// only while shell mode is checked, because in ADB mode the prompt is "adb &gt;" whatever the
    /// root state.
    /// </summary>
    private void UpdateRootUiState()
    {
        if (_adb.UseRoot)
        {
            ToggleRootBtn.Content = "⚡ Root: ON";
            ToggleRootBtn.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D97706"));
            ToggleRootBtn.Foreground = Brushes.White;
            ToggleRootBtn.BorderThickness = new Thickness(0);
            InfoRootText.Text = $"User: ROOT ACTIVE ({_adb.RootMethod})";
            InfoRootText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D97706"));
            if (TermModeShellRadio?.IsChecked == true && TerminalPromptLabel != null)
            {
                TerminalPromptLabel.Text = "root #";
                TerminalPromptLabel.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D97706"));
            }
        }
        else
        {
            ToggleRootBtn.Content = "⚡ Try Root";
            // ClearValue removes the local values set in the ON branch, so the button returns to
            // its style defaults rather than to a fixed brush.
            ToggleRootBtn.ClearValue(Button.BackgroundProperty);
            ToggleRootBtn.ClearValue(Button.ForegroundProperty);
            ToggleRootBtn.ClearValue(Button.BorderThicknessProperty);
            InfoRootText.Text = "User: Standard (shell)";
            InfoRootText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#64748B"));
            if (TermModeShellRadio?.IsChecked == true && TerminalPromptLabel != null)
            {
                TerminalPromptLabel.Text = "shell $";
                TerminalPromptLabel.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#059669"));
            }
        }
    }

    /// <summary>
    /// Toggles root mode on the selected device. Both branches redraw the root UI, restart an
    /// interactive shell if one is running, and relist the current storage path under the new mode.
    /// </summary>
    private async void ToggleRoot_Click(object sender, RoutedEventArgs e)
    {
        string? serial = CurrentSerial;
        if (serial == null)
        {
            MessageBox.Show("Connect an Android device first before enabling Root Mode.", "No Device Connected", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (_adb.UseRoot)
        {
            // The disable branch has no confirmation and shows no dialog; its message goes only to
            // the log.
            var dis = await _adb.DisableRootAsync(serial);
            UpdateRootUiState();
            Log(dis.Message);
            
            // Restart interactive shell if it was running
            if (_adb.IsInteractiveShellRunning)
            {
                _adb.StartInteractiveShell(serial);
            }
            await LoadStorageDirectoryAsync(StoragePathBox.Text);
        }
        else
        {
            Log($"Attempting to acquire root privileges (uid=0) on {serial} (trying 'adb root' and 'su -c')...");
            // The button is disabled during the attempt so a second click cannot start another
            // EnableRootAsync; the finally block re-enables it even when the call throws.
            ToggleRootBtn.IsEnabled = false;
            
            try
            {
                var (success, _, message) = await _adb.EnableRootAsync(serial);
                UpdateRootUiState();
                // Newlines are replaced so the multi-line service message fits on one log line;
                // the dialogs below show it unchanged.
                Log(message.Replace("\n", " "));

                if (success)
                {
                    // Restart interactive shell if it was running
                    if (_adb.IsInteractiveShellRunning)
                    {
                        _adb.StartInteractiveShell(serial);
                    }
                    await LoadStorageDirectoryAsync(StoragePathBox.Text);
                    MessageBox.Show(message, "Root Mode Enabled (uid=0)", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show(message, "Root Access Unavailable", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            finally
            {
                ToggleRootBtn.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Runs on every selection change, including the one set by RefreshDevicesAsync; a cleared
    /// selection gives a null serial and loads nothing.
    /// </summary>
    private async void DeviceCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        string? serial = CurrentSerial;
        if (serial == null) return;
        await LoadDeviceDetailsAndPackagesAsync(serial);
    }

    /// <summary>
    /// Fills the info labels from device properties, then loads packages, the storage listing and
    /// the root profile in that order. An exception at any step skips the steps after it and is
    /// logged.
    /// </summary>
    private async Task LoadDeviceDetailsAndPackagesAsync(string serial)
    {
        try
        {
            Log($"Loading properties & packages for {serial}...");
            var props = await _adb.GetDevicePropertiesAsync(serial);
            // TryGetValue leaves a missing property null, and the labels below show "-" for it.
            props.TryGetValue("ro.product.model", out string? model);
            props.TryGetValue("ro.product.manufacturer", out string? manufacturer);
            props.TryGetValue("ro.build.version.release", out string? android);
            props.TryGetValue("ro.build.version.sdk", out string? sdk);
            props.TryGetValue("ro.product.cpu.abi", out string? cpu);
            props.TryGetValue("battery.level", out string? batt);

            // Trim removes the leading space left when no manufacturer was reported, for example
            // "Model:  Pixel" stays readable while "Model: " plus two null values becomes
            // "Model:".
            InfoModelText.Text = $"Model: {manufacturer} {model}".Trim();
            InfoAndroidText.Text = $"Android: {android ?? "-"}";
            InfoSdkText.Text = $"SDK: {sdk ?? "-"}";
            InfoCpuText.Text = $"ABI: {cpu ?? "-"}";
            InfoBatteryText.Text = $"Battery: {batt ?? "-"}";

            // Auto-refresh packages, storage listing and root profile
            await ReloadPackagesCoreAsync(serial);
            await LoadStorageDirectoryAsync(StoragePathBox.Text);
            await LoadRootProfileAsync(serial);
        }
        catch (Exception ex)
        {
            Log($"Failed loading device details: {ex.Message}");
        }
    }

    /// <summary>
    /// Switches to tab 8, the root advisor, and refreshes the profile when a device is selected;
    /// with no device the tab shows whatever was loaded before.
    /// </summary>
    private async void OpenRootAdvisor_Click(object sender, RoutedEventArgs e)
    {
        SelectSidebarTab(8); // Root Advisor tab
        string? serial = CurrentSerial;
        if (serial != null)
        {
            await LoadRootProfileAsync(serial);
        }
    }

    private async void ScanRootProfile_Click(object sender, RoutedEventArgs e)
    {
        string? serial = CurrentSerial;
        if (serial == null)
        {
            MessageBox.Show("Connect an Android device via USB or Wi-Fi first to extract its root profile.", "No Device Connected", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        await LoadRootProfileAsync(serial);
    }

    /// <summary>
    /// Asks the service for a root profile, keeps it in _currentRootProfile for the search and copy
    /// handlers, and copies its fields into the advisor text boxes. Failures are logged and leave
    /// the previous profile in place.
    /// </summary>
    private async Task LoadRootProfileAsync(string serial)
    {
        try
        {
            Log($"Analyzing device root readiness & bootloader state for {serial}...");
            var profile = await _adb.AnalyzeDeviceRootProfileAsync(serial);
            _currentRootProfile = profile;

            // Update UI fields
            RootModelCodenameBox.Text = $"{profile.Manufacturer} {profile.Model}  [Codename: {profile.DeviceCodename}]";
            RootBuildIdBox.Text = profile.BuildId;
            RootAndroidPatchBox.Text = $"Android {profile.AndroidVersion} (SDK {profile.SdkVersion}) • Patch: {profile.SecurityPatch}";
            RootKernelBox.Text = profile.KernelVersion;
            RootBootloaderStateBox.Text = profile.BootloaderLockState;
            RootOemUnlockBox.Text = profile.OemUnlockAllowed;
            RootTargetImageBox.Text = profile.RecommendedTargetImage;
            RootExistingStatusBox.Text = profile.ExistingRootStatus;
            RootGuideTextBox.Text = profile.DetailedGuideText;

            if (FastbootPartitionCombo != null)
            {
                // Pre-selects the flash partition from the recommendation: index 1 when the target
                // name starts with "init_boot" in any case, index 0 otherwise.
                // FlashPatchedImage_Click later reads the Tag of this selection.
                FastbootPartitionCombo.SelectedIndex = profile.RecommendedTargetImage.StartsWith("init_boot", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            }

            Log($"Root Advisor ready for {profile.Manufacturer} {profile.Model} ({profile.DeviceCodename}) — Target: {profile.RecommendedTargetImage}");
        }
        catch (Exception ex)
        {
            Log($"Failed analyzing device root profile: {ex.Message}");
        }
    }

    /// <summary>
    /// Copies the guide text shown in the advisor, so any fastboot results prepended to it are
    /// copied as well.
    /// </summary>
    private void CopyRootDossier_Click(object sender, RoutedEventArgs e)
    {
        if (_currentRootProfile == null || string.IsNullOrWhiteSpace(RootGuideTextBox.Text))
        {
            MessageBox.Show("Scan a connected device first to generate a root dossier.", "No Profile", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        Clipboard.SetText(RootGuideTextBox.Text);
        Log("Copied full device root dossier to clipboard.");
        MessageBox.Show("Device root compatibility report copied to clipboard!", "Copied", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// UseShellExecute is required so the address opens in the default browser instead of being run
    /// as a program; blank input does nothing.
    /// </summary>
    private void OpenUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
    }

    private void SearchXdaRoot_Click(object sender, RoutedEventArgs e)
    {
        // With no profile loaded, each search button opens a fixed general search page instead of
        // a device-specific one.
        string url = _currentRootProfile?.XdaSearchUrl ?? "https://www.google.com/search?q=site:xdaforums.com+android+root+magisk+guide";
        OpenUrl(url);
        Log("Opened browser to search XDA Forums root guide for this device.");
    }

    private void SearchMagiskMethod_Click(object sender, RoutedEventArgs e)
    {
        string url = _currentRootProfile?.MagiskGuideSearchUrl ?? "https://www.google.com/search?q=android+magisk+kernelsu+root+guide";
        OpenUrl(url);
        Log("Opened browser to search Magisk / KernelSU root method for this device.");
    }

    private void SearchDeviceFirmware_Click(object sender, RoutedEventArgs e)
    {
        string url = _currentRootProfile?.FirmwareSearchUrl ?? "https://www.google.com/search?q=android+stock+firmware+boot.img+download";
        OpenUrl(url);
        Log("Opened browser to search matching stock firmware build for boot.img / init_boot.img extraction.");
    }

    private void SearchTwrpRecovery_Click(object sender, RoutedEventArgs e)
    {
        string url = _currentRootProfile?.TwrpSearchUrl ?? "https://twrp.me/Devices/";
        OpenUrl(url);
        Log("Opened browser to search TWRP / OrangeFox custom recovery for this device codename.");
    }

    private void OpenMagiskGithub_Click(object sender, RoutedEventArgs e)
    {
        OpenUrl("https://github.com/topjohnwu/Magisk/releases");
    }

    private void OpenKernelSuGithub_Click(object sender, RoutedEventArgs e)
    {
        OpenUrl("https://github.com/tiann/KernelSU/releases");
    }

    /// <summary>
    /// Queries fastboot status and shows the summary above the current profile guide; a null
    /// profile adds nothing after the blank lines. The dialog appears only when no fastboot device
    /// was found.
    /// </summary>
    private async void CheckFastbootStatus_Click(object sender, RoutedEventArgs e)
    {
        Log("Scanning for Fastboot/Bootloader devices...");
        var (found, message) = await _adb.GetFastbootStatusSummaryAsync();
        Log(message.Replace("\n", " | "));
        RootGuideTextBox.Text = message + Environment.NewLine + Environment.NewLine + _currentRootProfile?.DetailedGuideText;
        
        if (!found)
        {
            MessageBox.Show(message, "Fastboot Status", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Asks for confirmation before anything is sent, then passes the selected serial, which may be
    /// null, and the trimmed unlock code to the service. The result is written to the log, the
    /// advisor box and a dialog.
    /// </summary>
    private async void UnlockBootloader_Click(object sender, RoutedEventArgs e)
    {
        var confirm = MessageBox.Show(
            "⚠️ WARNING: Unlocking the bootloader will perform a factory reset and ERASE ALL USER DATA on the Android device.\n\n" +
            "Before proceeding:\n" +
            "1. Back up any important photos/files using the Storage Browser tab.\n" +
            "2. Ensure 'OEM unlocking' is enabled in Android Settings → Developer Options.\n\n" +
            "If your phone is currently in normal ADB mode, ADB Studio will automatically reboot it into Fastboot/Bootloader mode and send the unlock command.\n\n" +
            "Do you want to proceed with unlocking the bootloader?",
            "Confirm Bootloader Unlock (Wipes Device Data)",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (confirm != MessageBoxResult.Yes) return;

        string unlockCode = OemUnlockCodeBox.Text.Trim();
        
        Log("Starting Fastboot Bootloader Unlock sequence...");
        // Newlines become " | " for the log because the service message may span several lines.
        var (success, msg) = await _adb.UnlockBootloaderAsync(CurrentSerial, unlockCode);
        
        Log(msg.Replace("\n", " | "));
        RootGuideTextBox.Text = $"=== BOOTLOADER UNLOCK RESULT ==={Environment.NewLine}{msg}{Environment.NewLine}{Environment.NewLine}{_currentRootProfile?.DetailedGuideText}";
        
        MessageBox.Show(msg, success ? "Bootloader Unlock Command Sent" : "Bootloader Unlock Status", 
            MessageBoxButton.OK, success ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    /// <summary>
    /// Shows the unlock data returned by the service above the profile guide, replacing whatever
    /// the advisor box showed before.
    /// </summary>
    private async void GetOemUnlockData_Click(object sender, RoutedEventArgs e)
    {
        Log("Querying Fastboot OEM Unlock Data / Identifier Token...");
        string data = await _adb.GetOemUnlockDataAsync();
        RootGuideTextBox.Text = data + Environment.NewLine + Environment.NewLine + _currentRootProfile?.DetailedGuideText;
        Log("Retrieved Fastboot OEM unlock data (shown in console).");
    }

    /// <summary>
    /// Only a failed reboot opens a dialog; success is logged.
    /// </summary>
    private async void FastbootRebootOs_Click(object sender, RoutedEventArgs e)
    {
        Log("Sending 'fastboot reboot'...");
        var (ok, msg) = await _adb.FastbootRebootAsync();
        Log(ok ? $"Fastboot rebooted device: {msg}" : $"Fastboot reboot failed: {msg}");
        if (!ok)
        {
            MessageBox.Show(msg, "Fastboot Reboot", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Flashes a local image to the partition chosen in FastbootPartitionCombo, falling back to
    /// "boot" when no item or tag is selected. Cancelling the file dialog or the confirmation stops
    /// before fastboot is called.
    /// </summary>
    private async void FlashPatchedImage_Click(object sender, RoutedEventArgs e)
    {
        var partitionItem = FastbootPartitionCombo.SelectedItem as ComboBoxItem;
        string targetPartition = partitionItem?.Tag?.ToString() ?? "boot";

        var dialog = new OpenFileDialog
        {
            Title = $"Select Patched {targetPartition}.img File to Flash via Fastboot",
            Filter = "Boot / Recovery Image (*.img)|*.img|All Files (*.*)|*.*"
        };
        if (dialog.ShowDialog() != true) return;

        if (MessageBox.Show($"Flash '{Path.GetFileName(dialog.FileName)}' to partition '{targetPartition}' via Fastboot?\n\n" +
                            $"Ensure the image matches your device's exact firmware build and the device is in Fastboot mode.",
                            $"Confirm Fastboot Flash ({targetPartition})", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

        Log($"Flashing {Path.GetFileName(dialog.FileName)} to '{targetPartition}' partition via Fastboot...");
        var (ok, msg) = await _adb.FlashFastbootImageAsync(targetPartition, dialog.FileName);
        
        Log(msg.Replace("\n", " | "));
        // The result is prepended to the text already shown, so repeated flashes stack their
        // results newest first.
        RootGuideTextBox.Text = $"=== FASTBOOT FLASH RESULT ==={Environment.NewLine}{msg}{Environment.NewLine}{Environment.NewLine}{RootGuideTextBox.Text}";
        
        MessageBox.Show(msg, ok ? $"Successfully Flashed {targetPartition}" : "Fastboot Flash Failed",
            MessageBoxButton.OK, ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    /// <summary>
    /// Replaces the package list, feeds the package names to the permission picker, and reapplies
    /// the current filter so the grid and count match the new list.
    /// </summary>
    private async Task ReloadPackagesCoreAsync(string serial)
    {
        _allPackages = await _adb.GetPackagesAsync(serial);
        PermPackageCombo.ItemsSource = _allPackages.Select(p => p.PackageName).ToList();
        ApplyPackageFilter();
        Log($"Loaded {_allPackages.Count} installed packages.");
    }

    /// <summary>
    /// Rebuilds the visible package list from _allPackages using the radio filter and the search
    /// text. At most one radio filter applies; when none of the three is checked every package
    /// passes.
    /// </summary>
    private void ApplyPackageFilter()
    {
        if (_filteredPackages == null) return; // UI binding race guard during init
        // The null-conditional reads tolerate handlers that fire while InitializeComponent is
        // still creating the search box and radio buttons.
        string query = SearchBox?.Text?.Trim() ?? string.Empty;
        
        IEnumerable<AppPackage> filtered = _allPackages;
        if (FilterUserRadio?.IsChecked == true)
            filtered = filtered.Where(p => !p.IsSystem);
        else if (FilterSystemRadio?.IsChecked == true)
            filtered = filtered.Where(p => p.IsSystem);
        else if (FilterDisabledRadio?.IsChecked == true)
            filtered = filtered.Where(p => !p.IsEnabled);

        // The search text matches, without case, anywhere in the package name or the APK path, so
        // a folder name finds every package installed under it.
        if (!string.IsNullOrWhiteSpace(query))
        {
            filtered = filtered.Where(p => 
                p.PackageName.Contains(query, StringComparison.OrdinalIgnoreCase) || 
                p.ApkPath.Contains(query, StringComparison.OrdinalIgnoreCase));
        }

        // The query is materialized once so the count below matches the rows added, e.g. 3 matches
        // out of 250 show "3 / 250 packages".
        var list = filtered.ToList();
        _filteredPackages.Clear();
        foreach (var p in list) _filteredPackages.Add(p);
        
        if (PackageCountText != null)
            PackageCountText.Text = $"{list.Count} / {_allPackages.Count} packages";
    }

    // ----------------------------- Device Controls ------------------------------

    private async void RefreshDevices_Click(object sender, RoutedEventArgs e) => await RefreshDevicesAsync();

    /// <summary>
    /// Runs "adb connect" with the endpoint text and rescans devices, so a new network device
    /// appears in the combo; a blank endpoint does nothing.
    /// </summary>
    private async void ConnectWifi_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireProFeature("Wi-Fi Wireless ADB Connection")) return;
        string endpoint = WifiIpBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(endpoint)) return;
        Log($"Connecting to {endpoint}...");
        var (code, stdout, stderr) = await _adb.RunAdbAsync($"connect {endpoint}");
        Log((stdout + " " + stderr).Trim());
        await RefreshDevicesAsync();
    }

    /// <summary>
    /// "disconnect" without an argument is passed as is; the device list is rescanned afterwards.
    /// </summary>
    private async void DisconnectWifi_Click(object sender, RoutedEventArgs e)
    {
        var (code, stdout, stderr) = await _adb.RunAdbAsync("disconnect");
        Log((stdout + " " + stderr).Trim());
        await RefreshDevicesAsync();
    }

    private async void RebootDevice_Click(object sender, RoutedEventArgs e) => await RebootModeAsync("");
    private async void RebootRecovery_Click(object sender, RoutedEventArgs e) => await RebootModeAsync("recovery");
    private async void RebootBootloader_Click(object sender, RoutedEventArgs e) => await RebootModeAsync("bootloader");

    /// <summary>
    /// An empty mode sends plain "reboot"; any other mode is appended, e.g. "recovery" sends
    /// "reboot recovery". Nothing is sent without a selected device and a Yes answer.
    /// </summary>
    private async Task RebootModeAsync(string mode)
    {
        string? serial = CurrentSerial;
        if (serial == null) return;
        var confirm = MessageBox.Show($"Reboot device {serial} {(string.IsNullOrEmpty(mode) ? "normally" : "to " + mode)}?", "Confirm Reboot", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes) return;
        string cmd = string.IsNullOrEmpty(mode) ? "reboot" : $"reboot {mode}";
        await _adb.RunAdbAsync(cmd, serial);
        Log($"Sent '{cmd}' to {serial}.");
    }

    // ----------------------------- Package Manager ------------------------------

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => ApplyPackageFilter();
    private void FilterRadio_Checked(object sender, RoutedEventArgs e) => ApplyPackageFilter();

    private async void ReloadPackages_Click(object sender, RoutedEventArgs e)
    {
        string? serial = CurrentSerial;
        if (serial != null) await ReloadPackagesCoreAsync(serial);
    }

    /// <summary>
    /// Marks every package now shown, so the search and radio filters decide what a batch action
    /// will touch.
    /// </summary>
    private void SelectAllShown_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireProFeature("Select All / Batch Package Management")) return;
        foreach (var p in _filteredPackages) p.IsSelected = true;
    }

    /// <summary>
    /// Clears the check marks on all packages, including those hidden by the filter.
    /// </summary>
    private void ClearSelection_Click(object sender, RoutedEventArgs e)
    {
        foreach (var p in _allPackages) p.IsSelected = false;
    }

    /// <summary>
    /// Checked packages win over grid selection: any package with IsSelected set is returned, even
    /// one hidden by the filter, and only when none is checked are the highlighted grid rows used.
    /// </summary>
    private List<AppPackage> GetTargetPackages()
    {
        var selected = _allPackages.Where(p => p.IsSelected).ToList();
        if (selected.Count > 0) return selected;
        return PackagesGrid.SelectedItems.Cast<AppPackage>().ToList();
    }

    /// <summary>
    /// Disables each target in turn; a single package is allowed on Free, more than one needs Pro.
    /// </summary>
    private async void DisableSelected_Click(object sender, RoutedEventArgs e)
    {
        string? serial = CurrentSerial;
        if (serial == null) return;
        var targets = GetTargetPackages();
        if (targets.Count == 0) return;
        if (targets.Count > 1 && !RequireProFeature("Batch Disable Multiple Packages")) return;

        foreach (var pkg in targets)
        {
            var (ok, msg) = await _adb.SetPackageEnabledAsync(serial, pkg.PackageName, false);
            // The local flag changes only on success, and the filter is reapplied afterwards so
            // the Disabled view shows the new state.
            if (ok) pkg.IsEnabled = false;
            Log($"Disable {pkg.PackageName}: {msg}");
        }
        ApplyPackageFilter();
    }

    private async void EnableSelected_Click(object sender, RoutedEventArgs e)
    {
        string? serial = CurrentSerial;
        if (serial == null) return;
        var targets = GetTargetPackages();
        if (targets.Count == 0) return;
        if (targets.Count > 1 && !RequireProFeature("Batch Enable Multiple Packages")) return;

        foreach (var pkg in targets)
        {
            var (ok, msg) = await _adb.SetPackageEnabledAsync(serial, pkg.PackageName, true);
            if (ok) pkg.IsEnabled = true;
            Log($"Enable {pkg.PackageName}: {msg}");
        }
        ApplyPackageFilter();
    }

    /// <summary>
    /// Uninstalls each target after one confirmation; KeepDataCheck is read once and applied to all
    /// of them.
    /// </summary>
    private async void UninstallSelected_Click(object sender, RoutedEventArgs e)
    {
        string? serial = CurrentSerial;
        if (serial == null) return;
        var targets = GetTargetPackages();
        if (targets.Count == 0) return;
        if (targets.Count > 1 && !RequireProFeature("Batch Uninstall Multiple Packages")) return;

        var confirm = MessageBox.Show($"Uninstall {targets.Count} selected package(s) for current user (0)?", "Confirm Uninstall", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes) return;

        bool keepData = KeepDataCheck.IsChecked == true;
        foreach (var pkg in targets)
        {
            var (ok, msg) = await _adb.UninstallPackageAsync(serial, pkg.PackageName, keepData);
            Log($"Uninstall {pkg.PackageName}: {msg}");
            // Only successful uninstalls leave the local list, so failed packages stay visible
            // after ApplyPackageFilter.
            if (ok) _allPackages.Remove(pkg);
        }
        ApplyPackageFilter();
    }

    /// <summary>
    /// Clears app data for each target without a confirmation; no local package state changes, so
    /// the grid is not refiltered.
    /// </summary>
    private async void ClearDataSelected_Click(object sender, RoutedEventArgs e)
    {
        string? serial = CurrentSerial;
        if (serial == null) return;
        var targets = GetTargetPackages();
        if (targets.Count == 0) return;
        if (targets.Count > 1 && !RequireProFeature("Batch Clear App Data")) return;

        foreach (var pkg in targets)
        {
            var (ok, msg) = await _adb.ClearPackageDataAsync(serial, pkg.PackageName);
            Log($"Clear data {pkg.PackageName}: {msg}");
        }
    }

    /// <summary>
    /// Writes the target package names to a file. A name ending in ".txt", in any case, gets one
    /// package per line; any other name gets an indented AppPreset JSON named after the file.
    /// </summary>
    private void SavePreset_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireProFeature("Save Custom Debloat Presets")) return;
        var targets = GetTargetPackages();
        if (targets.Count == 0)
        {
            MessageBox.Show("Select one or more packages first to save a preset.", "No Packages Selected", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var dialog = new SaveFileDialog
        {
            InitialDirectory = PresetsDir,
            Filter = "ADB Studio Preset (*.json)|*.json|Text Package List (*.txt)|*.txt",
            FileName = $"debloat_preset_{DateTime.Now:yyyyMMdd}.json"
        };
        if (dialog.ShowDialog() != true) return;

        if (dialog.FileName.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
        {
            File.WriteAllLines(dialog.FileName, targets.Select(t => t.PackageName));
        }
        else
        {
            var preset = new AppPreset
            {
                Name = Path.GetFileNameWithoutExtension(dialog.FileName),
                Packages = targets.Select(t => t.PackageName).ToList()
            };
            string json = JsonSerializer.Serialize(preset, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(dialog.FileName, json);
        }
        Log($"Saved preset with {targets.Count} package(s) to {dialog.FileName}");
    }

    private void LoadPreset_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireProFeature("Load Debloat Presets")) return;
        var dialog = new OpenFileDialog
        {
            InitialDirectory = PresetsDir,
            Filter = "Preset Files (*.json;*.txt;*.myp)|*.json;*.txt;*.myp|All Files (*.*)|*.*"
        };
        if (dialog.ShowDialog() != true) return;

        var packagesToSelect = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string raw = File.ReadAllText(dialog.FileName).Trim();
        // The format is chosen by content, not by extension. Text starting with "{" is parsed as
        // an AppPreset JSON object; a malformed one is reported and changes no selection. Anything
        // else is read as one package per line, with blank lines and lines starting with "#" skipped.
        if (raw.StartsWith("{"))
        {
            AppPreset? preset;
            try { preset = JsonSerializer.Deserialize<AppPreset>(raw); }
            catch (JsonException ex)
            {
                Log($"Could not load preset '{Path.GetFileName(dialog.FileName)}': {ex.Message}");
                return;
            }
            if (preset?.Packages != null)
                foreach (var p in preset.Packages) packagesToSelect.Add(p);
        }
        else
        {
            foreach (var line in raw.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var trimmed = line.Trim();
                if (!trimmed.StartsWith("#")) packagesToSelect.Add(trimmed);
            }
        }

        // Every package's check mark is overwritten, so packages absent from the preset are
        // unchecked. Example: a preset of 10 names of which 7 are installed logs "matched 7 of
        // 10".
        int matched = 0;
        foreach (var p in _allPackages)
        {
            p.IsSelected = packagesToSelect.Contains(p.PackageName);
            if (p.IsSelected) matched++;
        }
        Log($"Loaded preset '{Path.GetFileName(dialog.FileName)}': matched {matched} of {packagesToSelect.Count} package(s) on device.");
    }

    // ----------------------------- APK Installer --------------------------------

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effects = DragDropEffects.Copy;
        else e.Effects = DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// Queues dropped files ending in ".apk" in any case, skipping paths already queued, and
    /// switches to tab 1 only when at least one file was added.
    /// </summary>
    private void Window_Drop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        if (e.Data.GetData(DataFormats.FileDrop) is string[] files)
        {
            int added = 0;
            foreach (var f in files.Where(f => f.EndsWith(".apk", StringComparison.OrdinalIgnoreCase)))
            {
                if (!_apkQueue.Contains(f)) { _apkQueue.Add(f); added++; }
            }
            if (added > 0)
            {
                SelectSidebarTab(1);
                Log($"Queued {added} APK file(s) via drag & drop.");
            }
        }
    }

    /// <summary>
    /// Adds picked files unless the same path string is already queued; the file filter limits the
    /// picker to .apk files.
    /// </summary>
    private void AddApkFiles_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "Android Package (*.apk)|*.apk", Multiselect = true };
        if (dialog.ShowDialog() != true) return;
        foreach (var f in dialog.FileNames) if (!_apkQueue.Contains(f)) _apkQueue.Add(f);
    }

    private void ClearApkQueue_Click(object sender, RoutedEventArgs e) => _apkQueue.Clear();

    /// <summary>
    /// Installs every queued APK on the selected device in queue order. More than one queued file
    /// needs Pro.
    /// </summary>
    private async void InstallQueuedApks_Click(object sender, RoutedEventArgs e)
    {
        string? serial = CurrentSerial;
        if (serial == null) { MessageBox.Show("Connect a device first.", "No Device", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        if (_apkQueue.Count == 0) return;
        if (_apkQueue.Count > 1 && !RequireProFeature("Batch Multi-APK Installation")) return;
        
        bool grant = GrantPermsCheck.IsChecked == true;
        bool downgrade = AllowDowngradeCheck.IsChecked == true;

        // Iterates over a snapshot because successful installs are removed from _apkQueue inside
        // the loop; failed APKs stay queued for another attempt.
        foreach (var apk in _apkQueue.ToList())
        {
            Log($"Installing {Path.GetFileName(apk)}...");
            var (ok, msg) = await _adb.InstallApkAsync(serial, apk, allowDowngrade: downgrade, grantPermissions: grant);
            Log($"Install {Path.GetFileName(apk)}: {msg}");
            if (ok) _apkQueue.Remove(apk);
        }
        // The package list is reloaded once after the whole queue so newly installed apps appear.
        await ReloadPackagesCoreAsync(serial);
    }

    // ----------------------------- Permissions ----------------------------------

    private async void PermPackageCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (PermPackageCombo.SelectedItem is string pkg) await LoadPermissionsForPackageAsync(pkg);
    }

    /// <summary>
    /// Uses the combo text, so a package name typed by hand and not in the list can still be
    /// loaded.
    /// </summary>
    private async void LoadPermissions_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(PermPackageCombo.Text))
            await LoadPermissionsForPackageAsync(PermPackageCombo.Text.Trim());
    }

    /// <summary>
    /// Clears the grid before the query so a failed or slow query never shows another package's
    /// permissions under the new name.
    /// </summary>
    private async Task LoadPermissionsForPackageAsync(string packageName)
    {
        string? serial = CurrentSerial;
        if (serial == null) return;
        _permissions.Clear();
        var perms = await _adb.GetPackagePermissionsAsync(serial, packageName);
        foreach (var p in perms) _permissions.Add(p);
        Log($"Loaded {perms.Count} permission(s) for {packageName}.");
    }

    private async void GrantPermission_Click(object sender, RoutedEventArgs e) => await ChangeSelectedPermissionAsync(true);
    private async void RevokePermission_Click(object sender, RoutedEventArgs e) => await ChangeSelectedPermissionAsync(false);

    /// <summary>
    /// Grants or revokes the permission selected in the grid for the package named in the combo
    /// text; the row's IsGranted changes only when the service reports success.
    /// </summary>
    private async Task ChangeSelectedPermissionAsync(bool grant)
    {
        string? serial = CurrentSerial;
        if (serial == null) return;
        string pkg = PermPackageCombo.Text.Trim();
        if (string.IsNullOrWhiteSpace(pkg) || PermissionsGrid.SelectedItem is not AppPermission perm) return;
        var (ok, msg) = await _adb.SetPermissionAsync(serial, pkg, perm.Name, grant);
        if (ok) perm.IsGranted = grant;
        Log($"{(grant ? "Grant" : "Revoke")} {perm.Name} on {pkg}: {msg}");
    }

    // ----------------------------- Screenshots & Screen Recording ------------------------------

    private async void TakeScreenshot_Click(object sender, RoutedEventArgs e)
    {
        // The file name carries the local time to the second, e.g. screenshot_20240131_154502.png,
        // inside ScreenshotsDir.
        string? serial = CurrentSerial;
        if (serial == null) return;
        string file = Path.Combine(ScreenshotsDir, $"screenshot_{DateTime.Now:yyyyMMdd_HHmmss}.png");
        Log("Capturing device screenshot...");
        var (ok, msg) = await _adb.TakeScreenshotAsync(serial, file);
        Log(ok ? $"Saved screenshot to {file}" : $"Screenshot failed: {msg}");
    }

    private void OpenScreenshotsFolder_Click(object sender, RoutedEventArgs e)
    {
        // UseShellExecute lets the shell open the folder in the file manager instead of trying to
        // run it.
        Process.Start(new ProcessStartInfo { FileName = ScreenshotsDir, UseShellExecute = true });
    }

    /// <summary>
    /// Starts recording to a fixed path on the device; the buttons switch only when the service
    /// reports that recording started.
    /// </summary>
    private void StartRecording_Click(object sender, RoutedEventArgs e)
    {
        string? serial = CurrentSerial;
        if (serial == null) return;
        if (_adb.StartScreenRecording(serial, "/sdcard/adbstudio_record.mp4"))
        {
            StartRecordBtn.IsEnabled = false;
            StopRecordBtn.IsEnabled = true;
            Log("Started screen recording on device...");
        }
    }

    /// <summary>
    /// Stop is disabled before the pull so it cannot be clicked twice. Start is re-enabled whatever
    /// the outcome, while Stop stays disabled until the next recording starts.
    /// </summary>
    private async void StopRecording_Click(object sender, RoutedEventArgs e)
    {
        string? serial = CurrentSerial;
        if (serial == null) return;
        StopRecordBtn.IsEnabled = false;
        string file = Path.Combine(VideosDir, $"screenrecord_{DateTime.Now:yyyyMMdd_HHmmss}.mp4");
        Log("Stopping recording & pulling MP4 file...");
        // The device path must match the one used in StartRecording_Click, since the service pulls
        // the file from there.
        var (ok, msg) = await _adb.StopAndPullScreenRecordingAsync(serial, file, "/sdcard/adbstudio_record.mp4");
        StartRecordBtn.IsEnabled = true;
        Log(ok ? $"Saved recording to {file}" : $"Recording pull failed: {msg}");
    }

    private void OpenVideosFolder_Click(object sender, RoutedEventArgs e)
    {
        Process.Start(new ProcessStartInfo { FileName = VideosDir, UseShellExecute = true });
    }

    // ----------------------------- Terminal -------------------------------------

    private void ClearLog_Click(object sender, RoutedEventArgs e) => LogBox.Clear();

    /// <summary>
    /// Handles both mode radios. Shell mode needs Pro: on Free it rechecks the ADB radio, which
    /// raises this handler again and sets the "adb &gt;" prompt. The null check covers calls made
    /// while the XAML is still loading.
    /// </summary>
    private void TermMode_Checked(object sender, RoutedEventArgs e)
    {
        if (TerminalPromptLabel == null) return;
        if (TermModeShellRadio?.IsChecked == true)
        {
            if (!RequireProFeature("Persistent Interactive Linux Shell (adb shell)"))
            {
                TermModeAdbRadio.IsChecked = true;
                return;
            }
            // The prompt follows the root state: "root #" while root is on, "shell $" otherwise,
            // matching UpdateRootUiState.
            TerminalPromptLabel.Text = _adb.UseRoot ? "root #" : "shell $";
            TerminalPromptLabel.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(_adb.UseRoot ? "#D97706" : "#059669"));
            
            // Auto-start shell session when switching
            if (!_adb.IsInteractiveShellRunning)
            {
                _adb.StartInteractiveShell(CurrentSerial);
            }
        }
        else
        {
            TerminalPromptLabel.Text = "adb >";
            TerminalPromptLabel.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2563EB"));
        }
    }

    /// <summary>
    /// Checking the shell radio runs TermMode_Checked first, which starts a session when none is
    /// running; the explicit start call that follows gives the result that is logged.
    /// </summary>
    private void StartShellSession_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireProFeature("Persistent Interactive Linux Shell")) return;
        TermModeShellRadio.IsChecked = true;
        bool ok = _adb.StartInteractiveShell(CurrentSerial);
        Log(ok ? "Started persistent interactive adb shell session." : "Failed to start interactive adb shell.");
        TerminalInputBox.Focus();
    }

    private void StopShellSession_Click(object sender, RoutedEventArgs e)
    {
        _adb.StopInteractiveShell();
        Log("Stopped interactive adb shell session.");
    }

    private void ClearTerminal_Click(object sender, RoutedEventArgs e)
    {
        TerminalViewportBox.Clear();
        TerminalInputBox.Focus();
    }

    private void OpenExternalCmd_Click(object sender, RoutedEventArgs e)
    {
        _adb.OpenExternalCmdTerminal();
        Log("Opened external Windows CMD pre-configured with bundled ADB.");
    }

    /// <summary>
    /// Quick command buttons carry their command in Tag. In shell mode a leading "shell " is
    /// removed because the session is already a device shell, e.g. "shell getprop" is sent as
    /// "getprop".
    /// </summary>
    private async void QuickTermCmd_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string cmdText)
        {
            bool isShell = TermModeShellRadio?.IsChecked == true;
            string executeCmd = isShell && cmdText.StartsWith("shell ", StringComparison.OrdinalIgnoreCase) 
                ? cmdText.Substring(6).Trim() 
                : cmdText;

            await _adb.SendTerminalInputAsync(executeCmd, CurrentSerial, isShell);
            TerminalInputBox.Focus();
        }
    }

    private async void SendTerminalCommand_Click(object sender, RoutedEventArgs e)
    {
        await DispatchTerminalInputAsync();
    }

    /// <summary>
    /// Enter dispatches the input; Up and Down walk the history. Example with history [a, b, c] and
    /// index 3: Up shows c (2), Up shows b (1), Down shows c (2), Down moves to 3 and clears the
    /// box.
    /// </summary>
    private async void TerminalInputBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            await DispatchTerminalInputAsync();
        }
        else if (e.Key == Key.Up)
        {
            e.Handled = true;
            // Up stops at index 0, the oldest entry, and does nothing with an empty history or the
            // starting index of -1.
            if (_terminalHistory.Count > 0 && _terminalHistoryIndex > 0)
            {
                _terminalHistoryIndex--;
                TerminalInputBox.Text = _terminalHistory[_terminalHistoryIndex];
                // The caret moves to the end so the recalled command can be extended at once.
                TerminalInputBox.CaretIndex = TerminalInputBox.Text.Length;
            }
        }
        else if (e.Key == Key.Down)
        {
            e.Handled = true;
            if (_terminalHistoryIndex < _terminalHistory.Count - 1)
            {
                _terminalHistoryIndex++;
                TerminalInputBox.Text = _terminalHistory[_terminalHistoryIndex];
                TerminalInputBox.CaretIndex = TerminalInputBox.Text.Length;
            }
            else
            {
                // Moving past the newest entry parks the index at Count with an empty box, the
                // same state as after a dispatch.
                _terminalHistoryIndex = _terminalHistory.Count;
                TerminalInputBox.Clear();
            }
        }
    }

    /// <summary>
    /// Sends the trimmed input in the current mode. "cls" and "clear" in any case only wipe the
    /// terminal view; they are not sent to the device and not added to history. Blank input does
    /// nothing.
    /// </summary>
    private async Task DispatchTerminalInputAsync()
    {
        string input = TerminalInputBox.Text.Trim();
        if (string.IsNullOrEmpty(input)) return;

        if (input.Equals("cls", StringComparison.OrdinalIgnoreCase) || input.Equals("clear", StringComparison.OrdinalIgnoreCase))
        {
            TerminalViewportBox.Clear();
            TerminalInputBox.Clear();
            return;
        }

        // The command is recorded and the box cleared before sending, so the next Up arrow shows
        // it even while the send is still running.
        _terminalHistory.Add(input);
        _terminalHistoryIndex = _terminalHistory.Count;
        TerminalInputBox.Clear();

        bool isShell = TermModeShellRadio?.IsChecked == true;
        await _adb.SendTerminalInputAsync(input, CurrentSerial, isShell);
    }

    // ----------------------------- Remote Control (scrcpy) --------------------------------------

    private void LaunchScrcpy_Click(object sender, RoutedEventArgs e)
    {
        string? serial = CurrentSerial;
        if (serial == null) { MessageBox.Show("Connect an Android device first to start Remote Control.", "No Device Connected", MessageBoxButton.OK, MessageBoxImage.Information); return; }

        int maxSize = int.TryParse((ScrcpyResCombo?.SelectedItem as ComboBoxItem)?.Tag?.ToString(), out int rv) ? rv : 1280;
        int bitrateM = int.TryParse((ScrcpyBitrateCombo?.SelectedItem as ComboBoxItem)?.Tag?.ToString(), out int bv) ? bv : 8;
        int maxFps = int.TryParse((ScrcpyFpsCombo?.SelectedItem as ComboBoxItem)?.Tag?.ToString(), out int fv) ? fv : 30;
        bool screenOff = ScrcpyTurnScreenOffCheck?.IsChecked == true;
        bool recordSession = ScrcpyRecordSessionCheck?.IsChecked == true;

        if (!_license.IsPro)
        {
            // On Free any setting beyond the limits resets all of them together. Example: 1920 at
            // 60 fps becomes 1280 at 30 fps with 8 Mbps and no screen-off or recording, while 1024
            // at 30 fps passes unchanged. A size tag of 0 also triggers the reset.
            if (maxSize == 0 || maxSize > 1280 || maxFps > 30 || bitrateM > 8 || screenOff || recordSession)
            {
                Log("Free Edition: Applying standard 720p / 30fps / 8Mbps mirroring limits (Activate Pro for 1080p+, 60/120fps & Screen-Off).");
                maxSize = 1280;
                bitrateM = 8;
                maxFps = 30;
                screenOff = false;
                recordSession = false;
            }
        }

        string? recordPath = null;
        if (recordSession)
        {
            // A recording file is named only when recording survives the license check; otherwise
            // null is passed and the service records nothing.
            recordPath = Path.Combine(VideosDir, $"scrcpy_{DateTime.Now:yyyyMMdd_HHmmss}.mp4");
        }

        var (ok, msg) = _adb.LaunchScrcpy(
            serial: serial,
            maxSize: maxSize,
            bitrateMb: bitrateM,
            maxFps: maxFps,
            stayAwake: ScrcpyStayAwakeCheck?.IsChecked == true,
            turnScreenOff: screenOff,
            alwaysOnTop: ScrcpyAlwaysOnTopCheck?.IsChecked == true,
            borderless: ScrcpyBorderlessCheck?.IsChecked == true,
            noAudio: ScrcpyNoAudioCheck?.IsChecked == true,
            recordPath: recordPath
        );

        Log(ok ? $"Launched Remote Control: {msg}" : $"Failed to start scrcpy: {msg}");
    }

    private void StopScrcpy_Click(object sender, RoutedEventArgs e)
    {
        _adb.StopScrcpy();
        Log("Stopped active scrcpy remote control session.");
    }

    /// <summary>
    /// Buttons carry an Android key code in Tag, sent as "shell input keyevent"; the log line shows
    /// the button's caption next to the code.
    /// </summary>
    private async void HardwareKey_Click(object sender, RoutedEventArgs e)
    {
        string? serial = CurrentSerial;
        if (serial == null) return;
        if (sender is Button btn && btn.Tag is string keyCode)
        {
            await _adb.RunAdbAsync($"shell input keyevent {keyCode}", serial);
            Log($"Sent keyevent {keyCode} ({btn.Content}) to {serial}");
        }
    }

    private async void ExpandNotifications_Click(object sender, RoutedEventArgs e)
    {
        string? serial = CurrentSerial;
        if (serial == null) return;
        await _adb.RunAdbAsync("shell cmd statusbar expand-notifications", serial);
        Log("Expanded notification shade on device.");
    }

    private async void SendTextToDevice_Click(object sender, RoutedEventArgs e)
    {
        string? serial = CurrentSerial;
        if (serial == null) return;
        string text = RemoteInputTextBox.Text;
        if (string.IsNullOrEmpty(text)) return;
        // Encode spaces for 'input text', single-quote for the device shell and escape double quotes for the host command line
        string escaped = text.Replace(" ", "%s").Replace("'", "'\\''").Replace("\"", "\\\"");
        await _adb.RunAdbAsync($"shell input text '{escaped}'", serial);
        Log($"Typed text onto device ({text.Length} chars).");
        RemoteInputTextBox.Clear();
    }

    // ----------------------------- Storage Browser -------------------------------------

    private async Task LoadStorageDirectoryAsync(string remotePath)
    {
        string? serial = CurrentSerial;
        if (serial == null) return;

        string clean = string.IsNullOrWhiteSpace(remotePath) ? "/sdcard" : remotePath.Trim();
        if (!clean.StartsWith('/')) clean = "/" + clean;
        if (clean.Length > 1 && clean.EndsWith('/')) clean = clean.TrimEnd('/');

        // The normalized path is written back so the later Up, New Folder, Rename and Push
        // handlers build paths from it.
        StoragePathBox.Text = clean;
        _storageItems.Clear();

        var items = await _adb.ListDirectoryAsync(serial, clean);
        foreach (var f in items) _storageItems.Add(f);

        StorageUsageText.Text = await _adb.GetStorageUsageSummaryAsync(serial, clean);
        Log($"Listed {items.Count} item(s) in {clean}");
    }

    /// <summary>
    /// Goes to the parent of the shown path. Example: "/sdcard/Download" cuts at index 7 to
    /// "/sdcard", and "/sdcard" cuts at index 0 to "/"; at the root nothing happens.
    /// </summary>
    private async void StorageUp_Click(object sender, RoutedEventArgs e)
    {
        string cur = StoragePathBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(cur) || cur == "/") return;
        int idx = cur.LastIndexOf('/');
        string parent = idx <= 0 ? "/" : cur.Substring(0, idx);
        await LoadStorageDirectoryAsync(parent);
    }

    private async void StorageRefresh_Click(object sender, RoutedEventArgs e) => await LoadStorageDirectoryAsync(StoragePathBox.Text);
    private async void StorageGo_Click(object sender, RoutedEventArgs e) => await LoadStorageDirectoryAsync(StoragePathBox.Text);

    private async void StoragePathBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            await LoadStorageDirectoryAsync(StoragePathBox.Text);
        }
    }

    private async void StorageBookmark_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string path) await LoadStorageDirectoryAsync(path);
    }

    /// <summary>
    /// Only folders open on double-click; double-clicking a file does nothing.
    /// </summary>
    private async void StorageGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (StorageGrid.SelectedItem is RemoteFileItem item && item.IsDirectory)
        {
            await LoadStorageDirectoryAsync(item.FullPath);
        }
    }

    /// <summary>
    /// Pulls each selected item into DownloadsDir under its own name; more than one item needs Pro.
    /// Each result is logged and a failure does not stop the remaining items.
    /// </summary>
    private async void StoragePull_Click(object sender, RoutedEventArgs e)
    {
        string? serial = CurrentSerial;
        if (serial == null) return;
        var items = StorageGrid.SelectedItems.Cast<RemoteFileItem>().ToList();
        if (items.Count == 0) { MessageBox.Show("Select one or more files or folders to pull to your PC.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        if (items.Count > 1 && !RequireProFeature("Batch Multi-File Pull")) return;

        foreach (var item in items)
        {
            string localDest = Path.Combine(DownloadsDir, item.Name);
            Log($"Pulling {item.FullPath} -> {localDest}...");
            var (ok, res) = await _adb.PullPathAsync(serial, item.FullPath, localDest);
            Log($"Pull {item.Name}: {res}");
        }
    }

    /// <summary>
    /// Pushes each picked local file into the folder shown in the path box and then relists that
    /// folder. The Pro check for several files runs after the picker closes.
    /// </summary>
    private async void StoragePush_Click(object sender, RoutedEventArgs e)
    {
        string? serial = CurrentSerial;
        if (serial == null) return;
        var dialog = new OpenFileDialog
        {
            Title = $"Select file(s) to push to {StoragePathBox.Text}",
            Multiselect = true
        };
        if (dialog.ShowDialog() != true) return;

        if (dialog.FileNames.Length > 1 && !RequireProFeature("Batch Multi-File Push")) return;

        string remoteDir = StoragePathBox.Text.Trim();
        foreach (var localFile in dialog.FileNames)
        {
            Log($"Pushing {Path.GetFileName(localFile)} -> {remoteDir}/...");
            var (ok, res) = await _adb.PushPathAsync(serial, localFile, remoteDir);
            Log($"Push {Path.GetFileName(localFile)}: {res}");
        }
        await LoadStorageDirectoryAsync(remoteDir);
    }

    /// <summary>
    /// Creates a folder named by the shared name box inside the shown folder, relisting and
    /// clearing the box only on success.
    /// </summary>
    private async void StorageNewFolder_Click(object sender, RoutedEventArgs e)
    {
        string? serial = CurrentSerial;
        if (serial == null) return;
        
        string name = NewFolderOrRenameBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            MessageBox.Show("Type a folder name in the text box next to 'New Folder' first.", "Folder Name Required", MessageBoxButton.OK, MessageBoxImage.Information);
            NewFolderOrRenameBox.Focus();
            return;
        }

        // The trailing slash is trimmed before joining so the root works too: "/" becomes "" and
        // the new path becomes "/name".
        string cur = StoragePathBox.Text.TrimEnd('/');
        string fullNew = $"{cur}/{name}";
        
        var (ok, msg) = await _adb.CreateRemoteDirectoryAsync(serial, fullNew);
        Log($"mkdir {fullNew}: {msg}");
        
        if (ok)
        {
            NewFolderOrRenameBox.Clear();
            await LoadStorageDirectoryAsync(StoragePathBox.Text);
        }
    }

    /// <summary>
    /// Renames the selected item into the shown folder using the name box; the new name is joined
    /// to the current path, not to the item's own parent.
    /// </summary>
    private async void StorageRename_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireProFeature("Storage File/Folder Rename")) return;

        string? serial = CurrentSerial;
        if (serial == null) return;
        if (StorageGrid.SelectedItem is not RemoteFileItem item) 
        {
            MessageBox.Show("Select a file or folder to rename.", "No Item Selected", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        string newName = NewFolderOrRenameBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(newName))
        {
            MessageBox.Show("Type the new name in the text box next to 'Rename' first.", "New Name Required", MessageBoxButton.OK, MessageBoxImage.Information);
            // With an empty name box the current name is pre-filled so the user only edits it.
            NewFolderOrRenameBox.Text = item.Name;
            NewFolderOrRenameBox.Focus();
            return;
        }

        string cur = StoragePathBox.Text.TrimEnd('/');
        string newPath = $"{cur}/{newName}";
        
        var (ok, msg) = await _adb.RenameRemotePathAsync(serial, item.FullPath, newPath);
        Log($"Rename {item.FullPath} -> {newPath}: {msg}");
        
        if (ok)
        {
            NewFolderOrRenameBox.Clear();
            await LoadStorageDirectoryAsync(StoragePathBox.Text);
        }
    }

    /// <summary>
    /// Deletes all selected items after one confirmation. Results are logged per item, and the
    /// folder is relisted once after the loop whether or not each delete succeeded.
    /// </summary>
    private async void StorageDelete_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireProFeature("Storage Delete")) return;
        string? serial = CurrentSerial;
        if (serial == null) return;
        var items = StorageGrid.SelectedItems.Cast<RemoteFileItem>().ToList();
        if (items.Count == 0) return;

        var confirm = MessageBox.Show($"Permanently delete {items.Count} selected item(s) from device storage?", "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes) return;

        foreach (var item in items)
        {
            var (ok, msg) = await _adb.DeleteRemotePathAsync(serial, item.FullPath);
            Log($"Delete {item.FullPath}: {msg}");
        }
        await LoadStorageDirectoryAsync(StoragePathBox.Text);
    }

    private void OpenDownloadsFolder_Click(object sender, RoutedEventArgs e)
    {
        Process.Start(new ProcessStartInfo { FileName = DownloadsDir, UseShellExecute = true });
    }

    // ----------------------------- Licensing & Updates ---------------------

    private async void ActivateLicense_Click(object sender, RoutedEventArgs e)
    {
        _license.ServerBaseUrl = LicenseServerUrlBox.Text.Trim();
        string key = LicenseKeyBox.Text.Trim();
        string email = LicenseEmailBox.Text.Trim();

        Log($"Activating license key '{key}'...");
        var (success, message) = await _license.ActivateLicenseAsync(key, email);
        UpdateLicenseUiState();
        Log(message);
        MessageBox.Show(message, success ? "License Activated" : "Activation Failed", 
            MessageBoxButton.OK, success ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    private void DeactivateLicense_Click(object sender, RoutedEventArgs e)
    {
        _license.DeactivateLocalLicense();
        UpdateLicenseUiState();
        Log("Deactivated local license; reverted to Free Edition.");
    }

    /// <summary>
    /// Also takes the server address from the box. When an update is reported, its download address
    /// is kept for DownloadUpdate_Click and the download button is enabled only for a non-blank
    /// address.
    /// </summary>
    private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        _license.ServerBaseUrl = LicenseServerUrlBox.Text.Trim();
        Log($"Checking for updates from {_license.ServerBaseUrl}...");
        var (hasUpdate, update, message) = await _license.CheckForUpdatesAsync();
        Log(message);

        if (hasUpdate && update != null)
        {
            _pendingUpdateDownloadUrl = update.DownloadUrl;
            DownloadUpdateBtn.IsEnabled = !string.IsNullOrWhiteSpace(_pendingUpdateDownloadUrl);
            UpdateStatusText.Text = $"Server Latest: v{update.LatestVersion} ({update.PublishedAt}) — {update.ReleaseNotes}";
        }
        else
        {
            UpdateStatusText.Text = message;
        }
    }

    /// <summary>
    /// Needs Pro and a stored download address; the service downloads and launches the update and
    /// only its message is logged.
    /// </summary>
    private async void DownloadUpdate_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireProFeature("One-Click In-App Auto-Updater")) return;
        if (string.IsNullOrWhiteSpace(_pendingUpdateDownloadUrl)) return;
        Log($"Downloading update from {_pendingUpdateDownloadUrl}...");
        var (dlOk, filePath, dlMsg) = await _license.DownloadAndLaunchUpdateAsync(_pendingUpdateDownloadUrl);
        Log(dlMsg);
    }

    /// <summary>
    /// Installs the bundled INF with pnputil. The "runas" verb asks for elevation and works only
    /// with UseShellExecute, and declining the elevation prompt throws, which is caught and logged.
    /// </summary>
    private void InstallUsbDriver_Click(object sender, RoutedEventArgs e)
    {
        string driverInf = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "drivers", "android_winusb.inf");
        if (!File.Exists(driverInf))
        {
            MessageBox.Show($"Driver INF not found at:\n{driverInf}", "Driver Missing", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "pnputil.exe",
                Arguments = $"/add-driver \"{driverInf}\" /install",
                Verb = "runas", // Triggers UAC elevation prompt
                UseShellExecute = true
            };
            Process.Start(psi);
            Log("Launched pnputil.exe to install Universal Android ADB & Fastboot USB Driver.");
        }
        catch (Exception ex)
        {
            Log($"Driver installation canceled or failed: {ex.Message}");
        }
    }
}
