/*
 * Checks that LicenseRecord.Verify returns the UTC expiry only for a record signed with the
 * expected name and key, and null for any altered record. Sign builds records the way a valid
 * signer would, so each refused case differs from a good record in exactly one respect.
 * LicenseInfo is checked for how it rounds trial days and which kinds count as Pro.
 */
using System.Security.Cryptography;
using System.Text;
using Harbor.Services;
using Xunit;

namespace Harbor.Tests;

public class LicenseRecordTests
{
    private static readonly byte[] Key = Encoding.UTF8.GetBytes("a key for these tests only");
    private static readonly DateTime Expiry = new(2027, 3, 1, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// The record is the payload, a dot, then Base64 of HMAC-SHA256 over the UTF-8 payload. A
    /// payload like "pc.&lt;ticks&gt;" already holds a dot, so a good record has three
    /// dot-separated fields.
    /// </summary>
    private static string Sign(string payload, byte[] key) =>
        payload + "." + Convert.ToBase64String(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(payload)));

    [Fact]
    public void ASignedRecordGivesItsExpiry()
    {
        var expiry = LicenseRecord.Verify(Sign($"pc.{Expiry.Ticks}", Key), "pc", Key);
        Assert.Equal(Expiry, expiry);
        Assert.Equal(DateTimeKind.Utc, expiry!.Value.Kind);
    }

    [Theory]
    [InlineData("another key")]
    [InlineData("another name")]
    [InlineData("changed payload")]
    [InlineData("negative ticks")]
    [InlineData("ticks past the last date")]
    [InlineData("a payload of three fields")]
    [InlineData("bad base64")]
    [InlineData("no signature")]
    public void AnyOtherRecordIsRefused(string change)
    {
        var good = Sign($"pc.{Expiry.Ticks}", Key);
        // "changed payload" keeps the old signature over new ticks, and "no signature" drops the
        // last field, so both fail on the signature rather than on the payload's form.
        string record = change switch
        {
            "another key" => Sign($"pc.{Expiry.Ticks}", Encoding.UTF8.GetBytes("someone else's key")),
            "another name" => Sign($"ts.{Expiry.Ticks}", Key),
            "changed payload" => good.Replace($"pc.{Expiry.Ticks}", $"pc.{Expiry.Ticks + 1}"),
            "negative ticks" => Sign("pc.-5", Key),
            "ticks past the last date" => Sign($"pc.{DateTime.MaxValue.Ticks}", Key),
            "a payload of three fields" => Sign($"pc.1.{Expiry.Ticks}", Key),
            "bad base64" => $"pc.{Expiry.Ticks}.not*base64",
            _ => $"pc.{Expiry.Ticks}",
        };
        Assert.Null(LicenseRecord.Verify(record, "pc", Key));
    }
}

public class LicenseInfoTests
{
    /// <summary>
    /// A part day rounds up, so 1.2 days shows 2 while exactly 1.0 stays 1. Negative time left
    /// clamps to 0 instead of going below zero.
    /// </summary>
    [Theory]
    [InlineData(1.2, 2)]  // a part day counts as a whole one
    [InlineData(1.0, 1)]
    [InlineData(-3.0, 0)] // never below zero
    public void TrialDaysLeftRoundsAPartDayUp(double remainingDays, int shown)
        => Assert.Equal(shown, new LicenseInfo(LicenseKind.Trial, TimeSpan.FromDays(remainingDays)).TrialDaysLeft);

    [Theory]
    [InlineData("Basic", false)]
    [InlineData("Trial", true)]
    [InlineData("Pro", true)]
    public void TrialAndProAreProButBasicIsNot(string kind, bool pro)
        => Assert.Equal(pro, new LicenseInfo(Enum.Parse<LicenseKind>(kind)).IsPro);
}
