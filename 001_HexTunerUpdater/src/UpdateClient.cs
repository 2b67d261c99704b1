/*
 * Declares the updater's error categories, which Program maps to exit codes, plus interfaces for
 * reading an executable's signer certificate hash, fetching manifests and downloading packages.
 */
using System;
using System.IO.Compression;
using System.Net.Security;

using System.Security.Cryptography.X509Certificates;

namespace HexTuner.Updater {
  public enum UpdaterError {
    Configuration, ManifestFormat, ManifestSignature, ChannelMismatch, VersionRejected,
    MinimumVersionNotMet, ManifestUnavailable, Network, PackageIntegrity, UnsafeArchive, InstallState, RollbackUnavailable
  }

  internal interface IAuthenticodeVerifier {
    string GetTrustedSignerCertificateSha256(string executablePath);
  }

  internal interface IUpdateTransport {
    string ReadManifest(Uri uri, int maximumBytes);
    void DownloadPackage(Uri uri, string destination, long expectedSize, string expectedSha256);
  }

}
