/*
 * Tests gesture reading and gesture settings. Letter strokes are built in a unit box and scaled
 * onto the screen, then read by the built-in templates or by trained strokes. Recognize returns a
 * letter only for a good match among the allowed letters, while BestMatch reports the best allowed
 * letter whatever its score. The settings tests cover change events, clash detection across
 * letters, counting of active actions and modifier naming. The last test checks that the
 * handwriting store round-trips strokes and falls back to empty.
 */
using NeonTrail.Gestures;

namespace NeonTrail.Tests;

public class GestureTests
{
    private static readonly IReadOnlySet<string> AllLetters = GestureSettings.Letters.ToHashSet();

    /// <summary>Points in the 0..1 letter box, drawn 180 px tall at (300, 200).</summary>
    private static List<Point2> Draw(params (double X, double Y)[] points) =>
        points.Select(p => new Point2(300 + p.X * 140, 200 + p.Y * 180)).ToList();

    /// <summary>
    /// A zigzag that matches no letter well; it is also used as a trained shape.
    /// </summary>
    private static readonly List<Point2> Scribble =
        Draw((0, 0), (1, .2), (.1, .5), (.9, .9), (.2, .1), (.7, .6), (0, 1));

    [Fact]
    public void HandDrawnLettersAreRead()
    {
        var recognizer = new GestureRecognizer();
        var strokes = new Dictionary<string, List<Point2>>
        {
            ["Z"] = Draw((0, 0), (.9, .05), (.1, .95), (1, 1)),
            ["V"] = Draw((0, 0), (.45, 1), (.95, .05)),
            ["N"] = Draw((0, 1), (.05, 0), (.95, .95), (1, 0)),
            ["M"] = Draw((0, 1), (.05, 0), (.5, .55), (.95, 0), (1, 1)),
        };

        foreach (var (letter, stroke) in strokes)
        {
            Assert.Equal(letter, recognizer.Recognize(stroke, AllLetters)?.Letter);
            // Drawn the other way round, the reversed template still reads it.
            Assert.Equal(letter, recognizer.Recognize([.. Enumerable.Reverse(stroke)], AllLetters)?.Letter);
        }
    }

    [Fact]
    public void ScribbleScoresBelowAcceptance()
    {
        var recognizer = new GestureRecognizer();

        // BestMatch still returns a candidate here, but its score is below AcceptanceScore, so
        // Recognize refuses it.
        Assert.True(recognizer.BestMatch(Scribble, AllLetters)!.Value.Score < GestureRecognizer.AcceptanceScore);
        Assert.Null(recognizer.Recognize(Scribble, AllLetters));
    }

    [Fact]
    public void OnlyAllowedLettersAreReturned()
    {
        var recognizer = new GestureRecognizer();
        var z = Draw((0, 0), (1, 0), (0, 1), (1, 1));

        // With only O allowed, BestMatch returns O however poor the fit, Recognize returns
        // nothing, and an empty set leaves no candidate at all.
        Assert.Equal("O", recognizer.BestMatch(z, new HashSet<string> { "O" })?.Letter);
        Assert.Null(recognizer.Recognize(z, new HashSet<string> { "O" }));
        Assert.Null(recognizer.BestMatch(z, new HashSet<string>()));
    }

    [Fact]
    public void TrainedStrokeIsUsed()
    {
        var trained = new GestureRecognizer(new Dictionary<string, List<List<Point2>>> { ["Q"] = [Scribble] });
        // Half size and moved by (+40, −20), the stroke still reads as the trained Q, so matching
        // does not depend on scale or position.
        var shifted = Scribble.Select(p => new Point2(p.X * 0.5 + 40, p.Y * 0.5 - 20)).ToList();

        Assert.Equal("Q", trained.Recognize(shifted, AllLetters)?.Letter);
    }

    [Fact]
    public void StrokeWithoutLengthHasNoShape()
    {
        var recognizer = new GestureRecognizer();

        Assert.Null(GestureRecognizer.ToShape([new Point2(5, 5)]));
        // Two identical points have no length, so no shape can be made and there is no match.
        Assert.Null(recognizer.BestMatch([new Point2(5, 5), new Point2(5, 5)], AllLetters));
        Assert.Equal(GestureRecognizer.SampleCount, GestureRecognizer.Resample(Scribble, GestureRecognizer.SampleCount).Count);
    }

