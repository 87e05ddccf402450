using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Harbor.Updates;
using Xunit;

namespace Harbor.Tests;

public class UpdateManifestTests
{
    /// <summary>
    /// A key made fresh for the run both signs feeds and, through its exported public half,
    /// verifies them.
    /// </summary>
    private static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private static readonly Version Current = new(1, 2, 0, 0);
    private static readonly DateTimeOffset Now = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
    private const string Hash = "9F86D081884C7D659A2FEAA0C55AD015A3BF4F1B2B0B822CD15D6C15B0F00A08";

    /// <summary>A feed for a manifest signed by <paramref name="signer"/>; <paramref name="tamper"/> changes its URL after signing.</summary>
    private static byte[] Feed(string version = "1.3.0", string channel = "stable", string url = "https://updates.example/Harbor-Setup.exe",
        string expires = "2026-02-01T00:00:00Z", ECDsa? signer = null, bool tamper = false)
    {
        string manifest = JsonSerializer.Serialize(new
        {
            channel, version, url, bytes = 1234, sha256 = Hash, signerSha256 = "AB12", notes = "Faster icons.", expires
        });
        // The signature covers the exact UTF-8 bytes of the serialized manifest string, so any
        // later change to that string breaks it.
        byte[] signature = (signer ?? Key).SignData(Encoding.UTF8.GetBytes(manifest), HashAlgorithmName.SHA256);
        // Editing after signing leaves a signature that no longer matches the manifest bytes.
        if (tamper) manifest = manifest.Replace("updates.example", "elsewhere.example");
        // System.Text.Json writes byte arrays as Base64 strings, so the outer object carries both
        // the manifest and the signature as Base64.
        return JsonSerializer.SerializeToUtf8Bytes(new { manifest = Encoding.UTF8.GetBytes(manifest), signature });
    }

    private static UpdateRelease? Parse(byte[] feed)
        => UpdateManifest.Parse(feed, Key.ExportSubjectPublicKeyInfoPem(), "stable", Current, Now);

    [Fact]
    public void NewerSignedReleaseIsOffered()
    {
        var release = Parse(Feed());

        Assert.NotNull(release);
        Assert.Equal(new Version(1, 3, 0), release.Version);
        Assert.Equal("Faster icons.", release.Notes);
        Assert.Equal(new Uri("https://updates.example/Harbor-Setup.exe"), release.Url);
        Assert.Equal(1234, release.Bytes);
        Assert.Equal(Hash, release.Sha256);
        Assert.Equal("AB12", release.SignerSha256);
    }

    [Theory]
    [InlineData("1.2.0.0")]
    [InlineData("1.1.9")]
    public void SameOrOlderVersionIsNotOffered(string version) => Assert.Null(Parse(Feed(version)));

    [Theory]
    [InlineData("changed after signing")]
    [InlineData("signed by another key")]
    [InlineData("another channel")]
    [InlineData("http URL")]
    [InlineData("expired")]
    public void UntrustworthyFeedsAreRefused(string fault)
    {
        // The expired case ends on 2025-12-31, a day before Now.
        byte[] feed = fault switch
        {
            "changed after signing" => Feed(tamper: true),
            "signed by another key" => Feed(signer: ECDsa.Create(ECCurve.NamedCurves.nistP256)),
            "another channel" => Feed(channel: "beta"),
            "http URL" => Feed(url: "http://updates.example/Harbor-Setup.exe"),
            _ => Feed(expires: "2025-12-31T00:00:00Z"),
        };

        Assert.Throws<InvalidDataException>(() => Parse(feed));
    }

    /// <summary>
    /// Only the exact names pass, so a path-like value such as "../stable" is refused along with
    /// unknown channels.
    /// </summary>
    [Theory]
    [InlineData("stable", true)]
    [InlineData("beta", true)]
    [InlineData("nightly", false)]
    [InlineData("../stable", false)]
    public void OnlyStableAndBetaAreChannels(string channel, bool expected)
        => Assert.Equal(expected, UpdateManifest.IsChannel(channel));

    [Fact]
    public async Task VerifyFileAcceptsOnlyTheMatchingFile()
    {
        // GetTempFileName creates the file, and the finally block removes it even when an
        // assertion fails.
        string path = Path.GetTempFileName();
        try
        {
            // Hash is the SHA-256 of "test".
            var release = Parse(Feed())!;
            await File.WriteAllTextAsync(path, "test");
            await UpdateManifest.VerifyFileAsync(path, release, CancellationToken.None);

            // The same release checked against different content at the same path must throw.
            await File.WriteAllTextAsync(path, "tampered");
            await Assert.ThrowsAsync<InvalidDataException>(() => UpdateManifest.VerifyFileAsync(path, release, CancellationToken.None));
        }
        finally
        {
            File.Delete(path);
        }
    }
}
