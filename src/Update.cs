/*
 * Parses and checks a signed update manifest and describes the package it offers. Read splits the
 * envelope into a base64 payload and a base64 signature, checks the signature against the embedded
 * RSA public key, and then validates seven newline-separated fields. It returns null when the
 * offered version is not newer than Current. The returned instance gives the package file name and
 * download address, and Verify later checks a downloaded file against the signed size and digest.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

internal sealed class Update
{
    internal const string Current = "1.4.18";
    internal const string Feed = "https://203.0.113.10:8443/app/updates/";
    internal const string Releases = "https://vendor.example/releases/";
    internal static readonly bool PublicRelease = true;
    /// <summary>
    /// PublicRelease is initialised to true, so this selects the releases address; the other branch
    /// points under Feed.
    /// </summary>
    internal static string ManifestUrl { get { return PublicRelease ? Releases + "windows/latest.odupdate" : Feed + "latest.odupdate"; } }
    internal bool Notice, Required;
    internal string VersionText, Digest, Note;
    internal long Size;
    /// <summary>
    /// Public builds use a per-version folder. For example, version 1.4.19 gives Releases +
    /// "1.4.19/" + FileName; otherwise the file sits directly under Feed.
    /// </summary>
    internal string PackageUrl { get { return (PublicRelease ? Releases + VersionText + "/" : Feed) + FileName; } }
    internal string FileName { get { return "DalsaVik-" + VersionText + "-x64.msi"; } }
    private const string Key = "<RSAKeyValue><Modulus>6xdBAxrfhJ1gDN1DBQ8wdPsua5WYHonUZGOD/Bmcf2ey4naBLyS//v9yil4xgZt4ioRjS3jJGbU7QrUdkKJR+bGZ7TqG9gy5+laH5uQSJ/5FrXrq0yvYSmNu+O4uSkaGN/zeoIGbLgm5Zj3ZZK+ZhH8tAT7Oj7mhVOdWNyCmCzwXQ/0KNjEawF50uGCDriqRJwp/8J4zcinNRtnNuLt/ZZuDPQZqwTdHzKVLA7zKN229jnIBTjv2aI78T/jY/WpLMwvBon6GyrAZp0UV3naKAVnCLuRjHFH/FeZwy8ByRmcMrabWDzQMbq6ErkfVIl/wzvatv74Utgj5Y9HXDCOZTzCLjKf/VLthA8ZYT0tw/5C0b7p/VhBBRDhcy7ftIMODBMkDfGplTit95SxX3EeVlpoJ3R5M6lAIUuI/lpVq3VmT5wRxo3jr4efYm2zBAkdt941mPCnw/in/1l2TlAE5L1ys993sHO4mXBUXiDqAq1l5Z/btg3NenlMBUP6FQ5rZ</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    internal static Update Read(string envelope)
    {
        // The 8192-character cap matches the byte limit that ReadEnvelope copies.
        if (envelope.Length > 8192) throw new InvalidDataException();
        var parts = envelope.Split('.');
        if (parts.Length != 2) throw new InvalidDataException();
        var payload = Convert.FromBase64String(parts[0]);
        // An ephemeral key container keeps the imported public key out of the persistent key
        // store.
        using (var rsa = new RSACryptoServiceProvider(new CspParameters(24) { Flags = CspProviderFlags.CreateEphemeralKey })) {
            rsa.FromXmlString(Key);
            if (!rsa.VerifyData(payload, "SHA256", Convert.FromBase64String(parts[1]))) throw new CryptographicException();
        }
        // Strict UTF-8 decoding throws on invalid bytes. The fields are: 0 format tag, 1 version,
        // 2 expiry in Unix seconds, 3 size, 4 hex digest, 5 note, 6 kind.
        var fields = new UTF8Encoding(false, true).GetString(payload).Split('\n');
        if (fields.Length != 7 || (fields[6] != "notice" && fields[6] != "download") || fields[0] != "DalsaVik-Windows-x64-pilot-v1") throw new InvalidDataException();
        var version = new Version(fields[1]);
        // The ToString(3) round trip rejects other spellings of a three-part version; for example,
        // "1.04.2" prints as "1.4.2" and fails. 64 characters is the length of a SHA-256 digest in
        // hex.
        if (version.ToString(3) != fields[1] || version.Major > 255 || version.Minor > 255 || version.Build > ushort.MaxValue || fields[4].Length != 64 || fields[5].Length > 300) throw new InvalidDataException();
        long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        long expires = long.Parse(fields[2], CultureInfo.InvariantCulture), size = long.Parse(fields[3], CultureInfo.InvariantCulture);
        // The size must be between 1 byte and 256 MiB. The expiry must lie in the future but no
        // more than 61 days ahead, which bounds how long a signed manifest stays usable.
        if (size < 1 || size > 256L * 1048576 || expires <= now || expires > now + 61L * 24 * 3600) throw new InvalidDataException();
        // Every check above runs first, so a malformed or expired manifest throws even when it
        // offers nothing newer.
        if (version <= new Version(Current)) return null;
        return new Update { VersionText = fields[1], Digest = fields[4], Note = fields[5], Notice = fields[6] == "notice", Required = fields[5].StartsWith("Обязательное обновление. ", StringComparison.Ordinal), Size = size };
    }
    internal static void CopyBounded(Stream src, Stream dest, long limit)
    {
        var buf = new byte[65536];
        int r;
        // limit is reduced by each chunk, and going below zero throws before that chunk is
        // written, so dest never receives more than limit bytes.
        while ((r = src.Read(buf, 0, buf.Length)) > 0) { limit -= r; if (limit < 0) throw new InvalidDataException(); dest.Write(buf, 0, r); }
    }
    internal void Verify(Stream file)
    {
        if (file.Length != Size) throw new InvalidDataException();
        file.Position = 0;
        // The digest is compared as lowercase hex, so it matches only if the manifest writes it in
        // lowercase.
        using (var hash = SHA256.Create()) if (BitConverter.ToString(hash.ComputeHash(file)).Replace("-", "").ToLowerInvariant() != Digest) throw new CryptographicException();
    }
}
