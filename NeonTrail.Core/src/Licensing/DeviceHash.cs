/*
 * Turns a machine id into a lowercase hex SHA-256 digest, so whitespace and letter-case
 * differences give the same value.
 */
using System.Security.Cryptography;
using System.Text;

namespace NeonTrail.Licensing;

public static class DeviceHash
{
    public static string FromMachineId(string machineId)
    {
        var normalized = machineId.Trim().ToLowerInvariant();
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes("win:" + normalized));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}
