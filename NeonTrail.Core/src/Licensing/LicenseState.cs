/*
 * Names the states a license check can report, from checking through active to error.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NeonTrail.Licensing;

/// <summary>Where the license stands.</summary>
public enum LicenseState
{
    Checking,
    ActivationRequired,
    Active,
    Working,
    Error,
}
