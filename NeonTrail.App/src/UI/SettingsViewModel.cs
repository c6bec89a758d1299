/*
 * Exposes app state to the settings window as bindable properties and turns user edits into calls
 * on the trail, gesture, licence, update and startup objects. The getters compute from those
 * objects on each read and hold no cached copy. So the constructor subscribes to each source's
 * PropertyChanged event and routes it to a refresh method that re-raises the derived property
 * names. PresetOption and LetterOption back the preset and letter lists: preset selection writes
 * straight through to the shared TrailSettings, while letter options are overwritten by
 * RefreshGestures. Tab and motion-panel choices are written through the supplied save callback
 * whenever they change.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using NeonTrail.Gestures;
using NeonTrail.Licensing;
using NeonTrail.App.Input;
using NeonTrail.App.Platform;
using NeonTrail.Trail;
using NeonTrail.Updates;
using LicenseManager = NeonTrail.Licensing.LicenseManager;

namespace NeonTrail.App.UI;

/// <summary>
/// One preset as a list item; its selected state lives in the shared TrailSettings rather than
/// here, so it only updates on screen when Refresh is called after the trail changes.
/// </summary>
internal sealed class PresetOption : Observable
{
    private readonly TrailSettings _trail;

    public PresetOption(Preset preset, TrailSettings trail)
    {
        _trail = trail;
        Preset = preset;
        Label = Presets.Label(preset);
        // The fill is computed once per option and never rebuilt.
        Fill = CreateFill(preset);
    }

    public Preset Preset { get; }
    public string Label { get; }
    public System.Windows.Media.Brush Fill { get; }

    public bool IsSelected
    {
        get => _trail.CurrentPreset == Preset;
        // Assigning false does nothing: an option loses selection when another applies its preset
        // and every option then re-reads CurrentPreset through Refresh.
        set { if (value) _trail.ApplyPreset(Preset); }
    }

    public void Refresh() => OnPropertyChanged(nameof(IsSelected));

    /// <summary>
    /// Vice City, the two-tone preset drawn from Outer and Inner alone, gets two stops (Outer to
    /// Inner). All others get three, with Mid at 0.5.
    /// The gradient runs diagonally from top-left to bottom-right.
    /// </summary>
    private static System.Windows.Media.Brush CreateFill(Preset preset)
    {
        var colors = Presets.Colors(preset);
        var stops = preset == Preset.ViceCity
            ? new[]
            {
                new System.Windows.Media.GradientStop(ToColor(colors.Outer), 0.0),
                new System.Windows.Media.GradientStop(ToColor(colors.Inner), 1.0)
            }
            : new[]
            {
                new System.Windows.Media.GradientStop(ToColor(colors.Outer), 0.0),
                new System.Windows.Media.GradientStop(ToColor(colors.Mid), 0.5),
                new System.Windows.Media.GradientStop(ToColor(colors.Inner), 1.0)
            };
        var collection = new System.Windows.Media.GradientStopCollection();
        foreach (var stop in stops) collection.Add(stop);
        var brush = new System.Windows.Media.LinearGradientBrush(collection,
            new System.Windows.Point(0, 0), new System.Windows.Point(1, 1));
        // Freezing makes the brush immutable, which lets WPF skip change tracking and share it
        // across threads.
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Channels are taken as 0..1 fractions scaled to bytes, e.g. R = 0.5 gives Math.Round(127.5) =
    /// 128, since default rounding goes to the even neighbour; alpha defaults to opaque.
    /// </summary>
    public static System.Windows.Media.Color ToColor(TrailColor color, byte alpha = 255) =>
        System.Windows.Media.Color.FromArgb(
            alpha,
            (byte)Math.Round(color.R * 255),
            (byte)Math.Round(color.G * 255),
            (byte)Math.Round(color.B * 255));
}

/// <summary>
/// Display state for one gesture letter button with no link to its binding, so these values change
/// only when SettingsViewModel.RefreshGestures writes them.
/// </summary>
internal sealed class LetterOption : Observable
{
    public LetterOption(string letter) => Letter = letter;

    public string Letter { get; }

    private bool _isActive;
    public bool IsActive { get => _isActive; set => Set(ref _isActive, value); }

    private bool _isOff;
    public bool IsOff { get => _isOff; set => Set(ref _isOff, value); }

    private bool _isSelected;
    public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }

    private string _description = "";
    public string Description { get => _description; set => Set(ref _description, value); }
}

/// Backs the settings window.
internal sealed partial class SettingsViewModel : Observable
{
    private readonly AppState _state;
    private readonly Action<UiState> _saveUi;
    private string _tab;

    public SettingsViewModel(AppState state, GestureController gestures, LicenseManager license, UpdateChecker updates,
        StartupManager startup, UiState ui, Action<UiState> saveUi)
    {
        _state = state;
        GestureController = gestures;
        License = license;
        Updates = updates;
        Startup = startup;
        _saveUi = saveUi;
        // Restores the tab and motion-panel state saved from an earlier session.
        _tab = ui.Tab;
        _motionExpanded = ui.MotionExpanded;

        Presets = CreatePresetOptions(state.Trail);
        Letters = new ObservableCollection<LetterOption>(
            GestureSettings.Letters.Select(l => new LetterOption(l)));

        state.Trail.PropertyChanged += OnTrailChanged;
        state.Gestures.PropertyChanged += (_, _) => RefreshGestures();
        // Only the shortcut-availability change matters here; the three properties raised all read
        // ToggleShortcutAvailable.
        state.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(AppState.ToggleShortcutAvailable)) { OnPropertyChanged(nameof(ToggleShortcutAvailable)); OnPropertyChanged(nameof(ToggleTrailShortcut)); OnPropertyChanged(nameof(ToggleToolTip)); } };
        gestures.PropertyChanged += (_, _) => RefreshTraining();
        license.PropertyChanged += (_, _) => RefreshLicense();
        updates.PropertyChanged += (_, _) => RefreshUpdates();
        startup.PropertyChanged += (_, _) => OnPropertyChanged(nameof(LaunchAtStartup));

        // Fills the letter options and raises the gesture and training notifications once so the
        // window opens consistent.
        RefreshGestures();
    }

    private static List<PresetOption> CreatePresetOptions(TrailSettings trail) =>
        [.. NeonTrail.Trail.Presets.All.Select(p => new PresetOption(p, trail))];

    public TrailSettings Trail => _state.Trail;
    public GestureSettings Gestures => _state.Gestures;
    public GestureController GestureController { get; }
    public LicenseManager License { get; }
    public UpdateChecker Updates { get; }
    public StartupManager Startup { get; }

    public IReadOnlyList<PresetOption> Presets { get; }
    public ObservableCollection<LetterOption> Letters { get; }

    public string OnOffLabel => Trail.Enabled ? "On" : "Off";
    public bool ToggleShortcutAvailable => _state.ToggleShortcutAvailable;

    public string ToggleTrailTitle => Trail.Enabled ? "Turn trail off" : "Turn trail on";
    /// <summary>
    /// The shortcut text is blank when the shortcut is unavailable, and the tooltip appends it only
    /// when available, e.g. "Turn trail on (Ctrl+Alt+T)".
    /// </summary>
    public string ToggleTrailShortcut => ToggleShortcutAvailable ? "Ctrl+Alt+T" : "";
    public string ToggleToolTip =>
        ToggleTrailTitle +
        (ToggleShortcutAvailable ? " (Ctrl+Alt+T)" : "");

    // Tabs

    public bool IsTrailTab
    {
        // Any tab value other than "gestures", including an unrecognised saved value, shows the
        // trail tab.
        get => _tab != "gestures";
        set { if (value) SetTab("trail"); }
    }

    public bool IsGesturesTab
    {
        get => _tab == "gestures";
        set { if (value) SetTab("gestures"); }
    }

    /// <summary>
    /// Re-selecting the current tab returns before saving; leaving the gestures tab cancels any
    /// training in progress.
    /// </summary>
    private void SetTab(string tab)
    {
        if (_tab == tab) return;
        _tab = tab;
        if (tab != "gestures") CancelTraining();
        OnPropertyChanged(nameof(IsTrailTab));
        OnPropertyChanged(nameof(IsGesturesTab));
        // UiState carries both values, so each save writes the current motion-panel flag along
        // with the tab.
        _saveUi(new UiState(_tab, _motionExpanded));
    }

    private bool _motionExpanded;
    public bool MotionExpanded
    {
        get => _motionExpanded;
        set
        {
            // When Set reports no change the save is skipped.
            if (!Set(ref _motionExpanded, value)) return;
            _saveUi(new UiState(_tab, _motionExpanded));
        }
    }

    // Trail

    public string PresetLabel =>
        (Trail.CurrentPreset is { } p ? NeonTrail.Trail.Presets.Label(p) : null) ?? "Custom";

    // Gestures

    public int ActiveGestureCount => Gestures.ActiveCount;

    // General

    public bool LaunchAtStartup
    {
        get => Startup.IsEnabled;
        // No notification is raised here; the checkbox updates when Startup raises
        // PropertyChanged, which the constructor forwards.
        set => Startup.SetEnabled(value);
    }

    // Updates

    public bool IsUpdateAvailable => Updates.Status == UpdateStatus.Available;
    /// <summary>
    /// Empty when no version is known, otherwise the version prefixed with "v".
    /// </summary>
    public string UpdateVersionText => Updates.AvailableVersion is { } v ? "v" + v : "";
    /// <summary>
    /// Statuses other than the three named ones fall back to the plain check label.
    /// </summary>
    public string UpdateMenuTitle => Updates.Status switch
    {
        UpdateStatus.Checking => "Checking for updates…",
        UpdateStatus.Current => "Check for updates (up to date)",
        UpdateStatus.Available => "Download version " + Updates.AvailableVersion,
        _ => "Check for updates"
    };

    private void RefreshUpdates()
    {
        OnPropertyChanged(nameof(IsUpdateAvailable));
        OnPropertyChanged(nameof(UpdateVersionText));
        OnPropertyChanged(nameof(UpdateMenuTitle));
    }

    // License

    private bool _showLicenseEntry;

    /// <summary>
    /// IsStarting needs CanUseTrail false and IsReady needs it true, so at most one holds and
    /// NeedsActivation covers the rest; exactly one of the three is true.
    /// </summary>
    public bool IsStarting => License.State == LicenseState.Checking && !License.CanUseTrail;
    /// <summary>
    /// During a trial, ToggleLicenseEntry can turn IsReady off and so NeedsActivation on, showing
    /// key entry without ending the trial.
    /// </summary>
    public bool IsReady => License.CanUseTrail && !(_showLicenseEntry && IsTrialActive);
    public bool NeedsActivation => !IsStarting && !IsReady;
    /// <summary>A trial is running and the licence is not active.</summary>
    public bool IsTrialActive => License.TrialExpiresAt is not null && !License.IsActive;
    /// <summary>
    /// A key made only of whitespace counts as empty.
    /// </summary>
    public bool CanActivate => !License.TrialBusy && License.State != LicenseState.Checking &&
                               License.LicenseKey.Trim().Length > 0;
    public bool HasLicenseError => License.State == LicenseState.Error;
    public string ActivationTitle => License.TrialEnded ? "Your trial has ended" : "Activate NeonTrail";

    /// <summary>
    /// Offered only in the activation view, with no trial running or ended, and only when the
    /// licence manager reports the trial as available, recoverable or claimed.
    /// </summary>
    public bool ShowTrialButton =>
        NeedsActivation && !IsTrialActive && !License.TrialEnded
        && (License.TrialAvailable || License.TrialNeedsRecovery || License.TrialClaimed);

    public bool CanStartTrial => !License.TrialBusy && License.State != LicenseState.Checking;

    public string TrialButtonText => License.TrialNeedsRecovery ? "Recover trial" : "Start 3-day free trial";

    public string TrialTimeLeft
    {
        get
        {
            var remaining = License.TrialTimeRemaining;
            // Under an hour shows minutes rounded up with a floor of 1, e.g. 59.2 min gives "60
            // min" and a negative remainder gives "1 min"; otherwise hours rounded up, e.g. 1.2 h
            // gives "2 hr". The text is re-read only when RefreshLicense runs.
            return remaining.TotalHours < 1
                ? $"Free trial: {System.Math.Max(1, System.Math.Ceiling(remaining.TotalMinutes))} min left"
                : $"Free trial: {System.Math.Ceiling(remaining.TotalHours)} hr left";
        }
    }

    public string? TrialMessage => License.TrialMessage;
    public bool HasTrialMessage => TrialMessage != null;

    /// <summary>
    /// The checkout link is chosen when the trial message is the claimed-trial offer; any other
    /// message falls back to the pricing page.
    /// </summary>
    public Uri BuyUrl => new(TrialMessage == LicenseManager.TrialClaimedMessage
        ? "https://shop.example/api/checkout?plan=solo"
        : "https://shop.example/?platform=windows#pricing");

    /// <summary>
    /// Only IsReady depends on this flag, but the full licence set is re-raised.
    /// </summary>
    public void ToggleLicenseEntry()
    {
        _showLicenseEntry = !_showLicenseEntry;
        RefreshLicense();
    }

    /// <summary>
    /// Each getter reads License directly, so a new licence-derived property needs its name raised
    /// here or its binding goes stale.
    /// </summary>
    private void RefreshLicense()
    {
        OnPropertyChanged(nameof(IsStarting));
        OnPropertyChanged(nameof(IsReady));
        OnPropertyChanged(nameof(NeedsActivation));
        OnPropertyChanged(nameof(CanActivate));
        OnPropertyChanged(nameof(HasLicenseError));
        OnPropertyChanged(nameof(IsTrialActive));
        OnPropertyChanged(nameof(ActivationTitle));
        OnPropertyChanged(nameof(ShowTrialButton));
        OnPropertyChanged(nameof(CanStartTrial));
        OnPropertyChanged(nameof(TrialButtonText));
        OnPropertyChanged(nameof(TrialTimeLeft));
        OnPropertyChanged(nameof(TrialMessage));
        OnPropertyChanged(nameof(HasTrialMessage));
    }

    /// <summary>
    /// Runs for any trail property change regardless of name, and refreshes every preset option so
    /// only the one matching CurrentPreset reports selected.
    /// </summary>
    private void OnTrailChanged(object? sender, PropertyChangedEventArgs e)
    {
        OnPropertyChanged(nameof(OnOffLabel));
        OnPropertyChanged(nameof(ToggleTrailTitle));
        OnPropertyChanged(nameof(ToggleToolTip));
        OnPropertyChanged(nameof(PresetLabel));
        foreach (var p in Presets) p.Refresh();
    }

    // Letters

    public string ModifierLabel => GestureLabels.Label(Gestures.Modifier);
    public string ModifierCaption => GestureLabels.Label(Gestures.Modifier) + " + draw";

    /// <summary>
    /// Every enum value in declaration order, for the modifier picker.
    /// </summary>
    public IReadOnlyList<GestureModifier> Modifiers { get; } =
        Enum.GetValues<GestureModifier>();

    /// <summary>
    /// Starts on S; in this class only SelectLetter changes it.
    /// </summary>
    private string _selectedLetter = "S";
    public string SelectedLetter => _selectedLetter;

    /// <summary>
    /// Looked up on every access, so the getters below always read the current binding.
    /// </summary>
    private GestureBinding Selected => Gestures.Binding(_selectedLetter);

    public bool SelectedEnabled
    {
        get => Selected.Enabled;
        // Bindings are replaced with a with-expression copy rather than mutated; nothing is raised
        // here, and bindings refresh when Gestures raises PropertyChanged, which the constructor
        // routes to RefreshGestures.
        set => Gestures.Update(_selectedLetter, b => b with { Enabled = value });
    }

    public string ActionLabel => GestureLabels.Label(Selected.Kind);
    public bool IsAppAction => Selected.Kind == GestureActionKind.OpenApp;
    public bool IsCommandAction => Selected.Kind == GestureActionKind.RunCommand;
    public bool IsLinkAction => Selected.Kind == GestureActionKind.OpenLink;
    public bool IsKeysAction => Selected.Kind == GestureActionKind.PressKeys;

    public string AppLabel => Selected.App?.Name ?? "Choose app…";
    public System.Windows.Media.ImageSource? AppIcon => Selected.App is { } app
        ? AppCatalog.Icon(app) : null;

    public string CommandText
    {
        get => Selected.Command;
        set => Gestures.Update(_selectedLetter, b => b with { Command = value });
    }

    public string LinkText
    {
        get => Selected.Link;
        set => Gestures.Update(_selectedLetter, b => b with { Link = value });
    }

    private bool _isRecordingKeys;
    public bool IsRecordingKeys
    {
        get => _isRecordingKeys;
        // KeysLabel depends on this flag, so it is raised only when the flag actually changes.
        set { if (Set(ref _isRecordingKeys, value)) OnPropertyChanged(nameof(KeysLabel)); }
    }

    /// <summary>
    /// Recording takes priority over the stored combo; with no combo the prompt to record one
    /// shows.
    /// </summary>
    public string KeysLabel => IsRecordingKeys ? "Press keys…" : Selected.Keys?.Display ?? "Record shortcut";

    public string? DuplicateWarning
    {
        get
        {
            // Asks Gestures for another letter whose binding OtherLetter treats as equivalent,
            // e.g. a returned M gives "M already does this, ...".
            var other = Gestures.OtherLetter(Selected, _selectedLetter);
            return other is null ? null
                : other + " already does this, so both letters would do the same thing.";
        }
    }

    public bool HasDuplicateWarning => DuplicateWarning != null;

    public string? Tip => GestureSettings.Tip(_selectedLetter);
    public bool HasTip => Tip != null;

    // Training

    public bool IsTraining => GestureController.TrainingLetter == _selectedLetter;
    public bool IsNotTraining => !IsTraining;

    public string TrainingPrompt =>
        $"Draw {_selectedLetter} 3 times while holding {ModifierLabel}";

    /// <summary>
    /// Each flag lights one of three sample markers as the count reaches it, e.g. a count of 2
    /// gives true, true, false.
    /// </summary>
    public bool Sample1Done => GestureController.TrainingSampleCount >= 1;
    public bool Sample2Done => GestureController.TrainingSampleCount >= 2;
    public bool Sample3Done => GestureController.TrainingSampleCount >= 3;

    public bool HasUserStrokes => GestureController.HasUserStrokes(_selectedLetter);

    // Mutations

    public void SelectLetter(string letter)
    {
        // Selecting the current letter does nothing; otherwise training and key recording stop
        // before the switch so neither carries over to the new letter.
        if (letter == _selectedLetter) return;
        GestureController.CancelTraining();
        IsRecordingKeys = false;
        _selectedLetter = letter;
        RefreshGestures();
    }

    /// <summary>
    /// Pairs each action kind with the other letter OtherLetter reports for a probe binding that
    /// sets only Kind, or null, so the picker can mark taken choices.
    /// </summary>
    public IEnumerable<(GestureActionKind kind, string? takenBy)> ActionChoices() =>
        Enum.GetValues<GestureActionKind>()
            .Select(kind => (kind, Gestures.OtherLetter(new GestureBinding { Kind = kind }, _selectedLetter)));

    public void SetAction(GestureActionKind kind) => Gestures.Update(_selectedLetter, b => b with { Kind = kind });

    /// <summary>
    /// Same probe as ActionChoices, but also sets the app so the match can depend on which app is
    /// chosen.
    /// </summary>
    public string? AppOwner(AppTarget app) =>
        Gestures.OtherLetter(new GestureBinding { Kind = GestureActionKind.OpenApp, App = app }, _selectedLetter);

    public void SetApp(AppTarget app) => Gestures.Update(_selectedLetter, b => b with { App = app });

    public void SetKeys(KeyCombo keys)
    {
        Gestures.Update(_selectedLetter, b => b with { Keys = keys });
        // Recording ends once a combo is stored; the setter then raises KeysLabel.
        IsRecordingKeys = false;
    }

    public void BeginTraining() => GestureController.BeginTraining(_selectedLetter);
    public void CancelTraining() => GestureController.CancelTraining();
    public void ResetHandwriting() => GestureController.ResetHandwriting(_selectedLetter);

    private void RefreshGestures()
    {
        foreach (var option in Letters)
        {
            var binding = Gestures.Binding(option.Letter);
            option.IsActive = binding.IsActive;
            option.IsOff = !binding.Enabled;
            option.IsSelected = option.Letter == _selectedLetter;
            // A disabled letter reads e.g. "S, off" whatever its action; an enabled one with no
            // action reads "S, no action".
            option.Description = !binding.Enabled
                ? option.Letter + ", off"
                : binding.Kind == GestureActionKind.None
                    ? option.Letter + ", no action"
                    : option.Letter + ", " + GestureLabels.Label(binding.Kind);
        }

        foreach (var name in new[]
        {
            nameof(ActiveGestureCount), nameof(ModifierLabel), nameof(ModifierCaption),
            nameof(SelectedLetter), nameof(SelectedEnabled), nameof(ActionLabel),
            nameof(IsAppAction), nameof(IsCommandAction), nameof(IsLinkAction), nameof(IsKeysAction),
            nameof(AppLabel), nameof(AppIcon), nameof(CommandText), nameof(LinkText), nameof(KeysLabel),
            nameof(DuplicateWarning), nameof(HasDuplicateWarning), nameof(Tip), nameof(HasTip)
        })
            OnPropertyChanged(name);

        RefreshTraining();
    }

    /// <summary>
    /// Runs on controller changes and at the end of RefreshGestures, since the selected letter
    /// feeds IsTraining, the prompt and HasUserStrokes.
    /// </summary>
    private void RefreshTraining()
    {
        foreach (var name in new[]
        {
            nameof(IsTraining), nameof(IsNotTraining), nameof(TrainingPrompt),
            nameof(Sample1Done), nameof(Sample2Done), nameof(Sample3Done), nameof(HasUserStrokes)
        })
            OnPropertyChanged(name);
    }
}
