using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Harbor.Services;

internal static class LicenseRecord
{
    /// <summary>Expiry from a record that verifies against the key, otherwise null.</summary>
    internal static DateTime? Verify(string? record, string expectedName, byte[] key)
    {
        if (string.IsNullOrEmpty(record))
        {
            return null;
        }
        // The signature follows the last dot, so the payload itself may hold a dot.
        int dot = record.LastIndexOf('.');
        if (dot <= 0)
        {
            return null;
        }
        string payload = record[..dot];
        var fields = payload.Split('.');
        // The payload must be exactly name.ticks, with the name matched case-sensitively.
        if (fields.Length != 2 || !string.Equals(fields[0], expectedName, StringComparison.Ordinal))
        {
            return null;
        }
        try
        {
            byte[] signature = Convert.FromBase64String(record[(dot + 1)..]);
            // A signature by any other key is no record at all.
            if (!CryptographicOperations.FixedTimeEquals(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(payload)), signature))
            {
                return null;
            }
            // NumberStyles.None rejects signs and spaces; ticks must be positive and below
            // DateTime.MaxValue, read as UTC.
            return long.TryParse(fields[1], NumberStyles.None, CultureInfo.InvariantCulture, out long ticks) && ticks > 0 && ticks < DateTime.MaxValue.Ticks
                ? new DateTime(ticks, DateTimeKind.Utc)
                : null;
        }
        catch (FormatException) { return null; }
    }
}

/// <summary>What the user's copy is: Basic after the trial, Trial while it runs, Pro once bought.</summary>
internal enum LicenseKind { Basic, Trial, Pro }

internal sealed record LicenseInfo(LicenseKind Kind, TimeSpan TrialRemaining = default)
{
    public bool IsPro => Kind != LicenseKind.Basic;
    /// <summary>
    /// A partial day counts as a whole one and a negative remainder as zero; 1.2 days gives 2.
    /// </summary>
    public int TrialDaysLeft => Math.Max(0, (int)Math.Ceiling(TrialRemaining.TotalDays));
}
