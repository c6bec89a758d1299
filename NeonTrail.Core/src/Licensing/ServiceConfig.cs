/*
 * Groups the licensing service's base URL, token public key and app version as one immutable
 * record.
 */
using System;

namespace NeonTrail.Licensing
{
    public sealed record ServiceConfig(
    Uri ApiBaseUrl,
    string TokenPublicKey,
    string AppVersion);
}
