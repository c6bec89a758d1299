/*
 * Tracks whether this PC may use the app, through either a paid activation token or a time-limited
 * trial, and exposes that state as change-notifying properties. On load, a stored token that
 * passes local checks makes the state Active, and the server revalidates it at most every 30 days.
 * Otherwise the stored trial is restored, the server is asked to recover an activation for this
 * device, and trial availability is fetched. Tokens, the key, the last validation time and the
 * trial record persist in the secret store under fixed account names. Trial time is measured in
 * server time through a stored offset, and a monotonic timer keeps a clock turned back from
 * extending it.
 */
using System.ComponentModel;
using System.IO;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;

namespace NeonTrail.Licensing;

public sealed class LicenseManager : Observable
{
    /// <summary>
    /// A stored token whose last activation or validation is older than this is revalidated on
    /// load, but a failed revalidation keeps the token.
    /// </summary>
    private static readonly TimeSpan RevalidationInterval = TimeSpan.FromDays(30);

    private readonly ISecretStore _store;
    public const string TrialClaimedMessage = "Free trials are paused right now. Use the code VICECITY for $3 off instead.";
    private readonly HttpClient _http;
    private readonly ServiceConfig _config;
    /// <summary>
    /// Returns null when the device can't be identified, and every token check and trial request
    /// stops in that case.
    /// </summary>
    private readonly Func<string?> _deviceHash;
    private readonly TimeProvider _time;
    private LicenseState _state;
    private string _licenseKey;
    private string? _errorMessage;
    private string? _activeToken;
    private bool _trialClaimed;
    private bool _trialAvailable;
    private bool _trialBusy;
    private bool _trialEnded;
    private bool _trialNeedsRecovery;
    private DateTimeOffset? _trialExpiresAt;
    private TrialRecord? _trial;
    /// <summary>
    /// Server time at the moment AcceptTrial succeeded; paired with _trialTimestamp, a monotonic
    /// reading taken then, it lets remaining time advance even if the wall clock is turned back.
    /// </summary>
    private DateTimeOffset _trialServerBaseline;
    private long _trialTimestamp;
    private string? _trialMessage;
    /// <summary>
    /// Random id for this instance, sent with each funnel event so that steps from one run can be
    /// grouped.
    /// </summary>
    private readonly string _analyticsSession;
    private const string TokenAccount = "activation-token";
    private const string KeyAccount = "license-key";
    private const string ValidationAccount = "license-last-validation";
    private const string TrialAccount = "trial";
    private const string TrialAttemptedAccount = "trial-attempted";

    public LicenseManager(ISecretStore store, HttpClient http, ServiceConfig config, Func<string?> deviceHash, TimeProvider? time = null)
    {
        _store = store;
        _http = http;
        _config = config;
        _deviceHash = deviceHash;
        _time = time ?? TimeProvider.System;
        _licenseKey = "";
        _analyticsSession = Guid.NewGuid().ToString();
    }

    public LicenseState State
    {
        get => _state;
        private set
        {
            // Dependent properties are notified only when Set reports a change.
            if (!Set(ref _state, value))
            {
                return;
            }

            OnPropertyChanged(nameof(IsActive));
            OnPropertyChanged(nameof(CanUseTrail));
        }
    }

    public string? ErrorMessage { get => _errorMessage; private set => Set(ref _errorMessage, value); }

    public string LicenseKey
    {
        get => _licenseKey;
        set => Set(ref _licenseKey, value);
    }

    public bool IsActive => State == LicenseState.Active;

    /// <summary>
    /// Also true for an in-memory token while State is not Active, for example during Working or
    /// after a failed deactivation leaves State at Error.
    /// </summary>
    public bool CanUseTrail => IsActive || TrialExpiresAt is not null || _activeToken is not null;

    public bool TrialClaimed
    {
        get => _trialClaimed;
        private set => Set(ref _trialClaimed, value);
    }

    public string? TrialMessage
    {
        get => _trialMessage;
        private set => Set(ref _trialMessage, value);
    }

    public bool TrialAvailable
    {
        get => _trialAvailable;
        private set => Set(ref _trialAvailable, value);
    }

    public bool TrialBusy
    {
        get => _trialBusy;
        private set => Set(ref _trialBusy, value);
    }

    public bool TrialEnded
    {
        get => _trialEnded;
        private set => Set(ref _trialEnded, value);
    }

