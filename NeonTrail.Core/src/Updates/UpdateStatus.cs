namespace NeonTrail.Updates;

/// <summary>Where the update check stands.</summary>
public enum UpdateStatus
{
    /// <summary>
    /// Idle is member zero, the state before any check runs.
    /// </summary>
    Idle,
    Checking,
    Current,
    Available,
}
