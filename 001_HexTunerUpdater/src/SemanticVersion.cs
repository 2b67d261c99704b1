using System;
using System.Globalization;

namespace HexTuner.Updater
{
    /// <summary>
    /// Versions such as "1.2.3", "1.2.3.4" or "1.2.3-beta.1+exp.5". The accepted form is never
    /// wider than the one the bootstrap's BootstrapInstallResolver.ValidateVersion accepts,
    /// because the bootstrap reads the current.json written from these values.
    /// </summary>
    internal sealed class SemanticVersion : IComparable<SemanticVersion>
    {
        private const int MaximumLength = 96;
        private readonly int[] numbers;
        private readonly string[] prerelease;

        private SemanticVersion(string text, int[] numbers, string[] prerelease)
        {
            Text = text;
            this.numbers = numbers;
            this.prerelease = prerelease;
        }

        public string Text { get; private set; }

        public static bool TryParse(string value, out SemanticVersion version)
        {
            version = null;
            if (String.IsNullOrEmpty(value) || value.Length > MaximumLength)
            {
                return false;
            }
            foreach (char c in value)
            {
                if ((c < 'A' || c > 'Z') && (c < 'a' || c > 'z') && (c < '0' || c > '9') && c != '.' && c != '-' && c != '+')
                {
                    return false;
                }
            }
            // Build metadata is split off first, so a '-' inside it does not start a prerelease.
            string core = value;
            int build = core.IndexOf('+');
            if (build >= 0)
            {
                if (build == 0 || core.IndexOf('+', build + 1) >= 0 || !ValidLabels(core.Substring(build + 1), false))
                {
                    return false;
                }
                core = core.Substring(0, build);
            }
            string[] labels = new string[0];
            int dash = core.IndexOf('-');
            if (dash >= 0)
            {
                if (dash == 0 || !ValidLabels(core.Substring(dash + 1), true))
                {
                    return false;
                }
                labels = core.Substring(dash + 1).Split('.');
                core = core.Substring(0, dash);
            }
            string[] parts = core.Split('.');
            if (parts.Length < 3 || parts.Length > 4)
            {
                return false;
            }
            // A missing fourth part orders as 0.
            int[] parsed = new int[4];
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i].Length == 0 || (parts[i].Length > 1 && parts[i][0] == '0') || !Int32.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out parsed[i]))
                {
                    return false;
                }
            }
            version = new SemanticVersion(value, parsed, labels);
            return true;
        }

        /// <summary>
        /// Labels are non-empty runs of ASCII letters, digits and '-'. Numeric prerelease labels
        /// may not have leading zeros; build labels may.
        /// </summary>
        private static bool ValidLabels(string value, bool rejectNumericLeadingZero)
        {
            foreach (string label in value.Split('.'))
            {
                if (label.Length == 0)
                {
                    return false;
                }
                if (rejectNumericLeadingZero && IsNumeric(label) && label.Length > 1 && label[0] == '0')
                {
                    return false;
                }
            }
            return true;
        }

        private static bool IsNumeric(string label)
        {
            foreach (char c in label)
            {
                if (c < '0' || c > '9')
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Numeric parts first, then a release above its prereleases, then prerelease labels by
        /// SemVer 2.0 precedence. Build metadata never orders.
        /// </summary>
        public int CompareTo(SemanticVersion other)
        {
            if (other == null)
            {
                return 1;
            }
            for (int i = 0; i < numbers.Length; i++)
            {
                int part = numbers[i].CompareTo(other.numbers[i]);
                if (part != 0)
                {
                    return part;
                }
            }
            if (prerelease.Length == 0 || other.prerelease.Length == 0)
            {
                // A release orders above each of its prereleases.
                return (other.prerelease.Length == 0 ? 0 : 1) - (prerelease.Length == 0 ? 0 : 1);
            }
            for (int i = 0; i < prerelease.Length && i < other.prerelease.Length; i++)
            {
                int label = CompareLabel(prerelease[i], other.prerelease[i]);
                if (label != 0)
                {
                    return label;
                }
            }
            return prerelease.Length.CompareTo(other.prerelease.Length);
        }

        private static int CompareLabel(string left, string right)
        {
            bool leftNumeric = IsNumeric(left);
            bool rightNumeric = IsNumeric(right);
            if (leftNumeric && rightNumeric)
            {
                // Without leading zeros, a longer digit string is the larger number.
                int length = left.Length.CompareTo(right.Length);
                return length != 0 ? length : Math.Sign(String.CompareOrdinal(left, right));
            }
            if (leftNumeric != rightNumeric)
            {
                return leftNumeric ? -1 : 1;
            }
            return Math.Sign(String.CompareOrdinal(left, right));
        }
    }
}
