/*
 * Saves and loads trained handwriting as JSON in handwriting.json under the given folder, each
 * point written as a two-number array. Load rebuilds Point2 strokes and falls back to an empty map
 * when the file is missing, unreadable or bad JSON, while Save writes through AtomicFile.
 */
using System.Text.Json;

namespace NeonTrail.Gestures;

/// <summary>Reads and writes every letter you trained, in handwriting.json.</summary>
public sealed class HandwritingStore(string folder)
{
    private string FilePath => Path.Combine(folder, "handwriting.json");

    /// <summary>The recorded strokes for each letter, empty when nothing has been trained.</summary>
    public Dictionary<string, List<List<Point2>>> Load()
    {
        try
        {
            // A missing file throws FileNotFoundException, an IOException, so a first run ends in
            // the catch.
            var raw = JsonSerializer.Deserialize<Dictionary<string, double[][][]>>(File.ReadAllText(FilePath));
            if (raw is null) return [];

            return raw.ToDictionary(
                entry => entry.Key,
                entry => entry.Value
                    .Select(stroke => stroke
                        .Where(pair => pair.Length == 2)
                        .Select(pair => new Point2(pair[0], pair[1]))
                        .ToList())
                    .ToList());
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Only these failures are swallowed; any other exception reaches the caller.
            return [];
        }
    }

    public void Save(IReadOnlyDictionary<string, List<List<Point2>>> strokes)
    {
        var raw = strokes.ToDictionary(
            entry => entry.Key,
            entry => entry.Value
                .Select(stroke => stroke.Select(p => new[] { p.X, p.Y }).ToArray())
                .ToArray());

        AtomicFile.WriteAllText(FilePath, JsonSerializer.Serialize(raw));
    }
}
