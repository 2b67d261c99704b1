/*
 * Tests how the launcher resolves its launch plan. The first test builds a root with the real
 * updater, resolves the plan from the bootstrap folder and then runs the built updater's
 * maintenance command on that root. The theory writes the versions folder and current.json by
 * hand, each with one fault, and only the fault-free case may resolve.
 */
extern alias bootstrap;

using System;
using System.Diagnostics;
using System.IO;
using bootstrap::HexTuner.CommercialIntegration;
using Xunit;

namespace HexTuner.Tests
{
    /// <summary>
    /// HexTuner.Bootstrap.exe: checks the layout and current.json that the updater wrote, runs
    /// maintenance and starts the active HEX-Tuner.exe.
    /// </summary>
    public class BootstrapTests
    {
        [Fact]
        public void ResolvesTheActiveApplicationAndRunsMaintenanceOnTheRoot()
        {
            using (InstallRoot install = new InstallRoot())
            {
                Assert.Equal(0, install.Setup("1.0.0").Code);
                // The launcher passes its base directory, which ends in a separator.
                string bootstrapDirectory = Path.Combine(install.Root, "bootstrap") + Path.DirectorySeparatorChar;

                BootstrapLaunchPlan plan = BootstrapInstallResolver.Resolve(bootstrapDirectory, new[] { "--tune", "two words", "" });
                Assert.Equal(Path.Combine(install.Version("1.0.0"), "HEX-Tuner.exe"), plan.ExecutablePath);
                Assert.Equal(install.Version("1.0.0"), plan.WorkingDirectory);
                // Joining keeps --tune bare. It quotes "two words" because of the space, and
                // writes the empty argument as a pair of quotes so that it still arrives as an
                // argument.
                Assert.Equal("--tune \"two words\" \"\"", plan.Arguments);

                ProcessStartInfo maintenance = BootstrapLauncherProgram.MaintenanceStartInfo(bootstrapDirectory);
                Assert.Equal(Path.Combine(install.Root, "bootstrap", "HexTuner.Updater.exe"), maintenance.FileName);
                // The root is the parent of the bootstrap folder and carries no trailing
                // separator, although the bootstrap directory passed in ends with one.
                Assert.Equal("maintain-active-only --root " + install.Root, maintenance.Arguments);
                maintenance.RedirectStandardOutput = true;
                Outcome result = Run.Process(maintenance);
                Assert.True(result.Code == 0, result.Output);
                Assert.StartsWith("Active-only maintenance: removed=0", result.Output);
            }
        }

        [Theory]
        [InlineData("none")]
        [InlineData("duplicate member")]
        [InlineData("unexpected member")]
        [InlineData("wrong active path")]
        [InlineData("incomplete rollback pointer")]
        [InlineData("invalid version")]
        [InlineData("missing executable")]
        public void OnlyAnIntactLayoutAndPointerAreAccepted(string fault)
        {
            using (TempFolder folder = new TempFolder())
            {
                Directory.CreateDirectory(folder["bootstrap"]);
                string version = fault == "invalid version" ? "1.0" : "1.0.0";
                Directory.CreateDirectory(folder["versions/" + version]);
                if (fault != "missing executable") File.WriteAllText(folder["versions/" + version + "/HEX-Tuner.exe"], "app");
                // The braces are added only when the file is written, so the duplicate-member and
                // unexpected-member faults can append members to the end of the object.
                string pointer = "\"schema_version\":1,\"active_version\":\"" + version + "\",\"active_path\":\"versions/"
                    + (fault == "wrong active path" ? "../versions/" : "") + version + "\",\"previous_version\":"
                    + (fault == "incomplete rollback pointer" ? "\"0.9.0\"" : "null") + ",\"previous_path\":null,\"activated_at\":1767225600";
                if (fault == "duplicate member") pointer += ",\"activated_at\":1767225601";
                if (fault == "unexpected member") pointer += ",\"channel\":\"beta\"";
                File.WriteAllText(folder["current.json"], "{" + pointer + "}");

                // With no user arguments the joined command line is the empty string.
                if (fault == "none") Assert.Equal("", BootstrapInstallResolver.Resolve(folder["bootstrap"], new string[0]).Arguments);
                else Assert.Throws<InvalidOperationException>(() => BootstrapInstallResolver.Resolve(folder["bootstrap"], new string[0]));
            }
        }
    }
}