    public bool TrialNeedsRecovery
    {
        get => _trialNeedsRecovery;
        private set => Set(ref _trialNeedsRecovery, value);
    }

    public DateTimeOffset? TrialExpiresAt
    {
        get => _trialExpiresAt;
        private set
        {
            if (Set(ref _trialExpiresAt, value))
            {
                OnPropertyChanged(nameof(CanUseTrail));
            }
        }
    }

    /// <summary>
    /// Asks the server whether trials are offered: a 404 marks the trial as claimed, and only a
    /// success body with Enabled true sets TrialAvailable. Request or parse failures clear
    /// TrialClaimed.
    /// </summary>
    public async Task LoadTrialAvailabilityAsync()
    {
        if (_config.ApiBaseUrl is null)
        {
            return;
        }

        // Cleared first so a failed or non-success request never leaves a stale true.
        TrialAvailable = false;
        try
        {
            using var response = await _http.GetAsync(new Uri(_config.ApiBaseUrl, "api/trial/status"));
            TrialClaimed = response.StatusCode == HttpStatusCode.NotFound;
            if (response.IsSuccessStatusCode)
            {
                var availability = await response.Content.ReadFromJsonAsync<TrialAvailability>();
                TrialAvailable = availability?.Enabled == true;
            }
        }
        catch (Exception exception) when (IsRequestFailure(exception))
        {
            TrialClaimed = false;
        }
    }

    public void ShowTrialClaimedMessage()
    {
        TrialMessage = TrialClaimedMessage;
        // Fire-and-forget, since RecordFunnelStepAsync swallows its own request failures.
        _ = RecordFunnelStepAsync("windows_trial_claimed_clicked");
    }

    public async Task StartTrialAsync()
    {
        // Ignored while a license operation runs, when the app is already usable, during another
        // trial request, or once the trial has ended.
        if (State is LicenseState.Checking or LicenseState.Working || CanUseTrail || TrialBusy || TrialEnded)
        {
            return;
        }
        // Without availability, a request is sent only to recover a trial this device already
        // started.
        if (!TrialAvailable && !TrialNeedsRecovery)
        {
            if (TrialClaimed)
            {
                ShowTrialClaimedMessage();
            }
            return;
        }

        var deviceHash = _deviceHash();
        if (deviceHash is null)
        {
            TrialMessage = "We couldn’t identify this PC. Try restarting NeonTrail.";
            return;
        }

        TrialBusy = true;
        TrialMessage = null;
        try
        {
            using var response = await PostAsync("trial/start", new { deviceHash, recovery = TrialNeedsRecovery });
            response.EnsureSuccessStatusCode();
            var reply = await response.Content.ReadFromJsonAsync<TrialReply>();
            switch (reply?.Status)
            {
                case "active":
                    if (reply.Token is not { } token || reply.ServerTime is not { } serverTime)
                    {
                        throw new InvalidDataException();
                    }
                    // Offset is server time minus local UTC at receipt: a server time of 1,000,000
                    // s against a local 999,990 s gives +10 s, which is later added to local time
                    // to estimate server time.
                    var before = _time.GetUtcNow();
                    var record = new TrialRecord(token, DateTimeOffset.FromUnixTimeSeconds(serverTime) - before, before);
                    // The attempted marker is written before acceptance and TrialNeedsRecovery
                    // stays true unless AcceptTrial clears it, so a failure here makes the next
                    // start a recovery request.
                    _store.Write(TrialAttemptedAccount, "1");
                    TrialNeedsRecovery = true;
                    // An already expired token still returns true, but it sets TrialEnded instead
                    // of starting the trial.
                    if (!AcceptTrial(record, true))
                    {
                        throw new InvalidDataException();
                    }
                    return;
                case "expired":
                    TrialEnded = true;
                    TrialNeedsRecovery = false;
                    return;
                case "missing":
                    // The server knows no trial for this device, so the local record and marker
                    // are dropped and the next start is a fresh request.
                    _store.Delete(TrialAccount);
                    _store.Delete(TrialAttemptedAccount);
                    TrialNeedsRecovery = false;
                    TrialMessage = "No existing trial was found for this PC.";
                    return;
                case "unavailable":
                    TrialAvailable = false;
                    ShowTrialClaimedMessage();
                    return;
            }
            // A null reply or an unknown status ends up in the catch below as a failure.
            throw new InvalidDataException();
        }
        catch (Exception exception) when (IsTrialFailure(exception))
        {
            TrialMessage = "Couldn’t check your trial. Connect to the internet and try again.";
        }
        finally
        {
            TrialBusy = false;
        }
    }

