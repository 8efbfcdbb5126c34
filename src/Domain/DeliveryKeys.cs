using System;
using System.Security.Cryptography;
using System.Text;

namespace Renrelia.Hostpanel.Plugins.Slack.Domain;

/// <summary>
/// The identifiers the ledger keys reduce to, and the pair's one hashing rule
/// (ADR-0017).
///
/// <para>The pair is joined by a separator before hashing. The destination
/// never sits in a ledger key as text: a webhook address can carry a path
/// secret, and the ledger is read by support.</para>
/// </summary>
public static class DeliveryKeys
{
    // Long enough that collisions are not a practical concern, short enough to
    // keep keys readable in the ledger.
    const int HashLength = 40;

    public static string Done(string eventId, string destination) => "done:" + Hash(eventId, destination);

    public static string Lock(string eventId, string destination) => "lock:" + Hash(eventId, destination);

    static string Hash(string eventId, string destination)
    {
        // Lowercase hex, cut to the key length.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(eventId + '\n' + destination));

        // The SHA-256 digest is 64 hex characters. Keeping 40 keeps the first 20 bytes.
        return Convert.ToHexString(bytes).ToLowerInvariant()[..HashLength];
    }
}
