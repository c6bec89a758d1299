using NeonTrail.Gestures;

namespace NeonTrail.App.Input;

/// <summary>
/// Turns strokes drawn while the gesture modifier is held into letters, and letters into their
/// actions; while a letter is being trained, its strokes become samples instead.
/// </summary>
internal sealed class GestureController : Observable
{
    private const int SamplesPerTraining = 3;

    private readonly HandwritingStore _store;
    private readonly Dictionary<string, List<List<Point2>>> _userStrokes;
    private readonly List<List<Point2>> _samples = [];
    private GestureRecognizer _recognizer;
    private string? _trainingLetter;
    private int _trainingSampleCount;

    public GestureController(HandwritingStore store)
    {
        _store = store;
        _userStrokes = store.Load();
        _recognizer = new GestureRecognizer(_userStrokes);
    }

    /// <summary>The letter whose samples are being recorded, or null.</summary>
    public string? TrainingLetter { get => _trainingLetter; private set => Set(ref _trainingLetter, value); }

    public int TrainingSampleCount { get => _trainingSampleCount; private set => Set(ref _trainingSampleCount, value); }

    public bool HasUserStrokes(string letter) => _userStrokes.GetValueOrDefault(letter) is { Count: > 0 };

    public void BeginTraining(string letter)
    {
        _samples.Clear();
        TrainingSampleCount = 0;
        TrainingLetter = letter;
    }

    public void CancelTraining()
    {
        _samples.Clear();
        TrainingSampleCount = 0;
        TrainingLetter = null;
    }

    public void ResetHandwriting(string letter)
    {
        if (!_userStrokes.Remove(letter)) return;
        SaveUserStrokes();
    }

    /// <summary>Keeps one training sample; the last one stores them all beside the letter's own.</summary>
    private void AddSample(List<Point2> stroke)
    {
        if (TrainingLetter is not { } letter || GestureRecognizer.ToShape(stroke) is null) return;
        _samples.Add(stroke);
        TrainingSampleCount = _samples.Count;
        if (_samples.Count < SamplesPerTraining) return;

        _userStrokes[letter] = [.. _userStrokes.GetValueOrDefault(letter) ?? [], .. _samples];
        SaveUserStrokes();
        CancelTraining();
    }

    /// <summary>Stores the strokes and hands them to the recognizer, so the next stroke uses them.</summary>
    private void SaveUserStrokes()
    {
        _store.Save(_userStrokes);
        _recognizer = new GestureRecognizer(_userStrokes);
        OnPropertyChanged(nameof(HasUserStrokes));
    }
}
