/*
 * Checks that LicenseToken.IsValid turns down malformed tokens and mismatched inputs, and that
 * DeviceHash normalises machine ids. Every token here carries filler in place of a real signature.
 */
using System.Text;
using NeonTrail.Licensing;

namespace NeonTrail.Tests;

public class LicenseTokenTests
{
    /// <summary>
    /// A base64 key of 32 bytes, supplied where a key of that size is expected.
    /// </summary>
    private static readonly string AnyKey = Convert.ToBase64String(new byte[32]);
    private static readonly string Device = DeviceHash.FromMachineId("machine-1");

    /// <summary>A token of the right form whose signature is only filler bytes.</summary>
    private static string Unsigned(string claims) =>
        "eyJhbGciOiJFZERTQSJ9." + Encode(claims) + "." + Encode(new string('x', 64));

    /// <summary>
    /// Base64url without padding: '+' becomes '-', '/' becomes '_', and trailing '=' is dropped.
    /// </summary>
    private static string Encode(string text) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    [Fact]
    public void RefusesWhatDoesNotVerify()
    {
        var now = DateTimeOffset.UtcNow;
        var claims = $"{{\"deviceHash\":\"{Device}\",\"exp\":{now.AddDays(1).ToUnixTimeSeconds()}}}";

        // Each case changes one input from the same baseline: token form, key length or presence,
        // device, or trial audience.
        Assert.False(LicenseToken.IsValid("not-a-token", AnyKey, Device, now));
        Assert.False(LicenseToken.IsValid("a.%%%.c", AnyKey, Device, now));
        Assert.False(LicenseToken.IsValid(Unsigned(claims), Convert.ToBase64String(new byte[16]), Device, now));
        Assert.False(LicenseToken.IsValid(Unsigned(claims), "", Device, now));
        Assert.False(LicenseToken.IsValid(Unsigned(claims), AnyKey, DeviceHash.FromMachineId("machine-2"), now));
        Assert.False(LicenseToken.IsValid(Unsigned(claims.Replace("}", ",\"aud\":\"" + LicenseToken.TrialAudience + "\"}")), AnyKey, Device, now));
        // Even with the right key size, the matching device and a future expiry, a filler
        // signature is refused.
        Assert.False(LicenseToken.IsValid(Unsigned(claims), AnyKey, Device, now));
    }

    [Fact]
    public void DeviceHashIgnoresCaseAndSpaces()
    {
        // Upper case and surrounding spaces give the same hash as "machine-1".
        Assert.Equal(Device, DeviceHash.FromMachineId("  MACHINE-1 "));
        Assert.NotEqual(Device, DeviceHash.FromMachineId("machine-2"));
        Assert.Equal(64, Device.Length);
    }
}
