using System.Security.Cryptography;
using System.Text.Json;

namespace Harbor.Updates;

/// <summary>A release offered by a verified manifest: what to download and how to know it is ours.</summary>
internal sealed record UpdateRelease(Version Version, string Notes, Uri Url, long Bytes, string Sha256, string SignerSha256);

/// <summary>
/// Reads the signed update feed of a channel and checks a downloaded installer against it.
/// </summary>
internal static class UpdateManifest
{
    /// <summary>The feed as served: the manifest's bytes and their signature, both base64.</summary>
    private sealed record Feed(byte[] Manifest, byte[] Signature);

    private sealed record Manifest(string Channel, Version Version, Uri Url, long Bytes, string Sha256,
        string SignerSha256, string Notes, DateTimeOffset Expires);

    // Every field must be present and non-null, so a missing one fails as a format error.
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
    };

    /// <summary>The channels the settings offer.</summary>
    public static bool IsChannel(string channel) => channel is "stable" or "beta";

    /// <summary>
    /// The release the feed offers when it is newer than <paramref name="current"/>, otherwise null.
    /// Throws <see cref="InvalidDataException"/> unless the feed is well formed, signed by the release
    /// key, for this channel, served over https and not expired.
    /// </summary>
    public static UpdateRelease? Parse(byte[] feed, string publicKeyPem, string channel, Version current, DateTimeOffset now)
    {
        var signed = Read<Feed>(feed);
        using (var key = ECDsa.Create())
        {
            key.ImportFromPem(publicKeyPem);
            // The signature is ECDSA P-256 over SHA-256 of the manifest bytes in IEEE P1363 form
            // (r then s, 32 bytes each), what VerifyData expects by default. Nothing in the manifest
            // is read before this holds.
            if (!key.VerifyData(signed.Manifest, signed.Signature, HashAlgorithmName.SHA256))
                throw new InvalidDataException("The update manifest is not signed by the release key.");
        }

        var manifest = Read<Manifest>(signed.Manifest);
        if (manifest.Channel != channel)
            throw new InvalidDataException("The update manifest is for another channel.");
        if (!manifest.Url.IsAbsoluteUri || manifest.Url.Scheme != Uri.UriSchemeHttps)
            throw new InvalidDataException("The update URL is not https.");
        // Expiry bounds how long an old signed manifest can be replayed to hold a client back.
        if (now >= manifest.Expires)
            throw new InvalidDataException("The update manifest has expired.");
        if (manifest.Version <= current) return null;
        return new UpdateRelease(manifest.Version, manifest.Notes, manifest.Url, manifest.Bytes,
            manifest.Sha256, manifest.SignerSha256);
    }

    /// <summary>Throws <see cref="InvalidDataException"/> unless the file's SHA-256 is the release's.</summary>
    public static async Task VerifyFileAsync(string path, UpdateRelease release, CancellationToken token)
    {
        await using var file = File.OpenRead(path);
        byte[] hash = await SHA256.HashDataAsync(file, token);
        if (!Convert.ToHexString(hash).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The downloaded update does not match its manifest.");
    }

    private static T Read<T>(byte[] json)
    {
        try
        {
            return JsonSerializer.Deserialize<T>(json, Json) ?? throw new JsonException("The document is null.");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("The update feed is malformed.", ex);
        }
    }
}
