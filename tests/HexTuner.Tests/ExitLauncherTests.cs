/*
 * Drives the exit launcher through the entry points it exposes: its argument and protocol checks,
 * resolution of the pinned layout, parsing of the READY line, Windows command-line quoting, and a
 * full cycle. The cycle prepares an update from the local HTTPS server. It then verifies the
 * prepared cache with the built updater, checks that the READY identity matches the expected one,
 * runs the install command, and builds the bootstrap restart.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using HexTuner.CommercialIntegration;
using Xunit;

namespace HexTuner.Tests
{
    /// <summary>
    /// HexTuner.UpdateExitLauncher.exe. Main is pinned to Program Files, which Mono cannot name,
    /// so the update cycle runs through the steps Main joins, with the real built updater.
    /// </summary>
    public class ExitLauncherTests
    {
        [Fact]
        public void PresentationVersionAnswersTheProtocol()
        {
            // Capture runs Main in-process and reads its standard output; the protocol query
            // prints exactly one line and exits 0.
            Outcome result = Run.Capture(() => UpdateExitLauncherProgram.Main(new[] { "presentation-version" }));
            Assert.Equal(0, result.Code);
            Assert.Equal(new[] { "PRESENTATION 1" }, result.Lines);
        }

        /// <summary>
        /// Sixty-four hex digits, the length of a hex SHA-256. Attribute arguments must be
        /// constants, so the cases write the token sha and the tests swap this value in.
        /// </summary>
        private static readonly string Sha = new string('a', 64);

        /// <summary>
        /// Each set departs from the last, valid set in one way: options are missing, --verbose is
        /// added, the hashes are not 64 hex digits, --wait-seconds is 5, or --presentation is
        /// added. Every set must give exit code 3.
        /// </summary>
        [Theory]
        [InlineData("--parent-pid", "1")]
        [InlineData("--parent-pid", "1", "--verbose", "1")]
        [InlineData("--parent-pid", "1", "--parent-start-ticks", "0", "--wait-seconds", "30", "--prepared-cache", "/tmp", "--expected-version", "1.1.0", "--expected-package-sha256", "A", "--expected-envelope-sha256", "b")]
        [InlineData("--parent-pid", "1", "--parent-start-ticks", "0", "--wait-seconds", "5", "--prepared-cache", "/tmp", "--expected-version", "1.1.0", "--expected-package-sha256", "sha", "--expected-envelope-sha256", "sha")]
        [InlineData("--parent-pid", "1", "--parent-start-ticks", "0", "--wait-seconds", "30", "--prepared-cache", "/tmp", "--expected-version", "1.1.0", "--expected-package-sha256", "sha", "--expected-envelope-sha256", "sha", "--presentation", "2")]
        [InlineData("--parent-pid", "1", "--parent-start-ticks", "0", "--wait-seconds", "30", "--prepared-cache", "/tmp", "--expected-version", "1.1.0", "--expected-package-sha256", "sha", "--expected-envelope-sha256", "sha")]
        public void AnInvalidArgumentSetOrLocationExitsThree(params string[] args)
        {
            // The last set is valid, and fails only on the Program Files pin.
            Assert.Equal(3, UpdateExitLauncherProgram.Main(args.Select(arg => arg == "sha" ? Sha : arg).ToArray()));
        }

        [Fact]
        public void ThePinnedLayoutIsAcceptedOnlyUnderItsRootAndCache()
        {
            using (InstallRoot install = new InstallRoot())
            {
                Assert.Equal(0, install.Setup("1.0.0").Code);
                Directory.CreateDirectory(install.Cache);
                string bootstrap = Path.Combine(install.Root, "bootstrap");

                // The first two arguments are what the launcher finds, the bootstrap directory
                // with a trailing separator and the cache. The last two are the pinned root and
                // cache they must match. The resolved paths come back without the separator.
                UpdateLauncherLayout layout = UpdateExitLauncherProgram.ResolvePinnedLayoutCore(bootstrap + Path.DirectorySeparatorChar, install.Cache, install.Root, install.Cache);
                Assert.Equal(Path.Combine(bootstrap, "HexTuner.Updater.exe"), layout.UpdaterPath);
                Assert.Equal(Path.Combine(bootstrap, "HexTuner.Bootstrap.exe"), layout.BootstrapPath);
                Assert.Equal(Path.Combine(bootstrap, "hex-tuner-update-public-key.json"), layout.PublicKeyPath);
                Assert.Equal(install.Root, layout.InstallRoot);
                Assert.Equal(install.Cache, layout.PreparedCachePath);
                Assert.Equal("stable-win7", layout.Channel);

                string copy = install.Folder["elsewhere/bootstrap"];
                Directory.CreateDirectory(copy);
                // The copy holds the same files, including the key, so its rejection shows that
                // the check is made by location and not by content.
                foreach (string file in Directory.GetFiles(bootstrap)) File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
                Assert.Throws<InvalidOperationException>(() => UpdateExitLauncherProgram.ResolvePinnedLayoutCore(copy, install.Cache, install.Root, install.Cache));
                Directory.CreateDirectory(install.Folder["other-cache"]);
                // A cache other than the pinned one is rejected, and so is the real bootstrap once
                // its public key file is gone.
                Assert.Throws<InvalidOperationException>(() => UpdateExitLauncherProgram.ResolvePinnedLayoutCore(bootstrap, install.Folder["other-cache"], install.Root, install.Cache));
                File.Delete(layout.PublicKeyPath);
                Assert.Throws<InvalidOperationException>(() => UpdateExitLauncherProgram.ResolvePinnedLayoutCore(bootstrap, install.Cache, install.Root, install.Cache));
            }
        }

        [Theory]
        [InlineData("READY 1.1.0 sha sha\n", true)]
        [InlineData("AVAILABLE 1.1.0 sha sha", false)]
        [InlineData("READY 1.1.0 sha", false)]
        [InlineData("READY 1.1.0 sha sha extra", false)]
        [InlineData("READY 1.1.0 sha SHA", false)]
        [InlineData("READY 1.1.0;x sha sha", false)]
        [InlineData("", false)]
        public void OnlyOneExactReadyIdentityIsParsed(string output, bool valid)
        {
            // Only an exact READY line with a version and two lowercase 64-digit hashes parses. A
            // trailing newline is allowed. A wrong keyword, a missing or extra token, an uppercase
            // hash, a version containing a semicolon, or empty output throws FormatException.
            output = output.Replace("SHA", Sha.ToUpperInvariant()).Replace("sha", Sha);
            if (valid)
            {
                VerifiedPreparedIdentity identity = VerifiedPreparedIdentity.ParseReadyOutput(output);
                // An identity that differs from the parsed one only in its version does not count
                // as the same.
                Assert.True(identity.SameAs(VerifiedPreparedIdentity.Create("1.1.0", Sha, Sha)));
                Assert.False(identity.SameAs(VerifiedPreparedIdentity.Create("1.1.1", Sha, Sha)));
            }
            else
            {
                Assert.Throws<FormatException>(() => VerifiedPreparedIdentity.ParseReadyOutput(output));
            }
        }

        [Theory]
        [InlineData("plain", "plain")]
        [InlineData("", "\"\"")]
        [InlineData("two words", "\"two words\"")]
        [InlineData("a\\\"b", "\"a\\\\\\\"b\"")]
        [InlineData("C:\\My dir\\", "\"C:\\My dir\\\\\"")]
        [InlineData("C:\\dir\\", "C:\\dir\\")]
        public void ArgumentsAreQuotedByTheWindowsRules(string argument, string expected)
        {
            Assert.Equal(expected, WindowsCommandLine.Quote(argument));
        }

        [Fact]
        public void TheUpdateCycleRunsWithTheRealUpdater()
        {
            using (InstallRoot install = new InstallRoot())
            using (TestHttpsServer server = new TestHttpsServer())
            {
                Assert.Equal(0, install.Setup("1.0.0").Code);
                // The cycle takes entries 3, 5 and 7 of Prepare's result as the version, the
                // package hash and the envelope hash.
                string[] prepared = UpdaterJobTests.Prepare(install, server);
                VerifiedPreparedIdentity expected = VerifiedPreparedIdentity.Create(prepared[3], prepared[5], prepared[7]);

                UpdateLauncherLayout layout = UpdateExitLauncherProgram.ResolvePinnedLayoutCore(Path.Combine(install.Root, "bootstrap"), install.Cache, install.Root, install.Cache);
                Outcome verified = Run.Process(UpdateExitLauncherProgram.CreateVerifyPreparedStartInfo(layout, expected));
                // Exit code 10 together with a READY line is what the built updater returns here
                // for a prepared update that matches.
                Assert.Equal(10, verified.Code);
                VerifiedPreparedIdentity actual = VerifiedPreparedIdentity.ParseReadyOutput(verified.Output);
                Assert.True(expected.SameAs(actual));
                Assert.True(UpdateExitLauncherProgram.CanPresent(layout.UpdaterPath));

                string arguments = UpdateExitLauncherProgram.BuildInstallPreparedArguments(layout.InstallRoot, layout.Channel, layout.PublicKeyPath,
                    layout.PreparedCachePath, actual.Version, actual.PackageSha256, actual.EnvelopeSha256);
                Outcome installed = Run.Process(layout.UpdaterPath, arguments);
                // The install command's exit code must ask for a bootstrap restart, while code 5
                // must not, and current.json must now name 1.1.0.
                Assert.True(UpdateExitLauncherProgram.ShouldRestartBootstrap(installed.Code), installed.Output);
                Assert.Contains("\"active_version\":\"1.1.0\"", install.Current);

                ProcessStartInfo restart = UpdateExitLauncherProgram.CreateBootstrapRestartStartInfo(layout.BootstrapPath);
                Assert.Equal(Path.Combine(install.Root, "bootstrap", "HexTuner.Bootstrap.exe"), restart.FileName);
                Assert.Equal(Path.Combine(install.Root, "bootstrap"), restart.WorkingDirectory);
                Assert.False(UpdateExitLauncherProgram.ShouldRestartBootstrap(5));
            }
        }
    }
}