    /// <summary>
    /// Restores the trial from the store unless one is already in memory, in which case it only
    /// re-checks it. A record that fails to parse or verify sets TrialNeedsRecovery, so
    /// StartTrialAsync sends a recovery request.
    /// </summary>
    private void LoadStoredTrial()
    {
        if (_trial is not null)
        {
            RefreshTrial();
            return;
        }
        TrialNeedsRecovery = _store.Read(TrialAttemptedAccount) is not null;
        var json = _store.Read(TrialAccount);
        if (json is null)
        {
            return;
        }
        try
        {
            var record = JsonSerializer.Deserialize<TrialRecord>(json);
            if (record is not null && AcceptTrial(record, false))
            {
                return;
            }
        }
        catch (Exception exception) when (IsTrialFailure(exception))
        {
        }
        TrialNeedsRecovery = true;
    }

    /// <summary>
    /// Needs a token whose trial expiry verifies for this device, and rejects records whose saved
    /// wall time is more than 5 s ahead of now, treating that as a clock moved back.
    /// </summary>
    private bool AcceptTrial(TrialRecord record, bool persist)
    {
        var deviceHash = _deviceHash();
        if (deviceHash is null || LicenseToken.TrialExpiry(record.Token, _config.TokenPublicKey, deviceHash) is not { } serverExpiry)
        {
            return false;
        }
        var now = _time.GetUtcNow();
        if (now < record.LastWallTime - TimeSpan.FromSeconds(5))
        {
            return false;
        }
        // Uses the later of now and the saved wall time, so the 5 s tolerance gains nothing: with
        // a saved time of 12:00:04, now at 12:00:00 and an offset of +10 s, the baseline is
        // 12:00:14.
        _trialServerBaseline = (now > record.LastWallTime ? now : record.LastWallTime) + record.Offset;
        // An expired trial counts as accepted so callers stop retrying, but no record is kept and
        // TrialExpiresAt stays unset.
        if (serverExpiry <= _trialServerBaseline)
        {
            TrialEnded = true;
            TrialNeedsRecovery = false;
            return true;
        }
        if (persist)
        {
            _store.Write(TrialAccount, JsonSerializer.Serialize(record));
        }
        _trial = record;
        _trialTimestamp = _time.GetTimestamp();
        TrialNeedsRecovery = false;
        TrialEnded = false;
        TrialExpiresAt = serverExpiry;
        return true;
    }

    /// <summary>
    /// Subtracts from the expiry whichever estimate of current server time is later: baseline plus
    /// monotonic elapsed time, or wall clock plus offset. Turning the clock back therefore cannot
    /// add time. It is zero with no trial loaded and may go negative after expiry.
    /// </summary>
    public TimeSpan TrialTimeRemaining
    {
        get
        {
            if (_trial is not { } record || TrialExpiresAt is not { } expiry)
            {
                return TimeSpan.Zero;
            }
            var monotonic = _trialServerBaseline + _time.GetElapsedTime(_trialTimestamp);
            var wall = _time.GetUtcNow() + record.Offset;
            return expiry - (wall > monotonic ? wall : monotonic);
        }
    }

    /// <summary>
    /// Ends an expired trial, drops the trial when the clock moved back more than 5 s, and
    /// otherwise saves the current wall time as the new rollback reference.
    /// </summary>
    public void RefreshTrial(bool checkpoint = false)
    {
        var record = _trial;
        if (record is null || TrialExpiresAt is null)
        {
            return;
        }
        var now = _time.GetUtcNow();
        if (TrialTimeRemaining <= TimeSpan.Zero)
        {
            TrialEnded = true;
            TrialExpiresAt = null;
            return;
        }
        if (now < record.LastWallTime - TimeSpan.FromSeconds(5))
        {
            // Without the in-memory record the trial is unusable until a recovery request restores
            // it.
            _trial = null;
            TrialNeedsRecovery = true;
            TrialExpiresAt = null;
            return;
        }
        // Saves at most once a minute unless checkpoint is set, and only when the clock moved
        // forward.
        if (now > record.LastWallTime && (checkpoint || now - record.LastWallTime >= TimeSpan.FromMinutes(1)))
        {
            try
            {
                record = record with { LastWallTime = now };
                _store.Write(TrialAccount, JsonSerializer.Serialize(record));
                _trial = record;
            }
            catch (Exception exception) when (IsTrialFailure(exception))
            {
                // A failed save disables the trial and asks for recovery.
                _trial = null;
                TrialNeedsRecovery = true;
                TrialExpiresAt = null;
                return;
            }
        }
        // Raised on every refresh that keeps the trial, so countdown displays update.
        OnPropertyChanged(nameof(TrialTimeRemaining));
    }

