/*
 * Polls game telemetry every 500 ms, passes fresh protocol-11 snapshots to the overlay and the
 * local tachograph tracker, and, once a signed-in user consents, uploads the snapshot and
 * tachograph days every 5 s. A second 5 s timer reloads the visible portal tab, and four
 * single-slot semaphores keep portal, upload, time-factor and webhook calls from interleaving. A
 * browser sign-in that returns to a one-shot loopback listener yields the credential whose role
 * decides which tabs, buttons and timers are live. Closing only hides to the tray; tray exit,
 * session end and update install set the flag that lets Closing pass.
 */
using System.Diagnostics;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;

namespace Quasarel.Telemetry.Agent;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shared reader for the 500 ms refresh and for each upload; an upload takes its own fresh read
    /// rather than reusing _latestSnapshot.
    /// </summary>
    private readonly Ets2TelemetryReader _telemetryReader = new();
    /// <summary>
    /// Timers created in the constructor: 500 ms local read and 1 s tachograph redraw run always,
    /// the 5 s upload timer only while sharing, the 5 s portal timer from Loaded on, and the
    /// one-minute time-factor timer only in the beta build with a credential.
    /// </summary>
    private readonly DispatcherTimer _telemetryTimer;
    private readonly DispatcherTimer _telemetryUploadTimer;
    private readonly DispatcherTimer _portalRefreshTimer;
    private readonly DispatcherTimer _tachographTimer;
    private readonly DispatcherTimer _tachographSettingsTimer;
    private readonly ClientUpdateService _updateService = new();
    private readonly TelemetryUploadClient _telemetryUploadClient = new();
    /// <summary>
    /// Single-slot gates. Timer uploads skip when the telemetry gate is busy, while status clears
    /// and sign-out wait for it. Ordinary portal loads skip when busy and only a forced admin
    /// reload waits. The time-factor and webhook gates are always awaited, so loads and saves queue
    /// behind each other.
    /// </summary>
    private readonly SemaphoreSlim _telemetryOperationGate = new(1, 1);
    private readonly SemaphoreSlim _portalRefreshGate = new(1, 1);
    private readonly SemaphoreSlim _tachographSettingsGate = new(1, 1);
    private readonly SemaphoreSlim _webhookSettingsGate = new(1, 1);
    /// <summary>
    /// Drivers in the status list; for administrators the public dashboard list is replaced by the
    /// admin list on each load.
    /// </summary>
    private readonly ObservableCollection<PortalDriverResponse> _portalDrivers = [];
    /// <summary>
    /// Active drivers only; the same collection feeds the convoy leader picker and the add-member
    /// picker.
    /// </summary>
    private readonly ObservableCollection<PortalDriverResponse> _activePortalDrivers = [];
    private readonly ObservableCollection<PortalTripResponse> _portalTrips = [];
    private readonly ObservableCollection<ConvoyMemberRow> _convoyMembers = [];
    private readonly ObservableCollection<TachographDayRow> _tachographDays = [];
    private readonly ObservableCollection<AdminTachographDayRow> _adminTachographDays = [];
    private readonly WinForms.NotifyIcon _trayIcon;
    private readonly WinForms.ContextMenuStrip _trayContextMenu;
    private readonly Icon _trayIconImage;
    /// <summary>
    /// Set from the --tray command-line argument, which the autostart entry writes.
    /// </summary>
    private readonly bool _startMinimizedToTray;
    /// <summary>
    /// Null outside the beta build or when the local log could not be loaded; every use checks for
    /// null.
    /// </summary>
    private TachographTracker? _tachographTracker;
    /// <summary>
    /// Null when signed out. Its RoleName, compared case-insensitively with "Administrator", gates
    /// every admin feature; uploads capture it and compare by reference afterwards to notice a
    /// sign-out or new sign-in during the call.
    /// </summary>
    private DriverCredential? _driverCredential;
    private OverlayPreferences _overlayPreferences = new();
    private UpdateManifest? _availableUpdate;
    private OverlayWindow? _overlayWindow;
    /// <summary>
    /// In-memory sharing switch; the persisted copy is _overlayPreferences.TelemetrySharingEnabled,
    /// and the code sets both together.
    /// </summary>
    private bool _telemetrySharingEnabled;
    /// <summary>
    /// Raised around programmatic checkbox changes so TelemetryConsent_Changed ignores them.
    /// </summary>
    private bool _suppressConsentChanged;
    /// <summary>
    /// Raised while the autostart checkbox is reverted after a failure, so its handler does not run
    /// for the revert.
    /// </summary>
    private bool _suppressPreferenceChanges;
    /// <summary>
    /// Set once tray exit begins; blocks a second exit click and reopening the window while the
    /// server clear is awaited.
    /// </summary>
    private bool _isClosing;
    /// <summary>
    /// While false, Closing is cancelled and the window only hides.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// Permission flags from the last convoy state; used to restore button states after a save or
    /// take-lead call.
    /// </summary>
    private bool _canManageConvoy;
    private bool _canTakeLead;
    /// <summary>
    /// Largest delivery timestamp seen; a larger one in a snapshot triggers an immediate upload. It
    /// starts at zero, so any nonzero value in the first fresh snapshot counts as new.
    /// </summary>
    private ulong _lastJobDeliveredAtUtcMilliseconds;
    /// <summary>
    /// Last fresh snapshot or null; the 1 s redraw shows its live details.
    /// </summary>
    private Ets2TelemetrySnapshot? _latestSnapshot;

    public MainWindow()
    {
        InitializeComponent();
        // Fills the example labels from the XAML default factors now, because
        // TachographFactor_TextChanged ignores changes until the window has loaded.
        UpdateTachographFactorExamples();
        // Must be created before UpdateDriverCredentialUi runs further down, because that method
        // starts or stops it.
        _tachographSettingsTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        // Each minute pulls the global time factors so an administrator's change reaches this
        // client; the method itself returns early outside beta or without a credential.
        _tachographSettingsTimer.Tick += async (_, _) => await RefreshTachographTimeFactorsAsync();
        // Controls are bound to the collections once; later code only replaces their contents,
        // never the collection instances.
        DriversListBox.ItemsSource = _portalDrivers;
        TripsDataGrid.ItemsSource = _portalTrips;
        TachographDaysDataGrid.ItemsSource = _tachographDays;
        AdminTachographDaysDataGrid.ItemsSource = _adminTachographDays;
        ConvoyMembersDataGrid.ItemsSource = _convoyMembers;
        ConvoyLeaderSelector.ItemsSource = _activePortalDrivers;
        AddConvoyMemberSelector.ItemsSource = _activePortalDrivers;
        // Default limit source until a convoy state arrives from the server.
        SpeedLimitSourceSelector.SelectedValue = "manual";
        Title = ClientIdentity.WindowTitle;
        ClientBrandText.Text = ClientIdentity.DisplayName;
        ClientChannelText.Text = ClientIdentity.IsBeta ? "ETS2 / ATS Telemetrie · Beta" : "ETS2 / ATS Telemetrie";
        // The one-time-code pairing controls stay hidden; sign-in goes through the browser button
        // instead.
        PairingControls.Visibility = Visibility.Collapsed;
        DiscordLoginButton.Visibility = Visibility.Visible;
        RevokeDriverButton.Content = "Discord abmelden";
        PairingHelpText.Text = "Melde dich mit deinem Discord-Konto an. " +
            "Deine Spieltelemetrie wird nur mit aktiver Freigabe und bei erkanntem ETS2 oder ATS übertragen.";
        // The beta build hides the driver and convoy tabs, renames the trip tab to the own log and
        // opens the tachograph tab; only this build creates a tracker.
        if (ClientIdentity.IsBeta)
        {
            DriverTab.Visibility = Visibility.Collapsed;
            ConvoyTab.Visibility = Visibility.Collapsed;
            TripsTab.Header = "Mein Fahrtenbuch";
            TachographTab.Visibility = Visibility.Visible;
            ClientChannelText.Text = "ETS2 / ATS · Fahrtenschreiber Beta";
            ClientTabs.SelectedItem = TachographTab;
            // A damaged or unreadable local log leaves _tachographTracker null; the panel then
            // shows it as unavailable instead of startup failing.
            try
            {
                _tachographTracker = new TachographTracker();
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
            {
                MessageBox.Show(this, "Der lokale Fahrtenschreiber konnte nicht geladen werden.\n\n" + exception.Message,
                    "Fahrtenschreiber", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // The argument is matched case-insensitively. The window starts minimized without a
        // taskbar button here, and the Loaded handler hides it completely.
        _startMinimizedToTray = Environment.GetCommandLineArgs().Any(static argument =>
            string.Equals(argument, "--tray", StringComparison.OrdinalIgnoreCase));
        if (_startMinimizedToTray)
        {
            ShowInTaskbar = false;
            WindowState = WindowState.Minimized;
        }

        // Tray menu: the open entry restores the window, the exit entry runs the exit path that
        // clears the server status first.
        _trayContextMenu = new WinForms.ContextMenuStrip();
        var openItem = new WinForms.ToolStripMenuItem("Öffnen");
        openItem.Click += (_, _) => ShowClientWindow();
        var exitItem = new WinForms.ToolStripMenuItem("Beenden");
        exitItem.Click += TrayExit_Click;
        _trayContextMenu.Items.Add(openItem);
        _trayContextMenu.Items.Add(new WinForms.ToolStripSeparator());
        _trayContextMenu.Items.Add(exitItem);
        // The icon is read from the embedded pack resource; a missing resource throws here and
        // stops construction.
        var iconResourceInformation = Application.GetResourceStream(
            new Uri("pack://application:,,,/Assets/QUASAREL-Pulse.ico"))
            ?? throw new InvalidOperationException("Das Infobereichsymbol konnte nicht geladen werden.");
        using (iconResourceInformation.Stream)
        {
            _trayIconImage = new Icon(iconResourceInformation.Stream);
        }
        _trayIcon = new WinForms.NotifyIcon
        {
            Icon = _trayIconImage,
            Text = ClientIdentity.DisplayName,
            ContextMenuStrip = _trayContextMenu,
            Visible = true
        };
        // Double-clicking the tray icon reopens the window like the menu entry.
        _trayIcon.DoubleClick += (_, _) => ShowClientWindow();

        // Unreadable preferences fall back to the defaults from the field initializer and show a
        // warning.
        try
        {
            _overlayPreferences = OverlayPreferences.Load();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
        {
            MessageBox.Show(this,
                "Die gespeicherte Overlay-Position konnte nicht geladen werden. Standardposition wird verwendet.\n\n"
                + exception.Message,
                "Overlay-Einstellungen", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // Setting these raises their change handlers, which return early because the window has
        // not loaded yet.
        OverlayPositionSelector.SelectedValue = _overlayPreferences.Position.ToString();
        StartWithWindowsCheckBox.IsChecked = _overlayPreferences.StartWithWindows;
        // The autostart entry is rewritten with the current executable path on each launch; if
        // that fails the option is switched off in memory and in the checkbox.
        if (_overlayPreferences.StartWithWindows)
        {
            try
            {
                ConfigureWindowsStartup(true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                or System.Security.SecurityException or InvalidOperationException)
            {
                _overlayPreferences.StartWithWindows = false;
                StartWithWindowsCheckBox.IsChecked = false;
                ShowPreferencesError("Der Windows-Autostart konnte nicht eingerichtet werden.", exception);
            }
        }

        // A stored credential that cannot be read or decrypted is reported in the status line, and
        // the client starts signed out.
        try
        {
            _driverCredential = DriverCredentialStore.Load();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException
            or CryptographicException or JsonException)
        {
            TelemetryStatusText.Text = "Gespeicherte Kopplung konnte nicht geladen werden: " + exception.Message;
        }

        // Sharing resumes only when it was on and a credential loaded; a saved "on" without a
        // credential is reset and written back as off.
        var telemetryShouldResume = _overlayPreferences.TelemetrySharingEnabled && _driverCredential is not null;
        if (_overlayPreferences.TelemetrySharingEnabled && !telemetryShouldResume)
        {
            _overlayPreferences.TelemetrySharingEnabled = false;
            SavePreferences("Die gespeicherte Übertragungsoption konnte nicht aktualisiert werden.");
        }

        // The field is set before the checkbox. SetTelemetryConsent suppresses the Checked event,
        // which would otherwise run TelemetryConsent_Changed and start the upload timer that is
        // only created further down.
        _telemetrySharingEnabled = telemetryShouldResume;
        SetTelemetryConsent(telemetryShouldResume);
        UpdateDriverCredentialUi();
        // The role appears in parentheses only when one is stored; credentials from code pairing
        // carry none.
        if (_driverCredential is { } savedCredential)
        {
            var roleText = string.IsNullOrWhiteSpace(savedCredential.RoleName) ? string.Empty : $" ({savedCredential.RoleName})";
            TelemetryStatusText.Text = telemetryShouldResume
                ? $"Gekoppelt als {savedCredential.DriverName}{roleText}. Übertragung wird fortgesetzt."
                : $"Gekoppelt als {savedCredential.DriverName}{roleText}. Übertragung ist ausgeschaltet.";
        }
        // The local read runs whether or not the user is signed in, so overlay and tracker also
        // work without the portal.
        _telemetryTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _telemetryTimer.Tick += (_, _) => RefreshTelemetry();
        _telemetryTimer.Start();
        // Redraws clock and tachograph figures once a second; the method returns at once outside
        // the beta build.
        _tachographTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _tachographTimer.Tick += (_, _) => UpdateTachographDisplay();
        _tachographTimer.Start();

        // The upload timer only runs while sharing is on; consent changes, sign-out and an expired
        // session start or stop it.
        _telemetryUploadTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _telemetryUploadTimer.Tick += TelemetryUploadTimer_Tick;
        if (_telemetrySharingEnabled)
        {
            _telemetryUploadTimer.Start();
        }

        // Timed portal reloads do nothing while the window is hidden or minimized and refresh only
        // the selected tab.
        _portalRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _portalRefreshTimer.Tick += async (_, _) =>
        {
            if (!IsVisible || WindowState == WindowState.Minimized)
            {
                return;
            }

            if (ClientTabs.SelectedItem == DriverTab)
            {
                await RefreshDriverStatusAsync();
            }
            else if (ClientTabs.SelectedItem == TripsTab)
            {
                await RefreshTripsAsync();
            }
            else if (ClientTabs.SelectedItem == TachographTab)
            {
                await RefreshTachographHistoryAsync();
            }
            else if (ClientTabs.SelectedItem == AdminTachographTab)
            {
                await RefreshAdminTachographAsync();
            }
            else if (ClientTabs.SelectedItem == ConvoyTab
                && !ConvoyControls.IsKeyboardFocusWithin
                && !ConvoyMembersDataGrid.IsKeyboardFocusWithin)
            {
                // Convoy data is not reloaded while keyboard focus is in the convoy editor or
                // member grid, so a reload cannot overwrite unsaved edits.
                await RefreshConvoyAsync();
            }
        };

        // Closing is turned into hide-to-tray unless _allowClose is set.
        Closing += MainWindow_Closing;
        // Minimizing also goes to the tray instead of the taskbar.
        StateChanged += (_, _) =>
        {
            if (WindowState == WindowState.Minimized)
            {
                HideToTray();
            }
        };
        // A Windows logoff or shutdown sets _allowClose so the window does not cancel its own
        // close; the handler is removed in Closed because SystemEvents holds static references to
        // its subscribers.
        SystemEvents.SessionEnding += SystemEvents_SessionEnding;
        // Teardown stops every timer, gives the tracker a final null update as when no game data
        // arrives, closes the overlay and disposes the tray objects.
        Closed += (_, _) =>
        {
            _telemetryTimer.Stop();
            _tachographTimer.Stop();
            _tachographSettingsTimer.Stop();
            _tachographTracker?.Update(null, DateTimeOffset.UtcNow);
            _telemetryUploadTimer.Stop();
            _portalRefreshTimer.Stop();
            _overlayWindow?.Close();
            _trayIcon.Visible = false;
            _trayIcon.Dispose();
            _trayContextMenu.Dispose();
            _trayIconImage.Dispose();
            SystemEvents.SessionEnding -= SystemEvents_SessionEnding;
        };
        // Startup after the window exists: hide to tray if requested, restore the overlay, send a
        // first upload, check for updates, then load time factors and the first tab data before
        // starting the portal timer.
        Loaded += async (_, _) =>
        {
            if (_startMinimizedToTray)
            {
                HideToTray();
            }

            if (_overlayPreferences.OverlayEnabled)
            {
                SetOverlayEnabled(true);
            }

            if (_telemetrySharingEnabled)
            {
                await UploadTelemetryAsync();
            }

            // An update found here installs at once; InstallUpdateAsync shuts the application down
            // once its installer starts.
            await CheckForUpdatesAsync(installAutomatically: true);
            if (ClientIdentity.IsBeta && _driverCredential is not null)
            {
                await RefreshTachographTimeFactorsAsync();
            }

            // Initial portal data loads only when the window is shown, matching the timer's rule
            // for hidden windows.
            if (IsVisible)
            {
                if (ClientIdentity.IsBeta)
                {
                    await RefreshTripsAsync();
                    await RefreshTachographHistoryAsync();
                }
                else
                {
                    await RefreshDriverStatusAsync();
                }
            }

            // Started last, so timed reloads do not begin until the initial loads above have
            // finished.
            _portalRefreshTimer.Start();
        };
    }

    /// <summary>
    /// Loads the public dashboard for the chosen trip period, replaces the driver list, updates
    /// trips only when they differ, and for administrators swaps in the admin driver list.
    /// </summary>
    private async Task RefreshDriverStatusAsync()
    {
        // WaitAsync(0) returns false at once when another portal load holds the gate, so
        // overlapping ticks and clicks are dropped instead of queued.
        if (!await _portalRefreshGate.WaitAsync(0))
        {
            return;
        }

        try
        {
            // The period is the selector's Tag; with nothing selected it falls back to week.
            var period = TripPeriodSelector.SelectedValue as string ?? "week";
            var dashboard = await _telemetryUploadClient.GetPortalDashboardAsync(period);
            ReplaceItems(_portalDrivers, dashboard.Drivers);
            // The trip grid is rebuilt only when its content differs, so scroll position and
            // selection survive the 5 s reload.
            if (ReplaceItemsIfChanged(_portalTrips, dashboard.Trips))
            {
                UpdateTripBookStatus(dashboard.Trips.Count);
            }

            // The active-driver pickers are filled from the final list: the dashboard list for
            // everyone, the admin list for administrators.
            IReadOnlyList<PortalDriverResponse> portalDrivers = dashboard.Drivers;
            var isAdministrator = string.Equals(_driverCredential?.RoleName, "Administrator", StringComparison.OrdinalIgnoreCase);
            // Editor visibility is recomputed on every load in case the role changed.
            AdminDriverEditor.Visibility = isAdministrator ? Visibility.Visible : Visibility.Collapsed;
            if (isAdministrator && _driverCredential is { } credential)
            {
                portalDrivers = await _telemetryUploadClient.GetAdminDriversAsync(credential.AccessToken);
                ReplaceItems(_portalDrivers, portalDrivers);
            }

            // Counts come from the collection after any admin swap, e.g. 3 of 7 drivers online
            // shows "(3 online / 7 Fahrer)".
            DriverStatusHeading.Text = $"Fahrerstatus ({_portalDrivers.Count(static driver => driver.IsOnline)} online / {_portalDrivers.Count} Fahrer)";
            DriverEmptyState.Visibility = _portalDrivers.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            ReplaceItems(_activePortalDrivers, portalDrivers.Where(static driver => driver.IsActive).ToArray());
            SetPortalStatus($"Fahrerstatus aktualisiert {TelemetryFormatting.FormatBerlinTime(DateTimeOffset.UtcNow)}.");
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException or TaskCanceledException or InvalidDataException)
        {
            // HTTP, parse, timeout and data errors end in the status line; any list already
            // replaced in this call keeps its new content.
            SetPortalStatus("Portal-Daten konnten nicht geladen werden: " + exception.Message, isError: true);
        }
        finally
        {
            // Reached only by the call that took the gate; the early return above sits outside
            // this try.
            _portalRefreshGate.Release();
        }
    }

    /// <summary>
    /// Beta users see only their own trips fetched with their token, stable users the public
    /// dashboard's trips; both use the period selector and the shared portal gate.
    /// </summary>
    private async Task RefreshTripsAsync()
    {
        if (!await _portalRefreshGate.WaitAsync(0))
        {
            return;
        }

        try
        {
            var period = TripPeriodSelector.SelectedValue as string ?? "week";
            if (ClientIdentity.IsBeta)
            {
                var credential = _driverCredential;
                // Without sign-in the beta log is emptied and a hint shown; the finally block
                // still releases the gate.
                if (credential is null)
                {
                    ReplaceItems(_portalTrips, Array.Empty<PortalTripResponse>());
                    TripBookStatusText.Text = "Melde dich in den Einstellungen mit Discord an.";
                    return;
                }

                var ownTrips = await _telemetryUploadClient.GetDriverTripsAsync(credential.AccessToken, period);
                ReplaceItemsIfChanged(_portalTrips, ownTrips);
                // The count is refreshed on every load, even when the grid content was unchanged.
                UpdateTripBookStatus(ownTrips.Count);
                return;
            }

            var dashboard = await _telemetryUploadClient.GetPortalDashboardAsync(
                period);
            ReplaceItemsIfChanged(_portalTrips, dashboard.Trips);
            UpdateTripBookStatus(dashboard.Trips.Count);
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException or TaskCanceledException or InvalidDataException)
        {
            TripBookStatusText.Text = "Fahrtenbuch konnte nicht aktualisiert werden: " + exception.Message;
        }
        finally
        {
            _portalRefreshGate.Release();
        }
    }

    private async Task RefreshTachographHistoryAsync()
    {
        // Beta only and signed in; checked before taking the gate so nothing is acquired that
        // would need releasing.
        if (!ClientIdentity.IsBeta || _driverCredential is not { } credential)
        {
            return;
        }

        if (!await _portalRefreshGate.WaitAsync(0))
        {
            return;
        }

        try
        {
            // Each day becomes a display row: German date, formatted durations, total work as
            // driving plus availability (e.g. 16200 + 3600 = 19800 s), "--" for a missing plate,
            // and break events joined as "start–end (duration)" in Berlin time.
            var days = await _telemetryUploadClient.GetDriverTachographAsync(credential.AccessToken);
            ReplaceItems(_tachographDays, days.Select(day => new TachographDayRow(
                day.DutyDate.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.GetCultureInfo("de-DE")),
                FormatTachographTime(day.DrivingSeconds),
                FormatTachographTime(day.AvailabilitySeconds),
                FormatTachographTime(day.BreakSeconds),
                FormatTachographTime(day.DrivingSeconds + day.AvailabilitySeconds),
                string.IsNullOrWhiteSpace(day.TruckPlate) ? "--" : day.TruckPlate,
                string.Join(", ", (day.BreakEvents ?? []).Select(breakEvent =>
                    $"{TelemetryFormatting.FormatBerlinTime(breakEvent.StartedUtc)}–{TelemetryFormatting.FormatBerlinTime(breakEvent.EndedUtc)} " +
                    $"({FormatTachographTime(breakEvent.SystemSeconds)})")))));
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException or TaskCanceledException or InvalidDataException)
        {
            // The error goes to the game line, which the 1 s redraw also writes, so the message is
            // soon replaced.
            TachographGameText.Text = "Fahrtenschreiberdaten konnten nicht geladen werden: " + exception.Message;
        }
        finally
        {
            _portalRefreshGate.Release();
        }
    }

    /// <summary>
    /// Builds a personal PDF: asks for a file, fetches the own trips for the selected period and
    /// the own tachograph days in parallel, trims the days to the period and hands both to the
    /// exporter.
    /// </summary>
    private async void ExportTachographPdf_Click(object sender, RoutedEventArgs e)
    {
        if (_driverCredential is not { } credential)
        {
            TachographExportStatusText.Text = "Bitte zuerst mit Discord anmelden, um den eigenen Auszug abzurufen.";
            return;
        }

        var period = TripPeriodSelector.SelectedValue as string ?? "week";
        // Unknown period strings get the weekly title and file name; the selector itself offers
        // only day, week and month.
        var (periodName, defaultReportName) = period switch
        {
            "day" => ("Heute", "QUASAREL-Fahrtenschreiber-Tag.pdf"),
            "week" => ("Diese Woche", "QUASAREL-Fahrtenschreiber-Woche.pdf"),
            "month" => ("Dieser Monat", "QUASAREL-Fahrtenschreiber-Monat.pdf"),
            _ => ("Diese Woche", "QUASAREL-Fahrtenschreiber-Woche.pdf")
        };
        // The default file name is prefixed with the local date in yyyyMMdd form.
        var saveDialog = new SaveFileDialog
        {
            AddExtension = true,
            DefaultExt = ".pdf",
            FileName = $"{DateTime.Now:yyyyMMdd}-{defaultReportName}",
            Filter = "PDF-Datei (*.pdf)|*.pdf"
        };
        // Cancelling the dialog leaves everything unchanged.
        if (saveDialog.ShowDialog(this) != true)
        {
            return;
        }

        ExportTachographPdfButton.IsEnabled = false;
        TachographExportStatusText.Text = "Fahrtenbuch und Fahrtage werden geladen ...";
        try
        {
            // Both requests start before either is awaited; after WhenAll, reading Result does not
            // block.
            var tripsTask = _telemetryUploadClient.GetDriverTripsAsync(credential.AccessToken, period);
            var daysTask = _telemetryUploadClient.GetDriverTachographAsync(credential.AccessToken);
            await Task.WhenAll(tripsTask, daysTask);
            // Days are filtered here from the period's first Berlin date through today inclusive,
            // because the day request takes no period argument.
            var today = TelemetryFormatting.GetBerlinDate(DateTimeOffset.UtcNow);
            var firstDate = GetTachographPeriodStart(period, today);
            var days = daysTask.Result
                .Where(day => day.DutyDate >= firstDate && day.DutyDate <= today)
                .ToArray();
            TachographPdfExporter.Save(saveDialog.FileName, credential.DriverName, periodName, tripsTask.Result, days);
            TachographExportStatusText.Text = "PDF-Auszug gespeichert: " + saveDialog.FileName;
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException or TaskCanceledException
            or IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
        {
            // File and argument errors from the exporter are reported like network errors; the
            // button is re-enabled in every case.
            TachographExportStatusText.Text = "PDF-Auszug konnte nicht erstellt werden: " + exception.Message;
        }
        finally
        {
            ExportTachographPdfButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Administrator-only report for the driver of the selected admin row, over the admin period
    /// selector, which defaults to month.
    /// </summary>
    private async void ExportAdminTachographPdf_Click(object sender, RoutedEventArgs e)
    {
        if (_driverCredential is not { } credential
            || !string.Equals(credential.RoleName, "Administrator", StringComparison.OrdinalIgnoreCase)
            || AdminTachographDaysDataGrid.SelectedItem is not AdminTachographDayRow selected)
        {
            AdminTachographReportStatusText.Text = "Bitte als Administrator einen Fahrtag des Fahrers auswählen.";
            return;
        }

        var period = AdminTachographPeriodSelector.SelectedValue as string ?? "month";
        // Only the three selector tags map to a title and file suffix; any other value throws
        // before a dialog opens.
        var (periodName, fileSuffix) = period switch
        {
            "day" => ("Heute", "Tag"),
            "week" => ("Diese Woche", "Woche"),
            "month" => ("Dieser Monat", "Monat"),
            _ => throw new InvalidOperationException("Der Admin-Ausgabezeitraum ist ungültig.")
        };
        var saveDialog = new SaveFileDialog
        {
            AddExtension = true,
            DefaultExt = ".pdf",
            FileName = $"{DateTime.Now:yyyyMMdd}-QUASAREL-Fahrer-Auszug-{fileSuffix}.pdf",
            Filter = "PDF-Datei (*.pdf)|*.pdf"
        };
        if (saveDialog.ShowDialog(this) != true)
        {
            return;
        }

        AdminTachographExportPdfButton.IsEnabled = false;
        AdminTachographReportStatusText.Text = $"Fahrerauszug für {selected.DriverName} wird geladen ...";
        try
        {
            // One request returns both trips and tachograph days of that driver; the days are
            // trimmed to the period exactly as in the personal export.
            var report = await _telemetryUploadClient.GetAdminDriverReportAsync(
                credential.AccessToken, selected.DriverId, period);
            var today = TelemetryFormatting.GetBerlinDate(DateTimeOffset.UtcNow);
            var firstDate = GetTachographPeriodStart(period, today);
            var days = report.TachographDays
                .Where(day => day.DutyDate >= firstDate && day.DutyDate <= today)
                .ToArray();
            TachographPdfExporter.Save(
                saveDialog.FileName,
                selected.DriverName,
                periodName,
                report.Trips,
                days);
            AdminTachographReportStatusText.Text = "Fahrer-Auszug erstellt: " + saveDialog.FileName;
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException or TaskCanceledException
            or IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
        {
            AdminTachographReportStatusText.Text = "Fahrer-Auszug konnte nicht erstellt werden: " + exception.Message;
        }
        finally
        {
            // Re-enabled only while a row is still selected, matching the selection handler's
            // rule.
            AdminTachographExportPdfButton.IsEnabled = AdminTachographDaysDataGrid.SelectedItem is AdminTachographDayRow;
        }
    }

    /// <summary>
    /// First day of the period containing today. Weeks start on Monday: ((int)DayOfWeek + 6) % 7
    /// counts days since Monday, so Wednesday (3) goes back 2 days and Sunday (0) back 6. Other
    /// period strings throw.
    /// </summary>
    private static DateOnly GetTachographPeriodStart(string period, DateOnly today) => period switch
    {
        "day" => today,
        "week" => today.AddDays(-(((int)today.DayOfWeek + 6) % 7)),
        "month" => new DateOnly(today.Year, today.Month, 1),
        _ => throw new ArgumentOutOfRangeException(nameof(period))
    };

    /// <summary>
    /// Reloads all drivers' recent tachograph days for administrators. Ordinary calls leave the
    /// grid alone while a row is selected and skip when the gate is busy; forced calls, after a
    /// correction or from the refresh button, wait for the gate and replace the rows regardless.
    /// </summary>
    private async Task RefreshAdminTachographAsync(bool refreshTimeFactors = false, bool forceRefresh = false)
    {
        var credential = _driverCredential;
        if (credential is null || !string.Equals(credential.RoleName, "Administrator", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (!forceRefresh && AdminTachographDaysDataGrid.SelectedItem is AdminTachographDayRow)
        {
            return;
        }

        if (forceRefresh)
        {
            await _portalRefreshGate.WaitAsync();
        }
        else if (!await _portalRefreshGate.WaitAsync(0))
        {
            return;
        }

        try
        {
            if (refreshTimeFactors)
            {
                // Passing the token skips that method's beta-only check, so administrators of the
                // stable build also get the current factors.
                await RefreshTachographTimeFactorsAsync(credential.AccessToken);
            }

            var days = await _telemetryUploadClient.GetAdminTachographAsync(credential.AccessToken);
            // Checked again after the request, because a row may have been selected while it was
            // in flight; replacing the rows would drop that selection and the editor's context.
            if (!forceRefresh && AdminTachographDaysDataGrid.SelectedItem is AdminTachographDayRow)
            {
                return;
            }

            // Rows keep the raw seconds beside the formatted text so the edit boxes can be filled
            // from them.
            ReplaceItems(_adminTachographDays, days.Select(day => new AdminTachographDayRow(
                day.DriverId,
                day.DutyDate,
                day.DriverName,
                day.DutyDate.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.GetCultureInfo("de-DE")),
                FormatTachographTime(day.DrivingSeconds),
                FormatTachographTime(day.AvailabilitySeconds),
                FormatTachographTime(day.BreakSeconds),
                FormatTachographTime(day.DrivingSeconds + day.AvailabilitySeconds),
                string.IsNullOrWhiteSpace(day.TruckPlate) ? "--" : day.TruckPlate,
                TelemetryFormatting.FormatBerlinTime(day.UpdatedAtUtc),
                day.IsManuallyEdited,
                day.DrivingSeconds,
                day.AvailabilitySeconds,
                day.BreakSeconds)));
            // Drivers are counted by distinct name ignoring case; the totals sum every returned
            // day, e.g. two days of 16200 and 10800 s driving give 27000 s.
            var driverCount = days.Select(day => day.DriverName).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            AdminTachographSummaryText.Text = days.Count == 0
                ? "Keine synchronisierten Fahrtenschreiberdaten für die letzten 30 Tage."
                : $"{driverCount} Fahrer · {days.Count} Fahrtage in den letzten 30 Tagen · " +
                  $"Lenkzeit {FormatTachographTime(days.Sum(day => day.DrivingSeconds))} · " +
                  $"Arbeit gesamt {FormatTachographTime(days.Sum(day => day.DrivingSeconds + day.AvailabilitySeconds))} · " +
                  $"Pause {FormatTachographTime(days.Sum(day => day.BreakSeconds))}";
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException or TaskCanceledException or InvalidDataException)
        {
            AdminTachographSummaryText.Text = "Admin-Fahrtenschreiberdaten konnten nicht geladen werden: " + exception.Message;
        }
        finally
        {
            _portalRefreshGate.Release();
        }
    }

    /// <summary>
    /// Fills the three hour boxes from the row's seconds in German number format and enables save
    /// and export; with no row selected both buttons are disabled.
    /// </summary>
    private void AdminTachographDaysDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (AdminTachographDaysDataGrid.SelectedItem is not AdminTachographDayRow day)
        {
            SaveAdminTachographEditButton.IsEnabled = false;
            AdminTachographExportPdfButton.IsEnabled = false;
            return;
        }

        var culture = System.Globalization.CultureInfo.GetCultureInfo("de-DE");
        AdminTachographDrivingHoursTextBox.Text = (day.DrivingSeconds / 3600).ToString("F2", culture);
        AdminTachographAvailabilityHoursTextBox.Text = (day.AvailabilitySeconds / 3600).ToString("F2", culture);
        AdminTachographBreakHoursTextBox.Text = (day.BreakSeconds / 3600).ToString("F2", culture);
        // Either way the text states that a saved correction is kept against later client
        // synchronisations.
        AdminTachographEditStatusText.Text = day.IsManuallyEdited
            ? "Manuell korrigiert; spätere Client-Synchronisierungen überschreiben diesen Fahrtag nicht."
            : "Korrektur setzt die Werte fest; spätere Client-Synchronisierungen überschreiben sie nicht.";
        SaveAdminTachographEditButton.IsEnabled = true;
        AdminTachographExportPdfButton.IsEnabled = true;
    }

    /// <summary>
    /// Sends corrected hours for the selected driver and duty date as seconds, e.g. 4,5 h becomes
    /// 16200 s, then force-reloads the grid so totals and the manual-edit flag show.
    /// </summary>
    private async void SaveAdminTachographEdit_Click(object sender, RoutedEventArgs e)
    {
        if (_driverCredential is not { } credential
            || AdminTachographDaysDataGrid.SelectedItem is not AdminTachographDayRow day)
        {
            return;
        }

        // All three boxes must parse, or nothing is sent.
        if (!TryParseTachographHours(AdminTachographDrivingHoursTextBox, out var drivingHours)
            || !TryParseTachographHours(AdminTachographAvailabilityHoursTextBox, out var availabilityHours)
            || !TryParseTachographHours(AdminTachographBreakHoursTextBox, out var breakHours))
        {
            AdminTachographEditStatusText.Text = "Zeiten müssen Zahlen zwischen 0 und 100 Stunden sein.";
            return;
        }

        SaveAdminTachographEditButton.IsEnabled = false;
        try
        {
            await _telemetryUploadClient.UpdateAdminTachographDayAsync(
                credential.AccessToken,
                day.DriverId,
                new UpdateAdminTachographDayRequest(
                    day.DutyDate,
                    drivingHours * 3600,
                    availabilityHours * 3600,
                    breakHours * 3600));
            AdminTachographEditStatusText.Text = "Korrektur gespeichert.";
            // Forced because a row is still selected, which would make an ordinary reload return
            // early.
            await RefreshAdminTachographAsync(forceRefresh: true);
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException or TaskCanceledException or InvalidDataException)
        {
            AdminTachographEditStatusText.Text = "Korrektur konnte nicht gespeichert werden: " + exception.Message;
        }
        finally
        {
            SaveAdminTachographEditButton.IsEnabled = AdminTachographDaysDataGrid.SelectedItem is AdminTachographDayRow;
        }
    }

    /// <summary>
    /// German number format: "4,5" parses as 4.5, while "4.5" fails because the Float style does
    /// not allow the "." group separator. NaN and infinities are rejected, then the inclusive range
    /// 0 to 100 applies.
    /// </summary>
    private static bool TryParseTachographHours(TextBox textBox, out double hours)
    {
        if (!double.TryParse(textBox.Text, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.GetCultureInfo("de-DE"), out hours)
            || !double.IsFinite(hours))
        {
            return false;
        }

        return hours is >= 0 and <= 100;
    }

    /// <summary>
    /// The token may be null; the request is still made, and the returned permission flags decide
    /// what this user may change.
    /// </summary>
    private async Task RefreshConvoyAsync()
    {
        if (!await _portalRefreshGate.WaitAsync(0))
        {
            return;
        }

        try
        {
            var convoy = await _telemetryUploadClient.GetConvoyAsync(_driverCredential?.AccessToken);
            ApplyConvoyState(convoy);
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException or TaskCanceledException or InvalidDataException)
        {
            SetConvoyStatus("Convoi-Daten konnten nicht geladen werden: " + exception.Message, "PortalErrorBrush");
        }
        finally
        {
            _portalRefreshGate.Release();
        }
    }

    /// <summary>
    /// Shows the trip count with the Berlin time of the reload.
    /// </summary>
    private void UpdateTripBookStatus(int tripCount)
    {
        TripBookStatusText.Text = $"{tripCount} abgegebene Fahrten. Aktualisiert {TelemetryFormatting.FormatBerlinTime(DateTimeOffset.UtcNow)}.";
    }

    /// <summary>
    /// Redraws the tachograph panel from the tracker's status each second. Without a tracker every
    /// mode button is disabled; otherwise work and break need the tracker's permission, and the
    /// active mode is bold, automatic when no manual activity is set.
    /// </summary>
    private void UpdateTachographDisplay()
    {
        if (!ClientIdentity.IsBeta)
        {
            return;
        }

        var localTime = DateTime.Now;
        TachographDateText.Text = localTime.ToString("ddd, dd.MM.yyyy", System.Globalization.CultureInfo.GetCultureInfo("de-DE"));
        TachographClockText.Text = localTime.ToString("HH:mm");
        if (_tachographTracker is null)
        {
            TachographActivityText.Text = "Fahrtenschreiber nicht verfügbar";
            TachographGameText.Text = "Der lokale Fahrtenschreiber konnte nicht geladen werden.";
            TachographNextBreakText.Text = "Nächste Pause: nicht verfügbar";
            TachographAutoModeButton.IsEnabled = false;
            TachographWorkModeButton.IsEnabled = false;
            TachographBreakModeButton.IsEnabled = false;
            return;
        }

        var status = _tachographTracker.Status;
        TachographAutoModeButton.IsEnabled = true;
        TachographWorkModeButton.IsEnabled = status.CanSelectManualActivity;
        TachographBreakModeButton.IsEnabled = status.CanSelectManualActivity;
        TachographAutoModeButton.FontWeight = status.ManualStationaryActivity is null ? FontWeights.Bold : FontWeights.Normal;
        TachographWorkModeButton.FontWeight = status.ManualStationaryActivity == TachographActivity.Availability ? FontWeights.Bold : FontWeights.Normal;
        TachographBreakModeButton.FontWeight = status.ManualStationaryActivity == TachographActivity.Break ? FontWeights.Bold : FontWeights.Normal;
        // Inactive is split by whether a game id is known (no game versus paused game); every
        // other activity value reads as break.
        TachographActivityText.Text = status.Activity switch
        {
            TachographActivity.Driving => "Fahren",
            TachographActivity.Availability => "Bereitschaft / Arbeitszeit",
            TachographActivity.Inactive => status.GameId is null ? "Warte auf ETS2 oder ATS" : "Spiel pausiert",
            _ => "Pause"
        };
        // Only the two known game ids get a name; anything else says the tachograph is paused.
        TachographGameText.Text = status.GameId switch
        {
            "ets2" => "Euro Truck Simulator 2",
            "ats" => "American Truck Simulator",
            _ => "Kein kompatibles Spiel aktiv; Fahrtenschreiber pausiert."
        };
        TachographDrivingTimeText.Text = FormatTachographTime(status.CurrentDay.DrivingSeconds);
        TachographAvailabilityTimeText.Text = FormatTachographTime(status.CurrentDay.AvailabilitySeconds);
        TachographBreakTimeText.Text = FormatTachographTime(status.CurrentDay.BreakSeconds);
        TachographTotalWorkTimeText.Text = FormatTachographTime(status.CurrentDay.TotalWorkSeconds);
        // From 4.5 h (16200 s) of driving since the last break, the line switches from a countdown
        // to "break required".
        var breakRequired = FormatTachographTime(status.NextBreakRequiredSeconds);
        var breakIn = FormatTachographTime(status.NextBreakInSeconds);
        TachographNextBreakText.Text = status.DrivingSinceLastBreakSeconds >= TimeSpan.FromHours(4.5).TotalSeconds
            ? "Pause erforderlich · mindestens " + breakRequired
            : "Nächste Pause spätestens in " + breakIn + " · erforderlich: " + breakRequired;
        // Remaining daily driving is clamped at zero, e.g. a 32400 s limit with 34200 s driven
        // shows zero instead of a negative time; extended days are shown against a fixed 2.
        var dailyLimit = FormatTachographTime(status.DailyDrivingLimitSeconds);
        var dailyRemaining = FormatTachographTime(Math.Max(0, status.DailyDrivingLimitSeconds - status.CurrentDay.DrivingSeconds));
        TachographDailyLimitText.Text = $"Tageslenkzeit: {dailyRemaining} verbleibend von {dailyLimit} · " +
            "verlängerte Tage: " + status.ExtendedDrivingDaysThisWeek + "/2";
        // The live line is redrawn from the last fresh snapshot, which may be null.
        UpdateTachographLiveDetails(_latestSnapshot);
    }

    /// <summary>
    /// Speed, cargo, plate and country are shown only while the snapshot reports a running game.
    /// </summary>
    private void UpdateTachographLiveDetails(Ets2TelemetrySnapshot? snapshot)
    {
        if (!ClientIdentity.IsBeta)
        {
            return;
        }

        if (snapshot is not { GameRunning: 1 })
        {
            TachographLiveDetailsText.Text = "Fahrzeugdaten nur in ETS2 oder ATS verfügbar.";
            return;
        }

        // Metres per second to km/h: 25 m/s times 3.6 is 90 km/h.
        var speed = snapshot.Value.SpeedMetersPerSecond * 3.6;
        // Cargo in tonnes with one decimal in the current culture's format, e.g. 18500 kg shows as
        // 18.5 t.
        var cargo = snapshot.Value.CargoLoaded == 1 ? $"{snapshot.Value.CargoMassKg / 1000f:N1} t Ladung" : "keine Ladung";
        var truckCountry = string.IsNullOrWhiteSpace(snapshot.Value.TruckCountry) ? "Zulassungsland --" : "Zulassungsland " + snapshot.Value.TruckCountry;
        var truckPlate = string.IsNullOrWhiteSpace(snapshot.Value.TruckPlate) ? "Kennzeichen --" : "Kennzeichen " + snapshot.Value.TruckPlate;
        TachographLiveDetailsText.Text = $"{speed:N0} km/h · {cargo} · {truckPlate} · {truckCountry}";
    }

    /// <summary>
    /// Loads the global time factors and applies them to the tracker and the admin fields. Without
    /// an explicit token it runs only in beta with a credential. The settings gate is awaited, so a
    /// minute tick waits behind a save instead of running beside it.
    /// </summary>
    private async Task RefreshTachographTimeFactorsAsync(string? accessToken = null)
    {
        var token = accessToken;
        if (token is null)
        {
            if (!ClientIdentity.IsBeta || _driverCredential is null)
            {
                return;
            }

            token = _driverCredential.AccessToken;
        }

        await _tachographSettingsGate.WaitAsync();
        try
        {
            var factors = await _telemetryUploadClient.GetTachographTimeFactorsAsync(token);
            ApplyTachographTimeFactors(factors);
            TachographSettingsStatusText.Text = $"Global übernommen · {TelemetryFormatting.FormatBerlinTime(factors.UpdatedAtUtc)}";
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException or TaskCanceledException or InvalidDataException or IOException or UnauthorizedAccessException or ArgumentOutOfRangeException)
        {
            // Request and apply errors are only shown in the settings line; the next minute tick
            // tries again.
            TachographSettingsStatusText.Text = $"Globale Zeitfaktoren konnten nicht geladen und angewendet werden: {exception.Message}";
        }
        finally
        {
            _tachographSettingsGate.Release();
        }
    }

    /// <summary>
    /// Hands the factors to the tracker with the current time, then refreshes each factor box
    /// unless it has keyboard focus, so the minute reload does not overwrite an administrator's
    /// unsaved entry.
    /// </summary>
    private void ApplyTachographTimeFactors(TachographTimeFactorsResponse factors)
    {
        _tachographTracker?.SetTimeFactors(factors.DrivingFactor, factors.WorkFactor, factors.BreakFactor, DateTimeOffset.UtcNow);
        if (!TachographDrivingFactorTextBox.IsKeyboardFocusWithin)
        {
            TachographDrivingFactorTextBox.Text = FormatTachographFactor(factors.DrivingFactor);
        }
        if (!TachographWorkFactorTextBox.IsKeyboardFocusWithin)
        {
            TachographWorkFactorTextBox.Text = FormatTachographFactor(factors.WorkFactor);
        }
        if (!TachographBreakFactorTextBox.IsKeyboardFocusWithin)
        {
            TachographBreakFactorTextBox.Text = FormatTachographFactor(factors.BreakFactor);
        }
        // Examples and panel are redrawn at once rather than waiting for the next tick.
        UpdateTachographFactorExamples();
        UpdateTachographDisplay();
    }

    /// <summary>
    /// Live preview of the typed factor; skipped before Loaded because the constructor fills the
    /// examples itself.
    /// </summary>
    private void TachographFactor_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (IsLoaded)
        {
            UpdateTachographFactorExamples();
        }
    }

    private void UpdateTachographFactorExamples()
    {
        TachographDrivingFactorExampleText.Text = FormatTachographFactorExample(TachographDrivingFactorTextBox);
        TachographWorkFactorExampleText.Text = FormatTachographFactorExample(TachographWorkFactorTextBox);
        TachographBreakFactorExampleText.Text = FormatTachographFactorExample(TachographBreakFactorTextBox);
    }

    private async void RefreshTachographWebhookSettings_Click(object sender, RoutedEventArgs e)
    {
        await RefreshTachographWebhookSettingsAsync();
    }

    /// <summary>
    /// Administrator-only load of webhook settings. Both buttons are disabled while the gate is
    /// awaited and the request runs; the finally block re-enables them from the role at that
    /// moment, which differs if the user signed out meanwhile.
    /// </summary>
    private async Task RefreshTachographWebhookSettingsAsync()
    {
        var credential = _driverCredential;
        if (credential is null || !string.Equals(credential.RoleName, "Administrator", StringComparison.OrdinalIgnoreCase))
        {
            TachographWebhookSettingsStatusText.Text = "Nur Administratoren können die Webhook-Einstellungen sehen.";
            return;
        }

        RefreshTachographWebhookSettingsButton.IsEnabled = false;
        SaveTachographWebhookSettingsButton.IsEnabled = false;
        TachographWebhookSettingsStatusText.Text = "Lade Einstellungen ...";
        await _webhookSettingsGate.WaitAsync();
        try
        {
            var settings = await _telemetryUploadClient.GetTachographWebhookSettingsAsync(credential.AccessToken);
            ApplyTachographWebhookSettings(settings);
            // The change time is shown in local time; no time means nothing has been saved yet.
            TachographWebhookSettingsStatusText.Text = settings.UpdatedUtc is { } updatedUtc
                ? $"Einstellungen geladen · letzte Änderung {updatedUtc.ToLocalTime():dd.MM.yyyy HH:mm}."
                : "Noch keine Webhook-Einstellungen gespeichert.";
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException or TaskCanceledException or InvalidDataException or IOException)
        {
            TachographWebhookSettingsStatusText.Text = "Webhook-Einstellungen konnten nicht geladen werden: " + exception.Message;
        }
        finally
        {
            _webhookSettingsGate.Release();
            var isAdminUser = string.Equals(_driverCredential?.RoleName, "Administrator", StringComparison.OrdinalIgnoreCase);
            RefreshTachographWebhookSettingsButton.IsEnabled = isAdminUser;
            SaveTachographWebhookSettingsButton.IsEnabled = isAdminUser;
        }
    }

    /// <summary>
    /// Fills the switches from the server reply. The URL itself never comes back, only whether one
    /// exists, which decides whether the remove option is offered; that option always starts
    /// unticked.
    /// </summary>
    private void ApplyTachographWebhookSettings(TachographWebhookAdminSettingsResponse settings)
    {
        TachographWebhooksEnabledCheckBox.IsChecked = settings.Enabled;
        TachographNotifyShiftEndCheckBox.IsChecked = settings.NotifyShiftEnd;
        TachographNotifyBreakLimitCheckBox.IsChecked = settings.NotifyBreakLimit;
        TachographNotifyDailyLimitCheckBox.IsChecked = settings.NotifyDailyLimit;
        ClearTachographWebhookUrlCheckBox.IsChecked = false;
        ClearTachographWebhookUrlCheckBox.Visibility = settings.HasWebhookUrl
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Administrator-only save of URL and switches, with the same gate and button handling as the
    /// load.
    /// </summary>
    private async void SaveTachographWebhookSettings_Click(object sender, RoutedEventArgs e)
    {
        var credential = _driverCredential;
        if (credential is null || !string.Equals(credential.RoleName, "Administrator", StringComparison.OrdinalIgnoreCase))
        {
            TachographWebhookSettingsStatusText.Text = "Nur Administratoren können die Webhook-Einstellungen speichern.";
            return;
        }

        RefreshTachographWebhookSettingsButton.IsEnabled = false;
        SaveTachographWebhookSettingsButton.IsEnabled = false;
        TachographWebhookSettingsStatusText.Text = "Speichere Einstellungen ...";
        await _webhookSettingsGate.WaitAsync();
        try
        {
            // Removal is requested only when the remove box is ticked and the URL box is blank, so
            // a typed URL takes precedence over the tick.
            var url = TachographWebhookUrlPasswordBox.Password;
            var request = new UpdateTachographWebhookSettingsRequest(
                url,
                ClearWebhookUrl: ClearTachographWebhookUrlCheckBox.IsChecked == true
                    && string.IsNullOrWhiteSpace(url),
                Enabled: TachographWebhooksEnabledCheckBox.IsChecked == true,
                NotifyShiftEnd: TachographNotifyShiftEndCheckBox.IsChecked == true,
                NotifyBreakLimit: TachographNotifyBreakLimitCheckBox.IsChecked == true,
                NotifyDailyLimit: TachographNotifyDailyLimitCheckBox.IsChecked == true);
            var saved = await _telemetryUploadClient.UpdateTachographWebhookSettingsAsync(credential.AccessToken, request);
            ApplyTachographWebhookSettings(saved);
            // The typed URL is cleared from the password box after a successful save; the form is
            // refilled from the server's reply.
            TachographWebhookUrlPasswordBox.Clear();
            TachographWebhookSettingsStatusText.Text = saved.HasWebhookUrl
                ? "Einstellungen gespeichert. Die URL wird serverseitig verschlüsselt aufbewahrt."
                : "Einstellungen gespeichert; es ist keine Webhook-URL hinterlegt.";
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException or TaskCanceledException or InvalidDataException or IOException)
        {
            TachographWebhookSettingsStatusText.Text = "Webhook-Einstellungen konnten nicht gespeichert werden: " + exception.Message;
        }
        finally
        {
            _webhookSettingsGate.Release();
            var isAdminUser = string.Equals(_driverCredential?.RoleName, "Administrator", StringComparison.OrdinalIgnoreCase);
            RefreshTachographWebhookSettingsButton.IsEnabled = isAdminUser;
            SaveTachographWebhookSettingsButton.IsEnabled = isAdminUser;
        }
    }

    /// <summary>
    /// Shows what one real hour becomes, e.g. factor 1,5 gives 5400 s of system time; unparsable or
    /// out-of-range text shows the allowed range instead.
    /// </summary>
    private static string FormatTachographFactorExample(TextBox textBox)
    {
        if (!TryParseTachographFactor(textBox, out var factor))
        {
            return "Faktor 0,25–4,00 eingeben";
        }
        return "1 h echt = " + FormatTachographTime(factor * 3600) + " Systemzeit";
    }

    /// <summary>
    /// An administrator saves all three factors in one request and the server's reply is applied
    /// locally; other clients get it through their minute timer.
    /// </summary>
    private async void SaveTachographTimeFactors_Click(object sender, RoutedEventArgs e)
    {
        var credential = _driverCredential;
        if (credential is null || !string.Equals(credential.RoleName, "Administrator", StringComparison.OrdinalIgnoreCase))
        {
            TachographSettingsStatusText.Text = "Nur Administratoren können Zeitfaktoren speichern.";
            return;
        }
        // Each factor must parse in German format and lie within 0.25 to 4.0, or nothing is sent.
        if (!TryParseTachographFactor(TachographDrivingFactorTextBox, out var drivingFactor)
            || !TryParseTachographFactor(TachographWorkFactorTextBox, out var workFactor)
            || !TryParseTachographFactor(TachographBreakFactorTextBox, out var breakFactor))
        {
            TachographSettingsStatusText.Text = "Jeder Faktor muss zwischen 0,25 und 4,0 liegen.";
            return;
        }

        SaveTachographTimeFactorsButton.IsEnabled = false;
        await _tachographSettingsGate.WaitAsync();
        try
        {
            var factors = await _telemetryUploadClient.UpdateTachographTimeFactorsAsync(
                credential.AccessToken,
                new UpdateTachographTimeFactorsRequest(drivingFactor, workFactor, breakFactor));
            ApplyTachographTimeFactors(factors);
            TachographSettingsStatusText.Text = "Global gespeichert · alle Clients übernehmen es spätestens in 1 Minute.";
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException or TaskCanceledException or InvalidDataException or IOException or UnauthorizedAccessException or ArgumentOutOfRangeException)
        {
            TachographSettingsStatusText.Text = $"Zeitfaktoren konnten nicht vollständig gespeichert und angewendet werden: {exception.Message}";
        }
        finally
        {
            _tachographSettingsGate.Release();
            SaveTachographTimeFactorsButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Same German parsing as the hour fields with the inclusive range 0.25 to 4.0: "0,25" and "4"
    /// pass, "0,2" and "1.5" fail.
    /// </summary>
    private static bool TryParseTachographFactor(TextBox textBox, out double factor)
    {
        if (double.TryParse(textBox.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.GetCultureInfo("de-DE"), out factor)
            && double.IsFinite(factor))
        {
            return factor is >= 0.25 and <= 4.0;
        }
        return false;
    }

    /// <summary>
    /// At most two decimals with a comma, e.g. 1.5 prints as "1,5" and 1.0 as "1".
    /// </summary>
    private static string FormatTachographFactor(double factor)
    {
        return factor.ToString("0.##", System.Globalization.CultureInfo.GetCultureInfo("de-DE"));
    }

    private void ToggleTachographBreakInfo_Click(object sender, RoutedEventArgs e)
    {
        TachographBreakInfoPopup.IsOpen = !TachographBreakInfoPopup.IsOpen;
    }

    /// <summary>
    /// The history row takes the remaining height when shown and zero when hidden, so no space is
    /// reserved while it is collapsed.
    /// </summary>
    private void ToggleTachographHistory_Click(object sender, RoutedEventArgs e)
    {
        var show = TachographHistoryPanel.Visibility != Visibility.Visible;
        TachographHistoryPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        TachographHistoryRow.Height = show ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        TachographHistoryButton.Content = show ? "HISTORIE AUSBLENDEN" : "HISTORIE ANZEIGEN";
    }

    /// <summary>
    /// Null hands the stationary activity back to automatic detection.
    /// </summary>
    private void TachographAutoMode_Click(object sender, RoutedEventArgs e) => SetManualTachographActivity(null);

    private void TachographWorkMode_Click(object sender, RoutedEventArgs e)
        => SetManualTachographActivity(TachographActivity.Availability);

    private void TachographBreakMode_Click(object sender, RoutedEventArgs e)
        => SetManualTachographActivity(TachographActivity.Break);

    /// <summary>
    /// Asks the tracker to switch the stationary activity now; a refusal arrives as
    /// InvalidOperationException and its message replaces the game line until the next redraw.
    /// </summary>
    private void SetManualTachographActivity(TachographActivity? activity)
    {
        if (_tachographTracker is null)
        {
            return;
        }

        try
        {
            _tachographTracker.SetManualStationaryActivity(activity, DateTimeOffset.UtcNow);
            UpdateTachographDisplay();
        }
        catch (InvalidOperationException exception)
        {
            TachographGameText.Text = exception.Message;
        }
    }

    /// <summary>
    /// Single formatting path for durations, shared by panel, rows, summaries and factor examples.
    /// </summary>
    private static string FormatTachographTime(double seconds) => TelemetryFormatting.FormatTachographDuration(seconds);

    /// <summary>
    /// Clears and refills in place so bound controls keep the same collection; each add raises its
    /// own change notification.
    /// </summary>
    private static void ReplaceItems<T>(ObservableCollection<T> collection, IEnumerable<T> items)
    {
        collection.Clear();
        foreach (var item in items)
        {
            collection.Add(item);
        }
    }

    /// <summary>
    /// Compares element by element with the element type's default equality; returns true only when
    /// it rebuilt the collection.
    /// </summary>
    private static bool ReplaceItemsIfChanged<T>(ObservableCollection<T> collection, IReadOnlyList<T> items)
    {
        if (collection.SequenceEqual(items))
        {
            return false;
        }

        ReplaceItems(collection, items);
        return true;
    }

    /// <summary>
    /// SelectionChanged bubbles up from combo boxes, lists and grids inside the tabs, so only
    /// events raised by the tab control itself count; before Loaded the startup code does the first
    /// load.
    /// </summary>
    private async void ClientTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!ReferenceEquals(e.Source, ClientTabs) || !IsLoaded)
        {
            return;
        }

        await RefreshSelectedPortalTabAsync();
    }

    /// <summary>
    /// Maps the selected tab to its loader; the admin tachograph tab also reloads time factors, and
    /// unknown tabs finish at once.
    /// </summary>
    private Task RefreshSelectedPortalTabAsync()
    {
        if (ClientTabs.SelectedItem == DriverTab)
        {
            return RefreshDriverStatusAsync();
        }

        if (ClientTabs.SelectedItem == TripsTab)
        {
            return RefreshTripsAsync();
        }

        if (ClientTabs.SelectedItem == TachographTab)
        {
            return RefreshTachographHistoryAsync();
        }

        if (ClientTabs.SelectedItem == AdminTachographTab)
        {
            return RefreshAdminTachographAsync(refreshTimeFactors: true);
        }

        if (ClientTabs.SelectedItem == AdminWebhookTab)
        {
            return RefreshTachographWebhookSettingsAsync();
        }

        return ClientTabs.SelectedItem == ConvoyTab ? RefreshConvoyAsync() : Task.CompletedTask;
    }

    /// <summary>
    /// Copies the server's convoy state into the member grid and editors, then sets every control
    /// from the server's manage and take-lead flags.
    /// </summary>
    private void ApplyConvoyState(ConvoyStateResponse convoy)
    {
        ReplaceItems(_convoyMembers, convoy.Members.Select(member => new ConvoyMemberRow(
            member.DriverId,
            member.DisplayName,
            member.IsActive,
            member.Status,
            member.CurrentSpeedKph,
            member.CruiseControlKph)));
        ConvoyLeaderSelector.SelectedValue = convoy.LeaderDriverId;
        SpeedLimitSourceSelector.SelectedValue = convoy.SpeedLimitSource;
        // Without a stored manual limit the box shows 90.
        ManualSpeedLimitTextBox.Text = convoy.ManualSpeedLimitKph?.ToString("F0", System.Globalization.CultureInfo.CurrentCulture) ?? "90";
        SetConvoyStatus(convoy.LeaderName is null
            ? "Noch kein Convoi-Führer festgelegt."
            : $"Convoi-Führung: {convoy.LeaderName}.", "PortalSecondaryBrush");
        // The effective speed names its source; with the leader as source and no value yet, the
        // text says the leader's cruise value is not available.
        EffectiveSpeedLimitText.Text = convoy.EffectiveSpeedLimitKph is { } speed
            ? $"Convoi-Geschwindigkeit: {speed:F0} km/h" +
              (convoy.SpeedLimitSource == "leader" ? " (Tempomat des Führers)" : " (manuelles Limit)")
            : convoy.SpeedLimitSource == "leader"
                ? "Tempomatwert des Führers noch nicht verfügbar."
                : "Convoi-Limit: --";
        _canManageConvoy = convoy.CanManage;
        _canTakeLead = convoy.CanTakeLead;
        // The editor panel shows when the user may either manage or take the lead; each control
        // then follows its own flag.
        ConvoyControls.Visibility = convoy.CanManage || convoy.CanTakeLead ? Visibility.Visible : Visibility.Collapsed;
        SaveConvoyButton.IsEnabled = convoy.CanManage;
        AddConvoyMemberButton.IsEnabled = convoy.CanManage;
        RemoveConvoyMemberButton.IsEnabled = convoy.CanManage;
        AddConvoyMemberSelector.IsEnabled = convoy.CanManage;
        ConvoyLeaderSelector.IsEnabled = convoy.CanManage;
        SpeedLimitSourceSelector.IsEnabled = convoy.CanManage;
        ConvoyMembersDataGrid.IsReadOnly = !convoy.CanManage;
        TakeLeadButton.Visibility = convoy.CanTakeLead ? Visibility.Visible : Visibility.Collapsed;
        // Must come after the save button update because it reads that button's enabled state.
        UpdateSpeedLimitInputState();
    }

    /// <summary>
    /// Only administrators get the selected driver copied into the editor; for others the save
    /// button stays disabled.
    /// </summary>
    private void DriversListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var isAdministrator = string.Equals(_driverCredential?.RoleName, "Administrator", StringComparison.OrdinalIgnoreCase);
        SaveDriverButton.IsEnabled = isAdministrator && DriversListBox.SelectedItem is PortalDriverResponse;
        if (!isAdministrator || DriversListBox.SelectedItem is not PortalDriverResponse driver)
            return;
        DriverNameEditTextBox.Text = driver.DisplayName;
        DriverActiveCheckBox.IsChecked = driver.IsActive;
    }

    private async void RefreshPortal_Click(object sender, RoutedEventArgs e) => await RefreshDriverStatusAsync();

    private async void RefreshTrips_Click(object sender, RoutedEventArgs e) => await RefreshTripsAsync();

    private async void RefreshTachographHistory_Click(object sender, RoutedEventArgs e)
        => await RefreshTachographHistoryAsync();

    /// <summary>
    /// The refresh button forces the reload and time factors even while a row is selected.
    /// </summary>
    private async void RefreshAdminTachograph_Click(object sender, RoutedEventArgs e)
        => await RefreshAdminTachographAsync(refreshTimeFactors: true, forceRefresh: true);

    /// <summary>
    /// A period change reloads only when the trip tab is active; other tabs read the period at
    /// their next load.
    /// </summary>
    private async void TripPeriodSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (IsLoaded && ClientTabs.SelectedItem == TripsTab)
            await RefreshTripsAsync();
    }

    /// <summary>
    /// Sends the edited name and active flag for the selected driver, then reloads the list; that
    /// reload is skipped if another portal call holds the gate.
    /// </summary>
    private async void SaveDriver_Click(object sender, RoutedEventArgs e)
    {
        if (_driverCredential is not { } credential
            || DriversListBox.SelectedItem is not PortalDriverResponse driver)
            return;
        SaveDriverButton.IsEnabled = false;
        try
        {
            // The name is sent as typed; only the status message trims it.
            await _telemetryUploadClient.UpdateAdminDriverAsync(
                credential.AccessToken,
                driver.DriverId,
                new UpdatePortalDriverRequest(DriverNameEditTextBox.Text, DriverActiveCheckBox.IsChecked == true));
            SetPortalStatus($"Profil von {DriverNameEditTextBox.Text.Trim()} gespeichert.");
            await RefreshDriverStatusAsync();
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException or TaskCanceledException)
        {
            SetPortalStatus("Fahrerprofil konnte nicht gespeichert werden: " + exception.Message, isError: true);
        }
        finally
        {
            // Re-enabled only for an administrator with a driver still selected.
            SaveDriverButton.IsEnabled = string.Equals(_driverCredential?.RoleName, "Administrator", StringComparison.OrdinalIgnoreCase)
                && DriversListBox.SelectedItem is PortalDriverResponse;
        }
    }

    /// <summary>
    /// Adds the picked driver locally as an active member; nothing reaches the server until the
    /// convoy is saved.
    /// </summary>
    private void AddConvoyMember_Click(object sender, RoutedEventArgs e)
    {
        var selectedDriver = AddConvoyMemberSelector.SelectedItem as PortalDriverResponse;
        if (selectedDriver is null
            && AddConvoyMemberSelector.SelectedValue is string selectedDriverId)
        {
            // Falls back to the selected value when no item object is selected, matching ids
            // case-insensitively.
            selectedDriver = _activePortalDrivers.FirstOrDefault(driver =>
                string.Equals(driver.DriverId, selectedDriverId, StringComparison.OrdinalIgnoreCase));
        }
        // Drivers already in the list are ignored, again comparing ids case-insensitively.
        if (selectedDriver is null || _convoyMembers.Any(member =>
            string.Equals(member.DriverId, selectedDriver.DriverId, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }
        _convoyMembers.Add(new ConvoyMemberRow(selectedDriver.DriverId, selectedDriver.DisplayName, true,
            selectedDriver.Status, selectedDriver.CurrentSpeedKph, selectedDriver.CruiseControlKph));
    }

    /// <summary>
    /// Local removal only; it takes effect with the next save.
    /// </summary>
    private void RemoveConvoyMember_Click(object sender, RoutedEventArgs e)
    {
        if (ConvoyMembersDataGrid.SelectedItem is ConvoyMemberRow member)
            _convoyMembers.Remove(member);
    }

    /// <summary>
    /// Validates and sends the whole convoy: leader, limit source, optional manual limit and every
    /// member with its active flag.
    /// </summary>
    private async void SaveConvoy_Click(object sender, RoutedEventArgs e)
    {
        if (_driverCredential is not { } credential
            || ConvoyLeaderSelector.SelectedValue is not string leaderDriverId
            || SpeedLimitSourceSelector.SelectedValue is not string speedLimitSource)
        {
            SetConvoyStatus("Bitte anmelden und Convoi-Führer sowie Limit-Quelle auswählen.", "PortalErrorBrush");
            return;
        }
        // Members are sent in grid order with their possibly edited active flags.
        var members = _convoyMembers.Select(member => new ConvoyMemberRequest(member.DriverId, member.IsActive)).ToArray();
        // The chosen leader must be one of the active members, compared case-insensitively.
        if (!members.Any(member => member.IsActive
            && string.Equals(member.DriverId, leaderDriverId, StringComparison.OrdinalIgnoreCase)))
        {
            SetConvoyStatus("Der Führer muss als aktives Convoi-Mitglied hinzugefügt werden. Wähle ihn unten aus und klicke auf „Fahrer aktivieren“.", "PortalErrorBrush");
            return;
        }

        double? manualSpeedLimit = null;
        // A manual limit must be a finite number from 30 to 130 km/h in the current culture, e.g.
        // 85 passes and 150 is rejected; with the leader as source no limit is sent.
        if (speedLimitSource == "manual")
        {
            if (!double.TryParse(ManualSpeedLimitTextBox.Text, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.CurrentCulture, out var parsedLimit) || !double.IsFinite(parsedLimit)
                || parsedLimit is < 30 or > 130)
            {
                SetConvoyStatus("Das manuelle Tempolimit muss zwischen 30 und 130 km/h liegen.", "PortalErrorBrush");
                return;
            }
            manualSpeedLimit = parsedLimit;
        }

        SaveConvoyButton.IsEnabled = false;
        try
        {
            await _telemetryUploadClient.SaveConvoyAsync(credential.AccessToken, new UpdateConvoyRequest(
                leaderDriverId, speedLimitSource, manualSpeedLimit, members));
            // Reloaded before the success message so grid and permission flags reflect the saved
            // state.
            await RefreshConvoyAsync();
            SetConvoyStatus("Convoi-Einstellungen gespeichert.", "PortalSuccessBrush");
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException or TaskCanceledException)
        {
            SetConvoyStatus("Convoi konnte nicht gespeichert werden: " + exception.Message, "PortalErrorBrush");
        }
        finally
        {
            // Restored from the permission the reload reported.
            SaveConvoyButton.IsEnabled = _canManageConvoy;
        }
    }

    /// <summary>
    /// Asks the server to make this user the leader, reloads, and restores the button from the new
    /// take-lead flag.
    /// </summary>
    private async void TakeLead_Click(object sender, RoutedEventArgs e)
    {
        if (_driverCredential is not { } credential)
        {
            return;
        }

        TakeLeadButton.IsEnabled = false;
        try
        {
            await _telemetryUploadClient.TakeOverConvoyLeadershipAsync(credential.AccessToken);
            await RefreshConvoyAsync();
            SetConvoyStatus($"Du führst den Convoi jetzt als {credential.DriverName}.", "PortalSuccessBrush");
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException or TaskCanceledException)
        {
            SetConvoyStatus("Führung konnte nicht übernommen werden: " + exception.Message, "PortalErrorBrush");
        }
        finally
        {
            TakeLeadButton.IsEnabled = _canTakeLead;
        }
    }

    private void SpeedLimitSource_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateSpeedLimitInputState();

    /// <summary>
    /// The manual limit box is editable only with the manual source selected and permission to
    /// save.
    /// </summary>
    private void UpdateSpeedLimitInputState()
        => ManualSpeedLimitTextBox.IsEnabled =
            SpeedLimitSourceSelector.SelectedValue as string == "manual" && SaveConvoyButton.IsEnabled;

    /// <summary>
    /// A resource reference rather than a fixed brush, so the colour follows the brush resource.
    /// </summary>
    private void SetPortalStatus(string message, bool isError = false)
    {
        PortalStatusText.Text = message;
        PortalStatusText.SetResourceReference(TextBlock.ForegroundProperty,
            isError ? "PortalErrorBrush" : "PortalMutedBrush");
    }

    private void SetConvoyStatus(string message, string brushResourceKey = "PortalSecondaryBrush")
    {
        ConvoyStatusText.Text = message;
        ConvoyStatusText.SetResourceReference(TextBlock.ForegroundProperty, brushResourceKey);
    }

    /// <summary>
    /// Each 500 ms tick reads telemetry once and either publishes the snapshot to overlay, tracker
    /// and live line, or publishes null to all three.
    /// </summary>
    private void RefreshTelemetry()
    {
        var result = _telemetryReader.Read();
        // A read error or any protocol version other than 11 is treated as no game.
        if (result.Error is not null || result.Snapshot is not { ProtocolVersion: Ets2TelemetryReader.ProtocolVersion } candidate)
        {
            _latestSnapshot = null;
            UpdateTachographLiveDetails(null);
            _overlayWindow?.UpdateSnapshot(null);
            _tachographTracker?.Update(null, DateTimeOffset.UtcNow);
            return;
        }

        // Age is Environment.TickCount64 minus the snapshot's stamp; older than 2500 ms, negative,
        // or a stopped game also counts as no data, e.g. a snapshot stamped 3000 ms ago is
        // dropped.
        var snapshotAge = Environment.TickCount64 - (long)candidate.UpdatedAtMilliseconds;
        if (snapshotAge < 0 || snapshotAge > 2500 || candidate.GameRunning == 0)
        {
            _latestSnapshot = null;
            UpdateTachographLiveDetails(null);
            _overlayWindow?.UpdateSnapshot(null);
            _tachographTracker?.Update(null, DateTimeOffset.UtcNow);
            return;
        }

        _latestSnapshot = candidate;
        UpdateTachographLiveDetails(candidate);
        _overlayWindow?.UpdateSnapshot(candidate);
        _tachographTracker?.Update(candidate, DateTimeOffset.UtcNow);

        // A newer delivery timestamp triggers an extra upload at once instead of waiting for the 5
        // s timer; the task is not awaited, and the upload gate drops it if an upload is already
        // running.
        if (candidate.JobDeliveredAtUtcMilliseconds > _lastJobDeliveredAtUtcMilliseconds)
        {
            _lastJobDeliveredAtUtcMilliseconds = candidate.JobDeliveredAtUtcMilliseconds;
            if (_telemetrySharingEnabled)
            {
                _ = UploadTelemetryAsync();
            }
        }
    }

    private void ToggleOverlay_Click(object sender, RoutedEventArgs e)
    {
        SetOverlayEnabled(_overlayWindow is null);
    }

    /// <summary>
    /// Saves the wish first, then opens or closes the overlay. Closing relies on the overlay's
    /// Closed handler to clear the field and labels; the labels are set directly only when no
    /// overlay existed.
    /// </summary>
    private void SetOverlayEnabled(bool isEnabled)
    {
        _overlayPreferences.OverlayEnabled = isEnabled;
        SavePreferences("Die Overlay-Einstellung konnte nicht gespeichert werden.");

        if (!isEnabled)
        {
            _overlayWindow?.Close();
            if (_overlayWindow is null)
            {
                ToggleOverlayButton.Content = "Overlay aktivieren";
                OverlayStatusText.Text = "Overlay ist ausgeschaltet.";
            }
            return;
        }

        if (_overlayWindow is not null)
        {
            return;
        }

        var overlay = new OverlayWindow();
        // The reference check keeps a late Closed from an older overlay from clearing a newer one.
        overlay.Closed += (_, _) =>
        {
            if (ReferenceEquals(_overlayWindow, overlay))
            {
                _overlayWindow = null;
                ToggleOverlayButton.Content = "Overlay aktivieren";
                OverlayStatusText.Text = "Overlay ist ausgeschaltet.";
            }
        };
        overlay.SetPosition(_overlayPreferences.Position);
        _overlayWindow = overlay;

        try
        {
            overlay.Show();
            ToggleOverlayButton.Content = "Overlay deaktivieren";
            OverlayStatusText.Text = "Overlay ist aktiviert.";
        }
        catch (InvalidOperationException exception)
        {
            // When the overlay cannot be shown, the setting is turned off and saved so the next
            // start does not retry it.
            _overlayWindow = null;
            _overlayPreferences.OverlayEnabled = false;
            SavePreferences("Die Overlay-Einstellung konnte nicht gespeichert werden.");
            ToggleOverlayButton.Content = "Overlay aktivieren";
            OverlayStatusText.Text = "Overlay konnte nicht gestartet werden.";
            MessageBox.Show(this, exception.Message, "Overlay konnte nicht gestartet werden",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Applies the registry change first and stores the preference only after it succeeded.
    /// </summary>
    private void StartWithWindows_Changed(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded || _suppressPreferenceChanges)
        {
            return;
        }

        var isEnabled = StartWithWindowsCheckBox.IsChecked == true;
        var previousValue = _overlayPreferences.StartWithWindows;
        try
        {
            ConfigureWindowsStartup(isEnabled);
            _overlayPreferences.StartWithWindows = isEnabled;
            SavePreferences("Die Client-Einstellungen konnten nicht gespeichert werden.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or System.Security.SecurityException or InvalidOperationException)
        {
            // The checkbox is reverted with the suppress flag raised so this handler does not run
            // again for the revert.
            _suppressPreferenceChanges = true;
            StartWithWindowsCheckBox.IsChecked = previousValue;
            _suppressPreferenceChanges = false;
            _overlayPreferences.StartWithWindows = previousValue;
            ShowPreferencesError("Die Windows-Autostart-Einstellung konnte nicht geändert werden.", exception);
        }
    }

    /// <summary>
    /// Writes or removes the per-user Run entry; the value is the quoted executable path plus
    /// --tray, which the constructor detects. Removing a missing value is no error because
    /// DeleteValue is told not to throw.
    /// </summary>
    private static void ConfigureWindowsStartup(bool isEnabled)
    {
        using var runKey = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true)
            ?? throw new InvalidOperationException("Der Windows-Autostart-Schlüssel konnte nicht geöffnet werden.");
        if (isEnabled)
        {
            var executablePath = Environment.ProcessPath
                ?? throw new InvalidOperationException("Der Pfad des Client-Programms konnte nicht ermittelt werden.");
            runKey.SetValue(ClientIdentity.RunValueName, $"\"{executablePath}\" --tray");
            return;
        }

        runKey.DeleteValue(ClientIdentity.RunValueName, false);
    }

    /// <summary>
    /// Writes the preferences file; IO and access errors become a warning, and the in-memory values
    /// stay as set.
    /// </summary>
    private void SavePreferences(string errorMessage)
    {
        try
        {
            _overlayPreferences.Save();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            ShowPreferencesError(errorMessage, exception);
        }
    }

    private void ShowPreferencesError(string message, Exception exception)
    {
        MessageBox.Show(this, message + "\n\n" + exception.Message,
            "Client-Einstellungen", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// Ignored before Loaded, when the constructor sets the selection; the Tag must name an
    /// OverlayPosition member. The overlay moves even if saving fails.
    /// </summary>
    private void OverlayPosition_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded || OverlayPositionSelector.SelectedValue is not string selectedValue
            || !Enum.TryParse<OverlayPosition>(selectedValue, out var position))
        {
            return;
        }

        _overlayPreferences.Position = position;
        _overlayWindow?.SetPosition(position);
        try
        {
            _overlayPreferences.Save();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, "Die Overlay-Position konnte nicht gespeichert werden.\n\n" + exception.Message,
                "Overlay-Einstellungen", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Browser sign-in with a loopback callback. The browser gets a random state, the base64url
    /// SHA-256 of a code verifier and the local port; the single callback must come from loopback
    /// with the same state, and its code is exchanged together with the verifier. The whole flow,
    /// exchange included, shares one three-minute timeout.
    /// </summary>
    private async void DiscordLogin_Click(object sender, RoutedEventArgs e)
    {
        if (_driverCredential is not null)
        {
            return;
        }

        DiscordLoginButton.IsEnabled = false;
        TelemetryStatusText.Text = "Warte auf die Discord-Anmeldung im Browser ...";

        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(3));
        // State and verifier are each 32 random bytes in base64url; the verifier never leaves this
        // process until the exchange.
        var clientState = CreateRandomBase64UrlValue();
        var codeVerifier = CreateRandomBase64UrlValue();
        var codeChallenge = CreateBase64UrlValue(SHA256.HashData(Encoding.UTF8.GetBytes(codeVerifier)));
        // Port 0 lets the operating system pick a free loopback port, read back after Start.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        try
        {
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var loginUrl = new Uri(PortalAddress.Resolve("https://telemetrie.portal.example/"), "auth/discord/login").AbsoluteUri +
                $"?clientState={Uri.EscapeDataString(clientState)}" +
                $"&codeChallenge={Uri.EscapeDataString(codeChallenge)}" +
                $"&callbackPort={port}" +
            $"&clientChannel={(ClientIdentity.IsBeta ? "beta" : "stable")}";
            // Opened through the shell so the default browser handles the URL.
            if (Process.Start(new ProcessStartInfo(loginUrl) { UseShellExecute = true }) is null)
            {
                throw new InvalidOperationException("Der Browser konnte nicht gestartet werden.");
            }

            // Only one connection is accepted; whatever it sends must be the callback.
            using var callbackClient = await listener.AcceptTcpClientAsync(timeout.Token);
            if (callbackClient.Client.RemoteEndPoint is not IPEndPoint remoteEndPoint
                || !IPAddress.IsLoopback(remoteEndPoint.Address))
            {
                throw new InvalidDataException("Der Discord-Callback kam nicht von diesem Computer.");
            }

            using var networkStream = callbackClient.GetStream();
            var callback = await ReadDiscordCallbackAsync(networkStream, clientState, timeout.Token);
            // The browser receives its closing page before the result is judged, so it also gets
            // an answer for failures and cancellations.
            await WriteDiscordCallbackResponseAsync(networkStream, timeout.Token);
            // A non-success result or a missing code maps known result strings to messages and
            // ends without a credential.
            if (callback.Result != "success" || string.IsNullOrWhiteSpace(callback.Code))
            {
                TelemetryStatusText.Text = callback.Result switch
                {
                    "cancelled" => "Discord-Anmeldung wurde abgebrochen.",
                    "role_required" => "Dein Discord-Konto benötigt eine Firmen-, Gast- oder Administratorrolle.",
                    "beta_access_required" => "Dein Konto ist noch nicht für den Beta-Client freigeschaltet. Bitte zuerst mit dem Stable-Client anmelden und einen Administrator um die Freischaltung bitten.",
                    "account_disabled" => "Dieses Discord-Konto wurde durch einen Administrator deaktiviert.",
                    "configuration_required" => "Discord ist auf dem Server noch nicht eingerichtet. Bitte wende dich an einen Administrator.",
                    "server_error" => "Die Anmeldung konnte serverseitig nicht gespeichert werden.",
                    _ => "Discord-Anmeldung fehlgeschlagen. Bitte versuche es erneut."
                };
                return;
            }

            TelemetryStatusText.Text = "Discord-Rolle wird geprüft ...";
            var login = await _telemetryUploadClient.ExchangeDiscordLoginCodeAsync(
                callback.Code, codeVerifier, timeout.Token);
            // All three fields must be present; an incomplete reply is raised as JsonException so
            // the shared catch reports it.
            if (string.IsNullOrWhiteSpace(login.AccessToken) || string.IsNullOrWhiteSpace(login.DriverName)
                || string.IsNullOrWhiteSpace(login.RoleName))
            {
                throw new JsonException("Der Server hat ungültige Discord-Anmeldedaten gesendet.");
            }

            // Saved to disk before it is kept in memory, so a save failure leaves the client
            // signed out.
            var driverCredential = new DriverCredential(login.AccessToken, login.DriverName, login.RoleName);
            DriverCredentialStore.Save(driverCredential);
            _driverCredential = driverCredential;
            // Sharing stays off after sign-in until the user ticks consent.
            TelemetryStatusText.Text = $"Angemeldet als {driverCredential.DriverName} ({login.RoleName}). Übertragung ist ausgeschaltet.";
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException
            or SocketException or Win32Exception or FormatException or JsonException
            or OperationCanceledException or UnauthorizedAccessException or InvalidOperationException
            or InvalidDataException or CryptographicException)
        {
            TelemetryStatusText.Text = "Discord-Anmeldung fehlgeschlagen: " + exception.Message;
        }
        finally
        {
            // Stops the listener on every path, refreshes the controls, and loads data when a
            // credential exists: factors, own trips and history in beta, drivers and convoy
            // otherwise.
            listener.Stop();
            UpdateDriverCredentialUi();
            if (_driverCredential is not null)
            {
                if (ClientIdentity.IsBeta)
                {
                    await RefreshTachographTimeFactorsAsync();
                    await RefreshTripsAsync();
                    await RefreshTachographHistoryAsync();
                }
                else
                {
                    await RefreshDriverStatusAsync();
                    await RefreshConvoyAsync();
                }
            }
        }
    }

    /// <summary>
    /// Parses a minimal HTTP GET from the callback connection and returns its result and code only
    /// when the state matches.
    /// </summary>
    private static async Task<DiscordClientCallback> ReadDiscordCallbackAsync(
        NetworkStream stream, string expectedState, CancellationToken cancellationToken)
    {
        // Split into at most three parts so the version token stays whole; empty entries are
        // dropped.
        var requestLine = (await ReadLimitedHttpLineAsync(stream, 8192, cancellationToken))
            ?.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        // The request line must be "GET target HTTP/1.x" with a target starting with exactly one
        // slash.
        if (requestLine is not { Length: 3 } || requestLine[0] != "GET"
            || !requestLine[2].StartsWith("HTTP/1.", StringComparison.Ordinal)
            || !requestLine[1].StartsWith("/", StringComparison.Ordinal) || requestLine[1].StartsWith("//", StringComparison.Ordinal))
        {
            throw new InvalidDataException("Der Discord-Callback war ungültig.");
        }

        var callbackUri = new Uri("http://127.0.0.1" + requestLine[1], UriKind.Absolute);
        // AbsolutePath excludes the query, so "/discord-callback/?state=..." passes and any other
        // path is refused.
        if (callbackUri.AbsolutePath != "/discord-callback/")
        {
            throw new InvalidDataException("Der Discord-Callback-Pfad war ungültig.");
        }

        // Headers are read and discarded up to the blank line: at most 32 lines including the
        // blank one, 16384 bytes in total, each line itself capped at 8192 bytes.
        var headerBytes = 0;
        var headersComplete = false;
        for (var index = 0; index < 32; index++)
        {
            var headerLine = await ReadLimitedHttpLineAsync(stream, 8192, cancellationToken);
            if (headerLine is null)
            {
                throw new InvalidDataException("Der Discord-Callback wurde vorzeitig beendet.");
            }

            headerBytes += headerLine.Length;
            if (headerBytes > 16384)
            {
                throw new InvalidDataException("Der Discord-Callback enthielt zu viele Headerdaten.");
            }
            if (headerLine.Length == 0)
            {
                headersComplete = true;
                break;
            }
        }
        if (!headersComplete)
        {
            throw new InvalidDataException("Der Discord-Callback enthielt zu viele HTTP-Header.");
        }

        // The state is compared in constant time; a missing or different state rejects the
        // callback before result or code are read.
        var query = ParseDiscordCallbackQuery(callbackUri.Query);
        if (!query.TryGetValue("state", out var receivedState) || !FixedTimeEquals(expectedState, receivedState))
        {
            throw new InvalidDataException("Der Discord-Callback konnte nicht authentifiziert werden.");
        }

        // A missing result becomes empty, which the caller treats as failure.
        query.TryGetValue("result", out var result);
        query.TryGetValue("code", out var code);
        return new DiscordClientCallback(result ?? string.Empty, code);
    }

    /// <summary>
    /// Reads one byte at a time so nothing past the line end is consumed. Returns the line as ASCII
    /// without CR and LF, null when the stream ends before any byte, or the partial line when it
    /// ends mid-line. Up to maximumBytes bytes are allowed before LF; one more throws.
    /// </summary>
    private static async Task<string?> ReadLimitedHttpLineAsync(
        Stream stream, int maximumBytes, CancellationToken cancellationToken)
    {
        using var line = new MemoryStream();
        var buffer = new byte[1];
        while (line.Length <= maximumBytes)
        {
            if (await stream.ReadAsync(buffer, cancellationToken) == 0)
            {
                return line.Length == 0 ? null : Encoding.ASCII.GetString(line.ToArray());
            }
            if (buffer[0] == '\n')
            {
                var bytes = line.ToArray();
                var end = bytes.Length > 0 && bytes[^1] == '\r' ? bytes.Length - 1 : bytes.Length;
                return Encoding.ASCII.GetString(bytes, 0, end);
            }
            line.WriteByte(buffer[0]);
        }

        throw new InvalidDataException("Der Discord-Callback enthielt eine zu lange HTTP-Zeile.");
    }

    /// <summary>
    /// Splits the query into name and value pairs; a pair without "=" gets an empty value, and "+"
    /// in a value becomes a space before unescaping, so an encoded %2B stays "+". Keys are
    /// case-sensitive, and a repeated key throws, e.g. "?state=a&amp;state=b" is rejected.
    /// </summary>
    private static Dictionary<string, string> ParseDiscordCallbackQuery(string queryString)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in queryString.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var separatorIndex = pair.IndexOf('=');
            var key = Uri.UnescapeDataString(separatorIndex < 0 ? pair : pair[..separatorIndex]);
            var value = Uri.UnescapeDataString((separatorIndex < 0 ? string.Empty : pair[(separatorIndex + 1)..])
                .Replace('+', ' '));
            if (!values.TryAdd(key, value))
            {
                throw new InvalidDataException("Der Discord-Callback enthielt doppelte Parameter.");
            }
        }

        return values;
    }

    /// <summary>
    /// Compares UTF-8 bytes in constant time when the lengths match; different lengths return false
    /// at once.
    /// </summary>
    private static bool FixedTimeEquals(string expected, string actual)
    {
        var expectedBytes = Encoding.UTF8.GetBytes(expected);
        var actualBytes = Encoding.UTF8.GetBytes(actual);
        return expectedBytes.Length == actualBytes.Length
            && CryptographicOperations.FixedTimeEquals(expectedBytes, actualBytes);
    }

    /// <summary>
    /// 32 random bytes give 44 base64 characters with one "=" pad; removing it leaves 43 URL-safe
    /// characters.
    /// </summary>
    private static string CreateRandomBase64UrlValue()
        => CreateBase64UrlValue(RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// Base64url without padding: "+" becomes "-" and "/" becomes "_".
    /// </summary>
    private static string CreateBase64UrlValue(byte[] bytes)
        => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Result string and optional code taken from the callback query.
    /// </summary>
    private sealed record DiscordClientCallback(string Result, string? Code);

    private sealed class ConvoyMemberRow(string driverId, string displayName, bool isActive, string status,
        double? currentSpeedKph, double? cruiseControlKph)
    {
        public string DriverId { get; } = driverId;

        public string DisplayName { get; } = displayName;

        public bool IsActive { get; set; } = isActive;

        public string Status { get; } = status;

        public double? CurrentSpeedKph { get; } = currentSpeedKph;

        public double? CruiseControlKph { get; } = cruiseControlKph;
    }

    /// <summary>
    /// Writes a small HTML page with Connection: close. Content-Length is the UTF-8 byte count of
    /// the body, not its character count, since "ß" takes two bytes.
    /// </summary>
    private static async Task WriteDiscordCallbackResponseAsync(NetworkStream stream, CancellationToken cancellationToken)
    {
        var bodyBytes = Encoding.UTF8.GetBytes(
            "<!doctype html><html lang=\"de\"><meta charset=\"utf-8\">" +
            "<title>QUASAREL Pulse</title>" +
            "<body><p>Der Discord-Vorgang ist beendet. Du kannst dieses Fenster schließen.</p></body></html>");
        var headerBytes = Encoding.ASCII.GetBytes(
            $"HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {bodyBytes.Length}\r\n" +
            "Connection: close\r\nX-Content-Type-Options: nosniff\r\n\r\n");
        await stream.WriteAsync(headerBytes, cancellationToken);
        await stream.WriteAsync(bodyBytes, cancellationToken);
        await stream.FlushAsync(cancellationToken);
    }

    /// <summary>
    /// Pairs with a one-time code; the credential gets no role name, so no admin feature opens. The
    /// controls for this path are hidden by the constructor.
    /// </summary>
    private async void PairDriver_Click(object sender, RoutedEventArgs e)
    {
        var driverCode = DriverCodeTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(driverCode))
        {
            TelemetryStatusText.Text = "Gib zuerst den einmaligen Fahrercode ein.";
            return;
        }

        PairDriverButton.IsEnabled = false;
        DriverCodeTextBox.IsEnabled = false;
        TelemetryStatusText.Text = "Fahrercode wird geprüft ...";
        try
        {
            var response = await _telemetryUploadClient.PairAsync(driverCode);
            if (string.IsNullOrWhiteSpace(response.AccessToken) || string.IsNullOrWhiteSpace(response.DriverName))
            {
                throw new JsonException("Der Server hat ungültige Fahrerdaten gesendet.");
            }

            var driverCredential = new DriverCredential(response.AccessToken, response.DriverName, null);
            DriverCredentialStore.Save(driverCredential);
            _driverCredential = driverCredential;
            DriverCodeTextBox.Clear();
            TelemetryStatusText.Text = $"Gekoppelt als {driverCredential.DriverName}. Übertragung ist ausgeschaltet.";
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException
            or UnauthorizedAccessException or InvalidDataException or CryptographicException
            or JsonException or TaskCanceledException)
        {
            TelemetryStatusText.Text = "Kopplung fehlgeschlagen: " + exception.Message;
        }
        finally
        {
            UpdateDriverCredentialUi();
        }
    }

    /// <summary>
    /// Handles both Checked and Unchecked. Ticking without a credential is undone through
    /// SetTelemetryConsent; ticking with one saves the choice, starts the timer and uploads at
    /// once; unticking saves, stops the timer and asks the server to drop the current status.
    /// </summary>
    private async void TelemetryConsent_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppressConsentChanged)
        {
            return;
        }

        if (TelemetryConsentCheckBox.IsChecked == true)
        {
            if (_driverCredential is null)
            {
                SetTelemetryConsent(false);
                TelemetryStatusText.Text = "Melde dich zuerst mit Discord an.";
                return;
            }

            // Saved before the timer starts, so a restart resumes sharing even if this first
            // upload fails.
            _overlayPreferences.TelemetrySharingEnabled = true;
            SavePreferences("Die Übertragungseinstellung konnte nicht gespeichert werden.");
            _telemetrySharingEnabled = true;
            _telemetryUploadTimer.Start();
            UpdateDriverCredentialUi();
            await UploadTelemetryAsync();
            return;
        }

        _overlayPreferences.TelemetrySharingEnabled = false;
        SavePreferences("Die Übertragungseinstellung konnte nicht gespeichert werden.");
        _telemetrySharingEnabled = false;
        _telemetryUploadTimer.Stop();
        // The server status is only cleared with a credential; the clear waits for any running
        // upload.
        if (_driverCredential is not null)
        {
            TelemetryStatusText.Text = "Freigabe beendet; Serverstatus wird gelöscht ...";
            await TryClearTelemetryStatusAsync();
        }
        UpdateDriverCredentialUi();
    }

    /// <summary>
    /// Timer-driven upload; overlapping ticks are dropped by the telemetry gate.
    /// </summary>
    private async void TelemetryUploadTimer_Tick(object? sender, EventArgs e) => await UploadTelemetryAsync();

    /// <summary>
    /// One upload, skipped when sharing is off, no credential exists or another telemetry operation
    /// holds the gate.
    /// </summary>
    private async Task UploadTelemetryAsync()
    {
        var credential = _driverCredential;
        if (!_telemetrySharingEnabled || credential is null || !await _telemetryOperationGate.WaitAsync(0))
        {
            return;
        }

        try
        {
            // Checked again inside the gate, since sharing or the credential may have changed; a
            // different credential object means a sign-out or new sign-in happened.
            if (!_telemetrySharingEnabled || !ReferenceEquals(credential, _driverCredential))
            {
                return;
            }

            // Needs protocol 11, a running game, game id 1 or 2, and an age from 0 to 2500 ms; a
            // missing snapshot gets age long.MaxValue and fails.
            var result = _telemetryReader.Read();
            var snapshotAge = result.Snapshot is { } snapshot
                ? Environment.TickCount64 - (long)snapshot.UpdatedAtMilliseconds
                : long.MaxValue;
            if (result.Snapshot is not { ProtocolVersion: Ets2TelemetryReader.ProtocolVersion } telemetrySnapshot
                || telemetrySnapshot.GameRunning == 0
                || telemetrySnapshot.GameId is not (>= 1 and <= 2)
                || snapshotAge < 0
                || snapshotAge > 2500)
            {
                TelemetryStatusText.Text = result.Error is null
                    ? $"Angemeldet als {credential.DriverName}; keine Telemetrie ohne ETS2 oder ATS."
                    : "Keine aktuelle Spieltelemetrie: " + result.Error;
                ClearTelemetryButton.Visibility = Visibility.Collapsed;
                return;
            }

            await _telemetryUploadClient.UploadAsync(credential.AccessToken, result.Snapshot.Value);
            // In the beta build every day the tracker returns for syncing follows the snapshot,
            // with a missing break list sent as an empty array.
            if (ClientIdentity.IsBeta && _tachographTracker is not null)
            {
                var tachographDays = _tachographTracker.GetSyncRecords().Select(day =>
                    new DriverTachographDayRequest(day.DutyDate, day.DrivingSeconds, day.AvailabilitySeconds,
                        day.BreakSeconds, day.UpdatedAtUtc, day.BreakEvents ?? Array.Empty<TachographBreakEvent>(),
                        day.DrivingSinceLastBreakSeconds, day.FirstSplitBreakTaken, day.TruckPlate)).ToArray();
                await _telemetryUploadClient.SyncDriverTachographAsync(credential.AccessToken, tachographDays);
            }
            TelemetryStatusText.Text = $"Übertragung aktiv: {credential.DriverName}.";
            ClearTelemetryButton.Visibility = Visibility.Collapsed;
        }
        catch (HttpRequestException exception) when (exception.StatusCode == HttpStatusCode.Unauthorized)
        {
            // A 401 means the session is gone: sharing is switched off in memory, timer and
            // preferences, and the stored credential is removed. This filtered catch comes first,
            // so other HTTP errors fall to the next one.
            _telemetrySharingEnabled = false;
            _telemetryUploadTimer.Stop();
            _overlayPreferences.TelemetrySharingEnabled = false;
            SavePreferences("Die Übertragungseinstellung konnte nicht gespeichert werden.");
            SetTelemetryConsent(false);
            ClearTelemetryButton.Visibility = Visibility.Collapsed;
            ForgetDriverCredential("Die Discord-Sitzung ist nicht mehr gültig. Bitte melde dich erneut an.");
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            // Other failures keep sharing on and reveal the button for clearing the server status
            // by hand.
            TelemetryStatusText.Text = "Telemetrieübertragung fehlgeschlagen: " + exception.Message;
            ClearTelemetryButton.Visibility = Visibility.Visible;
        }
        finally
        {
            _telemetryOperationGate.Release();
        }
    }

    /// <summary>
    /// Asks the server to drop the current status. Returns true when done or when no credential
    /// exists, false on failure. It waits for the gate, so it runs after any in-flight upload
    /// rather than beside it.
    /// </summary>
    private async Task<bool> TryClearTelemetryStatusAsync()
    {
        var credential = _driverCredential;
        if (credential is null)
        {
            return true;
        }

        await _telemetryOperationGate.WaitAsync();
        try
        {
            await _telemetryUploadClient.ClearCurrentStatusAsync(credential.AccessToken);
            TelemetryStatusText.Text = _telemetrySharingEnabled
                ? $"Gekoppelt als {credential.DriverName}; Serverstatus gelöscht."
                : "Freigabe beendet; Serverstatus gelöscht.";
            ClearTelemetryButton.Visibility = Visibility.Collapsed;
            return true;
        }
        catch (HttpRequestException exception) when (exception.StatusCode == HttpStatusCode.Unauthorized)
        {
            _telemetrySharingEnabled = false;
            _telemetryUploadTimer.Stop();
            SetTelemetryConsent(false);
            ForgetDriverCredential("Die Discord-Sitzung ist nicht mehr gültig. Lokale Anmeldedaten wurden entfernt.");
            return false;
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            TelemetryStatusText.Text = "Serverstatus konnte nicht gelöscht werden: " + exception.Message;
            ClearTelemetryButton.Visibility = Visibility.Visible;
            return false;
        }
        finally
        {
            _telemetryOperationGate.Release();
        }
    }

    /// <summary>
    /// Manual clear, offered after an upload or clear failure revealed the button.
    /// </summary>
    private async void ClearTelemetry_Click(object sender, RoutedEventArgs e) => await TryClearTelemetryStatusAsync();

    /// <summary>
    /// Sign-out after confirmation: sharing is stopped and saved first, then the server session is
    /// cleared under the telemetry gate, and only then are the in-memory and stored credential
    /// removed.
    /// </summary>
    private async void RevokeDriver_Click(object sender, RoutedEventArgs e)
    {
        if (_driverCredential is not { } credential)
        {
            return;
        }

        if (MessageBox.Show(
            this,
            "Du wirst auf diesem Gerät von Discord abgemeldet. Das Fahrerprofil bleibt bestehen. Der Serverstatus wird gelöscht und offene Touren werden als nicht bestätigt beendet. Fortfahren?",
            "Discord abmelden",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        _telemetrySharingEnabled = false;
        _telemetryUploadTimer.Stop();
        _overlayPreferences.TelemetrySharingEnabled = false;
        SavePreferences("Die Übertragungseinstellung konnte nicht gespeichert werden.");
        SetTelemetryConsent(false);
        UpdateDriverCredentialUi();

        try
        {
            await _telemetryOperationGate.WaitAsync();
            try
            {
                await _telemetryUploadClient.ClearDriverSessionAsync(credential.AccessToken);
            }
            finally
            {
                _telemetryOperationGate.Release();
            }

            // The credential is dropped in memory even if deleting the file fails; the message
            // then says the local data stayed.
            _driverCredential = null;
            try
            {
                DriverCredentialStore.Delete();
                TelemetryStatusText.Text = "Discord wurde abgemeldet. Beim nächsten Login werden die aktuellen Rollen neu geprüft.";
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                TelemetryStatusText.Text = "Zugriff wurde widerrufen, aber die lokale Kopplung konnte nicht gelöscht werden: " + exception.Message;
            }
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            // A 401 means the server already dropped the session, so local data is removed as
            // after a success; other errors keep the credential so sign-out can be retried.
            if (exception is HttpRequestException { StatusCode: HttpStatusCode.Unauthorized })
            {
                ForgetDriverCredential("Die Kopplung war bereits ungültig. Lokale Fahrerdaten wurden entfernt.");
                return;
            }
            TelemetryStatusText.Text = "Kopplung konnte nicht widerrufen werden: " + exception.Message;
        }
        finally
        {
            UpdateDriverCredentialUi();
        }
    }

    /// <summary>
    /// Derives every credential-dependent control from the credential and the sharing flag: sign-in
    /// controls are locked while signed in or sharing, admin tabs and editors show only for
    /// administrators, and the minute factor timer runs only in beta when signed in.
    /// </summary>
    private void UpdateDriverCredentialUi()
    {
        var isPaired = _driverCredential is not null;
        var isAdministrator = string.Equals(_driverCredential?.RoleName, "Administrator", StringComparison.OrdinalIgnoreCase);
        PairDriverButton.IsEnabled = !isPaired && !_telemetrySharingEnabled;
        DriverCodeTextBox.IsEnabled = !isPaired && !_telemetrySharingEnabled;
        DiscordLoginButton.IsEnabled = !isPaired && !_telemetrySharingEnabled;
        TelemetryConsentCheckBox.IsEnabled = isPaired;
        RevokeDriverButton.IsEnabled = isPaired;
        SaveDriverButton.IsEnabled = false;
        AdminDriverEditor.Visibility = isAdministrator ? Visibility.Visible : Visibility.Collapsed;
        AdminTachographTab.Visibility = isAdministrator ? Visibility.Visible : Visibility.Collapsed;
        AdminWebhookTab.Visibility = isAdministrator ? Visibility.Visible : Visibility.Collapsed;
        RefreshTachographWebhookSettingsButton.IsEnabled = isAdministrator;
        SaveTachographWebhookSettingsButton.IsEnabled = isAdministrator;
        if (ClientIdentity.IsBeta && isPaired)
        {
            _tachographSettingsTimer.Start();
        }
        else
        {
            _tachographSettingsTimer.Stop();
        }
        // A tab that just became hidden is left for the build's main tab.
        if (!isAdministrator && (ClientTabs.SelectedItem == AdminTachographTab || ClientTabs.SelectedItem == AdminWebhookTab))
        {
            ClientTabs.SelectedItem = ClientIdentity.IsBeta ? TachographTab : DriverTab;
        }
        // Administrators get the convoy editor unlocked without waiting for a convoy state; this
        // block and the next never both run, because an administrator always has a credential.
        if (isAdministrator)
        {
            _canManageConvoy = true;
            ConvoyControls.Visibility = Visibility.Visible;
            ConvoyLeaderSelector.IsEnabled = true;
            SpeedLimitSourceSelector.IsEnabled = true;
            ManualSpeedLimitTextBox.IsEnabled = true;
            AddConvoyMemberSelector.IsEnabled = true;
            AddConvoyMemberButton.IsEnabled = true;
            RemoveConvoyMemberButton.IsEnabled = true;
            SaveConvoyButton.IsEnabled = true;
            ConvoyMembersDataGrid.IsReadOnly = false;
        }
        // Signed out: every convoy control is locked and both permission flags are cleared.
        if (!isPaired)
        {
            _canManageConvoy = false;
            _canTakeLead = false;
            ConvoyControls.Visibility = Visibility.Collapsed;
            ConvoyMembersDataGrid.IsReadOnly = true;
            ConvoyLeaderSelector.IsEnabled = false;
            SpeedLimitSourceSelector.IsEnabled = false;
            AddConvoyMemberSelector.IsEnabled = false;
            AddConvoyMemberButton.IsEnabled = false;
            RemoveConvoyMemberButton.IsEnabled = false;
            SaveConvoyButton.IsEnabled = false;
            TakeLeadButton.Visibility = Visibility.Collapsed;
            UpdateSpeedLimitInputState();
        }
    }

    /// <summary>
    /// Sets the checkbox without running TelemetryConsent_Changed.
    /// </summary>
    private void SetTelemetryConsent(bool isEnabled)
    {
        _suppressConsentChanged = true;
        TelemetryConsentCheckBox.IsChecked = isEnabled;
        _suppressConsentChanged = false;
    }

    /// <summary>
    /// Drops the credential, saves sharing as off and deletes the stored file, adding the delete
    /// error to the status on failure; the in-memory sharing flag and the upload timer are not
    /// touched here.
    /// </summary>
    private void ForgetDriverCredential(string status)
    {
        _driverCredential = null;
        _overlayPreferences.TelemetrySharingEnabled = false;
        SavePreferences("Die Übertragungseinstellung konnte nicht gespeichert werden.");
        try
        {
            DriverCredentialStore.Delete();
            TelemetryStatusText.Text = status;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            TelemetryStatusText.Text = status + " Die lokale Token-Datei konnte nicht gelöscht werden: " + exception.Message;
        }
        UpdateDriverCredentialUi();
    }

    /// <summary>
    /// The title-bar close only hides to the tray unless one of the exit paths set _allowClose.
    /// </summary>
    private void MainWindow_Closing(object? sender, CancelEventArgs e)
    {
        if (_allowClose)
        {
            return;
        }

        e.Cancel = true;
        HideToTray();
    }

    /// <summary>
    /// Hides and removes the taskbar button; a minimized state is reset to normal so the next Show
    /// restores a normal window, and the StateChanged this raises does nothing for Normal.
    /// </summary>
    private void HideToTray()
    {
        ShowInTaskbar = false;
        Hide();
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }
    }

    /// <summary>
    /// Restores the window from the tray, then checks for updates without auto-install and reloads
    /// the selected tab; ignored once an exit has begun.
    /// </summary>
    private async void ShowClientWindow()
    {
        if (_isClosing || _allowClose)
        {
            return;
        }

        ShowInTaskbar = true;
        WindowState = WindowState.Normal;
        if (!IsVisible)
        {
            Show();
        }
        Activate();
        await CheckForUpdatesAsync();
        await RefreshSelectedPortalTabAsync();
    }

    /// <summary>
    /// Real exit: stops uploads, tries to clear the server status, warns if that failed, then
    /// allows the close; _isClosing blocks a second click and reopening during the awaited clear.
    /// </summary>
    private async void TrayExit_Click(object? sender, EventArgs e)
    {
        if (_isClosing)
        {
            return;
        }

        _isClosing = true;
        // Stopping the timer and the flag first means no upload tick can start after the clear
        // below.
        _telemetryUploadTimer.Stop();
        _telemetrySharingEnabled = false;
        if (_driverCredential is not null)
        {
            var cleared = await TryClearTelemetryStatusAsync();
            if (!cleared)
            {
                MessageBox.Show(
                    "Der Client wird geschlossen, obwohl der Serverstatus nicht gelöscht werden konnte. Bitte öffne den Client erneut und nutze 'Serverstatus löschen', sobald die Verbindung wieder verfügbar ist.",
                    "Serverstatus noch vorhanden",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }
        _allowClose = true;
        Close();
    }
    /// <summary>
    /// Lets a Windows logoff or shutdown close the window instead of hiding it; no server clear is
    /// attempted on this path.
    /// </summary>
    private void SystemEvents_SessionEnding(object? sender, SessionEndingEventArgs e)
    {
        _allowClose = true;
    }

    private async void CheckForUpdates_Click(object sender, RoutedEventArgs e) => await CheckForUpdatesAsync();

    /// <summary>
    /// Asks the update service, shows its message and notes, remembers a found update for the
    /// install button and opens the expander when one exists; only the startup call passes
    /// installAutomatically.
    /// </summary>
    private async Task CheckForUpdatesAsync(bool installAutomatically = false)
    {
        CheckForUpdatesButton.IsEnabled = false;
        UpdateStatusText.Text = "Suche nach Updates ...";
        UpdateDetailsText.Text = string.Empty;
        try
        {
            var result = await _updateService.CheckForUpdatesAsync();
            _availableUpdate = result.Update;
            UpdateStatusText.Text = result.Message;
            UpdateDetailsText.Text = result.Update?.ReleaseNotes ?? string.Empty;
            InstallUpdateButton.Visibility = result.Update is null ? Visibility.Collapsed : Visibility.Visible;
            UpdateExpander.IsExpanded = result.Update is not null;
            if (installAutomatically && result.Update is { } update)
            {
                await InstallUpdateAsync(update);
            }
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or InvalidDataException
            or JsonException or TaskCanceledException or UnauthorizedAccessException)
        {
            // A failed check forgets any earlier found update and hides the install button.
            _availableUpdate = null;
            UpdateStatusText.Text = "Update-Prüfung fehlgeschlagen";
            UpdateDetailsText.Text = exception.Message;
            InstallUpdateButton.Visibility = Visibility.Collapsed;
        }
        finally
        {
            CheckForUpdatesButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Installs the update remembered by the last check; does nothing when none is known.
    /// </summary>
    private async void InstallUpdate_Click(object sender, RoutedEventArgs e)
    {
        if (_availableUpdate is { } update)
        {
            await InstallUpdateAsync(update);
        }
    }

    /// <summary>
    /// Downloads and verifies the package with percent progress, extracts it, starts the installer
    /// script in an elevated hidden PowerShell with this process id, then shuts the application
    /// down.
    /// </summary>
    private async Task InstallUpdateAsync(UpdateManifest update)
    {
        CheckForUpdatesButton.IsEnabled = false;
        InstallUpdateButton.IsEnabled = false;
        try
        {
            UpdateStatusText.Text = "Update wird heruntergeladen ...";
            // Progress<int> is created on the UI thread, so its callback runs there and may set
            // the text.
            var progress = new Progress<int>(percent => UpdateStatusText.Text = $"Update wird heruntergeladen: {percent}%");
            var archivePath = await _updateService.DownloadAndVerifyAsync(update, progress);
            UpdateStatusText.Text = "Paket geprüft; Installer wird gestartet ...";

            var installerDirectory = _updateService.ExtractInstaller(archivePath, update.Version);
            var installerPath = Path.Combine(installerDirectory, "UpdateAndInstall.ps1");
            // The runas verb needs UseShellExecute; declining the elevation prompt makes
            // Process.Start throw Win32Exception, which the catch reports.
            var startInfo = new ProcessStartInfo
            {
                FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe"),
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = installerDirectory,
                ArgumentList =
                {
                    "-NoProfile",
                    "-WindowStyle",
                    "Hidden",
                    "-ExecutionPolicy",
                    "Bypass",
                    "-File",
                    installerPath,
                    "-PackageDirectory",
                    installerDirectory,
                    "-ClientProcessId",
                    Environment.ProcessId.ToString()
                }
            };

            if (Process.Start(startInfo) is null)
            {
                throw new InvalidOperationException("Der Update-Installer konnte nicht gestartet werden.");
            }

            // Set before Shutdown so Closing does not cancel it.
            _allowClose = true;
            Application.Current.Shutdown();
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or InvalidDataException
            or JsonException or TaskCanceledException or UnauthorizedAccessException or Win32Exception or InvalidOperationException)
        {
            // Failures re-enable the install button for another attempt; the check button is
            // re-enabled in every case.
            UpdateStatusText.Text = "Update konnte nicht installiert werden";
            UpdateDetailsText.Text = exception.Message;
            InstallUpdateButton.IsEnabled = true;
        }
        finally
        {
            CheckForUpdatesButton.IsEnabled = true;
        }
    }
}
