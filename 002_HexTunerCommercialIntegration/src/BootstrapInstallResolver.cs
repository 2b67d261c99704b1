/*
 * Turns the launcher's bootstrap directory into a launch plan for the active HEX Tuner version.
 * Resolve walks up to the installation root and checks each directory and file with
 * IntegrationPathSecurity. It reads current.json and scans the raw text for duplicate top-level
 * names, then deserializes it into a dictionary. The dictionary's members pass through the
 * Required/Optional helpers and the version grammar in ValidateVersion before the version
 * directory and executable are derived. Every failure throws InvalidOperationException with a
 * message naming the problem, so a caller gets either a complete plan or an exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace HexTuner.CommercialIntegration
{
    internal static class BootstrapInstallResolver
    {
        /// <summary>
        /// Upper bound in bytes for current.json on disk, reused as the serializer's MaxJsonLength,
        /// which counts characters.
        /// </summary>
        private const int MaximumPointerBytes = 16 * 1024;

        public static BootstrapLaunchPlan Resolve(string bootstrapDirectory, string[] applicationArguments)
        {
            if (string.IsNullOrWhiteSpace(bootstrapDirectory)) throw new InvalidOperationException("The bootstrap directory is missing.");
            // Separators are trimmed so Path.GetFileName returns the last directory name; with a
            // trailing separator it would return an empty string and the name check below would
            // fail.
            string bootstrap = Path.GetFullPath(bootstrapDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!string.Equals(Path.GetFileName(bootstrap), "bootstrap", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The launcher must run from the protected bootstrap directory.");
            IntegrationPathSecurity.RequirePlainDirectory(bootstrap, "bootstrap directory");
            DirectoryInfo parent = Directory.GetParent(bootstrap);
            if (parent == null) throw new InvalidOperationException("The installation root is missing.");
            string root = parent.FullName;
            IntegrationPathSecurity.RequirePlainDirectory(root, "installation root");
            string versions = Path.Combine(root, "versions");
            IntegrationPathSecurity.RequirePlainDirectory(versions, "versions directory");
            string pointer = Path.Combine(root, "current.json");
            IntegrationPathSecurity.RequirePlainFile(pointer, "current.json");
            FileInfo pointerInfo = new FileInfo(pointer);
            // Fewer than 2 bytes cannot hold even "{}", and the upper limit keeps reading and
            // scanning bounded.
            if (pointerInfo.Length < 2 || pointerInfo.Length > MaximumPointerBytes) throw new InvalidOperationException("current.json is empty or oversized.");

            // The decoder throws on invalid UTF-8 bytes instead of substituting replacement
            // characters, so a corrupted pointer fails here.
            string json = File.ReadAllText(pointer, new UTF8Encoding(false, true));
            // Runs on the raw text because the deserialized dictionary keeps one entry per name
            // and could not show that a member appeared twice.
            RejectDuplicateTopLevelMembers(json);
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = MaximumPointerBytes;
            // A valid pointer is a flat object, so a small nesting limit is enough.
            serializer.RecursionLimit = 4;
            Dictionary<string, object> values = serializer.DeserializeObject(json) as Dictionary<string, object>;
            if (values == null) throw new InvalidOperationException("current.json must be a JSON object.");
            // Every listed name must be present as a key, so previous_version and previous_path
            // may be JSON null but not absent.
            RequireOnly(values, "schema_version", "active_version", "active_path", "previous_version", "previous_path", "activated_at");
            if (RequiredInteger(values, "schema_version") != 1) throw new InvalidOperationException("Unsupported current.json schema.");

            string activeVersion = RequiredString(values, "active_version", 96);
            ValidateVersion(activeVersion);
            string activePath = RequiredString(values, "active_path", 256);
            // The path text must match exactly, e.g. version 2.1.0 requires "versions/2.1.0";
            // backslashes, "./" or other spellings are rejected.
            string expectedActivePath = "versions/" + activeVersion;
            if (!string.Equals(activePath, expectedActivePath, StringComparison.Ordinal)) throw new InvalidOperationException("current.json contains an unexpected active path.");
            long activatedUtc = RequiredInteger(values, "activated_at");
            if (activatedUtc < 1) throw new InvalidOperationException("current.json contains an invalid activation time.");
            ValidatePrevious(values, activeVersion);

            // Second check on the combined file system path; it must equal versions\<version>
            // after full-path normalization, compared ignoring case.
            string activeDirectory = Path.GetFullPath(Path.Combine(root, activePath.Replace('/', Path.DirectorySeparatorChar)));
            string expectedDirectory = Path.GetFullPath(Path.Combine(versions, activeVersion));
            if (!string.Equals(activeDirectory, expectedDirectory, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The active version path escapes the managed versions directory.");
            IntegrationPathSecurity.RequirePlainDirectory(activeDirectory, "active version directory");
            string activeExecutable = Path.Combine(activeDirectory, "HEX-Tuner.exe");
            IntegrationPathSecurity.RequirePlainFile(activeExecutable, "active HEX Tuner executable");
            // A null argument array is treated as no arguments.
            return new BootstrapLaunchPlan(activeExecutable, activeDirectory, WindowsCommandLine.Join(applicationArguments ?? new string[0]));
        }

        /// <summary>
        /// Rollback fields are paired: both null, or both set with the previous version valid,
        /// different from the active one, and its path spelled "versions/" plus that version.
        /// </summary>
        private static void ValidatePrevious(Dictionary<string, object> values, string activeVersion)
        {
            string previousVersion = OptionalString(values, "previous_version", 96);
            string previousPath = OptionalString(values, "previous_path", 256);
            if ((previousVersion == null) != (previousPath == null)) throw new InvalidOperationException("current.json has an incomplete rollback pointer.");
            if (previousVersion == null) return;
            ValidateVersion(previousVersion);
            if (string.Equals(previousVersion, activeVersion, StringComparison.Ordinal) || !string.Equals(previousPath, "versions/" + previousVersion, StringComparison.Ordinal))
                throw new InvalidOperationException("current.json has an invalid rollback pointer.");
        }

        /// <summary>
        /// Accepts three or four dot-separated numeric parts with optional prerelease and build
        /// suffixes. For "1.2.3-rc.1+build.7", the '+' splits off "build.7" as labels; the first
        /// '-' then splits off "rc.1", checked with the leading-zero rule; "1.2.3" leaves three
        /// numeric parts.
        /// </summary>
        private static void ValidateVersion(string value)
        {
            // Separators, colons and dot names are rejected first so the value cannot name another
            // directory once combined into versions/<value>.
            if (string.IsNullOrWhiteSpace(value) || !string.Equals(value, value.Trim(), StringComparison.Ordinal)
                || value.IndexOf('/') >= 0 || value.IndexOf('\\') >= 0 || value.IndexOf(':') >= 0 || value == "." || value == "..")
                throw new InvalidOperationException("current.json contains an invalid version.");
            string core = value;
            int build = core.IndexOf('+');
            if (build >= 0)
            {
                // Only one '+' is allowed, and it needs text on both sides.
                if (core.IndexOf('+', build + 1) >= 0 || build == 0 || build == core.Length - 1 || !ValidLabels(core.Substring(build + 1), false))
                    throw new InvalidOperationException("current.json contains an invalid version.");
                core = core.Substring(0, build);
            }
            // The first '-' starts the prerelease, so later hyphens belong to the prerelease
            // labels, which ValidLabels allows.
            int prerelease = core.IndexOf('-');
            if (prerelease >= 0)
            {
                if (prerelease == 0 || prerelease == core.Length - 1 || !ValidLabels(core.Substring(prerelease + 1), true))
                    throw new InvalidOperationException("current.json contains an invalid version.");
                core = core.Substring(0, prerelease);
            }
            string[] parts = core.Split('.');
            if (parts.Length < 3 || parts.Length > 4) throw new InvalidOperationException("current.json contains an invalid version.");
            for (int i = 0; i < parts.Length; i++)
            {
                int parsed;
                // Each part is non-empty, has no leading zero unless it is "0", and parses with
                // NumberStyles.None, which excludes signs and whitespace; a part above
                // int.MaxValue fails TryParse.
                if (parts[i].Length == 0 || (parts[i].Length > 1 && parts[i][0] == '0') || !int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out parsed))
                    throw new InvalidOperationException("current.json contains an invalid version.");
            }
            // Final pass over the whole string limits it to ASCII letters, digits, '.', '-' and
            // '+'.
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if ((c < 'A' || c > 'Z') && (c < 'a' || c > 'z') && (c < '0' || c > '9') && c != '.' && c != '-' && c != '+')
                    throw new InvalidOperationException("current.json contains an invalid version.");
            }
        }

        /// <summary>
        /// Each dot-separated label must be non-empty and made of ASCII letters, digits or '-'.
        /// With the flag set, an all-digit label such as "01" fails while "0" and "0a" pass.
        /// </summary>
        private static bool ValidLabels(string value, bool rejectNumericLeadingZero)
        {
            foreach (string label in value.Split('.'))
            {
                if (label.Length == 0) return false;
                bool numeric = true;
                for (int i = 0; i < label.Length; i++)
                {
                    char c = label[i];
                    if (c < '0' || c > '9') numeric = false;
                    if ((c < 'A' || c > 'Z') && (c < 'a' || c > 'z') && (c < '0' || c > '9') && c != '-') return false;
                }
                if (rejectNumericLeadingZero && numeric && label.Length > 1 && label[0] == '0') return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the member only if it is a string that is not blank, at most maximum characters
        /// long, and has no leading or trailing whitespace.
        /// </summary>
        private static string RequiredString(Dictionary<string, object> values, string name, int maximum)
        {
            object value; if (!values.TryGetValue(name, out value) || !(value is string)) throw new InvalidOperationException("current.json is missing " + name + ".");
            string text = (string)value;
            if (string.IsNullOrWhiteSpace(text) || text.Length > maximum || !string.Equals(text, text.Trim(), StringComparison.Ordinal)) throw new InvalidOperationException("current.json contains an invalid " + name + ".");
            return text;
        }

        /// <summary>
        /// Same rules as RequiredString, but an absent key or JSON null yields null; any other
        /// non-string type throws.
        /// </summary>
        private static string OptionalString(Dictionary<string, object> values, string name, int maximum)
        {
            object value; if (!values.TryGetValue(name, out value) || value == null) return null;
            if (!(value is string)) throw new InvalidOperationException("current.json contains an invalid " + name + ".");
            string text = (string)value;
            if (string.IsNullOrWhiteSpace(text) || text.Length > maximum || !string.Equals(text, text.Trim(), StringComparison.Ordinal)) throw new InvalidOperationException("current.json contains an invalid " + name + ".");
            return text;
        }

        /// <summary>
        /// Null, booleans and strings are rejected up front, leaving numbers or structured values.
        /// </summary>
        private static long RequiredInteger(Dictionary<string, object> values, string name)
        {
            object value; if (!values.TryGetValue(name, out value) || value == null || value is bool || value is string) throw new InvalidOperationException("current.json is missing " + name + ".");
            // The value is widened to decimal so whatever numeric type the serializer produced
            // takes one path; 1.5 fails the truncation test, and an unconvertible value such as a
            // nested object or an overflow lands in the catch as the same invalid-member error.
            try
            {
                decimal number = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                if (number != decimal.Truncate(number) || number < long.MinValue || number > long.MaxValue) throw new FormatException();
                return decimal.ToInt64(number);
            }
            catch { throw new InvalidOperationException("current.json contains an invalid " + name + "."); }
        }

        private static void RequireOnly(Dictionary<string, object> values, params string[] names)
        {
            // Names compare ordinally, so a member named "Active_Version" counts as unexpected.
            HashSet<string> allowed = new HashSet<string>(names, StringComparer.Ordinal);
            foreach (string name in values.Keys) if (!allowed.Contains(name)) throw new InvalidOperationException("current.json contains an unexpected member.");
            foreach (string name in names) if (!values.ContainsKey(name)) throw new InvalidOperationException("current.json is missing " + name + ".");
        }

        /// <summary>
        /// Minimal scanner over the raw JSON that tracks object and array depth and collects the
        /// names of the outermost object's members. Strings are consumed whole, so braces or commas
        /// inside them do not change depth.
        /// </summary>
        private static void RejectDuplicateTopLevelMembers(string json)
        {
            int index = 0;
            int objectDepth = 0;
            int arrayDepth = 0;
            bool expectMemberName = false;
            HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);
            JavaScriptSerializer decoder = new JavaScriptSerializer();
            while (index < json.Length)
            {
                char c = json[index];
                if (char.IsWhiteSpace(c)) { index++; continue; }
                // Only the outermost '{' starts expecting a member name; nested objects are
                // counted for depth only.
                if (c == '{') { objectDepth++; if (objectDepth == 1) expectMemberName = true; index++; continue; }
                if (c == '}') { objectDepth--; if (objectDepth < 0) throw new InvalidOperationException("Malformed current.json."); index++; continue; }
                if (c == '[') { arrayDepth++; index++; continue; }
                if (c == ']') { arrayDepth--; if (arrayDepth < 0) throw new InvalidOperationException("Malformed current.json."); index++; continue; }
                // A comma directly inside the outermost object means another member name follows;
                // commas in nested arrays or objects are ignored.
                if (c == ',' && objectDepth == 1 && arrayDepth == 0) { expectMemberName = true; index++; continue; }
                if (c == '"')
                {
                    int start = index;
                    index++;
                    bool escaped = false;
                    while (index < json.Length)
                    {
                        char current = json[index++];
                        if (escaped) { escaped = false; continue; }
                        // A backslash makes the next character literal, so \" does not close the
                        // string.
                        if (current == '\\') { escaped = true; continue; }
                        if (current == '"') break;
                    }
                    if (index > json.Length || json[index - 1] != '"') throw new InvalidOperationException("Malformed current.json.");
                    if (objectDepth == 1 && arrayDepth == 0 && expectMemberName)
                    {
                        string name = decoder.Deserialize<string>(json.Substring(start, index - start));
                        if (name == null || !names.Add(name)) throw new InvalidOperationException("current.json contains a duplicate member.");
                        while (index < json.Length && char.IsWhiteSpace(json[index])) index++;
                        // A name must be followed by a colon; a string in name position without
                        // one makes the text malformed.
                        if (index >= json.Length || json[index] != ':') throw new InvalidOperationException("Malformed current.json.");
                        expectMemberName = false;
                    }
                    continue;
                }
                // Numbers, literals and colons are skipped one character at a time; the
                // deserializer validates them afterwards.
                index++;
            }
            // Unbalanced brackets, or no member name at the top level (for example "{}" or a bare
            // array), are rejected.
            if (objectDepth != 0 || arrayDepth != 0 || names.Count == 0) throw new InvalidOperationException("Malformed current.json.");
        }
    }
}
