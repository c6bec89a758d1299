namespace NeonTrail.Licensing;

/// <summary>Keeps secrets by account name.</summary>
public interface ISecretStore
{
    /// <summary>
    /// Read may return null, so callers must handle a missing secret.
    /// </summary>
    string? Read(string account);
    void Write(string account, string value);
    void Delete(string account);
}
