/*
 * Turns a signed envelope "HTU1.<manifest>.<signature>" into an UpdateManifest. It first checks an
 * RSA SHA-256 signature over "HTU1." plus the encoded manifest text, then validates each claim:
 * key id, issuer and audience, channel, version order against the current version, package size
 * and digest, package signature policy, entry point name, rollout and notes URL. Malformed input
 * is reported as ManifestFormat and cryptographic errors as ManifestSignature. Errors already
 * raised as UpdaterException keep their own category. HttpsUri checks URLs, and
 * HttpsUpdateTransport adapts HttpsDownload to IUpdateTransport.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace HexTuner.Updater
{
    public static class UpdateManifestVerifier
    {
        /// <summary>
        /// Applied to the untrimmed envelope string before any parsing.
        /// </summary>
        private const int MaximumEnvelopeCharacters = 256 * 1024;
        /// <summary>
        /// One GiB. It is the default package limit and also the fixed ceiling for extracted_size,
        /// whatever maximumPackageBytes is.
        /// </summary>
        private const long DefaultMaximumPackageBytes = 1024L * 1024L * 1024L;

        public static UpdateManifest Verify(string envelope, UpdatePublicKey publicKey, string expectedChannel, string currentVersion)
        {
            return Verify(envelope, publicKey, expectedChannel, currentVersion, DefaultMaximumPackageBytes);
        }

        /// <summary>
        /// The caller's configuration is checked before the envelope, so a bad key, channel,
        /// version or limit is reported as Configuration even when the envelope is also broken.
        /// </summary>
        public static UpdateManifest Verify(string envelope, UpdatePublicKey publicKey, string expectedChannel, string currentVersion, long maximumPackageBytes)
        {
            if (publicKey == null) throw new UpdaterException(UpdaterError.Configuration, "An update public key is required.");
            ValidateChannel(expectedChannel, "configured");
            SemanticVersion current;
            if (!SemanticVersion.TryParse(currentVersion, out current)) throw new UpdaterException(UpdaterError.Configuration, "The current version is invalid.");
            if (maximumPackageBytes < 1L) throw new UpdaterException(UpdaterError.Configuration, "The maximum package size is invalid.");
            try
            {
                if (string.IsNullOrWhiteSpace(envelope) || envelope.Length > MaximumEnvelopeCharacters) throw new FormatException("Update envelope is missing or oversized.");
                envelope = envelope.Trim();
                // Example: "HTU1.abc.def" gives first = 4 and second = 8. The checks below demand
                // a non-empty middle segment, exactly two dots and the literal prefix.
                int first = envelope.IndexOf('.'), second = first < 0 ? -1 : envelope.IndexOf('.', first + 1);
                if (first != 4 || second <= first + 1 || envelope.IndexOf('.', second + 1) >= 0 || !string.Equals(envelope.Substring(0, first), "HTU1", StringComparison.Ordinal)) throw new FormatException("Update envelope format is invalid.");
                string manifestText = envelope.Substring(first + 1, second - first - 1), signatureText = envelope.Substring(second + 1);
                // Decoded sizes are capped at 65536 bytes for the manifest and 2048 for the
                // signature.
                byte[] manifest = Base64Url.DecodeStrict(manifestText, 65536), signature = Base64Url.DecodeStrict(signatureText, 2048);
                // The signature covers the prefix plus the encoded text rather than the decoded
                // bytes, so it is checked before any JSON is decoded or parsed.
                byte[] signingInput = Encoding.ASCII.GetBytes("HTU1." + manifestText);
                if (!VerifySignature(publicKey, signingInput, signature)) throw new UpdaterException(UpdaterError.ManifestSignature, "The update manifest signature is invalid.");
                string json = new UTF8Encoding(false, true).GetString(manifest);
                FlatJsonObject values = FlatJsonObject.Parse(json, 65536); values.RequireOnly("iss", "aud", "kid", "version", "channel", "minimum_version", "published_at", "url", "size", "sha256", "package_signature_policy", "authenticode_publisher", "authenticode_thumbprint_sha256", "entrypoint", "extracted_size", "file_count", "mandatory", "rollout_percent", "release_notes_url");
                // Ordinal equality against the configured key; a manifest signed under another key
                // id is rejected even if the signature verifies.
                string keyId = values.RequireString("kid", 128); if (keyId != publicKey.KeyId) throw new UpdaterException(UpdaterError.ManifestSignature, "The update manifest key id is not trusted.");
                string issuer = values.RequireString("iss", 256), audience = values.RequireString("aud", 256); if (issuer != publicKey.Issuer || audience != publicKey.Audience) throw new UpdaterException(UpdaterError.ManifestSignature, "The update manifest issuer or audience is not trusted.");
                // An invalid manifest channel is reported with the Configuration category via
                // ValidateChannel. The match with the configured channel is exact and
                // case-sensitive.
                string channel = values.RequireString("channel", 32); ValidateChannel(channel, "manifest"); if (channel != expectedChannel) throw new UpdaterException(UpdaterError.ChannelMismatch, "The update manifest belongs to a different channel.");
                string versionText = values.RequireString("version", 96), minimumText = values.RequireString("minimum_version", 96); SemanticVersion version, minimum;
                if (!SemanticVersion.TryParse(versionText, out version) || !SemanticVersion.TryParse(minimumText, out minimum)) throw new UpdaterException(UpdaterError.VersionRejected, "The update manifest contains an invalid version.");
                // The required order is minimum <= version, minimum <= current and current <=
                // version. Example: current 1.2.0, minimum 1.0.0, version 1.2.0 is accepted with
                // IsNewer false; version 1.1.0 is a downgrade.
                if (version.CompareTo(minimum) < 0) throw new UpdaterException(UpdaterError.VersionRejected, "The target version is below its own minimum version.");
                if (current.CompareTo(minimum) < 0) throw new UpdaterException(UpdaterError.MinimumVersionNotMet, "This update cannot be installed from the current version.");
                int direction = version.CompareTo(current); if (direction < 0) throw new UpdaterException(UpdaterError.VersionRejected, "The update manifest attempts a downgrade.");
                // FormatException here and below passes through the general catch and becomes
                // ManifestFormat.
                long publishedAt = values.RequireInteger("published_at"); if (publishedAt < 1L || publishedAt > 253402300799L) throw new FormatException("Invalid publication time.");
                // The package size is bounded by the caller's limit, which defaults to
                // DefaultMaximumPackageBytes.
                long size = values.RequireInteger("size"); if (size < 1L || size > maximumPackageBytes) throw new FormatException("Update package size is outside the configured limit.");
                string sha = values.RequireString("sha256", 64); if (!HexEncoding.IsLowerSha256(sha)) throw new FormatException("SHA-256 must be 64 lowercase hexadecimal characters.");
                Uri package = HttpsUri.Parse(values.RequireString("url", 4096), "package URL");
                long extractedSize = values.RequireInteger("extracted_size"), fileCount = values.RequireInteger("file_count");
                if (extractedSize < 1L || extractedSize > DefaultMaximumPackageBytes) throw new FormatException("The signed extracted-size limit is invalid.");
                // The archive entry cap keeps the checked int cast below from overflowing.
                if (fileCount < 1L || fileCount > SafeZipExtractor.MaximumEntries) throw new FormatException("The signed file-count limit is invalid.");
                string entryPoint = values.RequireString("entrypoint", 260); ValidateEntryPoint(entryPoint);
                // Exactly two policies are accepted. htu1-sha256-v1 forbids both Authenticode
                // fields; authenticode-v1 requires a lowercase-hex thumbprint and allows an
                // optional publisher.
                string policy = values.RequireString("package_signature_policy", 64); string publisher = null, thumbprint = null;
                if (string.Equals(policy, "htu1-sha256-v1", StringComparison.Ordinal))
                {
                    if (values.Contains("authenticode_thumbprint_sha256") || values.Contains("authenticode_publisher")) throw new FormatException("The HTU1 SHA-256 package policy cannot contain Authenticode claims.");
                }
                else if (string.Equals(policy, "authenticode-v1", StringComparison.Ordinal))
                {
                    thumbprint = values.RequireString("authenticode_thumbprint_sha256", 64); if (!HexEncoding.IsLowerSha256(thumbprint)) throw new FormatException("The Authenticode certificate SHA-256 thumbprint must be 64 lowercase hexadecimal characters.");
                    publisher = values.Contains("authenticode_publisher") ? values.RequireString("authenticode_publisher", 1024) : null;
                }
                else throw new FormatException("The signed package policy is unsupported.");
                // An absent mandatory flag means not mandatory.
                bool mandatory = values.OptionalBoolean("mandatory") ?? false;
                long? rollout = values.OptionalInteger("rollout_percent"); if (rollout.HasValue && (rollout.Value < 0L || rollout.Value > 100L)) throw new FormatException("The rollout percentage is invalid.");
                // An absent rollout means 100 percent; the range check above keeps this cast
                // within int.
                int rolloutPercent = rollout.HasValue ? (int)rollout.Value : 100;
                string notesText = values.OptionalString("release_notes_url", 4096);
                // A bad notes URL throws a Configuration UpdaterException from HttpsUri.Parse,
                // which passes through the catches unchanged.
                Uri notes = notesText == null ? null : HttpsUri.Parse(notesText, "release-notes URL");
                // Version texts come from the parsed SemanticVersion values, and IsNewer is true
                // only when the target version is strictly greater than the current one.
                return new UpdateManifest
                {
                    KeyId = keyId, Issuer = issuer, Audience = audience, Version = version.Text, Channel = channel, MinimumVersion = minimum.Text,
                    PublishedAt = publishedAt, PackageUri = package, PackageSize = size, Sha256 = sha, PackageSignaturePolicy = policy,
                    AuthenticodePublisher = publisher, AuthenticodeThumbprintSha256 = thumbprint, EntryPoint = entryPoint,
                    ExtractedSize = extractedSize, FileCount = checked((int)fileCount), Mandatory = mandatory,
                    RolloutPercent = rolloutPercent, ReleaseNotesUri = notes, IsNewer = direction > 0
                };
            }
            catch (UpdaterException) { throw; }
            catch (CryptographicException cryptoError) { throw new UpdaterException(UpdaterError.ManifestSignature, "The update manifest signature could not be verified.", cryptoError); }
            catch (Exception error) { throw new UpdaterException(UpdaterError.ManifestFormat, "The update manifest is malformed.", error); }
        }

        /// <summary>
        /// The signature must be as long as the modulus, for example 384 bytes for a 3072-bit key.
        /// The key is imported into a non-persisted provider, and the SHA-256 digest is checked
        /// with PKCS#1 v1.5 verification. Import errors surface as CryptographicException, which
        /// Verify maps to ManifestSignature.
        /// </summary>
        private static bool VerifySignature(UpdatePublicKey key, byte[] signingInput, byte[] signature)
        {
            if (signature.Length != key.Modulus.Length) return false;
            RSAParameters parameters = new RSAParameters { Modulus = key.Modulus, Exponent = key.Exponent };
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(new CspParameters { ProviderType = 24 }))
            {
                rsa.PersistKeyInCsp = false;
                rsa.ImportParameters(parameters);
                using (SHA256 sha = SHA256.Create())
                {
                    byte[] hash = sha.ComputeHash(signingInput);
                    return rsa.VerifyHash(hash, CryptoConfig.MapNameToOID("SHA256"), signature);
                }
            }
        }

        /// <summary>
        /// Accepts 1 to 32 characters from ASCII letters, digits, '.', '_' and '-'; "beta-2"
        /// passes, while "beta 2" and "bêta" fail.
        /// </summary>
        private static void ValidateChannel(string value, string source)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length > 32) throw new UpdaterException(UpdaterError.Configuration, "The " + source + " update channel is invalid.");
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                bool accepted = (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '.' || c == '_' || c == '-';
                if (!accepted) throw new UpdaterException(UpdaterError.Configuration, "The " + source + " update channel is invalid.");
            }
        }

        /// <summary>
        /// Requires a bare file name with no separators or colon and no surrounding whitespace. It
        /// must not be "." or "..", must not end in a dot or space, must not be a reserved device
        /// name, and must end in ".exe" in any case. "Setup.exe" passes; "bin\Setup.exe" and
        /// "Setup" fail.
        /// </summary>
        private static void ValidateEntryPoint(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || !string.Equals(value, value.Trim(), StringComparison.Ordinal) || value == "." || value == ".." || value.IndexOf('/') >= 0 || value.IndexOf('\\') >= 0 || value.IndexOf(':') >= 0 || Path.IsPathRooted(value) || value.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || value.EndsWith(".", StringComparison.Ordinal) || value.EndsWith(" ", StringComparison.Ordinal) || IsReservedDosName(value) || !value.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) throw new FormatException("The signed entry point must be a safe top-level executable filename.");
        }

        /// <summary>
        /// Compares the upper-cased text before the first dot. "con.exe" gives "CON" and "COM1.exe"
        /// gives "COM1", both reserved; "COM10.exe" gives a five-character base and is allowed.
        /// </summary>
        private static bool IsReservedDosName(string value)
        {
            string baseName = value; int dot = baseName.IndexOf('.'); if (dot >= 0) baseName = baseName.Substring(0, dot); baseName = baseName.ToUpperInvariant();
            return baseName == "CON" || baseName == "PRN" || baseName == "AUX" || baseName == "NUL" || (baseName.Length == 4 && (baseName.StartsWith("COM", StringComparison.Ordinal) || baseName.StartsWith("LPT", StringComparison.Ordinal)) && baseName[3] >= '1' && baseName[3] <= '9');
        }
    }

    internal static class HttpsUri
    {
        /// <summary>
        /// Requires an absolute URL with scheme https in any case, a host, no user info and no
        /// fragment. Every failure uses the Configuration category whatever the caller is checking.
        /// </summary>
        public static Uri Parse(string value, string description)
        {
            Uri result;
            if (string.IsNullOrWhiteSpace(value) || !Uri.TryCreate(value, UriKind.Absolute, out result) || !string.Equals(result.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(result.Host) || !string.IsNullOrEmpty(result.UserInfo) || !string.IsNullOrEmpty(result.Fragment)) throw new UpdaterException(UpdaterError.Configuration, "The " + description + " must be an absolute HTTPS URL without credentials or a fragment.");
            return result;
        }
    }

    /// <summary>
    /// The interface method passes no progress callback; the internal overload exposes the
    /// byte-count callback to callers in this assembly.
    /// </summary>
    internal sealed class HttpsUpdateTransport : IUpdateTransport
    {
        public string ReadManifest(Uri uri, int maximumBytes) { return HttpsDownload.ReadManifest(uri, maximumBytes); }
        public void DownloadPackage(Uri uri, string destination, long expectedSize, string expectedSha256) { HttpsDownload.DownloadPackage(uri, destination, expectedSize, expectedSha256, null); }
        internal void DownloadPackage(Uri uri, string destination, long expectedSize, string expectedSha256, Action<long> progress) { HttpsDownload.DownloadPackage(uri, destination, expectedSize, expectedSha256, progress); }
    }
}
