/*
 * Runs as a helper process that waits for a given parent process to exit, then asks an updater
 * executable to verify a prepared update in a per-user cache. If the updater reports the same
 * version and two SHA-256 hashes the caller expected, the helper starts the updater elevated to
 * install it and then restarts a bootstrap executable. Main parses strict "--name value" pairs and
 * resolves and checks fixed paths through ResolvePinnedLayout and IntegrationPathSecurity. It
 * builds child command lines with WindowsCommandLine so each argument survives Windows argument
 * splitting. The install step receives the identity reported by the verify run, after SameAs
 * confirms it matches the requested one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace HexTuner.CommercialIntegration
{
    /// <summary>
    /// Rejects paths that are, or sit below, a directory carrying the reparse-point attribute
    /// (links, junctions, mount points), so a fixed path cannot lead somewhere else on disk.
    /// </summary>
    internal static class IntegrationPathSecurity
    {
        /// <summary>
        /// The full path is resolved first, so relative input is judged against the current
        /// directory. Existence is checked before attributes are read, because GetAttributes throws
        /// on a missing path. Ancestors are checked before the target itself.
        /// </summary>
        public static void RequirePlainFile(string path, string description)
        {
            string full = Path.GetFullPath(path);
            if (!File.Exists(full))
                throw new InvalidOperationException("The " + description + " is missing.");
            RequireNoReparseAncestors(full, description);
            if ((File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidOperationException("The " + description + " cannot be a reparse point.");
        }

        /// <summary>
        /// Same checks as RequirePlainFile, but a directory is required; a file at the path counts
        /// as missing.
        /// </summary>
        public static void RequirePlainDirectory(string path, string description)
        {
            string full = Path.GetFullPath(path);
            if (!Directory.Exists(full))
                throw new InvalidOperationException("The " + description + " is missing.");
            RequireNoReparseAncestors(full, description);
            if ((File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidOperationException("The " + description + " cannot be a reparse point.");
        }

        /// <summary>
        /// Walks upward from the containing directory (for a file) or from the path itself (for a
        /// directory) and fails on the first existing directory with the reparse-point attribute.
        /// Components that do not exist are passed over, not rejected. Example: "C:\A\B\f.exe"
        /// checks "C:\A\B", "C:\A" and "C:\", then stops.
        /// </summary>
        private static void RequireNoReparseAncestors(string path, string description)
        {
            string current = File.Exists(path) ? Path.GetDirectoryName(path) : path;
            while (!string.IsNullOrEmpty(current))
            {
                if (Directory.Exists(current)
                    && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidOperationException(
                        "The " + description + " has a reparse-point ancestor.");

                // Trailing separators are removed before asking for the parent.
                // GetDirectoryName("C:\A\") returns "C:\A" itself, which would check the same
                // directory twice before the walk moved up.
                string trimmed = current.TrimEnd(
                    Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string parent = trimmed.Length == 0 ? null : Path.GetDirectoryName(trimmed);
                // Stops at the root. For "C:\", the trim gives "C:", which has no parent, and a
                // Unix "/" trims to nothing. The equality test also ends the loop if a path is
                // its own parent.
                if (string.IsNullOrEmpty(parent) || string.Equals(
                        parent, current, StringComparison.OrdinalIgnoreCase))
                    break;
                current = parent;
            }
        }
    }

    /// <summary>
    /// Builds one command-line string from separate arguments using the quoting rules of the
    /// Microsoft C runtime argument parser, because ProcessStartInfo takes a single argument
    /// string.
    /// </summary>
    internal static class WindowsCommandLine
    {
        /// <summary>
        /// Quotes each element and separates the elements with single spaces. An empty array gives
        /// an empty string, and a null element throws from Quote.
        /// </summary>
        public static string Join(string[] arguments)
        {
            if (arguments == null)
                throw new ArgumentNullException("arguments");
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < arguments.Length; i++)
            {
                if (i > 0) sb.Append(' ');
                sb.Append(Quote(arguments[i]));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Backslashes are counted rather than copied at once, because their meaning depends on
        /// what follows them. Before a quote, each one is doubled and one more is added to escape
        /// the quote. Before any other character they stay literal. At the end they are doubled so
        /// the closing quote stays unescaped. Example: a"b\ becomes "a\"b\\".
        /// </summary>
        public static string Quote(string argument)
        {
            if (argument == null)
                throw new ArgumentNullException("argument");
            // An empty string falls through and becomes "" so that it is still passed as its own
            // argument.
            if (argument.Length > 0 && argument.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0)
                return argument;
            StringBuilder sb = new StringBuilder();
            sb.Append('"');
            int backslashes = 0;
            for (int i = 0; i < argument.Length; i++)
            {
                char c = argument[i];
                if (c == '\\') backslashes++;
                else if (c == '"')
                {
                    sb.Append('\\', backslashes * 2 + 1);
                    sb.Append('"');
                    backslashes = 0;
                }
                else
                {
                    if (backslashes > 0) sb.Append('\\', backslashes);
                    backslashes = 0;
                    sb.Append(c);
                }
            }
            if (backslashes > 0) sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }
    }

    /// <summary>
    /// Holds the paths and channel the launcher hands to the updater. ResolvePinnedLayoutCore fills
    /// it after checking every path.
    /// </summary>
    internal sealed class UpdateLauncherLayout
    {
        public string UpdaterPath { get; set; }
        public string BootstrapPath { get; set; }
        public string InstallRoot { get; set; }
        public string PublicKeyPath { get; set; }
        public string PreparedCachePath { get; set; }
        public string Channel { get; set; }
    }

    /// <summary>
    /// Identifies one prepared update by version and two hashes. Main compares the identity from
    /// its own command line with the one the verify run reports.
    /// </summary>
    internal sealed class VerifiedPreparedIdentity
    {
        public string Version { get; set; }
        public string PackageSha256 { get; set; }
        public string EnvelopeSha256 { get; set; }

        /// <summary>
        /// The version must be a short token of ASCII letters, digits and . - + _, and each hash
        /// must be 64 lowercase hex characters. Uppercase hex is rejected, so the case-sensitive
        /// comparison in SameAs cannot miss a match that differs only in case.
        /// </summary>
        public void Validate()
        {
            if (!UpdateExitLauncherProgram.IsSafeVersionToken(Version)
                || !UpdateExitLauncherProgram.IsLowerSha256(PackageSha256)
                || !UpdateExitLauncherProgram.IsLowerSha256(EnvelopeSha256))
                throw new FormatException("The verified prepared-update identity is invalid.");
        }

        /// <summary>
        /// Compares all three fields ordinally and case-sensitively; a null argument yields false.
        /// </summary>
        public bool SameAs(VerifiedPreparedIdentity other)
        {
            return other != null
                && string.Equals(Version, other.Version, StringComparison.Ordinal)
                && string.Equals(PackageSha256, other.PackageSha256, StringComparison.Ordinal)
                && string.Equals(EnvelopeSha256, other.EnvelopeSha256, StringComparison.Ordinal);
        }

        /// <summary>
        /// Validate runs before the instance is returned, so a bad field throws FormatException
        /// instead of producing an object.
        /// </summary>
        public static VerifiedPreparedIdentity Create(
            string version, string packageSha256, string envelopeSha256)
        {
            VerifiedPreparedIdentity identity = new VerifiedPreparedIdentity
            {
                Version = version,
                PackageSha256 = packageSha256,
                EnvelopeSha256 = envelopeSha256
            };
            identity.Validate();
            return identity;
        }

        public static VerifiedPreparedIdentity ParseReadyOutput(string output)
        {
            return ParseOutput(output, "READY", "prepared-update");
        }

        public static VerifiedPreparedIdentity ParseAvailableOutput(string output)
        {
            return ParseOutput(output, "AVAILABLE", "available-update");
        }

        /// <summary>
        /// Splits on spaces, tabs and line breaks, drops empty pieces, and requires exactly four
        /// tokens, the first equal to the prefix. Example: "READY 1.2.3 &lt;hash&gt;
        /// &lt;hash&gt;\r\n" gives four tokens, but any extra word or line of output changes the
        /// count and throws. Null output is treated as empty and fails the count.
        /// </summary>
        private static VerifiedPreparedIdentity ParseOutput(
            string output, string prefix, string description)
        {
            string[] values = (output ?? string.Empty)
                .Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (values.Length != 4 || !string.Equals(
                    values[0], prefix, StringComparison.Ordinal))
                throw new FormatException(
                    "The updater did not return one exact " + description + " identity.");
            return Create(values[1], values[2], values[3]);
        }
    }

    internal static class UpdateExitLauncherProgram
    {
        private const string BootstrapDirectoryName = "bootstrap";
        private const string UpdaterFileName = "HexTuner.Updater.exe";
        private const string BootstrapFileName = "HexTuner.Bootstrap.exe";
        private const string PublicKeyFileName = "hex-tuner-update-public-key.json";
        private const string PinnedChannel = "stable-win7";
        /// <summary>
        /// The verify-prepared run must exit with this code, or its output is not read.
        /// </summary>
        private const int PreparedReadyExitCode = 10;

        // Exit: 0=update completed and bootstrap was restarted;
        //       3=invalid; 4=parent timeout; 5=updater did not start;
        //       6=verified identity changed; 7=updater timeout;
        //       8=incomplete update cycle; 9=restart failed.
        public static int Main(string[] args)
        {
            // Any exception from parsing, path checks or process start is turned into exit code 3
            // by the catch below.
            try
            {
                // Answers the same probe that CanPresent sends to the updater. It is handled
                // before Parse because a single argument fails Parse's even-count rule.
                if (args != null && args.Length == 1
                    && args[0] == "presentation-version")
                {
                    Console.WriteLine("PRESENTATION 1");
                    return 0;
                }
                Dictionary<string, string> values = Parse(args);
                // Unknown option names fail here. Whether required ones are present is checked
                // later, one by one, through Required.
                RequireOnly(values,
                    "parent-pid",
                    "parent-start-ticks",
                    "wait-seconds",
                    "prepared-cache",
                    "expected-version",
                    "expected-package-sha256",
                    "expected-envelope-sha256",
                    "presentation");
                // The option is optional. When it is absent, presentation stays null, so the later
                // test for "1" is false. Any value other than "1" exits with 3.
                string presentation;
                if (values.TryGetValue("presentation", out presentation)
                    && presentation != "1")
                    return 3;
                int parentId = ParseInt(
                    Required(values, "parent-pid"), 1, int.MaxValue, "parent pid");
                // NumberStyles.None rejects a sign, so the effective range is 0 to
                // DateTime.MaxValue.Ticks.
                long parentTicks = ParseLong(
                    Required(values, "parent-start-ticks"),
                    DateTime.MinValue.Ticks,
                    DateTime.MaxValue.Ticks,
                    "parent start time");
                // This limit is used for the parent wait and for each updater run. At most 900
                // seconds gives 900,000 ms, which fits the checked int multiplications.
                int timeout = ParseInt(
                    Required(values, "wait-seconds"), 30, 900, "wait timeout");
                // Resolved against the current directory, then required to equal the canonical
                // per-user cache in ResolvePinnedLayoutCore.
                string preparedCache = Path.GetFullPath(Required(values, "prepared-cache"));

                VerifiedPreparedIdentity expectedIdentity = VerifiedPreparedIdentity.Create(
                    Required(values, "expected-version"),
                    Required(values, "expected-package-sha256"),
                    Required(values, "expected-envelope-sha256"));

                // BaseDirectory is where this executable was loaded from. Layout resolution throws
                // unless that is the bootstrap folder under the fixed install root. Because it
                // runs before the wait, wrong paths end with 3 at once.
                UpdateLauncherLayout layout = ResolvePinnedLayout(
                    AppDomain.CurrentDomain.BaseDirectory,
                    preparedCache);
                if (!WaitForOriginalParent(parentId, parentTicks, timeout))
                    return 4;

                // Verification runs only after the parent has gone (or its ID was reused), so the
                // check sees the cache as it is at install time.
                ProcessStartInfo verify = CreateVerifyPreparedStartInfo(
                    layout, expectedIdentity);
                VerifiedPreparedIdentity actual = RunAndReadPreparedIdentity(
                    verify, timeout);
                // A null result covers a failed start, a timeout, a wrong exit code and malformed
                // output. All of these, and a mismatch, give 6.
                if (actual == null || !expectedIdentity.SameAs(actual))
                    return 6;

                // The install arguments use the identity the updater reported, which at this point
                // equals the requested one.
                string arguments = BuildInstallPreparedArguments(
                    layout.InstallRoot,
                    layout.Channel,
                    layout.PublicKeyPath,
                    layout.PreparedCachePath,
                    actual.Version,
                    actual.PackageSha256,
                    actual.EnvelopeSha256);
                // Appended without quoting, since the text is constant. The flag is added only
                // when the updater answers the presentation probe.
                if (presentation == "1" && CanPresent(layout.UpdaterPath))
                    arguments += " --presentation 1";
                // With the runas verb the user may decline elevation; Process.Start then throws
                // and the catch returns 3.
                ProcessStartInfo update = CreateElevatedUpdaterStartInfo(
                    layout.UpdaterPath, arguments);
                using (Process updater = Process.Start(update))
                {
                    if (updater == null)
                        return 5;

                    // On timeout, a kill is attempted and any kill error is ignored; the result is
                    // 7 either way.
                    if (!updater.WaitForExit(checked(timeout * 1000)))
                    {
                        try { updater.Kill(); }
                        catch { }
                        return 7;
                    }
                    // Any updater exit code other than zero returns 8 without restarting the
                    // bootstrap.
                    if (!ShouldRestartBootstrap(updater.ExitCode))
                        return 8;
                }

                // The bootstrap is started normally and not waited for. The Process object is
                // disposed at once, and only a null result counts as failure.
                ProcessStartInfo restart = CreateBootstrapRestartStartInfo(
                    layout.BootstrapPath);
                using (Process bootstrap = Process.Start(restart))
                {
                    if (bootstrap == null)
                        return 9;
                }
                return 0;
            }
            catch
            {
                return 3;
            }
        }

        /// <summary>
        /// The install root is a fixed folder under Program Files as the current process sees it,
        /// so its bitness decides which Program Files folder is used.
        /// </summary>
        internal static UpdateLauncherLayout ResolvePinnedLayout(
            string bootstrapDirectory, string preparedCache)
        {
            string programFiles = Environment.GetFolderPath(
                Environment.SpecialFolder.ProgramFiles);
            if (string.IsNullOrWhiteSpace(programFiles))
                throw new InvalidOperationException(
                    "The Windows Program Files directory is unavailable.");
            return ResolvePinnedLayoutCore(
                bootstrapDirectory,
                preparedCache,
                Path.Combine(programFiles, "HEX Tuner"));
        }

        /// <summary>
        /// Uses the canonical cache path for the current user; the overload below takes it
        /// explicitly.
        /// </summary>
        internal static UpdateLauncherLayout ResolvePinnedLayoutCore(
            string bootstrapDirectory, string preparedCache, string expectedInstallRoot)
        {
            return ResolvePinnedLayoutCore(
                bootstrapDirectory,
                preparedCache,
                expectedInstallRoot,
                CanonicalPreparedCachePath());
        }

        /// <summary>
        /// The launcher directory must equal "&lt;install root&gt;\bootstrap", and the requested
        /// cache must equal the expected cache. Both are compared after full-path normalization and
        /// trailing-separator trimming, ignoring case. Example: "C:\Program Files\X\bootstrap\"
        /// matches root "C:\Program Files\X". Existence and reparse-point checks come only after
        /// both comparisons pass.
        /// </summary>
        internal static UpdateLauncherLayout ResolvePinnedLayoutCore(
            string bootstrapDirectory,
            string preparedCache,
            string expectedInstallRoot,
            string expectedPreparedCache)
        {
            if (string.IsNullOrWhiteSpace(bootstrapDirectory))
                throw new InvalidOperationException("The bootstrap directory is unavailable.");

            // Trailing separators are trimmed first, because BaseDirectory usually ends with one.
            string directory = Path.GetFullPath(bootstrapDirectory.TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            string normalizedInstallRoot = TrimPath(expectedInstallRoot);
            string expectedBootstrap = TrimPath(Path.Combine(
                normalizedInstallRoot, BootstrapDirectoryName));
            if (!string.Equals(
                    TrimPath(directory), expectedBootstrap, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    "The update exit launcher must run from the fixed Program Files bootstrap directory.");

            string normalizedPreparedCache = Path.GetFullPath(expectedPreparedCache);
            string requestedPreparedCache = Path.GetFullPath(preparedCache);
            if (!string.Equals(
                    TrimPath(normalizedPreparedCache),
                    TrimPath(requestedPreparedCache),
                    StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    "The prepared-update cache path is not the current user's fixed cache.");

            // The updater, bootstrap and key paths are built from the verified directory, never
            // from arguments. PreparedCachePath keeps the requested form, which equals the
            // expected one apart from case and trailing separators.
            UpdateLauncherLayout layout = new UpdateLauncherLayout
            {
                UpdaterPath = Path.Combine(directory, UpdaterFileName),
                BootstrapPath = Path.Combine(directory, BootstrapFileName),
                InstallRoot = normalizedInstallRoot,
                PublicKeyPath = Path.Combine(directory, PublicKeyFileName),
                PreparedCachePath = requestedPreparedCache,
                Channel = PinnedChannel
            };
            // Each check throws on failure, which Main reports as exit code 3.
            IntegrationPathSecurity.RequirePlainDirectory(
                directory, "bootstrap directory");
            IntegrationPathSecurity.RequirePlainFile(
                layout.UpdaterPath, "updater executable");
            IntegrationPathSecurity.RequirePlainFile(
                layout.BootstrapPath, "bootstrap executable");
            IntegrationPathSecurity.RequirePlainFile(
                layout.PublicKeyPath, "update public-key file");
            IntegrationPathSecurity.RequirePlainDirectory(
                layout.InstallRoot, "updater install root");
            IntegrationPathSecurity.RequirePlainDirectory(
                layout.PreparedCachePath, "prepared update cache");
            return layout;
        }

        /// <summary>
        /// Builds a per-user path under local application data from fixed subfolder names ending in
        /// a version folder, normalized to a full path.
        /// </summary>
        internal static string CanonicalPreparedCachePath()
        {
            string localData = Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrWhiteSpace(localData))
                throw new InvalidOperationException(
                    "The local application-data directory is unavailable.");
            return Path.GetFullPath(Path.Combine(
                localData, "JalneRo", "HEX Tuner", "Update Cache", "v1"));
        }

        /// <summary>
        /// The updater runs hidden with standard output redirected so RunAndReadPreparedIdentity
        /// can parse it. The expected identity is validated again, because any instance can be
        /// passed here.
        /// </summary>
        internal static ProcessStartInfo CreateVerifyPreparedStartInfo(
            UpdateLauncherLayout layout, VerifiedPreparedIdentity expected)
        {
            if (layout == null) throw new ArgumentNullException("layout");
            if (expected == null) throw new ArgumentNullException("expected");
            expected.Validate();
            string arguments = WindowsCommandLine.Join(new[] {
                "verify-prepared",
                "--root", layout.InstallRoot,
                "--channel", layout.Channel,
                "--public-key", layout.PublicKeyPath,
                "--prepared-cache", layout.PreparedCachePath,
                "--expected-version", expected.Version,
                "--expected-package-sha256", expected.PackageSha256,
                "--expected-envelope-sha256", expected.EnvelopeSha256
            });
            return new ProcessStartInfo(layout.UpdaterPath, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(layout.UpdaterPath),
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true
            };
        }

        /// <summary>
        /// Returns null for a failed start, a timeout, a wrong exit code or unparsable output.
        /// Exceptions from Process.Start itself propagate to Main.
        /// </summary>
        private static VerifiedPreparedIdentity RunAndReadPreparedIdentity(
            ProcessStartInfo start, int timeoutSeconds)
        {
            using (Process process = Process.Start(start))
            {
                if (process == null)
                    return null;
                if (!process.WaitForExit(checked(timeoutSeconds * 1000)))
                {
                    try { process.Kill(); }
                    catch { }
                    return null;
                }
                if (process.ExitCode != PreparedReadyExitCode)
                    return null;
                // Output is read only after the process has exited with the ready code.
                string output = process.StandardOutput.ReadToEnd();
                try { return VerifiedPreparedIdentity.ParseReadyOutput(output); }
                catch (FormatException) { return null; }
            }
        }

        /// <summary>
        /// Probes the executable with a 2.5-second limit. Any exception, timeout or nonzero exit
        /// means no presentation support. The output is trimmed, so a trailing newline still
        /// matches.
        /// </summary>
        internal static bool CanPresent(string executable)
        {
            try
            {
                ProcessStartInfo start = new ProcessStartInfo(
                    executable,
                    "presentation-version")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = Path.GetDirectoryName(executable),
                    RedirectStandardOutput = true
                };
                using (Process process = Process.Start(start))
                {
                    if (process == null)
                        return false;
                    if (!process.WaitForExit(2500))
                    {
                        try { process.Kill(); }
                        catch { }
                        return false;
                    }
                    return process.ExitCode == 0
                        && process.StandardOutput.ReadToEnd().Trim()
                            == "PRESENTATION 1";
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Shell execution is required for a verb. The "runas" verb asks Windows to elevate the
        /// child, which shows the consent prompt, and no output is redirected.
        /// </summary>
        internal static ProcessStartInfo CreateElevatedUpdaterStartInfo(
            string updater, string arguments)
        {
            return new ProcessStartInfo(updater, arguments)
            {
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = Path.GetDirectoryName(updater),
                WindowStyle = ProcessWindowStyle.Normal
            };
        }

        /// <summary>
        /// Only exit code zero counts as a completed update.
        /// </summary>
        internal static bool ShouldRestartBootstrap(int updaterExitCode)
        {
            return updaterExitCode == 0;
        }

        internal static ProcessStartInfo CreateBootstrapRestartStartInfo(string bootstrap)
        {
            if (string.IsNullOrWhiteSpace(bootstrap))
                throw new ArgumentException("The bootstrap executable path is required.", "bootstrap");
            // Started through the shell with no verb, so it is not requested elevated.
            return new ProcessStartInfo(bootstrap)
            {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(bootstrap),
                WindowStyle = ProcessWindowStyle.Normal
            };
        }

        /// <summary>
        /// Uses the same option set as the verify step but with the install-prepared command;
        /// WindowsCommandLine.Join quotes paths containing spaces.
        /// </summary>
        internal static string BuildInstallPreparedArguments(
            string root, string channel, string publicKey, string preparedCache,
            string expectedVersion, string expectedPackageSha256,
            string expectedEnvelopeSha256)
        {
            return WindowsCommandLine.Join(new[]
            {
                "install-prepared",
                "--root", root,
                "--channel", channel,
                "--public-key", publicKey,
                "--prepared-cache", preparedCache,
                "--expected-version", expectedVersion,
                "--expected-package-sha256", expectedPackageSha256,
                "--expected-envelope-sha256", expectedEnvelopeSha256
            });
        }

        /// <summary>
        /// Returns true, meaning proceed, when no process has the ID (GetProcessById throws
        /// ArgumentException) or when the process with that ID started at a different time, which
        /// means the ID was reused. Returns false only if the original parent is still running
        /// after waitSeconds. StartTime is converted to UTC, so callers must pass UTC ticks: a
        /// parent started at 10:00 local time in UTC+2 matches the ticks for 08:00. Other
        /// exceptions, such as denied access to StartTime, reach Main.
        /// </summary>
        private static bool WaitForOriginalParent(int parentId, long startTicks, int waitSeconds)
        {
            Process parent = null;
            try
            {
                parent = Process.GetProcessById(parentId);
                long actualTicks = parent.StartTime.ToUniversalTime().Ticks;
                if (actualTicks != startTicks)
                    return true;
                if (parent.HasExited)
                    return true;
                return parent.WaitForExit(checked(waitSeconds * 1000));
            }
            catch (ArgumentException)
            {
                return true;
            }
            finally
            {
                if (parent != null)
                    parent.Dispose();
            }
        }

        /// <summary>
        /// Requires an even, non-zero count of strict name/value pairs. Names must be "--" plus at
        /// least one character and are case-sensitive. A value may be anything, including text
        /// starting with "--". Example: ["--a","1","--a","2"] throws because of the duplicate.
        /// </summary>
        private static Dictionary<string, string> Parse(string[] args)
        {
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.Ordinal);
            if (args == null || args.Length == 0 || args.Length % 2 != 0)
                throw new FormatException();
            for (int i = 0; i < args.Length; i += 2)
            {
                if (!args[i].StartsWith("--", StringComparison.Ordinal) || args[i].Length < 3)
                    throw new FormatException();
                string name = args[i].Substring(2);
                if (result.ContainsKey(name))
                    throw new FormatException();
                result.Add(name, args[i + 1]);
            }
            return result;
        }

        /// <summary>
        /// Only rejects extra names; it does not require any name to be present.
        /// </summary>
        private static void RequireOnly(Dictionary<string, string> values, params string[] names)
        {
            HashSet<string> allowed = new HashSet<string>(names, StringComparer.Ordinal);
            foreach (string key in values.Keys)
                if (!allowed.Contains(key))
                    throw new FormatException();
        }

        /// <summary>
        /// An absent option and a whitespace-only value both throw FormatException.
        /// </summary>
        private static string Required(Dictionary<string, string> values, string name)
        {
            string value;
            if (!values.TryGetValue(name, out value) || string.IsNullOrWhiteSpace(value))
                throw new FormatException();
            return value;
        }

        /// <summary>
        /// NumberStyles.None accepts digits only, so signs, spaces and separators fail. Overflow
        /// also fails TryParse and becomes FormatException.
        /// </summary>
        private static int ParseInt(string value, int minimum, int maximum, string name)
        {
            int result;
            if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out result)
                || result < minimum || result > maximum)
                throw new FormatException("Invalid " + name + ".");
            return result;
        }

        private static long ParseLong(string value, long minimum, long maximum, string name)
        {
            long result;
            if (!long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out result)
                || result < minimum || result > maximum)
                throw new FormatException("Invalid " + name + ".");
            return result;
        }

        /// <summary>
        /// Makes paths comparable: "C:\A\" and "C:\A" both become "C:\A", and a root such as "C:\"
        /// becomes "C:".
        /// </summary>
        private static string TrimPath(string path)
        {
            return Path.GetFullPath(path).TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        /// <summary>
        /// Accepts exactly 64 characters from 0-9 and a-f.
        /// </summary>
        internal static bool IsLowerSha256(string value)
        {
            if (value == null || value.Length != 64)
                return false;
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f'))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Accepts 1 to 96 characters from ASCII letters, digits and . - + _, which excludes
        /// spaces, quotes and path separators.
        /// </summary>
        internal static bool IsSafeVersionToken(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length > 96)
                return false;
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if ((c < '0' || c > '9') && (c < 'A' || c > 'Z')
                    && (c < 'a' || c > 'z') && c != '.' && c != '-'
                    && c != '+' && c != '_')
                    return false;
            }
            return true;
        }

    }
}
