/*
 * Holds the settings screen for a two-folder sync and drives each run from it. Every edit is
 * written back to stored settings, and a sync can be started by the button, the tray menu or the
 * auto-sync timer. Each start takes a settings snapshot and passes it to the sync engine along
 * with a cancellation token. Progress returns through a Progress callback that updates the bars
 * and labels on the UI thread, and a finally block restores the controls. The _isLoadingSettings
 * flag mutes change handlers while stored values are pushed into controls. The tray logic (hidden
 * start, minimize-to-tray, restore) shares _startHiddenPending and _isUpdatingTrayState.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reflection;
using EasySyncFiles.Models;
using EasySyncFiles.Services;
using EasySyncFiles.UI;

namespace EasySyncFiles;

public class Form1 : Form
{
    /// <summary>
    /// A single engine instance is reused for every run; _isRunning keeps two runs from overlapping
    /// on it.
    /// </summary>
    private readonly SyncEngine _syncEngine = new();
    /// <summary>
    /// True while stored values are written into controls, so the change handlers skip saving and
    /// skip registry or timer side effects. Without it, each assignment would save a half-filled
    /// settings object.
    /// </summary>
    private bool _isLoadingSettings;
    /// <summary>
    /// Set only after validation and confirmation pass, and cleared in StartSyncAsync's finally.
    /// The tray item, the timer and the Sync button read it, so a second run never starts while one
    /// is active.
    /// </summary>
    private bool _isRunning;
    /// <summary>
    /// Non-null only during a run: StartSyncAsync creates it and disposes and nulls it in finally.
    /// The Stop button and FormClosing cancel through it.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Set in the constructor when Start Minimized is saved. The first SetVisibleCore(true)
    /// consumes it and keeps the window hidden. RestoreFromTray clears it so a later Show is not
    /// swallowed.
    /// </summary>
    private bool _startHiddenPending;
    /// <summary>
    /// Re-entrancy guard. Hiding, showing or changing WindowState can raise Resize again while the
    /// tray state is still being changed.
    /// </summary>
    private bool _isUpdatingTrayState;

    /// <summary>
    /// Owns the timer, tray icon and tray menu, so Dispose(bool) releases them together with the
    /// form.
    /// </summary>
    private System.ComponentModel.IContainer? components;
    private Panel pnlDirectories;
    private Label lblSecDirectories;
    private Label lblDir1;
    private TextBox txtDir1;
    private Button btnBrowseDir1;
    private Label lblDir2;
    private TextBox txtDir2;
    private Button btnBrowseDir2;
    private Label lblExclusions;
    private TextBox txtExclusions;
    private Label lblFtpUser;
    private TextBox txtFtpUser;
    private Label lblFtpPass;
    private TextBox txtFtpPass;
    private Panel pnlOptions;
    private Label lblSecOptions;
    private RadioButton rbDir1ToDir2;
    private RadioButton rbDir2ToDir1;
    private RadioButton rbBidirectional;
    private CheckBox chkAlwaysOverwrite;
    private CheckBox chkOnlyNewer;
    private PictureBox picMissingOnlyWarn;
    private Label lblMissingOnlyWarn;
    private Label lblBidirectionalHint;
    private CheckBox chkStartWithWindows;
    private CheckBox chkStartMinimized;
    private CheckBox chkAutoSync;
    private NumericUpDown numAutoSyncMinutes;
    private Label lblAutoSyncUnit;
    private Panel pnlProgress;
    private Button btnSync;
    private Button btnClearLog;
    private Label lblStatus;
    private Label lblProgressSummary;
    private ModernProgressBar pbOverall;
    private ModernProgressBar pbFile;
    private Label lblSpeed;
    private Panel pnlLog;
    private Label lblSecLog;
    private ListBox lstLog;
    private System.Windows.Forms.Timer tmrAutoSync;
    private NotifyIcon trayIcon;
    private ContextMenuStrip trayMenu;
    private ToolStripMenuItem trayOpenItem;
    private ToolStripMenuItem traySyncItem;
    private ToolStripMenuItem trayExitItem;

    public Form1()
    {
        // Sets only form-level properties. All child controls, the timer and the tray objects are
        // created later in BuildModernUi.
        InitializeComponent();

        DoubleBuffered = true;
        // Must run before LoadAppIcon, WireEvents and LoadSettingsToUi, because all three use the
        // controls and tray objects it creates.
        BuildModernUi();
        LoadAppIcon();
        WireEvents();
        // Runs after WireEvents, so the handlers are attached but mostly return early because of
        // _isLoadingSettings. The next three calls bring the warning, tooltip and timer up to
        // date, since those handlers were skipped.
        LoadSettingsToUi();
        UpdateMissingOnlyWarning();
        UpdateTrayTooltip();
        UpdateAutoSyncTimer();
        Text = $"EasySyncFiles v{UpdateChecker.CurrentVersionText}";

        // A minimized state with no taskbar button is set as well, so the window stays out of
        // sight even if it does become visible before the tray restore.
        if (chkStartMinimized.Checked)
        {
            _startHiddenPending = true;
            WindowState = FormWindowState.Minimized;
            ShowInTaskbar = false;
        }

        AppendLog($"EasySyncFiles v{UpdateChecker.CurrentVersionText} started. Settings loaded from settings.ini.");
        // Not awaited, so the constructor finishes without waiting for the network check. The
        // result is logged and shown whenever it arrives.
        _ = CheckForUpdatesOnStartupAsync();
    }

    private async Task CheckForUpdatesOnStartupAsync()
    {
        var newVersion = await UpdateChecker.CheckForNewVersionAsync();

        // A null result means there is nothing to report. The form may also have been closed while
        // the check was running.
        if (newVersion is null || IsDisposed)
            return;

        AppendLog($"Update available: v{newVersion} (current: v{UpdateChecker.CurrentVersionText}).");

        // If the continuation resumes off the UI thread, the dialog is queued with BeginInvoke.
        // Otherwise it is shown directly.
        if (IsHandleCreated && InvokeRequired)
            BeginInvoke(new Action(() => ShowUpdateAvailableDialog(newVersion)));
        else
            ShowUpdateAvailableDialog(newVersion);
    }

    private void ShowUpdateAvailableDialog(Version newVersion)
    {
        if (IsDisposed)
            return;

        // While the form is hidden in the tray, the message box is shown without an owner instead
        // of being parented to an invisible window.
        var owner = Visible ? this : null;
        var result = MessageBox.Show(
            owner,
            $"A new version of EasySyncFiles is available!\n\n" +
            $"Current version: {UpdateChecker.CurrentVersionText}\n" +
            $"New version: {newVersion}\n\n" +
            $"Would you like to open {UpdateChecker.WebsiteUrl} to download it?",
            "Update Available",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Information);

        if (result == DialogResult.Yes)
        {
            // A failure to start the browser is only logged, so the form keeps running.
            try { UpdateChecker.OpenDownloadWebsite(); }
            catch (Exception ex) { AppendLog($"Could not open browser: {ex.Message}"); }
        }
    }

    /// <summary>
    /// Application startup shows the main form through this method. On the first call after a Start
    /// Minimized load, the handle is still created but visibility is forced to false, so the window
    /// never flashes on screen. Every later call passes through unchanged.
    /// </summary>
    protected override void SetVisibleCore(bool value)
    {
        if (_startHiddenPending && value)
        {
            _startHiddenPending = false;

            // A handle is needed even while hidden. AppendLog and the update check test
            // IsHandleCreated and InvokeRequired, and BeginInvoke cannot queue work without a
            // handle.
            if (!IsHandleCreated)
                CreateHandle();

            base.SetVisibleCore(false);
            return;
        }

        base.SetVisibleCore(value);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        // Runs on every handle creation, not just the first. WinForms recreates the handle when
        // properties such as ShowInTaskbar change, and the dark title bar must be reapplied to
        // each new handle.
        base.OnHandleCreated(e);
        DarkThemeHelper.ApplyDarkTitleBar(Handle);
    }

    /// <summary>
    /// Loads the embedded icon and gives the same Icon instance to both the window and the tray. If
    /// the resource is missing (null stream) or unreadable, the default icons stay.
    /// </summary>
    private void LoadAppIcon()
    {
        try
        {
            var assembly = Assembly.GetExecutingAssembly();
            using var stream = assembly.GetManifestResourceStream("EasySyncFiles.sync.ico");

            if (stream is not null)
            {
                var icon = new Icon(stream);
                this.Icon = icon;
                trayIcon.Icon = icon;
            }
        }
        catch
        {
            /* Fallback to default icon silently if resource fails */
        }
    }

    private void WireEvents()
    {
        Load += Form1_Load;
        FormClosing += Form1_FormClosing;
        Resize += Form1_Resize;

        trayIcon.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
                RestoreFromTray();
        };

        trayIcon.DoubleClick += (_, _) => RestoreFromTray();

        trayOpenItem.Click += (_, _) => RestoreFromTray();
        // Does nothing while a run is active. The item is also disabled for the length of a run.
        traySyncItem.Click += async (_, _) => { if (!_isRunning) await StartSyncAsync(false); };
        trayExitItem.Click += (_, _) => Close();

        btnBrowseDir1.Click += (_, _) => BrowseFolder(txtDir1);
        btnBrowseDir2.Click += (_, _) => BrowseFolder(txtDir2);
        btnSync.Click += BtnSync_Click;
        btnClearLog.Click += (_, _) => lstLog.Items.Clear();

        // Path edits fire on every keystroke. Each one saves the settings, refreshes the tray
        // tooltip and, if enabled, rewrites the startup entry.
        txtDir1.TextChanged += (_, _) => OnDirectoryChanged();
        txtDir2.TextChanged += (_, _) => OnDirectoryChanged();
        // Every keystroke in these boxes saves the full settings snapshot.
        txtExclusions.TextChanged += (_, _) => SaveCurrentSettings();
        txtFtpUser.TextChanged += (_, _) => SaveCurrentSettings();
        txtFtpPass.TextChanged += (_, _) => SaveCurrentSettings();

        rbDir1ToDir2.CheckedChanged += (_, _) => OnSyncModeChanged();
        rbDir2ToDir1.CheckedChanged += (_, _) => OnSyncModeChanged();
        rbBidirectional.CheckedChanged += (_, _) => OnSyncModeChanged();

        // The two overwrite boxes are mutually exclusive, but both may be off. Trace: checking
        // Always overwrite while Only newer is on unchecks Only newer. That raises its handler,
        // which updates the warning and saves, and then this handler updates and saves again.
        chkAlwaysOverwrite.CheckedChanged += (_, _) =>
        {
            if (_isLoadingSettings) return;
            if (chkAlwaysOverwrite.Checked)
                chkOnlyNewer.Checked = false;
            UpdateMissingOnlyWarning();
            SaveCurrentSettings();
        };

        chkOnlyNewer.CheckedChanged += (_, _) =>
        {
            if (_isLoadingSettings) return;
            if (chkOnlyNewer.Checked)
                chkAlwaysOverwrite.Checked = false;
            UpdateMissingOnlyWarning();
            SaveCurrentSettings();
        };

        // Applies the startup change right away. If the registry write throws, the box is reset to
        // the real state from IsEnabled. _isLoadingSettings is raised around that reset so this
        // handler does not run again for it. The settings are saved in both cases.
        chkStartWithWindows.CheckedChanged += (_, _) =>
        {
            if (_isLoadingSettings) return;

            try
            {
                var entry = StartupManager.SetEnabled(chkStartWithWindows.Checked, txtDir1.Text, txtDir2.Text);
                AppendLog(chkStartWithWindows.Checked
                    ? $"Enabled 'Start with Windows' in Registry as '{entry}'."
                    : "Removed 'Start with Windows' from Windows Registry.");
            }
            catch (Exception ex)
            {
                MessageBox.Show(this,
                    $"Could not update Windows startup registry entry:\n{ex.Message}",
                    "Startup Registry Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);

                _isLoadingSettings = true;
                chkStartWithWindows.Checked = StartupManager.IsEnabled();
                _isLoadingSettings = false;
            }

            SaveCurrentSettings();
        };

        chkStartMinimized.CheckedChanged += (_, _) =>
        {
            if (_isLoadingSettings) return;
            SaveCurrentSettings();
        };

        chkAutoSync.CheckedChanged += (_, _) =>
        {
            if (_isLoadingSettings) return;
            UpdateAutoSyncTimer();
            SaveCurrentSettings();
        };

        numAutoSyncMinutes.ValueChanged += (_, _) =>
        {
            if (_isLoadingSettings) return;
            UpdateAutoSyncTimer();
            SaveCurrentSettings();
        };

        // Blocks any key that is not a digit or a control key such as Backspace, so only whole
        // minutes can be typed.
        numAutoSyncMinutes.KeyPress += (_, e) =>
        {
            if (!char.IsDigit(e.KeyChar) && !char.IsControl(e.KeyChar))
                e.Handled = true;
        };

        // Caps typed values above the maximum at once. For example, typing 9999 becomes 1440. The
        // inner text box is four characters long, so larger numbers cannot be typed. The caret is
        // then moved to the end of the rewritten text.
        numAutoSyncMinutes.TextChanged += (_, _) =>
        {
            if (_isLoadingSettings) return;
            if (int.TryParse(numAutoSyncMinutes.Text, out int val) && val > 1440)
            {
                numAutoSyncMinutes.Value = 1440;
                numAutoSyncMinutes.Text = "1440";
                var tb = numAutoSyncMinutes.Controls.OfType<TextBox>().FirstOrDefault();
                if (tb != null) tb.SelectionStart = tb.Text.Length;
            }
        };

        // When focus leaves the box, empty, non-numeric or sub-1 text becomes 1 (for example "0"
        // becomes 1), and anything above 1440 becomes 1440. Setting Value raises ValueChanged,
        // which restarts the timer and saves.
        numAutoSyncMinutes.Leave += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(numAutoSyncMinutes.Text) || !int.TryParse(numAutoSyncMinutes.Text, out int val) || val < 1)
            {
                numAutoSyncMinutes.Value = 1;
                numAutoSyncMinutes.Text = "1";
            }
            else if (val > 1440)
            {
                numAutoSyncMinutes.Value = 1440;
                numAutoSyncMinutes.Text = "1440";
            }
        };

        tmrAutoSync.Tick += TmrAutoSync_Tick;
    }

    /// <summary>
    /// Keeps the startup entry in step with the current paths, because SetEnabled receives both
    /// folder texts. Errors are swallowed here, since this runs on every keystroke.
    /// </summary>
    private void OnDirectoryChanged()
    {
        if (_isLoadingSettings) return;
        SaveCurrentSettings();
        UpdateTrayTooltip();

        if (chkStartWithWindows.Checked)
        {
            try
            {
                StartupManager.SetEnabled(true, txtDir1.Text, txtDir2.Text);
            }
            catch
            {
                /* Ignore background registry update errors during auto-refresh */
            }
        }
    }

    /// <summary>
    /// Has no loading guard of its own. SaveCurrentSettings checks the flag itself, and the warning
    /// refresh does nothing harmful during load. Switching modes raises CheckedChanged on both the
    /// button being cleared and the one being set, so this runs twice per switch.
    /// </summary>
    private void OnSyncModeChanged()
    {
        UpdateMissingOnlyWarning();
        SaveCurrentSettings();
    }

    /// <summary>
    /// When Bidirectional is selected, both overwrite boxes are hidden and the hint is shown. In
    /// either one-way mode with neither overwrite box checked, the "Only copies missing files"
    /// warning appears.
    /// </summary>
    private void UpdateMissingOnlyWarning()
    {
        var isBidirectional = rbBidirectional.Checked;
        chkAlwaysOverwrite.Visible = !isBidirectional;
        chkOnlyNewer.Visible = !isBidirectional;
        lblBidirectionalHint.Visible = isBidirectional;

        bool show = !isBidirectional && !chkAlwaysOverwrite.Checked && !chkOnlyNewer.Checked;
        picMissingOnlyWarn.Visible = show;
        lblMissingOnlyWarn.Visible = show;
    }

    private void UpdateTrayTooltip()
    {
        var entry = StartupManager.BuildEntryName(txtDir1.Text, txtDir2.Text);
        // The tooltip is cut to its first 63 characters. For example, an 80-character entry name
        // keeps characters 0 to 62.
        trayIcon.Text = entry.Length > 63 ? entry.Substring(0, 63) : entry;
    }

    private void Form1_Load(object? sender, EventArgs e)
    {
        DarkThemeHelper.ApplyDarkTitleBar(Handle);
    }

    private void Form1_Resize(object? sender, EventArgs e)
    {
        if (_isUpdatingTrayState)
            return;

        // Minimizing sends the window to the tray only when Start Minimized is checked. The
        // Visible test skips the Resize events that occur when the window is already hidden.
        if (WindowState == FormWindowState.Minimized && chkStartMinimized.Checked && Visible)
        {
            _isUpdatingTrayState = true;
            try
            {
                Hide();
                if (ShowInTaskbar)
                    ShowInTaskbar = false;
            }
            finally
            {
                _isUpdatingTrayState = false;
            }
        }
    }

    /// <summary>
    /// The order is: restore the taskbar button, make the window visible, leave the minimized
    /// state, then bring it to the front. The guard stops Resize events raised along the way from
    /// hiding the window again.
    /// </summary>
    private void RestoreFromTray()
    {
        if (_isUpdatingTrayState) return;

        _isUpdatingTrayState = true;
        try
        {
            // Must be cleared before Show. Otherwise SetVisibleCore would treat this Show as the
            // hidden start and keep the window invisible.
            _startHiddenPending = false;

            if (!ShowInTaskbar)
                ShowInTaskbar = true;

            if (!Visible)
                Show();

            if (WindowState == FormWindowState.Minimized)
                WindowState = FormWindowState.Normal;

            Activate();
        }
        finally
        {
            _isUpdatingTrayState = false;
        }
    }

    /// <summary>
    /// Saves first, then signals a running sync to stop. The run is not awaited, so closing
    /// continues at once. Hiding the tray icon removes it from the notification area when the
    /// process exits.
    /// </summary>
    private void Form1_FormClosing(object? sender, FormClosingEventArgs e)
    {
        SaveCurrentSettings();

        if (_isRunning && _cts is not null)
            _cts.Cancel();

        trayIcon.Visible = false;
    }

    /// <summary>
    /// The try/finally makes sure the loading flag is reset even if reading settings throws.
    /// Otherwise every later handler would stay muted.
    /// </summary>
    private void LoadSettingsToUi()
    {
        _isLoadingSettings = true;
        try
        {
            var settings = SettingsManager.Load();
            txtDir1.Text = settings.Directory1;
            txtDir2.Text = settings.Directory2;
            txtExclusions.Text = settings.ExcludedFolders;
            // A blank stored user is shown as "anonymous".
            txtFtpUser.Text = string.IsNullOrWhiteSpace(settings.FtpUser) ? "anonymous" : settings.FtpUser;
            txtFtpPass.Text = settings.FtpPassword;

            rbDir1ToDir2.Checked = settings.Mode == SyncMode.Dir1ToDir2;
            rbDir2ToDir1.Checked = settings.Mode == SyncMode.Dir2ToDir1;
            rbBidirectional.Checked = settings.Mode == SyncMode.Bidirectional;

            chkAlwaysOverwrite.Checked = settings.AlwaysOverwrite;
            // If both overwrite flags were stored as true, only Always overwrite is restored,
            // which keeps the two boxes exclusive.
            chkOnlyNewer.Checked = settings.OnlyOverwriteNewer && !settings.AlwaysOverwrite;
            // Checked if either the stored flag or an actual startup entry says so.
            chkStartWithWindows.Checked = settings.StartWithWindows || StartupManager.IsEnabled();
            chkStartMinimized.Checked = settings.StartMinimized;
            chkAutoSync.Checked = settings.AutoSyncEnabled;
            // Clamped because NumericUpDown throws when Value is outside Minimum and Maximum. For
            // example, 0 becomes 1 and 5000 becomes 1440.
            numAutoSyncMinutes.Value = Math.Clamp(settings.AutoSyncMinutes, 1, 1440);
        }
        finally
        {
            _isLoadingSettings = false;
        }
    }

    /// <summary>
    /// The mode defaults to Dir1ToDir2 unless one of the other radio buttons is checked. Paths,
    /// exclusions and user name are trimmed, while the password is kept exactly as typed.
    /// </summary>
    private AppSettings BuildSettingsFromUi()
    {
        var mode = SyncMode.Dir1ToDir2;
        if (rbDir2ToDir1.Checked) mode = SyncMode.Dir2ToDir1;
        else if (rbBidirectional.Checked) mode = SyncMode.Bidirectional;

        return new AppSettings
        {
            Directory1 = txtDir1.Text.Trim(),
            Directory2 = txtDir2.Text.Trim(),
            ExcludedFolders = txtExclusions.Text.Trim(),
            FtpUser = txtFtpUser.Text.Trim(),
            FtpPassword = txtFtpPass.Text,
            Mode = mode,
            AlwaysOverwrite = chkAlwaysOverwrite.Checked,
            OnlyOverwriteNewer = chkOnlyNewer.Checked,
            AutoSyncEnabled = chkAutoSync.Checked,
            AutoSyncMinutes = (int)numAutoSyncMinutes.Value,
            StartWithWindows = chkStartWithWindows.Checked,
            StartMinimized = chkStartMinimized.Checked
        };
    }

    /// <summary>
    /// Builds and writes a complete snapshot on each call. Any exception is swallowed so that
    /// editing never fails because of storage.
    /// </summary>
    private void SaveCurrentSettings()
    {
        if (_isLoadingSettings) return;

        try
        {
            SettingsManager.Save(BuildSettingsFromUi());
        }
        catch
        {
            /* Keep UI functional even if save fails */
        }
    }

    /// <summary>
    /// Stopping first resets the countdown on any change, so the next run is a full interval after
    /// the latest edit. For example, 10 minutes gives 10 × 60 × 1000 = 600,000 ms, and the maximum
    /// of 1440 gives 86,400,000 ms, which still fits in an int.
    /// </summary>
    private void UpdateAutoSyncTimer()
    {
        tmrAutoSync.Stop();
        if (chkAutoSync.Checked)
        {
            tmrAutoSync.Interval = (int)numAutoSyncMinutes.Value * 60 * 1000;
            tmrAutoSync.Start();
        }
    }

    /// <summary>
    /// The dialog starts in the current path only when that path exists locally, so FTP URLs and
    /// blank boxes open at the default location. Assigning Text raises TextChanged, which saves the
    /// setting.
    /// </summary>
    private void BrowseFolder(TextBox target)
    {
        using var fbd = new FolderBrowserDialog
        {
            Description = "Select folder to synchronize"
        };

        if (!string.IsNullOrWhiteSpace(target.Text) && Directory.Exists(target.Text))
            fbd.SelectedPath = target.Text;

        if (fbd.ShowDialog(this) == DialogResult.OK)
            target.Text = fbd.SelectedPath;
    }

    /// <summary>
    /// One button does both jobs. When idle it starts a run. While running it requests cancellation
    /// and stays disabled with "Stopping..." until StartSyncAsync's finally re-enables it.
    /// Cancellation waits for the engine to notice the token.
    /// </summary>
    private async void BtnSync_Click(object? sender, EventArgs e)
    {
        if (!_isRunning)
            await StartSyncAsync(false);
        else if (_cts is not null)
        {
            AppendLog("Cancellation requested. Waiting for the current file to finish...");
            _cts.Cancel();
            btnSync.Enabled = false;
            btnSync.Text = "Stopping...";
        }
    }

    /// <summary>
    /// The timer keeps ticking during a run, and ticks that arrive then are skipped rather than
    /// queued.
    /// </summary>
    private async void TmrAutoSync_Tick(object? sender, EventArgs e)
    {
        if (!_isRunning)
        {
            AppendLog("Running scheduled auto-sync...");
            await StartSyncAsync(isAutoTrigger: true);
        }
    }

    /// <summary>
    /// isAutoTrigger suppresses message boxes, so timer-started runs report only through the log.
    /// The settings snapshot is taken before any checks, and that same object is handed to the
    /// engine.
    /// </summary>
    private async Task StartSyncAsync(bool isAutoTrigger)
    {
        var settings = BuildSettingsFromUi();
        SaveCurrentSettings();

        if (string.IsNullOrWhiteSpace(settings.Directory1) || string.IsNullOrWhiteSpace(settings.Directory2))
        {
            if (!isAutoTrigger)
                MessageBox.Show(this, "Please enter both Directory #1 and Directory #2 before syncing.", "Directories Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // First bidirectional confirmation guard
        if (settings.Mode == SyncMode.Bidirectional && !SyncEngine.HasBidirectionalMemory(settings.Directory1, settings.Directory2))
        {
            if (isAutoTrigger)
            {
                AppendLog("⚠ Auto-sync skipped: initial bidirectional sync requires manual confirmation.");
                return;
            }

            var res = MessageBox.Show(this,
                "This is the first bidirectional synchronization (Directory #1 <> Directory #2) for these folders.\n\n" +
                "Files will first be copied from Directory #1 to Directory #2, and then from Directory #2 to Directory #1 to equalize both folders.\n\n" +
                "This initial process may be slow depending on the number and size of files.\n" +
                "Subsequent syncs will only check new, modified, and deleted files in both folders.\n\n" +
                "Do you want to continue?",
                "Warning - Initial Bidirectional Sync",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);

            if (res != DialogResult.Yes)
            {
                AppendLog("Initial bidirectional sync cancelled by user.");
                return;
            }
        }

        // The run state is set only after every early return above, so those exits leave nothing
        // to undo. Only the sync inputs are disabled, while the startup and auto-sync options stay
        // editable during a run.
        _isRunning = true;
        _cts = new CancellationTokenSource();
        SetInputsEnabled(false);
        btnSync.Text = "Stop Sync";
        btnSync.BackColor = DarkThemeHelper.DangerColor;
        btnSync.FlatAppearance.MouseOverBackColor = Color.FromArgb(215, 60, 45);
        traySyncItem.Enabled = false;

        pbOverall.Value = 0;
        pbFile.Value = 0;
        lblProgressSummary.Text = "Scanning...";
        lblSpeed.Text = "Starting...";
        lblStatus.Text = "Preparing synchronization...";

        // Created on the UI thread, so each report is posted back to it and may update controls
        // directly. The speed text is shown only above 0.001 MB/s. The file count replaces
        // "Scanning..." only once TotalFiles is known.
        var progress = new Progress<SyncProgressInfo>(info =>
        {
            pbOverall.Value = info.OverallPercent;
            pbFile.Value = info.FilePercent;
            lblStatus.Text = info.CurrentAction;
            lblSpeed.Text = info.SpeedMBps > 0.001
                ? $"Current file: {info.FilePercent:0.0}%  •  Speed: {info.SpeedMBps:0.00} MB/s"
                : $"Current file: {info.FilePercent:0.0}%";
            if (info.TotalFiles > 0)
            {
                lblProgressSummary.Text = $"{info.ProcessedFiles} / {info.TotalFiles} files ({info.OverallPercent:0.0}%)";
            }
        });

        try
        {
            // A cancelled run can end in two ways: the engine returns a result with Cancelled set,
            // or it throws OperationCanceledException. Both are handled below.
            SyncResult result = await _syncEngine.RunSyncAsync(settings, progress, AppendLog, _cts.Token);

            string summary = result.Cancelled
                ? $"Cancelled — Copied: {result.Copied}, Updated: {result.Updated}, Deleted: {result.Deleted}, Skipped: {result.Skipped}, Errors: {result.Errors}"
                : $"Completed — Copied: {result.Copied}, Updated: {result.Updated}, Deleted: {result.Deleted}, Skipped: {result.Skipped}, Errors: {result.Errors}";

            AppendLog(summary);
            lblStatus.Text = summary;
            lblSpeed.Text = result.Cancelled ? "Sync cancelled." : "Completed.";
        }
        catch (OperationCanceledException)
        {
            AppendLog("⚠ Sync cancelled by user.");
            lblStatus.Text = "Sync cancelled.";
            lblSpeed.Text = "Cancelled.";
        }
        catch (Exception ex)
        {
            AppendLog("GENERAL ERROR: " + ex.Message);
            lblStatus.Text = "Error: " + ex.Message;
            lblSpeed.Text = "Stopped with error.";
            // Errors from timer runs are only logged and put in the status line, with no dialog.
            if (!isAutoTrigger)
                MessageBox.Show(this, ex.Message, "Sync Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // Runs after success, cancellation or error. It clears the run flag, disposes the
            // token source and restores the button, colors and tray item, so the next start begins
            // clean.
            _isRunning = false;
            _cts?.Dispose();
            _cts = null;
            SetInputsEnabled(true);
            btnSync.Enabled = true;
            btnSync.Text = "Sync Now";
            btnSync.BackColor = DarkThemeHelper.AccentColor;
            btnSync.FlatAppearance.MouseOverBackColor = DarkThemeHelper.AccentHover;
            traySyncItem.Enabled = true;
        }
    }

    private void SetInputsEnabled(bool enabled)
    {
        txtDir1.Enabled = enabled;
        txtDir2.Enabled = enabled;
        btnBrowseDir1.Enabled = enabled;
        btnBrowseDir2.Enabled = enabled;
        txtExclusions.Enabled = enabled;
        txtFtpUser.Enabled = enabled;
        txtFtpPass.Enabled = enabled;
        rbDir1ToDir2.Enabled = enabled;
        rbDir2ToDir1.Enabled = enabled;
        rbBidirectional.Enabled = enabled;
        chkAlwaysOverwrite.Enabled = enabled;
        chkOnlyNewer.Enabled = enabled;
    }

    /// <summary>
    /// Can be called from the sync engine off the UI thread. In that case the call re-queues itself
    /// on the list box thread with BeginInvoke. Before a handle exists, as in the constructor, it
    /// writes directly.
    /// </summary>
    private void AppendLog(string message)
    {
        if (IsDisposed)
            return;

        if (IsHandleCreated && lstLog.InvokeRequired)
        {
            try
            {
                lstLog.BeginInvoke(new Action(() => AppendLog(message)));
            }
            catch
            {
                /* Ignore logging errors */
            }

            return;
        }

        string formatted = $"[{DateTime.Now:HH:mm:ss}] {message}";
        lstLog.Items.Add(formatted);

        // Keeps the log at 5000 entries. Each add beyond that drops one entry from the top, so
        // entry 5001 removes the oldest.
        const int MaxItems = 5000;
        if (lstLog.Items.Count > MaxItems)
            lstLog.Items.RemoveAt(0);

        // Scrolls so the newest line is visible.
        if (IsHandleCreated)
            lstLog.TopIndex = Math.Max(0, lstLog.Items.Count - 1);
    }

    protected override void Dispose(bool disposing)
    {
        // Disposing components also disposes the timer, tray icon and tray menu, which were all
        // created with it.
        if (disposing && components is not null)
            components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// The title set here is replaced in the constructor by the version-based text.
    /// </summary>
    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        SuspendLayout();
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96F, 96F);
        BackColor = Color.FromArgb(24, 24, 24);
        ClientSize = new Size(880, 740);
        Font = new Font("Segoe UI", 9.5F);
        ForeColor = Color.FromArgb(243, 243, 243);
        MinimumSize = new Size(820, 690);
        Name = "Form1";
        StartPosition = FormStartPosition.CenterScreen;
        Text = "EasySyncFiles v1.0.0.1";
        ResumeLayout(false);
    }

    /// <summary>
    /// Positions and sizes are in 96-DPI units and are scaled through AutoScaleMode.Dpi. Controls
    /// anchored left and right stretch with the window, and only the log card is anchored to the
    /// bottom, so it takes any extra height.
    /// </summary>
    private void BuildModernUi()
    {
        var fTitle = new Font("Segoe UI Semibold", 10F, FontStyle.Bold);
        var fInput = new Font("Segoe UI", 8.5F, FontStyle.Regular);
        var fLog = new Font("Consolas", 9F, FontStyle.Regular);
        SuspendLayout();

        // ==========================================
        // Directories Group
        // ==========================================
        pnlDirectories = CreateCardPanel(16, 16, 848, 178);
        pnlDirectories.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

        lblSecDirectories = new Label
        {
            Text = "Directories (Local / Network / FTP) & Exclusions",
            Font = fTitle,
            ForeColor = DarkThemeHelper.TextPrimary,
            Location = new Point(16, 12),
            AutoSize = true
        };

        lblDir1 = new Label { Text = "Directory #1:", ForeColor = DarkThemeHelper.TextSecondary, Location = new Point(16, 45), Size = new Size(105, 24), TextAlign = ContentAlignment.MiddleLeft };
        txtDir1 = CreateDarkTextBox(126, 44, 610, @"e.g. C:\My Files  or  ftp://192.168.50.210:2221/");
        txtDir1.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        btnBrowseDir1 = CreateSecondaryButton("Browse...", 744, 42, 88, 28);
        btnBrowseDir1.Anchor = AnchorStyles.Top | AnchorStyles.Right;

        lblDir2 = new Label { Text = "Directory #2:", ForeColor = DarkThemeHelper.TextSecondary, Location = new Point(16, 79), Size = new Size(105, 24), TextAlign = ContentAlignment.MiddleLeft };
        txtDir2 = CreateDarkTextBox(126, 78, 610, @"e.g. D:\Backup  or  ftp://192.168.50.210:2221/");
        txtDir2.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        btnBrowseDir2 = CreateSecondaryButton("Browse...", 744, 76, 88, 28);
        btnBrowseDir2.Anchor = AnchorStyles.Top | AnchorStyles.Right;

        lblExclusions = new Label { Text = "Exclude folders:", ForeColor = DarkThemeHelper.TextSecondary, Location = new Point(16, 113), Size = new Size(105, 24), TextAlign = ContentAlignment.MiddleLeft };
        txtExclusions = CreateDarkTextBox(126, 112, 706, "Comma-separated relative paths. e.g. data,bk\\oldest");
        txtExclusions.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

        lblFtpUser = new Label { Text = "FTP Username:", ForeColor = DarkThemeHelper.TextSecondary, Location = new Point(16, 145), Size = new Size(105, 24), TextAlign = ContentAlignment.MiddleLeft };
        txtFtpUser = CreateDarkTextBox(126, 144, 180, "anonymous");

        lblFtpPass = new Label { Text = "FTP Password:", ForeColor = DarkThemeHelper.TextSecondary, Location = new Point(324, 145), Size = new Size(92, 24), TextAlign = ContentAlignment.MiddleLeft };
        txtFtpPass = CreateDarkTextBox(420, 144, 180, "(optional)");
        txtFtpPass.UseSystemPasswordChar = true;

        pnlDirectories.Controls.AddRange(new Control[] {
            lblSecDirectories, lblDir1, txtDir1, btnBrowseDir1, lblDir2, txtDir2, btnBrowseDir2, lblExclusions, txtExclusions,
            lblFtpUser, txtFtpUser, lblFtpPass, txtFtpPass
        });

        // ==========================================
        // Options & Startup Group
        // ==========================================
        pnlOptions = CreateCardPanel(16, 206, 848, 180);
        pnlOptions.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

        lblSecOptions = new Label
        {
            Text = "Sync Mode, Overwrite Rules & Startup",
            Font = fTitle,
            ForeColor = DarkThemeHelper.TextPrimary,
            Location = new Point(16, 12),
            AutoSize = true
        };

        // Dir1ToDir2 and Only newer start checked. These defaults apply only until
        // LoadSettingsToUi overwrites them.
        rbDir1ToDir2 = new DarkRadioButton { Text = "1. Directory #1  >  Directory #2   (Copy #1 to #2, keep existing files in #2)", ForeColor = DarkThemeHelper.TextPrimary, BackColor = DarkThemeHelper.CardBg, Location = new Point(18, 40), AutoSize = true, Checked = true };
        rbDir2ToDir1 = new DarkRadioButton { Text = "2. Directory #2  >  Directory #1   (Copy #2 to #1, keep existing files in #1)", ForeColor = DarkThemeHelper.TextPrimary, BackColor = DarkThemeHelper.CardBg, Location = new Point(18, 66), AutoSize = true };
        rbBidirectional = new DarkRadioButton { Text = "3. Directory #1  <>  Directory #2  (Bidirectional: keep both directories in sync)", ForeColor = DarkThemeHelper.TextPrimary, BackColor = DarkThemeHelper.CardBg, Location = new Point(18, 92), AutoSize = true };
        chkAlwaysOverwrite = new DarkCheckBox { Text = "Always overwrite destination", ForeColor = DarkThemeHelper.TextPrimary, BackColor = DarkThemeHelper.CardBg, Location = new Point(18, 122), AutoSize = true };
        chkOnlyNewer = new DarkCheckBox { Text = "Only overwrite newer (by modified date)", ForeColor = DarkThemeHelper.TextPrimary, BackColor = DarkThemeHelper.CardBg, Location = new Point(236, 122), AutoSize = true, Checked = true };

        // Hidden until UpdateMissingOnlyWarning decides whether the warning applies.
        picMissingOnlyWarn = new PictureBox
        {
            Image = CreateWarningBadgeBitmap(16),
            SizeMode = PictureBoxSizeMode.CenterImage,
            Location = new Point(518, 123),
            Size = new Size(18, 18),
            Visible = false
        };

        lblMissingOnlyWarn = new Label
        {
            Text = "Only copies missing files.",
            Font = new Font("Segoe UI Semibold", 8.75F, FontStyle.Bold),
            ForeColor = Color.FromArgb(255, 200, 61),
            Location = new Point(540, 124),
            AutoSize = true,
            Visible = false
        };

        lblBidirectionalHint = new Label
        {
            Text = "Bidirectional mode automatically keeps the most recently modified file on both sides.",
            Font = new Font("Segoe UI", 8.75F, FontStyle.Italic),
            ForeColor = DarkThemeHelper.TextSecondary,
            Location = new Point(18, 124),
            AutoSize = true,
            Visible = false
        };

        chkStartWithWindows = new DarkCheckBox { Text = "Start with Windows", ForeColor = DarkThemeHelper.TextPrimary, BackColor = DarkThemeHelper.CardBg, Location = new Point(18, 149), AutoSize = true };
        chkStartMinimized = new DarkCheckBox { Text = "Start Minimized", ForeColor = DarkThemeHelper.TextPrimary, BackColor = DarkThemeHelper.CardBg, Location = new Point(236, 149), AutoSize = true };
        chkAutoSync = new DarkCheckBox { Text = "Auto-sync every", ForeColor = DarkThemeHelper.TextPrimary, BackColor = DarkThemeHelper.CardBg, Location = new Point(620, 149), AutoSize = true, Anchor = AnchorStyles.Top | AnchorStyles.Right };
        numAutoSyncMinutes = new NumericUpDown { Minimum = 1, Maximum = 1440, Value = 10, Location = new Point(744, 147), Size = new Size(52, 24), BackColor = DarkThemeHelper.InputBg, ForeColor = DarkThemeHelper.TextPrimary, BorderStyle = BorderStyle.FixedSingle, Anchor = AnchorStyles.Top | AnchorStyles.Right };
        // Caps the NumericUpDown's inner text box at 4 characters, so typed values cannot go past
        // 9999 before the TextChanged cap to 1440 applies.
        var numericUpDownTextBox = numAutoSyncMinutes.Controls.OfType<TextBox>().FirstOrDefault();
        if (numericUpDownTextBox != null)
        {
            numericUpDownTextBox.MaxLength = 4;
        }
        lblAutoSyncUnit = new Label { Text = "min", ForeColor = DarkThemeHelper.TextPrimary, Location = new Point(800, 150), AutoSize = true, Anchor = AnchorStyles.Top | AnchorStyles.Right };

        pnlOptions.Controls.AddRange(new Control[] {
            lblSecOptions, rbDir1ToDir2, rbDir2ToDir1, rbBidirectional,
            chkAlwaysOverwrite, chkOnlyNewer, picMissingOnlyWarn, lblMissingOnlyWarn, lblBidirectionalHint,
            chkStartWithWindows, chkStartMinimized, chkAutoSync, numAutoSyncMinutes, lblAutoSyncUnit
        });

        // ==========================================
        // Progress & Status Group
        // ==========================================
        pnlProgress = CreateCardPanel(16, 398, 848, 114);
        pnlProgress.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

        btnSync = new Button
        {
            Text = "Sync Now",
            Font = new Font("Segoe UI Semibold", 10F, FontStyle.Bold),
            BackColor = DarkThemeHelper.AccentColor,
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Location = new Point(16, 14),
            Size = new Size(195, 36),
            Cursor = Cursors.Hand
        };
        btnSync.FlatAppearance.BorderSize = 0;
        btnSync.FlatAppearance.MouseOverBackColor = DarkThemeHelper.AccentHover;

        btnClearLog = CreateSecondaryButton("Clear Log", 220, 14, 110, 36);

        lblProgressSummary = new Label { Text = "0 / 0 files (0%)", Font = new Font("Segoe UI Semibold", 9.5F, FontStyle.Bold), ForeColor = DarkThemeHelper.TextPrimary, Location = new Point(350, 14), Size = new Size(482, 20), TextAlign = ContentAlignment.MiddleRight, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
        lblSpeed = new Label { Text = "Idle...", Font = fInput, ForeColor = DarkThemeHelper.TextSecondary, Location = new Point(350, 34), Size = new Size(482, 18), TextAlign = ContentAlignment.MiddleRight, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };

        pbOverall = new ModernProgressBar { Location = new Point(16, 62), Size = new Size(816, 14), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
        pbFile = new ModernProgressBar { Location = new Point(16, 80), Size = new Size(816, 6), FillStartColor = Color.FromArgb(40, 167, 120), FillEndColor = Color.FromArgb(80, 220, 160), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
        lblStatus = new Label { Text = "Ready to sync.", Font = fInput, ForeColor = DarkThemeHelper.TextSecondary, Location = new Point(16, 91), Size = new Size(816, 18), AutoEllipsis = true, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };

        pnlProgress.Controls.AddRange(new Control[] { btnSync, btnClearLog, lblProgressSummary, lblSpeed, pbOverall, pbFile, lblStatus });

        // ==========================================
        // Activity Log Group
        // ==========================================
        pnlLog = CreateCardPanel(16, 524, 848, 200);
        pnlLog.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

        lblSecLog = new Label
        {
            Text = "Activity Log",
            Font = fTitle,
            ForeColor = DarkThemeHelper.TextPrimary,
            Location = new Point(16, 10),
            AutoSize = true
        };

        lstLog = new ListBox
        {
            BackColor = DarkThemeHelper.LogBg,
            ForeColor = Color.FromArgb(220, 220, 220),
            Font = fLog,
            BorderStyle = BorderStyle.FixedSingle,
            Location = new Point(16, 36),
            Size = new Size(816, 150),
            HorizontalScrollbar = true,
            IntegralHeight = false,
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
        };

        pnlLog.Controls.AddRange(new Control[] { lblSecLog, lstLog });

        Controls.AddRange(new Control[] {
            pnlDirectories, pnlOptions, pnlProgress, pnlLog
        });

        // Created with components so they are released in Dispose(bool).
        tmrAutoSync = new System.Windows.Forms.Timer(components);
        trayIcon = new NotifyIcon(components);
        trayMenu = new ContextMenuStrip(components);

        trayOpenItem = new ToolStripMenuItem("Open EasySyncFiles");
        traySyncItem = new ToolStripMenuItem("Sync Now");
        trayExitItem = new ToolStripMenuItem("Exit");

        trayMenu.Items.AddRange(new ToolStripItem[] { trayOpenItem, traySyncItem, new ToolStripSeparator(), trayExitItem });

        trayIcon.Text = $"EasySyncFiles v{UpdateChecker.CurrentVersionText}";
        trayIcon.ContextMenuStrip = trayMenu;
        // The tray icon is visible from the start, whether or not the window is shown.
        trayIcon.Visible = true;
        ResumeLayout(false);
    }

    /// <summary>
    /// Draws a yellow triangle inset 1.5 px, with a dark bar and dot as the exclamation mark. The
    /// bar and dot offsets are fixed, so the shape fits a 16 px size. For size 16, the corners are
    /// (8, 1.5), (14.5, 14.5) and (1.5, 14.5). The caller owns the returned bitmap.
    /// </summary>
    private static Bitmap CreateWarningBadgeBitmap(int size)
    {
        var bmp = new Bitmap(size, size);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;

        var points = new[]
        {
            new PointF(size / 2f, 1.5f),
            new PointF(size - 1.5f, size - 1.5f),
            new PointF(1.5f, size - 1.5f)
        };

        using var brushYellow = new SolidBrush(Color.FromArgb(255, 200, 61));
        using var penDark = new Pen(Color.FromArgb(24, 24, 24), 1.6f);
        using var brushDark = new SolidBrush(Color.FromArgb(24, 24, 24));

        g.FillPolygon(brushYellow, points);
        g.DrawLine(penDark, size / 2f, 5.5f, size / 2f, 10.2f);
        g.FillEllipse(brushDark, (size / 2f) - 1.1f, 11.6f, 2.2f, 2.2f);

        return bmp;
    }

    /// <summary>
    /// Returns a DarkCardPanel typed as Panel, so callers can only set Panel members.
    /// </summary>
    private static Panel CreateCardPanel(int x, int y, int width, int height)
    {
        return new DarkCardPanel
        {
            Location = new Point(x, y),
            Size = new Size(width, height)
        };
    }

    private static TextBox CreateDarkTextBox(int x, int y, int width, string placeholder)
    {
        // Height is fixed at 25. net48's TextBox has no placeholder text, so the hint is kept as
        // the box's accessible description.
        return new TextBox
        {
            Location = new Point(x, y),
            Size = new Size(width, 25),
            BackColor = DarkThemeHelper.InputBg,
            ForeColor = DarkThemeHelper.TextPrimary,
            BorderStyle = BorderStyle.FixedSingle,
            AccessibleDescription = placeholder
        };
    }

    private static Button CreateSecondaryButton(string text, int x, int y, int width, int height)
    {
        // The nested FlatAppearance initializer sets properties on the button's existing
        // FlatAppearance object rather than replacing it.
        return new Button
        {
            Text = text,
            BackColor = DarkThemeHelper.ButtonBg,
            ForeColor = DarkThemeHelper.TextPrimary,
            FlatStyle = FlatStyle.Flat,
            Location = new Point(x, y),
            Size = new Size(width, height),
            Cursor = Cursors.Hand,
            FlatAppearance =
            {
                BorderColor = DarkThemeHelper.BorderColor,
                BorderSize = 1,
                MouseOverBackColor = DarkThemeHelper.ButtonHoverBg
            }
        };
    }
}
