/*
 * Checks the rules beneath the updater commands, each against the smallest input that breaks it.
 * Manifest faults are tested by calling UpdateManifestVerifier directly. Package, archive and
 * identity faults go through install.Updater against TestHttpsServer and expect a particular exit
 * code with 1.0.0 still active. The power-cut theory builds a VersionedInstallStore whose phase
 * hook copies the root and throws at a chosen step, then swaps that copy in for the root and lets
 * the next run recover it. The remaining theories feed bad text to SemanticVersion,
 * FlatJsonObject, Base64Url and the command-line parser.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using HexTuner.Updater;
using Xunit;

namespace HexTuner.Tests
{
    /// <summary>
    /// The rules the updater commands rest on: manifest trust, package integrity, safe
    /// extraction, the prepared identity, rollback and option parsing, and the parsers below them.
    /// </summary>
    public class UpdaterRuleTests
    {
        /// <summary>
        /// Each fault changes one thing in a manifest that would otherwise verify for an install at
        /// 1.0.0, and maps to the UpdaterError that Verify must throw.
        /// </summary>
        [Theory]
        [InlineData("other-key", UpdaterError.ManifestSignature)]
        [InlineData("wrong-channel", UpdaterError.ChannelMismatch)]
        [InlineData("downgrade", UpdaterError.VersionRejected)]
        [InlineData("minimum-not-met", UpdaterError.MinimumVersionNotMet)]
        [InlineData("unknown-claim", UpdaterError.ManifestFormat)]
        public void ManifestsThatMayNotBeTrustedAreRefused(string fault, UpdaterError expected)
        {
            using (TempFolder folder = new TempFolder())
            using (ReleaseSigner signer = new ReleaseSigner())
            using (ReleaseSigner other = new ReleaseSigner())
            {
                signer.WriteKey(folder["key.json"]);
                Dictionary<string, object> claims = ReleaseSigner.Claims("1.1.0", Package.Zip(Package.Payload("1.1.0")), "https://127.0.0.1");
                if (fault == "wrong-channel") claims["channel"] = "beta";
                // The minimum is lowered as well so that 0.9.0 fails only on being older than
                // 1.0.0, not on the minimum check.
                if (fault == "downgrade") { claims["version"] = "0.9.0"; claims["minimum_version"] = "0.1.0"; }
                // A minimum of 1.0.5 is above the installed 1.0.0, even though the release itself
                // is newer.
                if (fault == "minimum-not-met") claims["minimum_version"] = "1.0.5";
                // A claim outside the expected set is a format error, not a silently ignored
                // extra.
                if (fault == "unknown-claim") claims["comment"] = "x";
                // other-key signs with a second signer whose key was never written to key.json, so
                // the signature cannot match the loaded key.
                string envelope = (fault == "other-key" ? other : signer).Sign(claims);

                UpdaterException error = Assert.Throws<UpdaterException>(() =>
                    UpdateManifestVerifier.Verify(envelope, UpdatePublicKey.Load(folder["key.json"]), ReleaseSigner.Channel, "1.0.0"));
                Assert.Equal(expected, error.Error);
            }
        }

        [Fact]
        public void ManifestCheckOfANewerReleaseSucceedsAndAnEqualOneIsNotNewer()
        {
            using (TempFolder folder = new TempFolder())
            using (ReleaseSigner signer = new ReleaseSigner())
            {
                signer.WriteKey(folder["key.json"]);
                string envelope = signer.Sign(ReleaseSigner.Claims("1.1.0", Package.Zip(Package.Payload("1.1.0")), "https://127.0.0.1"));
                UpdatePublicKey key = UpdatePublicKey.Load(folder["key.json"]);
                Assert.True(UpdateManifestVerifier.Verify(envelope, key, ReleaseSigner.Channel, "1.0.0").IsNewer);
                // Whitespace around the envelope is accepted. A release equal to the installed
                // version still verifies but is not reported as newer.
                Assert.False(UpdateManifestVerifier.Verify("  " + envelope + "\n", key, ReleaseSigner.Channel, "1.1.0").IsNewer);
            }
        }

        [Theory]
        [InlineData("size")]
        [InlineData("hash")]
        public void APackageThatDiffersFromItsSignedSizeOrHashIsRefused(string fault)
        {
            using (InstallRoot install = new InstallRoot())
            using (TestHttpsServer server = new TestHttpsServer())
            {
                Assert.Equal(0, install.Setup("1.0.0").Code);
                Package package = Package.Zip(Package.Payload("1.1.0"));
                Package other = Package.Zip(Package.Payload("1.1.1"));
                server.Publish(install.Signer, "1.1.0", package, claims =>
                {
                    // The signed size is one byte more than the real zip, so the download no
                    // longer matches the manifest.
                    if (fault == "size") claims["size"] = (long)package.Bytes.Length + 1;
                    // The hash of a different package is signed, so the bytes no longer match the
                    // manifest.
                    if (fault == "hash") claims["sha256"] = other.Sha256;
                });

                // Integrity failures exit 5 and leave 1.0.0 active with no 1.1.0 directory
                // created.
                Assert.Equal(5, install.Updater("apply", install.Options("--manifest-url", server.ManifestUrl)).Code);
                Assert.False(Directory.Exists(install.Version("1.1.0")));
                Assert.Contains("\"active_version\":\"1.0.0\"", install.Current);
            }
        }

        [Theory]
        [InlineData("escape")]
        [InlineData("symlink")]
        [InlineData("case-collision")]
        [InlineData("file-count")]
        public void UnsafeArchivesAreRefusedBeforeAnythingIsActivated(string fault)
        {
            using (InstallRoot install = new InstallRoot())
            using (TestHttpsServer server = new TestHttpsServer())
            {
                Assert.Equal(0, install.Setup("1.0.0").Code);
                Dictionary<string, string> files = Package.Payload("1.1.0");
                // This entry path climbs out of the extraction folder.
                if (fault == "escape") files["../escape.txt"] = "x";
                // This name differs only in case from the runtime executable, so the two entries
                // would land on one file on a case-insensitive file system.
                if (fault == "case-collision") files["hex-tuner.EXE"] = "x";
                Package package = Package.Zip(files, archive =>
                {
                    // The case named symlink sets these external attributes on an extra entry.
                    if (fault == "symlink") archive.CreateEntry("link").ExternalAttributes = unchecked((int)0xA1FF0000);
                });
                server.Publish(install.Signer, "1.1.0", package, claims =>
                {
                    // The archive holds a different number of entries than the signed file_count
                    // of 3.
                    if (fault == "file-count") claims["file_count"] = 3L;
                });

                // Archive faults exit 6. Nothing may reach versions, including a file above the
                // staging folder, and staging must be left empty.
                Assert.Equal(6, install.Updater("apply", install.Options("--manifest-url", server.ManifestUrl)).Code);
                Assert.False(Directory.Exists(install.Version("1.1.0")));
                Assert.False(File.Exists(Path.Combine(install.Root, "versions", "escape.txt")));
                Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(install.Root, "versions", ".staging")));
            }
        }

        [Fact]
        public void AnUnpublishedManifestIsReportedAsNoManifest()
        {
            using (InstallRoot install = new InstallRoot())
            using (TestHttpsServer server = new TestHttpsServer())
            {
                Assert.Equal(0, install.Setup("1.0.0").Code);
                Outcome result = install.Updater("check", install.Options("--manifest-url", server.ManifestUrl));
                Assert.Equal(0, result.Code);
                // A missing manifest is not an error for check, which exits 0, but apply has
                // nothing to install and exits 4.
                Assert.Equal("NO_MANIFEST", result.Lines.Single());
                Assert.Equal(4, install.Updater("apply", install.Options("--manifest-url", server.ManifestUrl)).Code);
            }
        }

        [Fact]
        public void AnIdentityThatChangedAfterApprovalIsRefused()
        {
            using (InstallRoot install = new InstallRoot())
            using (TestHttpsServer server = new TestHttpsServer())
            {
                Assert.Equal(0, install.Setup("1.0.0").Code);
                string[] prepared = UpdaterJobTests.Prepare(install, server);
                // Sixty-four lowercase hex characters form a well-formed SHA-256 that matches no
                // real package.
                string stranger = new string('a', 64);

                string[] changedPackage = (string[])prepared.Clone();
                // Index 5 holds the expected package hash.
                changedPackage[5] = stranger;
                Outcome prepare = install.Updater("prepare", install.Options(new[] { "--manifest-url", server.ManifestUrl }.Concat(changedPackage).ToArray()));
                Assert.Equal(5, prepare.Code);
                // The refused prepare must not leave a ready marker behind.
                Assert.False(File.Exists(Path.Combine(install.Cache, "ready.json")));

                // The cache is prepared again so that the next two commands fail only on the
                // changed envelope hash.
                UpdaterJobTests.Prepare(install, server);
                string[] changedEnvelope = (string[])prepared.Clone();
                // Index 7 holds the expected envelope hash.
                changedEnvelope[7] = stranger;
                Assert.Equal(5, install.Updater("install-prepared", install.Options(changedEnvelope)).Code);
                Assert.Equal(5, install.Updater("verify-prepared", install.Options(changedEnvelope)).Code);
                Assert.Contains("\"active_version\":\"1.0.0\"", install.Current);
            }
        }

        [Fact]
        public void RollbackWithoutAPreviousVersionIsUnavailable()
        {
            using (InstallRoot install = new InstallRoot())
            {
                Assert.Equal(0, install.Setup("1.0.0").Code);
                // With no recorded predecessor, rollback exits 8.
                Assert.Equal(8, install.Updater("rollback", "--root", install.Root).Code);
            }
        }

        /// <summary>
        /// A power cut at one step of an activation leaves the tree that the phase hook copies. The
        /// next run settles it from the journal: before the commit the old version and bootstrap
        /// come back, after it the new ones stay. Setup or the update then completes.
        /// </summary>
        [Theory]
        [InlineData("setup", "after-new-bootstrap-move", false)]
        [InlineData("setup", "after-baseline-move", false)]
        [InlineData("setup", "after-current-commit", true)]
        [InlineData("repair", "after-bootstrap-repair-new-bootstrap-move", false)]
        [InlineData("update", "after-update-move", false)]
        [InlineData("update", "after-update-current-commit", true)]
        public void AnActivationCutOffAtOneStepIsSettledByTheNextRun(string operation, string phase, bool committed)
        {
            using (InstallRoot install = new InstallRoot())
            using (TestHttpsServer server = new TestHttpsServer())
            {
                Assert.Equal(0, install.Setup("1.0.0").Code);
                // repair reinstalls 1.0.0 over itself after deleting the launcher. The other two
                // operations move to 1.1.0.
                string version = operation == "repair" ? "1.0.0" : "1.1.0";
                string launcher = Path.Combine(install.Root, "bootstrap", "HexTuner.UpdateExitLauncher.exe");
                if (operation == "repair") File.Delete(launcher);
                server.Publish(install.Signer, version, Package.Zip(Package.Payload(version)));
                string cut = install.Folder["cut"];
                // At the chosen phase the hook snapshots the whole root and then throws, so the
                // snapshot shows the disk exactly as the interrupted step left it.
                VersionedInstallStore store = new VersionedInstallStore(install.Root, new HttpsUpdateTransport(), new WindowsAuthenticodeVerifier(), null,
                    reached => { if (reached == phase) { CopyTree(install.Root, cut); throw new IOException("power cut"); } });
                if (operation == "update")
                    Assert.Throws<UpdaterException>(() => store.Apply(new Uri(server.ManifestUrl), ReleaseSigner.Channel, UpdatePublicKey.Load(install.KeyPath)));
                else
                {
                    // Stage puts the payload where InstallBaseline can activate it, as Setup does
                    // before calling the store.
                    install.Stage(version);
                    Assert.Throws<UpdaterException>(() => store.InstallBaseline(version));
                }
                // The half-finished root is discarded and the snapshot takes its place, as if the
                // machine had restarted mid-step.
                Directory.Delete(install.Root, true);
                Directory.Move(cut, install.Root);

                // Any updater run settles the journal, so maintain-active-only here performs the
                // recovery.
                Assert.Equal(0, install.Updater("maintain-active-only", "--root", install.Root).Code);
                // Phases after the current-pointer commit keep the new version, while earlier ones
                // fall back to 1.0.0.
                Assert.Equal("active_version=" + (committed ? version : "1.0.0"), install.Updater("status", "--root", install.Root).Lines[0]);
                Assert.True(File.Exists(Path.Combine(install.Root, "bootstrap", "HexTuner.Bootstrap.exe")));
                foreach (string journal in new[] { "setup-activation.json", "setup-bootstrap-repair.json", "update-activation.json" })
                    Assert.False(File.Exists(Path.Combine(install.Root, ".updater", journal)), journal);
                if (!committed)
                {
                    // An uncommitted cut must leave a state from which the same operation can
                    // simply be run again.
                    Outcome retry = operation == "update" ? install.Updater("apply", install.Options("--manifest-url", server.ManifestUrl)) : install.Setup(version);
                    Assert.True(retry.Code == 0, retry.Output);
                }
                Assert.Equal("active_version=" + version, install.Updater("status", "--root", install.Root).Lines[0]);
                // Dot-named working folders are filtered out, so only the active version may
                // remain.
                Assert.Equal(new[] { version }, Directory.GetDirectories(Path.Combine(install.Root, "versions")).Select(Path.GetFileName).Where(name => name[0] != '.'));
                Assert.True(File.Exists(launcher));
            }
        }

        /// <summary>
        /// Copies the files and subfolders of source into destination recursively, skipping
        /// operation.lock wherever it appears.
        /// </summary>
        private static void CopyTree(string source, string destination)
        {
            Directory.CreateDirectory(destination);
            // The lock is held open by the interrupted run; the operating system releases it at a
            // power cut.
            foreach (string file in Directory.GetFiles(source).Where(file => Path.GetFileName(file) != "operation.lock"))
                File.Copy(file, Path.Combine(destination, Path.GetFileName(file)));
            foreach (string directory in Directory.GetDirectories(source))
                CopyTree(directory, Path.Combine(destination, Path.GetFileName(directory)));
        }

        /// <summary>
        /// Each case breaks the command line once: a missing value, a repeated option, an unknown
        /// option, a missing root, an http manifest URL, an unsupported presentation number, a
        /// missing key file or an unknown command. All of them exit 2.
        /// </summary>
        [Theory]
        [InlineData("status", "--root")]
        [InlineData("status", "--root", "x", "--root", "y")]
        [InlineData("status", "--root", "x", "--verbose", "1")]
        [InlineData("status")]
        [InlineData("check", "--root", "x", "--manifest-url", "http://127.0.0.1/m", "--channel", "c", "--public-key", "k")]
        [InlineData("check", "--root", "x", "--manifest-url", "https://127.0.0.1/m", "--channel", "c", "--public-key", "k", "--presentation", "2")]
        [InlineData("prepare", "--root", "x", "--manifest-url", "https://127.0.0.1/m", "--channel", "c", "--public-key", "missing-key.json", "--prepared-cache", "c")]
        [InlineData("upgrade-everything")]
        public void MalformedCommandLinesExitWithTwo(params string[] args)
        {
            Assert.Equal(2, Run.Updater(args).Code);
        }

        /// <summary>
        /// Precedence follows semantic versioning. A zero fourth part equals the three-part form,
        /// and a prerelease sorts below its release. Numeric identifiers compare as numbers (2 &lt;
        /// 11) and below alphanumeric ones, and build metadata is ignored.
        /// </summary>
        [Theory]
        [InlineData("1.0.0", "1.0.0.0", 0)]
        [InlineData("1.0.0", "1.0.0.1", -1)]
        [InlineData("1.10.0", "1.9.9", 1)]
        [InlineData("2.0.0-rc.1", "2.0.0", -1)]
        [InlineData("2.0.0-alpha", "2.0.0-alpha.1", -1)]
        [InlineData("2.0.0-alpha.1", "2.0.0-alpha.beta", -1)]
        [InlineData("2.0.0-beta.2", "2.0.0-beta.11", -1)]
        [InlineData("2.0.0-beta", "2.0.0-alpha", 1)]
        [InlineData("2.0.0+build.9", "2.0.0+build.1", 0)]
        public void VersionsOrderBySemanticVersionPrecedence(string left, string right, int expected)
        {
            SemanticVersion first, second;
            Assert.True(SemanticVersion.TryParse(left, out first));
            Assert.True(SemanticVersion.TryParse(right, out second));
            Assert.Equal(expected, Math.Sign(first.CompareTo(second)));
            // Comparing in both directions makes the order antisymmetric, and Text must keep the
            // input exactly, build metadata included.
            Assert.Equal(-expected, Math.Sign(second.CompareTo(first)));
            Assert.Equal(left, first.Text);
        }

        /// <summary>
        /// Refused forms are too few or too many parts, leading zeros, empty prerelease or build
        /// parts or identifiers, a second plus, characters outside the grammar, a part too large,
        /// and an overlong identifier.
        /// </summary>
        [Theory]
        [InlineData("1.0")]
        [InlineData("1.0.0.0.0")]
        [InlineData("01.0.0")]
        [InlineData("1.0.0-")]
        [InlineData("1.0.0-01")]
        [InlineData("1.0.0+")]
        [InlineData("1.0.0+a+b")]
        [InlineData("1.0.0-a..b")]
        [InlineData("1.0.0/x")]
        [InlineData("1.0.99999999999")]
        [InlineData("1.0.0-aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa")]
        public void VersionsTheBootstrapWouldRefuseAreRefused(string text)
        {
            SemanticVersion version;
            Assert.False(SemanticVersion.TryParse(text, out version));
        }

        /// <summary>
        /// Refused are empty text, a non-object, trailing text, a duplicate key, nested objects or
        /// arrays, leading zeros, unknown escapes, raw control characters, misspelt literals and
        /// trailing commas.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("[]")]
        [InlineData("{\"a\":1} x")]
        [InlineData("{\"a\":1,\"a\":2}")]
        [InlineData("{\"a\":{\"b\":1}}")]
        [InlineData("{\"a\":[1]}")]
        [InlineData("{\"a\":01}")]
        [InlineData("{\"a\":\"\\x\"}")]
        [InlineData("{\"a\":\"line\nbreak\"}")]
        [InlineData("{\"a\":tru}")]
        [InlineData("{\"a\":1,}")]
        public void MalformedOrNestedJsonIsRefused(string json)
        {
            Assert.Throws<FormatException>(() => FlatJsonObject.Parse(json, 1024));
        }

        [Fact]
        public void FlatJsonMembersAreReadOnlyAsTheirOwnTypes()
        {
            // Surrounding whitespace is allowed. Escapes are decoded before length checks, so
            // "aé\n" counts as three characters.
            FlatJsonObject document = FlatJsonObject.Parse(" {\"s\":\"a\\u00e9\\n\",\"n\":-42,\"f\":1.5,\"b\":true,\"z\":null} ", 1024);
            Assert.Equal("aé\n", document.RequireString("s", 3));
            Assert.Equal(-42L, document.RequireInteger("n"));
            Assert.True(document.OptionalBoolean("b"));
            Assert.Null(document.OptionalString("z", 10));
            Assert.Null(document.OptionalInteger("missing"));
            Assert.True(document.Contains("z"));
            // A three-character string over a limit of 2 is refused, as is reading any member as a
            // type it does not hold.
            Assert.Throws<FormatException>(() => document.RequireString("s", 2));
            Assert.Throws<FormatException>(() => document.RequireString("n", 10));
            Assert.Throws<FormatException>(() => document.RequireInteger("f"));
            Assert.Throws<FormatException>(() => document.RequireInteger("s"));
            Assert.Throws<FormatException>(() => document.OptionalBoolean("n"));
            // z is present but not listed, so RequireOnly refuses the document.
            Assert.Throws<FormatException>(() => document.RequireOnly("s", "n", "f", "b"));
            // This value is one more than long.MaxValue, so it parses as a number but cannot be
            // read as an integer.
            Assert.Throws<FormatException>(() => FlatJsonObject.Parse("{\"n\":9223372036854775808}", 100).RequireInteger("n"));
            // The second argument caps the text length. This object is seven characters long, so a
            // limit of 6 refuses it.
            Assert.Throws<FormatException>(() => FlatJsonObject.Parse("{\"n\":1}", 6));
            // Quote and Parse must round-trip quotes, backslashes, tabs and control characters
            // unchanged.
            Assert.Equal("q\"\\\t\u0001", FlatJsonObject.Parse("{\"v\":" + JsonText.Quote("q\"\\\t\u0001") + "}", 100).RequireString("v", 10));
        }

        /// <summary>
        /// Refused are empty text, padding, output over the byte limit, impossible lengths,
        /// leftover bits set, and characters from the standard rather than the URL alphabet.
        /// </summary>
        [Theory]
        [InlineData("", 10)]
        [InlineData("QQ==", 10)]
        [InlineData("QQ", 0)]
        [InlineData("Q", 10)]
        [InlineData("QR", 10)]
        [InlineData("Q+8", 10)]
        public void Base64UrlAcceptsOnlyItsCanonicalUnpaddedForm(string text, int maximumBytes)
        {
            Assert.Throws<FormatException>(() => Base64Url.DecodeStrict(text, maximumBytes));
        }

        /// <summary>
        /// Returns the configured thumbprint for any existing file, so the test alone decides
        /// whether the signer matches the manifest.
        /// </summary>
        private sealed class FixedVerifier : IAuthenticodeVerifier
        {
            public string Thumbprint;
            public string GetTrustedSignerCertificateSha256(string executablePath)
            {
                Assert.True(File.Exists(executablePath));
                return Thumbprint;
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AuthenticodePackagesNeedTheSignedSignerCertificate(bool matches)
        {
            using (InstallRoot install = new InstallRoot())
            using (TestHttpsServer server = new TestHttpsServer())
            {
                Assert.Equal(0, install.Setup("1.0.0").Code);
                string thumbprint = new string('b', 64);
                server.Publish(install.Signer, "1.1.0", Package.Zip(Package.Payload("1.1.0")), claims =>
                {
                    claims["package_signature_policy"] = "authenticode-v1";
                    claims["authenticode_thumbprint_sha256"] = thumbprint;
                });
                VersionedInstallStore store = new VersionedInstallStore(install.Root, new HttpsUpdateTransport(),
                    new FixedVerifier { Thumbprint = matches ? thumbprint : new string('c', 64) });
                UpdatePublicKey key = UpdatePublicKey.Load(install.KeyPath);

                if (matches)
                {
                    Assert.True(store.Apply(new Uri(server.ManifestUrl), ReleaseSigner.Channel, key).Installed);
                }
                else
                {
                    // A signer that differs from the signed thumbprint is a package integrity
                    // failure, and 1.1.0 is not left on disk.
                    Assert.Equal(UpdaterError.PackageIntegrity, Assert.Throws<UpdaterException>(() => store.Apply(new Uri(server.ManifestUrl), ReleaseSigner.Channel, key)).Error);
                    Assert.False(Directory.Exists(install.Version("1.1.0")));
                }
            }
        }
    }
}
