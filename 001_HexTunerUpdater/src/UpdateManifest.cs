/*
 * Carries the claims of a verified HTU1 manifest as plain properties with internal setters. Only
 * code in the updater assembly can fill them, so every other caller gets a read-only record.
 */
using System;

namespace HexTuner.Updater
{
    /// <summary>
    /// The claims of a verified HTU1 manifest, as UpdateManifestVerifier.Verify sets them.
    /// </summary>
    public sealed class UpdateManifest
    {
        public string KeyId { get; internal set; }
        public string Issuer { get; internal set; }
        public string Audience { get; internal set; }
        public string Version { get; internal set; }
        public string Channel { get; internal set; }
        public string MinimumVersion { get; internal set; }
        public long PublishedAt { get; internal set; }
        public Uri PackageUri { get; internal set; }
        public long PackageSize { get; internal set; }
        public string Sha256 { get; internal set; }
        /// <summary>
        /// The test releases use the htu1-sha256-v1 policy and have no Authenticode claims, so the
        /// two properties below have no member in that claim set.
        /// </summary>
        public string PackageSignaturePolicy { get; internal set; }
        public string AuthenticodePublisher { get; internal set; }
        public string AuthenticodeThumbprintSha256 { get; internal set; }
        public string EntryPoint { get; internal set; }
        public long ExtractedSize { get; internal set; }
        public int FileCount { get; internal set; }
        public bool Mandatory { get; internal set; }
        public int RolloutPercent { get; internal set; }
        public Uri ReleaseNotesUri { get; internal set; }
        public bool IsNewer { get; internal set; }
    }
}