    private static bool IsTrialFailure(Exception exception) =>
        IsRequestFailure(exception) || exception is ArgumentOutOfRangeException or Win32Exception;

    /// <summary>
    /// Does nothing without an API base URL and ignores every request failure.
    /// </summary>
    private async Task RecordFunnelStepAsync(string label)
    {
        if (_config.ApiBaseUrl is null)
        {
            return;
        }
        try
        {
            using var response = await _http.PostAsJsonAsync(new Uri(_config.ApiBaseUrl, "api/site-event"), new Dictionary<string, string>
            {
                ["event"] = "funnel_step",
                ["label"] = label,
                ["session"] = _analyticsSession,
                ["path"] = "/app",
                ["source"] = "windows_app",
                ["medium"] = "app",
                ["timezone"] = TimeZoneInfo.Local.Id,
            });
        }
        catch (Exception exception) when (IsRequestFailure(exception))
        {
        }
    }

    /// <summary>
    /// Order matters here: the stored trial loads before recovery so it survives a failed recovery,
    /// and the stored token is deleted only after recovery yields no valid token.
    /// </summary>
    public async Task LoadAsync()
    {
        LicenseKey = _store.Read(KeyAccount) ?? "";
        var token = _store.Read(TokenAccount);
        if (token is not null && LocalTokenIsValid(token))
        {
            _activeToken = token;
            State = LicenseState.Active;
            // The token stays active whether or not revalidation succeeds.
            if (ShouldRevalidate)
            {
                await ValidateAsync(token);
            }
            return;
        }
        LoadStoredTrial();
        if (await RecoverExistingActivationAsync())
        {
            return;
        }
        _store.Delete(TokenAccount);
        State = LicenseState.ActivationRequired;
        _ = LoadTrialAvailabilityAsync();
    }

    /// <summary>
    /// On success the key, token and validation time are stored. A token that fails local checks
    /// becomes an InvalidDataException and so gets the same error as a failed request.
    /// </summary>
    public async Task ActivateAsync()
    {
        if (TrialBusy || State == LicenseState.Working)
        {
            return;
        }
        var key = LicenseKey.Trim();
        // A missing device hash is reported with the same message as an empty key.
        if (key.Length == 0 || _deviceHash() is not { } deviceHash)
        {
            Fail("Enter your license key and try again.");
            return;
        }

        State = LicenseState.Working;
        try
        {
            var token = await RequestTokenAsync("activate", new Dictionary<string, string> { ["licenseKey"] = key, ["deviceHash"] = deviceHash });
            if (!LocalTokenIsValid(token))
            {
                throw new InvalidDataException();
            }
            _activeToken = token;
            _store.Write(KeyAccount, key);
            Remember(token);
            ErrorMessage = null;
            State = LicenseState.Active;
            TrialMessage = null;
        }
        catch (Exception exception) when (IsRequestFailure(exception))
        {
            Fail("We couldn’t activate this PC. Check your key and connection, then try again.");
        }
    }

    /// <summary>
    /// Clears every stored license value only after the server confirms; on failure the token and
    /// key are kept and State becomes Error.
    /// </summary>
    public async Task DeactivateAsync()
    {
        var token = _activeToken ?? _store.Read(TokenAccount);
        if (token is null)
        {
            return;
        }
        State = LicenseState.Working;
        try
        {
            using var response = await PostAsync("deactivate", new Dictionary<string, string> { ["token"] = token });
            response.EnsureSuccessStatusCode();
            _activeToken = null;
            _store.Delete(TokenAccount);
            _store.Delete(KeyAccount);
            _store.Delete(ValidationAccount);
            LicenseKey = "";
            ErrorMessage = null;
            State = LicenseState.ActivationRequired;
            LoadStoredTrial();
            _ = LoadTrialAvailabilityAsync();
        }
        catch (Exception exception) when (IsRequestFailure(exception))
        {
            Fail("We couldn’t deactivate this PC. Please try again while online.");
        }
    }

