namespace NeonTrail.Gestures;

/// <summary>The modifier keys held with a key combination.</summary>
[Flags]
public enum KeyModifiers
{
    /// <summary>
    /// Flags combine with |; Ctrl with Alt gives 1 | 2 = 3.
    /// </summary>
    None  = 0,
    Ctrl  = 1 << 0,
    Alt   = 1 << 1,
    Shift = 1 << 2,
    Win   = 1 << 3,
}
