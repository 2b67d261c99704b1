/*
 * Runs each updater command through Run.Updater, InstallRoot.Setup or InstallRoot.Updater and
 * checks its exit code, its printed lines and the files it leaves under the install root. Most
 * tests first run Setup to lay down a 1.0.0 baseline, then publish a signed 1.1.0 package on
 * TestHttpsServer and run check, prepare, apply or a cache command against it. Prepare and
 * LegacyRoot build shared starting states. Prepare returns the cache and expected-identity options
 * that verify-prepared and install-prepared take, and LegacyRoot leaves 1.1.0 active with no
 * ownership ledger. The tests expect exit 10 when check, prepare or a verify command finds an
 * update ready.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using HexTuner.Updater;
using Xunit;

namespace HexTuner.Tests
{
    /// <summary>
    /// One test for each updater command, run through Program.Main as Setup, the bootstrap and
    /// the main application call it.
    /// </summary>
    public class UpdaterJobTests
    {
        [Fact]
        public void PresentationVersionAnswersTheProtocol()
        {
            // This command runs with no install root, and the tests expect only the one protocol
            // line.
            Outcome result = Run.Updater("presentation-version");
            Assert.Equal(0, result.Code);
            Assert.Equal(new[] { "PRESENTATION 1" }, result.Lines);
        }

        [Fact]
        public void InitializeAdoptsAStagedRuntimeAndStatusReportsIt()
        {
            using (InstallRoot install = new InstallRoot())
            {
                // initialize adopts a runtime that is already in place rather than downloading
                // one, so the payload is written into versions/2.0.0 first.
                InstallRoot.Write(install.Version("2.0.0"), Package.Payload("2.0.0"));
                Outcome initialized = install.Updater("initialize", "--root", install.Root, "--version", "2.0.0");
                Assert.Equal(0, initialized.Code);
                Assert.True(File.Exists(Path.Combine(install.Root, ".updater", "root.json")));
                Assert.Contains("\"active_path\":\"versions/2.0.0\"", install.Current);

                Outcome status = install.Updater("status", "--root", install.Root);
                Assert.Equal(0, status.Code);
                // status prints four key=value lines in a fixed order, and with no predecessor
                // recorded both previous fields are empty.
                Assert.Equal(new[] { "active_version=2.0.0", "active_path=versions/2.0.0", "previous_version=", "previous_path=" }, status.Lines);
            }
        }

        [Fact]
        public void SetupInstallsUpgradesAndRepairsTheBootstrap()
        {
            using (InstallRoot install = new InstallRoot())
            {
                // On an empty root Setup reports an initial baseline and writes both the bootstrap
                // executable and an ownership ledger named after the version.
                Outcome fresh = install.Setup("1.0.0");
                Assert.True(fresh.Code == 0, fresh.Output);
                Assert.Equal("Installed initial baseline 1.0.0.", fresh.Lines.Single());
                Assert.True(File.Exists(Path.Combine(install.Root, "bootstrap", "HexTuner.Bootstrap.exe")));
                Assert.True(File.Exists(Path.Combine(install.Root, ".updater", "ownership", "1.0.0.json")));

                // Leftovers of an interrupted Setup are cleared by the next preflight.
                Directory.CreateDirectory(Path.Combine(install.Root, "versions", ".setup-baseline", "0.9.0"));
                Outcome upgrade = install.Setup("1.1.0");
                Assert.True(upgrade.Code == 0, upgrade.Output);
                // GetDirectories also returns dot-named folders, so this single entry shows that
                // the 1.0.0 baseline and the planted .setup-baseline folder are both gone.
                Assert.Equal(new[] { "1.1.0" }, Directory.GetDirectories(Path.Combine(install.Root, "versions")).Select(Path.GetFileName));
                Assert.Contains("\"active_version\":\"1.1.0\"", install.Current);

                // Setup is run again for the same version with one bootstrap file deleted. It must
                // restore the file without rewriting the current pointer, so the pointer's text is
                // kept here for comparison.
                string current = install.Current;
                File.Delete(Path.Combine(install.Root, "bootstrap", "HexTuner.UpdateExitLauncher.exe"));
                Outcome repair = install.Setup("1.1.0");
                Assert.True(repair.Code == 0, repair.Output);
                Assert.True(File.Exists(Path.Combine(install.Root, "bootstrap", "HexTuner.UpdateExitLauncher.exe")));
                Assert.Equal(current, install.Current);
                Assert.False(Directory.Exists(Path.Combine(install.Root, "versions", ".setup-baseline")));
            }
        }

        [Fact]
        public void ApplyInstallsTheSignedPackageOverHttps()
        {
            using (InstallRoot install = new InstallRoot())
            using (TestHttpsServer server = new TestHttpsServer())
            {
                Assert.Equal(0, install.Setup("1.0.0").Code);
                // The manifest is signed with the install's own signer, so it passes verification
                // against the key that Setup installed.
                server.Publish(install.Signer, "1.1.0", Package.Zip(Package.Payload("1.1.0")));

                Outcome applied = install.Updater("apply", install.Options("--manifest-url", server.ManifestUrl));
                Assert.True(applied.Code == 0, applied.Output);
                Assert.Equal("1.1.0", File.ReadAllText(Path.Combine(install.Version("1.1.0"), "data", "version.txt")));
                // One apply both activates 1.1.0 and removes the superseded 1.0.0 directory.
                Assert.False(Directory.Exists(install.Version("1.0.0")));

                // A second apply against the same manifest installs nothing and reports the
                // version as current.
                Assert.Equal("Already current at 1.1.0.", install.Updater("apply", install.Options("--manifest-url", server.ManifestUrl)).Lines.Single());
            }
        }

        [Fact]
        public void CheckReportsTheUpdateAndItsReleaseNotes()
        {
            using (InstallRoot install = new InstallRoot())
            using (TestHttpsServer server = new TestHttpsServer())
            {
                Assert.Equal(0, install.Setup("1.0.0").Code);
                Package package = Package.Zip(Package.Payload("1.1.0"));
                server.Publish(install.Signer, "1.1.0", package);

                // With --presentation 1, check exits 10 and prints machine-readable lines in place
                // of prose.
                Outcome result = install.Updater("check", install.Options("--manifest-url", server.ManifestUrl, "--presentation", "1"));
                Assert.Equal(10, result.Code);
                // The AVAILABLE fields are the version, the package SHA-256 and the envelope
                // SHA-256.
                string[] available = result.Lines[0].Split(' ');
                Assert.Equal(new[] { "AVAILABLE", "1.1.0", package.Sha256 }, available.Take(3));
                // The envelope hash depends on the signature, which the test does not compute, so
                // only its form as lowercase hex is checked.
                Assert.True(HexEncoding.IsLowerSha256(available[3]));
                string[] details = result.Lines[1].Split(' ');
                // DETAILS gives the package byte count, then the numeric field expected here, then
                // the release notes.
                Assert.Equal(new[] { "DETAILS", package.Bytes.Length.ToString(), "1767225600" }, details.Take(3));
                // The notes arrive as base64 of UTF-8, so non-ASCII text survives inside a
                // space-separated line.
                Assert.Equal("نسخهٔ 1.1.0: faster tuning.", Encoding.UTF8.GetString(Convert.FromBase64String(details[3])));
            }
        }

        [Fact]
        public void PrepareDownloadsIntoTheCacheWithProgress()
        {
            using (InstallRoot install = new InstallRoot())
            using (TestHttpsServer server = new TestHttpsServer())
            {
                Assert.Equal(0, install.Setup("1.0.0").Code);
                Package package = Package.Zip(Package.Payload("1.1.0"));
                server.Publish(install.Signer, "1.1.0", package);

                // prepare downloads into the cache given by --prepared-cache and does not
                // activate, so it exits 10 like check.
                Outcome result = install.Updater("prepare", install.Options("--manifest-url", server.ManifestUrl, "--prepared-cache", install.Cache, "--presentation", "1"));
                Assert.Equal(10, result.Code);
                // Progress starts at zero of the total package size before any bytes arrive. For a
                // 2,000-byte zip the first line is "PROGRESS download 0 2000".
                Assert.Equal("PROGRESS download 0 " + package.Bytes.Length, result.Lines.First());
                Assert.Contains("PROGRESS verify " + package.Bytes.Length + " " + package.Bytes.Length, result.Lines);
                // The READY line closes the output with the version, then the package hash, then
                // the envelope hash.
                Assert.StartsWith("READY 1.1.0 " + package.Sha256 + " ", result.Lines.Last());
                Assert.Contains("\"version\":\"1.1.0\"", File.ReadAllText(Path.Combine(install.Cache, "ready.json")));
                // The cached package must match the published zip byte for byte. It is searched
                // for recursively because the folder under packages is not fixed by the test.
                Assert.Equal(package.Bytes, File.ReadAllBytes(Directory.GetFiles(Path.Combine(install.Cache, "packages"), "package.zip", SearchOption.AllDirectories).Single()));
            }
        }

        /// <summary>
        /// Prepares 1.1.0 into the cache as the main application does, and returns the identity
        /// the check reported.
        /// </summary>
        internal static string[] Prepare(InstallRoot install, TestHttpsServer server)
        {
            // check prints AVAILABLE, version, package hash and envelope hash, so indexes 1 to 3
            // of the split line give the identity that prepare is then pinned to.
            server.Publish(install.Signer, "1.1.0", Package.Zip(Package.Payload("1.1.0")));
            string[] available = install.Updater("check", install.Options("--manifest-url", server.ManifestUrl)).Lines[0].Split(' ');
            string[] identity = { "--expected-version", available[1], "--expected-package-sha256", available[2], "--expected-envelope-sha256", available[3] };
            Outcome prepared = install.Updater("prepare", install.Options(new[] { "--manifest-url", server.ManifestUrl, "--prepared-cache", install.Cache }.Concat(identity).ToArray()));
            Assert.True(prepared.Code == 10, prepared.Output);
            // The array returned is --prepared-cache, cache, --expected-version, version,
            // --expected-package-sha256, package hash, --expected-envelope-sha256, envelope hash.
            // Index 5 is therefore the package hash and index 7 the envelope hash.
            return new[] { "--prepared-cache", install.Cache }.Concat(identity).ToArray();
        }

        [Fact]
        public void VerifyPreparedConfirmsTheCachedUpdate()
        {
            using (InstallRoot install = new InstallRoot())
            using (TestHttpsServer server = new TestHttpsServer())
            {
                Assert.Equal(0, install.Setup("1.0.0").Code);
                string[] prepared = Prepare(install, server);
                Outcome result = install.Updater("verify-prepared", install.Options(prepared));
                Assert.Equal(10, result.Code);
                // verify-prepared echoes the identity it confirmed: prepared[5] is the package
                // hash and prepared[7] the envelope hash.
                Assert.Equal("READY 1.1.0 " + prepared[5] + " " + prepared[7], result.Lines.Single());
            }
        }

        [Fact]
        public void InstallPreparedActivatesTheCachedUpdate()
        {
            using (InstallRoot install = new InstallRoot())
            using (TestHttpsServer server = new TestHttpsServer())
            {
                Assert.Equal(0, install.Setup("1.0.0").Code);
                string[] prepared = Prepare(install, server);
                Outcome result = install.Updater("install-prepared", install.Options(prepared.Concat(new[] { "--presentation", "1" }).ToArray()));
                Assert.True(result.Code == 0, result.Output);
                Assert.Equal("Activated 1.1.0; obsolete installed versions are cleaned after verified activation.", result.Lines.Single());
                Assert.Contains("\"active_version\":\"1.1.0\"", install.Current);
                // Installing from the cache also removes the 1.0.0 baseline that Setup created.
                Assert.False(Directory.Exists(install.Version("1.0.0")));
            }
        }

        [Fact]
        public void RollbackSwapsActiveAndRecordedPrevious()
        {
            using (InstallRoot install = new InstallRoot())
            {
                InstallRoot.Write(install.Version("1.0.0"), Package.Payload("1.0.0"));
                Assert.Equal(0, install.Updater("initialize", "--root", install.Root, "--version", "1.0.0").Code);
                InstallRoot.Write(install.Version("1.1.0"), Package.Payload("1.1.0"));
                // ActivatePreparedForTest makes 1.1.0 active and records 1.0.0 as previous without
                // going through Setup or apply.
                new VersionedInstallStore(install.Root).ActivatePreparedForTest("1.1.0");

                Outcome result = install.Updater("rollback", "--root", install.Root);
                Assert.Equal(0, result.Code);
                Assert.Equal("Rolled back to 1.0.0.", result.Lines.Single());
                // rollback swaps the two pairs: 1.0.0 becomes active and 1.1.0 moves into the
                // previous fields.
                Assert.Contains("\"active_version\":\"1.0.0\",\"active_path\":\"versions/1.0.0\",\"previous_version\":\"1.1.0\",\"previous_path\":\"versions/1.1.0\"", install.Current);
            }
        }

        [Fact]
        public void MaintainActiveOnlyRemovesAnOlderOwnedVersionAndPreservesUnknownFiles()
        {
            using (InstallRoot install = new InstallRoot())
            {
                Assert.Equal(0, install.Setup("1.0.0").Code);
                // A runtime still in use when 1.1.0 is activated is deferred, not deleted.
                using (new FileStream(Path.Combine(install.Version("1.0.0"), "HEX-Tuner.exe"), FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // The open read handle blocks deletion of 1.0.0, so Setup still succeeds but
                    // leaves that directory in place.
                    Assert.Equal(0, install.Setup("1.1.0").Code);
                }
                Assert.True(Directory.Exists(install.Version("1.0.0")));
                // The file is added after Setup and so is not part of what Setup installed.
                File.WriteAllText(Path.Combine(install.Version("1.0.0"), "my-tune.bin"), "user data");

                Outcome result = install.Updater("maintain-active-only", "--root", install.Root);
                Assert.Equal(0, result.Code);
                // With the handle closed, 1.0.0 is removed (removed=1) and nothing is deferred.
                // my-tune.bin is moved aside rather than deleted (preserved=1).
                Assert.Equal("Active-only maintenance: removed=1, deferred=0, preserved=1.", result.Lines[0]);
                Assert.False(Directory.Exists(install.Version("1.0.0")));
                Assert.Equal("user data", File.ReadAllText(Directory.GetFiles(Path.Combine(install.Root, "preserved-user-files"), "my-tune.bin", SearchOption.AllDirectories).Single()));
                Assert.Contains("\"deleted_versions\":1", File.ReadAllText(Path.Combine(install.Root, ".updater", "retention-result.json")));
            }
        }

        /// <summary>
        /// A root left by an earlier updater: 1.1.0 activated from the cache without an ownership
        /// ledger, 1.0.0 recorded as its predecessor, and the cache still naming 1.1.0.
        /// </summary>
        private static string[] LegacyRoot(InstallRoot install, TestHttpsServer server)
        {
            Dictionary<string, string> payload = Package.Payload("1.1.0");
            payload["commercial-settings.json"] = "{\"application_version\":\"1.1.0\",\"updater_channel\":\"stable-win7\",\"updater_public_key_file\":\"../../bootstrap/hex-tuner-update-public-key.json\"}";
            Package package = Package.Zip(payload);
            Assert.Equal(0, install.Setup("1.0.0").Code);
            // Deleting the 1.0.0 ledger and activating 1.1.0 outside Setup together leave no
            // ownership ledger for either version.
            File.Delete(Path.Combine(install.Root, ".updater", "ownership", "1.0.0.json"));
            server.Publish(install.Signer, "1.1.0", package);
            // prepare exits 10 with a single READY line, which stays in the cache and still names
            // 1.1.0 after the activation below.
            Outcome prepared = install.Updater("prepare", install.Options("--manifest-url", server.ManifestUrl, "--prepared-cache", install.Cache));
            Assert.True(prepared.Code == 10, prepared.Output);
            InstallRoot.Write(install.Version("1.1.0"), payload);
            new VersionedInstallStore(install.Root).ActivatePreparedForTest("1.1.0");
            // After the split, ready[1] is the version, ready[2] the package hash and ready[3] the
            // envelope hash.
            return prepared.Lines.Single().Split(' ');
        }

        [Fact]
        public void VerifyActiveRetentionProvesALegacyActiveRuntime()
        {
            using (InstallRoot install = new InstallRoot())
            using (TestHttpsServer server = new TestHttpsServer())
            {
                string[] ready = LegacyRoot(install, server);
                // verify-active-retention checks the active 1.1.0 against the prepared cache and
                // only reports. The 1.0.0 directory asserted afterwards shows that nothing was
                // removed.
                Outcome result = install.Updater("verify-active-retention", install.Options("--prepared-cache", install.Cache, "--expected-version", "1.1.0"));
                Assert.Equal(10, result.Code);
                Assert.Equal("RETENTION_READY 1.1.0 " + ready[2] + " " + ready[3], result.Lines.Single());
                Assert.True(Directory.Exists(install.Version("1.0.0")));
            }
        }

        [Fact]
        public void MigrateActiveRetentionAdoptsTheProofAndRemovesThePredecessor()
        {
            using (InstallRoot install = new InstallRoot())
            using (TestHttpsServer server = new TestHttpsServer())
            {
                string[] ready = LegacyRoot(install, server);
                // migrate-active-retention takes the hashes that verify-active-retention reported
                // and, once they match, does the removal that the verify command only proves
                // possible.
                Outcome result = install.Updater("migrate-active-retention", install.Options("--prepared-cache", install.Cache, "--expected-version", "1.1.0",
                    "--expected-package-sha256", ready[2], "--expected-envelope-sha256", ready[3]));
                Assert.True(result.Code == 0, result.Output);
                Assert.Equal("Verified active-only retention: removed=1, deferred=0, preserved=0.", result.Lines.Single());
                Assert.False(Directory.Exists(install.Version("1.0.0")));
                // Migration writes the ledger that 1.1.0 lacked and clears the previous pointer,
                // since 1.0.0 no longer exists to roll back to.
                Assert.True(File.Exists(Path.Combine(install.Root, ".updater", "ownership", "1.1.0.json")));
                Assert.Contains("\"previous_version\":null", install.Current);
            }
        }
    }
}