    /// <summary>
    /// True when the stored validation time is missing, unparsable, or more than 30 days old.
    /// </summary>
    private bool ShouldRevalidate =>
        !DateTimeOffset.TryParse(_store.Read(ValidationAccount), CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind, out var last)
        || _time.GetUtcNow() - last > RevalidationInterval;

    /// <summary>
    /// Swaps in the refreshed token only if it passes local checks; an invalid reply is ignored.
    /// </summary>
    private async Task ValidateAsync(string token)
    {
        try
        {
            var refreshed = await RequestTokenAsync("validate", new Dictionary<string, string> { ["token"] = token });
            if (LocalTokenIsValid(refreshed))
            {
                _activeToken = refreshed;
                Remember(refreshed);
            }
        }
        catch (Exception exception) when (IsRequestFailure(exception))
        {
            // Offline use stays available; the stored token remains in effect.
        }
    }

    /// <summary>
    /// Asks the server for a token already issued to this device hash, so an activation is restored
    /// without the key.
    /// </summary>
    private async Task<bool> RecoverExistingActivationAsync()
    {
        if (_deviceHash() is not { } deviceHash)
        {
            return false;
        }
        try
        {
            var token = await RequestTokenAsync("recover", new Dictionary<string, string> { ["deviceHash"] = deviceHash });
            if (!LocalTokenIsValid(token))
            {
                return false;
            }
            _activeToken = token;
            Remember(token);
            State = LicenseState.Active;
            return true;
        }
        catch (Exception exception) when (IsRequestFailure(exception))
        {
            return false;
        }
    }

    /// <summary>
    /// Round-trip format with invariant culture, the form ShouldRevalidate parses back.
    /// </summary>
    private void Remember(string token)
    {
        _store.Write(TokenAccount, token);
        _store.Write(ValidationAccount, _time.GetUtcNow().ToString("O", CultureInfo.InvariantCulture));
    }

    private void Fail(string message)
    {
        ErrorMessage = message;
        State = LicenseState.Error;
    }

    /// <summary>
    /// False when the device hash is unavailable; otherwise LicenseToken checks the token with the
    /// current UTC time.
    /// </summary>
    private bool LocalTokenIsValid(string token) =>
        _deviceHash() is { } deviceHash && LicenseToken.IsValid(token, _config.TokenPublicKey, deviceHash, _time.GetUtcNow());

    /// <summary>
    /// A non-success status, an unparsable body or a missing token all surface as exceptions that
    /// IsRequestFailure recognises.
    /// </summary>
    private async Task<string> RequestTokenAsync(string path, Dictionary<string, string> body)
    {
        using var response = await PostAsync(path, body);
        response.EnsureSuccessStatusCode();
        var reply = await response.Content.ReadFromJsonAsync<TokenReply>();
        return reply?.Token ?? throw new InvalidDataException();
    }

    /// <summary>
    /// A missing base URL throws InvalidOperationException, which callers treat as a request
    /// failure.
    /// </summary>
    private Task<HttpResponseMessage> PostAsync<T>(string path, T body)
    {
        var root = _config.ApiBaseUrl ?? throw new InvalidOperationException("The license API is not configured.");
        return _http.PostAsJsonAsync(new Uri(root, $"api/{path}"), body);
    }

    /// <summary>
    /// Other exception types are not caught by the handlers that use this filter and reach the
    /// caller.
    /// </summary>
    private static bool IsRequestFailure(Exception exception) =>
        exception is HttpRequestException or TaskCanceledException or InvalidDataException
        or InvalidOperationException or JsonException or NotSupportedException;

    private sealed record TrialAvailability(bool Enabled);
    private sealed record TrialReply(string Status, string? Token, long? ServerTime);
    /// <summary>
    /// LastWallTime is the latest local time saved, and the trial is rejected when the clock falls
    /// more than 5 s behind it.
    /// </summary>
    private sealed record TrialRecord(string Token, TimeSpan Offset, DateTimeOffset LastWallTime);
    private sealed record TokenReply(string Token);
}
