/*
 * Checks a three-segment, dot-separated token whose JSON payload carries a device hash, an expiry
 * and an optional audience, and whose third segment is an Ed25519 signature. IsValid accepts only
 * non-trial tokens that expire after the given time. TrialExpiry accepts only trial tokens and
 * returns their expiry without comparing it to the clock. Both go through VerifiedExpiry, which
 * returns null instead of throwing on the exception types it catches.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace NeonTrail.Licensing;

public static class LicenseToken
{
    public static bool IsValid(string token, string publicKeyBase64, string deviceHash, DateTimeOffset now)
    {
        var expiry = VerifiedExpiry(token, publicKeyBase64, deviceHash, trial: false);
        // A missing expiry fails, and an expiry equal to now counts as expired.
        return expiry is { } actualExpiry && actualExpiry > now;
    }

    internal static DateTimeOffset? TrialExpiry(string token, string publicKeyBase64, string deviceHash)
    {
        return VerifiedExpiry(token, publicKeyBase64, deviceHash, trial: true);
    }

    private static DateTimeOffset? VerifiedExpiry(string token, string publicKeyBase64, string deviceHash, bool trial)
    {
        try
        {
            if (string.IsNullOrEmpty(publicKeyBase64))
                return null;

            byte[] key = Convert.FromBase64String(publicKeyBase64);
            // Ed25519 public keys are 32 bytes, so any other length is rejected before parsing the
            // token.
            if (key.Length != 32)
                return null;

            string[] parts = token.Split('.');
            if (parts.Length != 3)
                return null;

            byte[] signature = Base64UrlDecode(parts[2]);
            using JsonDocument document = JsonDocument.Parse(Base64UrlDecode(parts[1]));
            JsonElement root = document.RootElement;
            // The device hash must match exactly, case included. A non-string value makes
            // GetString throw InvalidOperationException, which the catch turns into null.
            if (!root.TryGetProperty("deviceHash", out JsonElement deviceElement) || deviceElement.GetString() != deviceHash)
                return null;
            // exp must be whole Unix seconds. A string or fractional value fails here.
            if (!root.TryGetProperty("exp", out JsonElement expiryElement) || !expiryElement.TryGetInt64(out long expirySeconds))
                return null;

            // The audience counts as trial if it is the trial string itself or an array containing
            // it.
            bool isTrialToken = root.TryGetProperty("aud", out JsonElement audience) &&
                (audience.ValueKind == JsonValueKind.String && audience.GetString() == TrialAudience ||
                    audience.ValueKind == JsonValueKind.Array && audience.EnumerateArray().Any(item =>
                        item.ValueKind == JsonValueKind.String && item.GetString() == TrialAudience));
            // In trial mode the audience must be the bare trial string, so an array that contains
            // it is rejected. In non-trial mode, any token with the trial audience is rejected.
            if (trial ? !isTrialToken || audience.ValueKind != JsonValueKind.String : isTrialToken)
                return null;

            // The signature covers the header and payload segments exactly as sent, not their
            // decoded bytes.
            byte[] message = Encoding.UTF8.GetBytes($"{parts[0]}.{parts[1]}");
            var verifier = new Ed25519Signer();
            verifier.Init(false, new Ed25519PublicKeyParameters(key, 0));
            verifier.BlockUpdate(message, 0, message.Length);
            // An exp outside the DateTimeOffset range throws ArgumentOutOfRangeException, an
            // ArgumentException, so it becomes null.
            return verifier.VerifySignature(signature)
                ? DateTimeOffset.FromUnixTimeSeconds(expirySeconds) : null;
        }
        catch (Exception ex) when (ex is FormatException or JsonException or InvalidOperationException or ArgumentException)
        {
            return null;
        }
    }

    internal const string TrialAudience = "neontrail-mac-trial";

    internal static byte[] Base64UrlDecode(string value)
    {
        string padded = value.Replace('-', '+').Replace('_', '/');
        // Adds "=" to reach a multiple of 4. For example, length 22 gets two and length 24 gets
        // none. A length of 4n+1 gets three and then fails with a FormatException.
        padded += new string('=', (4 - padded.Length % 4) % 4);
        return Convert.FromBase64String(padded);
    }
}
