using System.Reflection;
using NeonTrail.Licensing;

namespace NeonTrail.App.Platform;

/// <summary>
/// Where the license service lives and which public key its tokens must verify under.
/// Read once at startup: a TRAIL_API_BASE_URL / TRAIL_TOKEN_PUBLIC_KEY environment variable
/// wins over the values baked into the build's assembly metadata.
/// </summary>
internal static class Configuration
{
    public static ServiceConfig Load()
    {
        var assembly = Assembly.GetExecutingAssembly();

        string? Embedded(string key) => assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == key)?.Value;

        var baseUrl = Environment.GetEnvironmentVariable("TRAIL_API_BASE_URL")
                      ?? Embedded("TrailApiBaseUrl");
        var publicKey = Environment.GetEnvironmentVariable("TRAIL_TOKEN_PUBLIC_KEY")
                        ?? Embedded("TrailTokenPublicKey");
        // Build metadata after '+' is dropped, so "1.3.3+abc" becomes "1.3.3". The literal is used
        // only when no attribute exists.
        var appVersion = Environment.GetEnvironmentVariable("TRAIL_APP_VERSION")
                         ?? assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                             ?.InformationalVersion.Split('+')[0]
                         ?? "1.3.3";

        // A blank key becomes null, like an unusable URL, so ServiceConfig sees absent values
        // rather than empty ones.
        return new ServiceConfig(ParseBaseUrl(baseUrl), string.IsNullOrWhiteSpace(publicKey) ? null : publicKey.Trim(), appVersion);
    }

    private static Uri? ParseBaseUrl(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;

        // An endpoint without a scheme gets https.
        var text = value.Contains("://") ? value.Trim() : "https://" + value.Trim();
        if (!text.EndsWith('/')) text += "/";

        // Any scheme other than http or https, such as ftp, yields null.
        return Uri.TryCreate(text, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
                ? uri
                : null;
    }
}
