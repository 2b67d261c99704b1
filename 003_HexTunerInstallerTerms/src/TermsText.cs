/*
 * Reads the file as UTF-8, drops a leading byte-order mark, throws on invalid byte sequences, and
 * rejects text that is empty or only whitespace.
 */
using System;
using System.IO;
using System.Text;

namespace HexTuner.InstallerTerms {
    internal static class TermsText {
        internal static string ReadUtf8(string path) {
            byte[] data = File.ReadAllBytes(path);
            var hasPreamble = data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF;
            var value = new UTF8Encoding(false, true).GetString(data, hasPreamble ? 3 : 0, data.Length - (hasPreamble ? 3 : 0));
            if (String.IsNullOrWhiteSpace(value)) throw new InvalidDataException("متن شرایط خالی است.");
            return value;
        }
    }
}
