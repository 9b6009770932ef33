/*
 * Drives the agent's main window. A 500 ms timer reads game telemetry and feeds the overlay. A
 * separate 5 s timer uploads the latest snapshot, but only while the consent box is ticked and a
 * driver credential is paired. Pairing exchanges a one-time driver code for a credential that is
 * saved and held in _driverCredential, which the upload, clear, revoke and close paths all read.
 * Their server calls share the single-slot _telemetryOperationGate, and a 401 on any of them drops
 * the credential locally. Closing waits for an attempt to clear the server status, and the update
 * flow hands off to an elevated PowerShell installer before shutting down.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;

namespace Quasarel.Telemetry.Agent;

public partial class MainWindow : Window
{
    private readonly Ets2TelemetryReader _telemetryReader = new();
    private readonly ClientUpdateService _updateService = new();
    private readonly TelemetryUploadClient _telemetryUploadClient = new();
    /// <summary>
    /// Single-permit gate shared by upload, clear and revoke so their server calls never overlap;
    /// uploads try it with a zero timeout and skip when it is busy, while clear and revoke wait for
    /// it.
    /// </summary>
    private readonly SemaphoreSlim _telemetryOperationGate = new(1, 1);
    /// <summary>
    /// Ticks every 500 ms for the whole window lifetime and only refreshes the overlay; it never
    /// uploads.
    /// </summary>
    private readonly DispatcherTimer _telemetryTimer;
    /// <summary>
    /// Ticks every 5 s, but it is started only when consent is granted and stopped whenever sharing
    /// ends.
    /// </summary>
    private readonly DispatcherTimer _telemetryUploadTimer;
    /// <summary>
    /// Null until pairing succeeds or a stored credential loads; the upload path compares this
    /// reference after awaiting the gate to detect that the credential was replaced or forgotten
    /// meanwhile.
    /// </summary>
    private DriverCredential? _driverCredential;
    /// <summary>
    /// Manifest from the last successful update check; null keeps the install path inert and is
    /// reset on a failed check.
    /// </summary>
    private UpdateManifest? _availableUpdate;
    private OverlayWindow? _overlayWindow;
    private OverlayPreferences _overlayPreferences = new();
    /// <summary>
    /// Flag the async paths consult after their awaits, since the checkbox state can change while a
    /// request is in flight; it always starts false, so sharing is off at every launch.
    /// </summary>
    private bool _telemetrySharingEnabled;
    /// <summary>
    /// Set only around programmatic checkbox changes so TelemetryConsent_Changed ignores them.
    /// </summary>
    private bool _suppressConsentChanged;
    /// <summary>
    /// _isClosing marks that the asynchronous shutdown sequence has begun, so further close
    /// requests are swallowed; _allowClose is set once it finishes so the final Close passes
    /// through.
    /// </summary>
    private bool _isClosing;
    private bool _allowClose;

    public MainWindow()
    {
        InitializeComponent();
        // A missing settings file already yields defaults inside Load; these catches cover a file
        // that exists but cannot be read or parsed, keeping the default position and warning
        // instead of aborting startup.
        try
        {
            _overlayPreferences = OverlayPreferences.Load();
        }
        catch (Exception exception) when (
            exception is IOException
            or UnauthorizedAccessException
            or JsonException
            or InvalidDataException)
        {
            MessageBox.Show(
                this,
                $"Die gespeicherte Overlay-Position konnte nicht geladen werden. Standardposition wird verwendet.\n\n{exception.Message}",
                "Overlay-Einstellungen",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        // Set before the window is loaded, so if this raises SelectionChanged the handler returns
        // on its IsLoaded check and does not immediately re-save the value just read.
        OverlayPositionSelector.SelectedValue = _overlayPreferences.Position.ToString();

        try
        {
            // A credential that fails to load leaves _driverCredential null, so the window behaves
            // as unpaired and shows the error in the status text.
            _driverCredential = DriverCredentialStore.Load();
        }
        catch (Exception exception) when (
            exception is IOException
            or UnauthorizedAccessException
            or InvalidDataException
            or System.Security.Cryptography.CryptographicException
            or JsonException)
        {
            TelemetryStatusText.Text = $"Gespeicherte Kopplung konnte nicht geladen werden: {exception.Message}";
        }
        UpdateDriverCredentialUi();
        // Even with a stored credential, uploads stay off until the user ticks consent again.
        if (_driverCredential is not null)
        {
            TelemetryStatusText.Text = $"Gekoppelt als {_driverCredential.DriverName}. Übertragung ist ausgeschaltet.";
        }

        _telemetryTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(500)
        };
        // The display timer starts immediately and runs regardless of pairing or consent.
        _telemetryTimer.Tick += (_, _) => RefreshTelemetry();
        _telemetryTimer.Start();
        _telemetryUploadTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(5)
        };
        // Wired here but not started; TelemetryConsent_Changed starts it once consent is given.
        _telemetryUploadTimer.Tick += TelemetryUploadTimer_Tick;
        Closing += MainWindow_Closing;
        // Closed only fires after MainWindow_Closing has set _allowClose, so timers and the
        // overlay are torn down after the server status step has run.
        Closed += (_, _) =>
        {
            _telemetryTimer.Stop();
            _telemetryUploadTimer.Stop();
            _overlayWindow?.Close();
        };

        // The update check runs once per load; the exception types it expects are caught inside
        // CheckForUpdatesAsync.
        Loaded += async (_, _) => await CheckForUpdatesAsync();
    }

    private void RefreshTelemetry()
    {
        var result = _telemetryReader.Read();

        // Wenn das QUASAREL-Plugin noch nicht aktiv ist, alte, defekte oder nebenläufig
        // nur teilweise geschriebene Werte nicht als Fahrt anzeigen.
        Ets2TelemetrySnapshot? snapshot = result.Snapshot;
        // Age is the current tick count minus the snapshot's UpdatedAtMilliseconds, and a missing
        // snapshot gets long.MaxValue so it always fails the age test. Example: ticks 100000 and
        // UpdatedAt 98000 give 2000 ms, which passes; UpdatedAt 97000 gives 3000 ms, which fails.
        long snapshotAgeMilliseconds = snapshot.HasValue
            ? Environment.TickCount64 - (long)snapshot.Value.UpdatedAtMilliseconds
            : long.MaxValue;
        // The overlay shows data only for protocol version 5, an age from 0 to 2500 ms inclusive
        // and a nonzero GameRunning; a negative age, meaning a stamp ahead of the current tick
        // count, is rejected too.
        if (result.Error is not null ||
            snapshot is null ||
            snapshot.Value.ProtocolVersion != 5 ||
            snapshotAgeMilliseconds < 0 ||
            snapshotAgeMilliseconds > 2500 ||
            snapshot.Value.GameRunning == 0)
        {
            // Passing null rather than returning silently blanks whatever the overlay showed last.
            _overlayWindow?.UpdateSnapshot(null);
            return;
        }

        _overlayWindow?.UpdateSnapshot(snapshot);
    }

    private void ToggleOverlay_Click(object sender, RoutedEventArgs e)
    {
        // Closing an existing overlay relies on its Closed handler below to reset the field,
        // button text and status.
        if (_overlayWindow is not null)
        {
            _overlayWindow.Close();
            return;
        }

        var overlay = new OverlayWindow();
        overlay.Closed += (_, _) =>
        {
            // The reference check stops a late Closed event from an earlier overlay from clearing
            // a newer one already stored in the field.
            if (ReferenceEquals(_overlayWindow, overlay))
            {
                _overlayWindow = null;
                ToggleOverlayButton.Content = "Overlay aktivieren";
                OverlayStatusText.Text = "Overlay ist ausgeschaltet.";
            }
        };
        // Position is applied and the field assigned before Show, so the overlay first appears at
        // the saved position.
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
            // When Show throws, the field and UI are reset here directly, so the toggle button
            // starts a fresh overlay next time.
            _overlayWindow = null;
            ToggleOverlayButton.Content = "Overlay aktivieren";
            OverlayStatusText.Text = "Overlay konnte nicht gestartet werden.";
            MessageBox.Show(
                this,
                exception.Message,
                "Overlay konnte nicht gestartet werden",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void OverlayPosition_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Ignores changes before the window is loaded and any value that is not a name of
        // OverlayPosition.
        if (!IsLoaded ||
            OverlayPositionSelector.SelectedValue is not string selectedValue ||
            !Enum.TryParse(selectedValue, out OverlayPosition selectedPosition))
        {
            return;
        }

        // The in-memory preference and the live overlay change before saving, so a failed save
        // still keeps the new position for this session.
        _overlayPreferences.Position = selectedPosition;
        _overlayWindow?.SetPosition(selectedPosition);
        try
        {
            _overlayPreferences.Save();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(
                this,
                $"Die Overlay-Position konnte nicht gespeichert werden.\n\n{exception.Message}",
                "Overlay-Einstellungen",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private async void PairDriver_Click(object sender, RoutedEventArgs e)
    {
        string code = DriverCodeTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(code))
        {
            TelemetryStatusText.Text = "Gib zuerst den einmaligen Fahrercode ein.";
            return;
        }

        // Inputs stay disabled during the request; the finally block calls
        // UpdateDriverCredentialUi, which re-enables them only if no credential resulted and
        // sharing is off.
        PairDriverButton.IsEnabled = false;
        DriverCodeTextBox.IsEnabled = false;
        TelemetryStatusText.Text = "Fahrercode wird geprüft ...";
        try
        {
            DriverPairingResponse response = await _telemetryUploadClient.PairAsync(code);
            // A blank token or name becomes a JsonException so it lands in the same catch as a
            // malformed response and nothing is stored.
            if (string.IsNullOrWhiteSpace(response.AccessToken) || string.IsNullOrWhiteSpace(response.DriverName))
            {
                throw new JsonException("Der Server hat ungültige Fahrerdaten gesendet.");
            }

            var credential = new DriverCredential(response.AccessToken, response.DriverName);
            // The credential is saved before it becomes active in memory; if Save throws,
            // _driverCredential stays unchanged.
            DriverCredentialStore.Save(credential);
            _driverCredential = credential;
            DriverCodeTextBox.Clear();
            TelemetryStatusText.Text = $"Gekoppelt als {credential.DriverName}. Übertragung ist ausgeschaltet.";
        }
        catch (Exception exception) when (
            exception is HttpRequestException
            or IOException
            or UnauthorizedAccessException
            or InvalidDataException
            or System.Security.Cryptography.CryptographicException
            or JsonException
            or TaskCanceledException)
        {
            TelemetryStatusText.Text = $"Kopplung fehlgeschlagen: {exception.Message}";
        }
        finally
        {
            UpdateDriverCredentialUi();
        }
    }

    private async void TelemetryConsent_Changed(object sender, RoutedEventArgs e)
    {
        // Skips events raised by SetTelemetryConsent, which would otherwise re-enter this handler
        // and, for example, start a second clear.
        if (_suppressConsentChanged)
        {
            return;
        }

        if (TelemetryConsentCheckBox.IsChecked == true)
        {
            // Without a credential the box is unticked again programmatically and neither the
            // timer nor an upload starts.
            if (_driverCredential is null)
            {
                SetTelemetryConsent(false);
                TelemetryStatusText.Text = "Kopple zuerst den Client mit einem Fahrercode.";
                return;
            }

            _telemetrySharingEnabled = true;
            _telemetryUploadTimer.Start();
            UpdateDriverCredentialUi();
            // Uploads once right away instead of waiting up to 5 s for the first tick.
            await UploadTelemetryAsync();
            return;
        }

        // Sharing is switched off and the timer stopped before the clear, so no new upload starts;
        // one already holding the gate finishes first because the clear waits for the gate.
        _telemetrySharingEnabled = false;
        _telemetryUploadTimer.Stop();
        if (_driverCredential is not null)
        {
            TelemetryStatusText.Text = "Freigabe beendet; Serverstatus wird gelöscht ...";
            await TryClearTelemetryStatusAsync();
        }
        UpdateDriverCredentialUi();
    }

    private async void TelemetryUploadTimer_Tick(object? sender, EventArgs e)
    {
        await UploadTelemetryAsync();
    }

    private async Task UploadTelemetryAsync()
    {
        DriverCredential? credential = _driverCredential;
        // WaitAsync(0) returns false at once while another server operation holds the gate, so an
        // overlapping tick is dropped rather than queued.
        if (!_telemetrySharingEnabled || credential is null || !await _telemetryOperationGate.WaitAsync(0))
        {
            return;
        }

        try
        {
            // Rechecked after taking the gate, because a clear or revoke that held it may have
            // turned sharing off or changed the credential in the meantime.
            if (!_telemetrySharingEnabled || !ReferenceEquals(credential, _driverCredential))
            {
                return;
            }

            TelemetryReadResult result = _telemetryReader.Read();
            Ets2TelemetrySnapshot? snapshot = result.Snapshot;
            long snapshotAgeMilliseconds = snapshot.HasValue
                ? Environment.TickCount64 - (long)snapshot.Value.UpdatedAtMilliseconds
                : long.MaxValue;
            // A missing, wrong-version or stale snapshot clears the server status instead of
            // uploading. GameRunning is not checked here. A read error alone does not stop an
            // upload when a fresh snapshot is present.
            if (snapshot is null ||
                snapshot.Value.ProtocolVersion != 5 ||
                snapshotAgeMilliseconds < 0 ||
                snapshotAgeMilliseconds > 2500)
            {
                await _telemetryUploadClient.ClearCurrentStatusAsync(credential.AccessToken);
                // With no read error the snapshot was just absent or stale, so the paired name is
                // shown; otherwise the reader's error text is shown.
                TelemetryStatusText.Text = result.Error is null
                    ? $"Gekoppelt als {credential.DriverName}; keine aktuelle Spieltelemetrie."
                    : $"Keine aktuelle Spieltelemetrie: {result.Error}";
                ClearTelemetryButton.Visibility = Visibility.Collapsed;
                return;
            }

            await _telemetryUploadClient.UploadAsync(credential.AccessToken, snapshot.Value);
            TelemetryStatusText.Text = $"Übertragung aktiv: {credential.DriverName}.";
            ClearTelemetryButton.Visibility = Visibility.Collapsed;
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            // A 401 means the server no longer accepts the token. Sharing stops, the box is
            // unticked without re-entering the consent handler, and the stored credential is
            // deleted.
            if (exception is HttpRequestException { StatusCode: System.Net.HttpStatusCode.Unauthorized })
            {
                _telemetrySharingEnabled = false;
                _telemetryUploadTimer.Stop();
                SetTelemetryConsent(false);
                ClearTelemetryButton.Visibility = Visibility.Collapsed;
                ForgetDriverCredential("Der Server hat die Kopplung abgelehnt. Bitte fordere einen neuen Fahrercode an.");
                return;
            }

            // Other network failures or timeouts leave sharing on so the next tick retries, and
            // they reveal the manual clear button.
            TelemetryStatusText.Text = $"Telemetrieübertragung fehlgeschlagen: {exception.Message}";
            ClearTelemetryButton.Visibility = Visibility.Visible;
        }
        finally
        {
            // Release runs only after a successful WaitAsync, because the early returns above
            // happen before the try.
            _telemetryOperationGate.Release();
        }
    }

    /// <summary>
    /// Returns true when nothing needs clearing or the server accepted the clear, and false on any
    /// handled failure; MainWindow_Closing uses that result to decide whether to warn.
    /// </summary>
    private async Task<bool> TryClearTelemetryStatusAsync()
    {
        DriverCredential? credential = _driverCredential;
        if (credential is null)
        {
            return true;
        }

        // Waits for the gate rather than skipping, so the clear is never dropped and runs after
        // any upload already in progress.
        await _telemetryOperationGate.WaitAsync();
        try
        {
            await _telemetryUploadClient.ClearCurrentStatusAsync(credential.AccessToken);
            // The message reflects whether sharing is still on, since this is also reached from
            // the manual clear button.
            TelemetryStatusText.Text = _telemetrySharingEnabled
                ? $"Gekoppelt als {credential.DriverName}; Serverstatus gelöscht."
                : "Freigabe beendet; Serverstatus gelöscht.";
            ClearTelemetryButton.Visibility = Visibility.Collapsed;
            return true;
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            // A 401 here ends sharing and deletes the local credential, and it still counts as a
            // failed clear.
            if (exception is HttpRequestException { StatusCode: System.Net.HttpStatusCode.Unauthorized })
            {
                _telemetrySharingEnabled = false;
                _telemetryUploadTimer.Stop();
                SetTelemetryConsent(false);
                ForgetDriverCredential("Die Kopplung ist serverseitig nicht mehr gültig. Lokale Fahrerdaten wurden entfernt.");
                return false;
            }

            TelemetryStatusText.Text = $"Serverstatus konnte nicht gelöscht werden: {exception.Message}";
            ClearTelemetryButton.Visibility = Visibility.Visible;
            return false;
        }
        finally
        {
            _telemetryOperationGate.Release();
        }
    }

    private async void ClearTelemetry_Click(object sender, RoutedEventArgs e)
    {
        await TryClearTelemetryStatusAsync();
    }

    private async void RevokeDriver_Click(object sender, RoutedEventArgs e)
    {
        DriverCredential? credential = _driverCredential;
        if (credential is null)
        {
            return;
        }

        if (MessageBox.Show(
                this,
                $"Die Kopplung für {credential.DriverName} wird widerrufen. Der Serverstatus wird gelöscht und offene Touren werden als nicht bestätigt beendet. Fortfahren?",
                "Fahrerkopplung entfernen",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        // Sharing is stopped and the UI refreshed before the request, so no upload competes with
        // the revocation.
        _telemetrySharingEnabled = false;
        _telemetryUploadTimer.Stop();
        SetTelemetryConsent(false);
        UpdateDriverCredentialUi();

        try
        {
            await _telemetryOperationGate.WaitAsync();
            try
            {
                // The gate is released in its own finally so a failing revoke request cannot leave
                // it held.
                await _telemetryUploadClient.RevokeDriverAsync(credential.AccessToken);
            }
            finally
            {
                _telemetryOperationGate.Release();
            }

            // The credential is dropped only after the server confirmed revocation; a network
            // failure keeps it so revoking can be retried.
            _driverCredential = null;
            try
            {
                DriverCredentialStore.Delete();
                TelemetryStatusText.Text = "Fahrerkopplung wurde widerrufen und entfernt.";
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                TelemetryStatusText.Text =
                    $"Zugriff wurde widerrufen, aber die lokale Kopplung konnte nicht gelöscht werden: {exception.Message}";
            }
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            // A 401 means the token was already invalid, so local data is removed just as after a
            // successful revoke.
            if (exception is HttpRequestException { StatusCode: System.Net.HttpStatusCode.Unauthorized })
            {
                ForgetDriverCredential("Die Kopplung war bereits ungültig. Lokale Fahrerdaten wurden entfernt.");
                return;
            }

            TelemetryStatusText.Text = $"Kopplung konnte nicht widerrufen werden: {exception.Message}";
        }
        finally
        {
            UpdateDriverCredentialUi();
        }
    }

    /// <summary>
    /// Pairing inputs are enabled only when unpaired and not sharing; consent and revoke are
    /// enabled only when a credential exists.
    /// </summary>
    private void UpdateDriverCredentialUi()
    {
        bool hasCredential = _driverCredential is not null;
        PairDriverButton.IsEnabled = !hasCredential && !_telemetrySharingEnabled;
        DriverCodeTextBox.IsEnabled = !hasCredential && !_telemetrySharingEnabled;
        TelemetryConsentCheckBox.IsEnabled = hasCredential;
        RevokeDriverButton.IsEnabled = hasCredential;
    }

    private void SetTelemetryConsent(bool isEnabled)
    {
        // Setting IsChecked raises Checked or Unchecked synchronously, so the flag covers exactly
        // that call and is reset right after.
        _suppressConsentChanged = true;
        TelemetryConsentCheckBox.IsChecked = isEnabled;
        _suppressConsentChanged = false;
    }

    private void ForgetDriverCredential(string status)
    {
        // Memory is cleared before the file delete, so the credential is no longer used this
        // session even if deletion fails; the failure is appended to the given status.
        _driverCredential = null;
        try
        {
            DriverCredentialStore.Delete();
            TelemetryStatusText.Text = status;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            TelemetryStatusText.Text = $"{status} Die lokale Token-Datei konnte nicht gelöscht werden: {exception.Message}";
        }
        UpdateDriverCredentialUi();
    }

    private async void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_allowClose)
        {
            return;
        }

        // Cancels the close so the async clear can run; the handler calls Close itself once done.
        e.Cancel = true;
        // A second close request while the clear is pending is cancelled and otherwise ignored.
        if (_isClosing)
        {
            return;
        }

        _isClosing = true;
        _telemetryUploadTimer.Stop();
        _telemetrySharingEnabled = false;
        // Clears only when paired; a failed clear produces a warning but never prevents closing.
        if (_driverCredential is not null && !await TryClearTelemetryStatusAsync())
        {
            MessageBox.Show(
                this,
                "Der Client wird geschlossen, obwohl der Serverstatus nicht gelöscht werden konnte. Bitte öffne den Client erneut und nutze 'Serverstatus löschen', sobald die Verbindung wieder verfügbar ist.",
                "Serverstatus noch vorhanden",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        // Lets the re-entrant Close pass the first check above and actually close the window.
        _allowClose = true;
        Close();
    }

    private async void CheckForUpdates_Click(object sender, RoutedEventArgs e)
    {
        await CheckForUpdatesAsync();
    }

    private async Task CheckForUpdatesAsync()
    {
        // The button is disabled during the check and re-enabled in finally, whatever the outcome.
        CheckForUpdatesButton.IsEnabled = false;
        UpdateStatusText.Text = "Suche nach Updates ...";
        UpdateDetailsText.Text = string.Empty;

        try
        {
            UpdateCheckResult result = await _updateService.CheckForUpdatesAsync();
            _availableUpdate = result.Update;
            UpdateStatusText.Text = result.Message;
            UpdateDetailsText.Text = result.Update?.ReleaseNotes ?? string.Empty;
            InstallUpdateButton.Visibility = result.Update is null ? Visibility.Collapsed : Visibility.Visible;
            // The update section expands only when an update is offered.
            UpdateExpander.IsExpanded = result.Update is not null;
        }
        catch (Exception exception) when (
            exception is HttpRequestException
            or IOException
            or InvalidDataException
            or JsonException
            or TaskCanceledException
            or UnauthorizedAccessException)
        {
            // A failed check discards any earlier manifest, so the install button cannot act on
            // stale data.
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

    private async void InstallUpdate_Click(object sender, RoutedEventArgs e)
    {
        // Captured once so a later update check cannot swap the manifest mid-install.
        UpdateManifest? update = _availableUpdate;
        if (update is null)
        {
            return;
        }

        MessageBoxResult confirmation = MessageBox.Show(
            this,
            "Das Update wird heruntergeladen und geprüft. Danach schließt sich der Client und der Installer wird gestartet. ETS2 kann geöffnet bleiben, solange das Plugin nicht aktualisiert werden muss. Windows kann eine Administratorbestätigung anfordern.",
            "QUASAREL-Telemetrie aktualisieren",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (confirmation != MessageBoxResult.Yes)
        {
            return;
        }

        CheckForUpdatesButton.IsEnabled = false;
        InstallUpdateButton.IsEnabled = false;
        try
        {
            UpdateStatusText.Text = "Update wird heruntergeladen ...";
            // Progress<int> created here on the UI thread posts each report back to it, so the
            // callback can set the text directly.
            var progress = new Progress<int>(percent =>
            {
                UpdateStatusText.Text = $"Update wird heruntergeladen: {percent}%";
            });
            string packagePath = await _updateService.DownloadAndVerifyAsync(update, progress);
            UpdateStatusText.Text = "Paket geprüft; Installer wird gestartet ...";
            // The extracted package root serves as script location, working directory and
            // -PackageDirectory argument.
            string installerRoot = _updateService.ExtractInstaller(packagePath, update.Version);
            string installerScript = Path.Combine(installerRoot, "UpdateAndInstall.ps1");
            // UseShellExecute with the runas verb requests elevation; -NoExit keeps the PowerShell
            // window open after the script, and the script receives this process id.
            var psi = new ProcessStartInfo
            {
                FileName = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.System),
                    "WindowsPowerShell",
                    "v1.0",
                    "powershell.exe"),
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = installerRoot,
                ArgumentList =
                {
                    "-NoProfile",
                    "-ExecutionPolicy",
                    "Bypass",
                    "-NoExit",
                    "-File",
                    installerScript,
                    "-PackageDirectory",
                    installerRoot,
                    "-ClientProcessId",
                    Environment.ProcessId.ToString()
                }
            };
            // A null from Process.Start becomes an exception so it is reported like the other
            // failures.
            if (Process.Start(psi) is null)
            {
                throw new InvalidOperationException("Der Update-Installer konnte nicht gestartet werden.");
            }

            // The app shuts down only after the installer process has started.
            Application.Current.Shutdown();
        }
        catch (Exception exception) when (
            exception is HttpRequestException
            or IOException
            or InvalidDataException
            or JsonException
            or TaskCanceledException
            or UnauthorizedAccessException
            or System.ComponentModel.Win32Exception
            or InvalidOperationException)
        {
            UpdateStatusText.Text = "Update konnte nicht installiert werden";
            UpdateDetailsText.Text = exception.Message;
            // Only the install button is re-enabled here; the check button is restored in finally
            // in both cases.
            InstallUpdateButton.IsEnabled = true;
        }
        finally
        {
            CheckForUpdatesButton.IsEnabled = true;
        }
    }
}