    [Fact]
    public void UpdateStoresTheChangeAndAnnouncesIt()
    {
        var settings = new GestureSettings();
        var changed = new List<string?>();
        settings.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        settings.Update("Q", b => b with { Kind = GestureActionKind.LockScreen });

        Assert.Equal(GestureActionKind.LockScreen, settings.Binding("Q").Kind);
        // Bindings is announced before ActiveCount, in that order.
        Assert.Equal([nameof(GestureSettings.Bindings), nameof(GestureSettings.ActiveCount)], changed);
    }

    [Fact]
    public void OtherLetterMatchesTheSameAction()
    {
        var settings = new GestureSettings();
        settings.Update("A", b => b with { Kind = GestureActionKind.OpenLink, Link = " HTTPS://Example.com/ " });
        settings.Update("B", b => b with { Kind = GestureActionKind.RunCommand, Command = "Calc.exe" });

        // Links match after ignoring case, outer spaces, the scheme and a trailing slash.
        Assert.Equal("A", settings.OtherLetter(new GestureBinding { Kind = GestureActionKind.OpenLink, Link = "example.COM" }, "X"));
        Assert.Null(settings.OtherLetter(new GestureBinding { Kind = GestureActionKind.OpenLink, Link = "example.org" }, "X"));
        Assert.Equal("B", settings.OtherLetter(new GestureBinding { Kind = GestureActionKind.RunCommand, Command = "  calc.EXE " }, "X"));
        // N and S come from the default bindings, because this test sets only A and B.
        Assert.Equal("N", settings.OtherLetter(new GestureBinding { Kind = GestureActionKind.OpenApp, App = new("x", "NOTEPAD.exe ") }, "X"));
        Assert.Equal("S", settings.OtherLetter(new GestureBinding { Kind = GestureActionKind.Screenshot }, "X"));
        // The letter itself, blank data and no action never clash.
        Assert.Null(settings.OtherLetter(new GestureBinding { Kind = GestureActionKind.Screenshot }, "S"));
        Assert.Null(settings.OtherLetter(new GestureBinding { Kind = GestureActionKind.RunCommand, Command = "  " }, "X"));
        Assert.Null(settings.OtherLetter(new GestureBinding(), "X"));
    }

    [Fact]
    public void ActiveCountCountsEnabledActionsOnLettersOnly()
    {
        var settings = new GestureSettings();
        // Eight letters are active in a fresh GestureSettings.
        Assert.Equal(8, settings.ActiveCount);

        settings.Update("I", b => b with { Kind = GestureActionKind.Mute });
        settings.Update("1", b => b with { Kind = GestureActionKind.Mute });
        settings.Update("S", b => b with { Enabled = false });
        settings.Update("Q", b => b with { Kind = GestureActionKind.LockScreen });

        // "1" is not among the letters, so its action is not counted, and disabling S removes one.
        // Together the four edits leave the count at 8.
        Assert.Equal(8, settings.ActiveCount);
    }

    [Fact]
    public void PrefixOrdersModifiers()
    {
        // The prefix follows a fixed order, whatever order the flags were combined in.
        Assert.Equal("Win+Ctrl+Alt+Shift+", (KeyModifiers.Shift | KeyModifiers.Alt | KeyModifiers.Ctrl | KeyModifiers.Win).Prefix());
        Assert.Equal("", KeyModifiers.None.Prefix());
        Assert.Equal(KeyModifiers.Win, GestureModifier.Win.Flag());
    }

    [Fact]
    public void HandwritingStoreKeepsStrokes()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var store = new HandwritingStore(folder);
        // A new folder with no saved file loads as empty.
        Assert.Empty(store.Load());

        store.Save(new Dictionary<string, List<List<Point2>>> { ["Q"] = [Scribble, Scribble] });

        var loaded = store.Load();
        Assert.Equal(2, loaded["Q"].Count);
        Assert.Equal(Scribble, loaded["Q"][1]);

        File.WriteAllText(Path.Combine(folder, "handwriting.json"), "{ not json");
        // A corrupt handwriting.json also loads as empty instead of throwing.
        Assert.Empty(store.Load());
    }
}
