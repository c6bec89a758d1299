/*
 * Keeps each account's secret as a UTF-8 blob in a generic Windows credential. Read, Write and
 * Delete all build the same target name through Target, so a given account name always refers to
 * one credential entry. Read returns null when the credential can't be read, and the empty string
 * when it holds no bytes.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using NeonTrail.App.Native;
using NeonTrail.Licensing;

namespace NeonTrail.App.Platform;

/// <summary>
/// Secrets live in the Windows credential manager, as generic credentials under a
/// "NeonTrail/" target.
/// </summary>
internal sealed class CredentialStore : ISecretStore
{
    private static string Target(string account) => "NeonTrail/" + account;

    public string? Read(string account)
    {
        // Any CredRead failure returns null, so a missing credential and an unreadable one look
        // the same to the caller.
        if (!Win32.CredRead(Target(account), Win32.CRED_TYPE_GENERIC, 0,
                out var handle))
        {
            return null;
        }

        try
        {
            var credential = Marshal.PtrToStructure<Win32.CREDENTIAL>(handle);
            if (credential.CredentialBlobSize == 0)
            {
                // A stored empty value comes back as "", which stays distinct from null for a
                // missing credential.
                return "";
            }

            var bytes = new byte[credential.CredentialBlobSize];
            Marshal.Copy(credential.CredentialBlob, bytes, 0, bytes.Length);
            return Encoding.UTF8.GetString(bytes);
        }
        finally
        {
            // The buffer CredRead allocated is released even if decoding throws.
            Win32.CredFree(handle);
        }
    }

    public void Write(string account, string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        // At least one byte is allocated, so an empty value still gets a buffer. The size recorded
        // in the credential stays bytes.Length, which is 0 in that case.
        var blob = Marshal.AllocHGlobal(Math.Max(bytes.Length, 1));

        try
        {
            Marshal.Copy(bytes, 0, blob, bytes.Length);
            var credential = new Win32.CREDENTIAL
            {
                Type = Win32.CRED_TYPE_GENERIC,
                TargetName = Target(account),
                CredentialBlob = blob,
                CredentialBlobSize = bytes.Length,
                Persist = Win32.CRED_PERSIST_LOCAL_MACHINE,
                UserName = Environment.UserName
            };

            if (!Win32.CredWrite(ref credential, 0))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }
        finally
        {
            Marshal.FreeHGlobal(blob);
        }
    }

    /// <summary>
    /// The result of CredDelete is not checked, so deleting an account with no credential does
    /// nothing the caller can see.
    /// </summary>
    public void Delete(string account) =>
        Win32.CredDelete(Target(account), Win32.CRED_TYPE_GENERIC, 0);
}
