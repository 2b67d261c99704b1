/*
 * Fetches update data over HTTPS with bounded sizes: signed manifest text, optional plain-text
 * release notes, and a package file that is streamed to disk and checked for size and SHA-256. All
 * three go through Open. Open checks every URL as HTTPS, turns off automatic redirects and
 * decompression, follows redirects by hand, and returns only a 200 response, which the caller must
 * dispose. Manifest and package failures surface as UpdaterException. Any notes failure yields
 * null instead, so missing notes cannot stop an update.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace HexTuner.Updater
{
    internal static class HttpsDownload
    {
        /// <summary>
        /// Open makes one request to the initial URL plus at most this many redirect hops, so six
        /// requests in all.
        /// </summary>
        private const int MaximumRedirects = 5;
        /// <summary>
        /// Caps the raw notes response body in bytes; MaximumNotesCharacters separately caps the
        /// parsed notes text after the version line is removed.
        /// </summary>
        internal const int MaximumNotesBytes = 12 * 1024;
        internal const int MaximumNotesCharacters = 8 * 1024;
        public static string ReadManifest(Uri uri, int maximumBytes)
        {
            // The URL is checked before any request is made; Open checks it again, along with each
            // redirect target.
            if (uri == null) throw new ArgumentNullException("uri"); HttpsUri.Parse(uri.AbsoluteUri, "manifest URL");
            try
            {
                using (HttpWebResponse response = Open(uri, "application/vnd.hex-tuner.update+text, text/plain", true))
                {
                    // ContentLength is -1 when the header is absent, so this early rejection only
                    // applies to declared sizes; ReadLimited enforces the limit while reading
                    // either way.
                    if (response.ContentLength > maximumBytes) throw new UpdaterException(UpdaterError.Network, "The update manifest is oversized.");
                    using (Stream input = response.GetResponseStream())
                    {
                        // The throwing UTF-8 decoder rejects invalid byte sequences instead of
                        // substituting characters; the general catch turns that into a Network
                        // UpdaterException.
                        byte[] data = ReadLimited(input, maximumBytes); return new UTF8Encoding(false, true).GetString(data);
                    }
                }
            }
            catch (UpdaterException) { throw; }
            catch (Exception error) { throw new UpdaterException(UpdaterError.Network, "The update manifest could not be downloaded.", error); }
        }

        /// <summary>
        /// Returns null for a missing URL, a wrong content type or encoding, an oversized body, a
        /// version mismatch or any network error. Redirects are not followed and the timeout is 4
        /// seconds, so slow or moved notes are skipped.
        /// </summary>
        internal static string ReadPresentationNotes(Uri uri, string version)
        {
            if (uri == null) return null;
            try
            {
                using (HttpWebResponse response = Open(uri, "text/plain", false, 4000, false))
                {
                    // Only the media type before any parameters is compared, so "text/plain;
                    // charset=utf-8" is accepted while "text/html" is not.
                    if (response.ContentLength > MaximumNotesBytes || !string.Equals((response.ContentType ?? string.Empty).Split(';')[0].Trim(), "text/plain", StringComparison.OrdinalIgnoreCase)) return null;
                    // Any Content-Encoding other than identity is refused, because the body is
                    // read as raw bytes with no decompression.
                    string encoding = response.Headers[HttpResponseHeader.ContentEncoding]; if (!string.IsNullOrWhiteSpace(encoding) && !string.Equals(encoding.Trim(), "identity", StringComparison.OrdinalIgnoreCase)) return null;
                    using (Stream input = response.GetResponseStream())
                    {
                        // A leading byte-order mark is stripped so the first line can still match
                        // the "VERSION " header.
                        string text = new UTF8Encoding(false, true).GetString(ReadLimited(input, MaximumNotesBytes)).TrimStart('\uFEFF');
                        return ParsePresentationNotes(text, version);
                    }
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// The first line must be exactly "VERSION " plus the expected version, with an optional
        /// trailing CR, and the rest is the notes. Example: "VERSION 2.1.0\r\nFixed crash\n" with
        /// version "2.1.0" returns "Fixed crash"; "VERSION 2.1.1" returns null.
        /// </summary>
        internal static string ParsePresentationNotes(string text, string version)
        {
            int line = text.IndexOf('\n'); if (line < 0 || !string.Equals(text.Substring(0, line).TrimEnd('\r'), "VERSION " + version, StringComparison.Ordinal)) return null;
            // Empty notes, or notes over MaximumNotesCharacters after trimming, are rejected
            // rather than truncated.
            string notes = text.Substring(line + 1).Trim(); if (notes.Length == 0 || notes.Length > MaximumNotesCharacters) return null;
            foreach (char c in notes)
            {
                // Rejects control characters other than CR, LF and tab, and rejects the Unicode
                // bidirectional embedding, override and isolate characters, which can reorder how
                // the text is displayed.
                if ((char.IsControl(c) && c != '\r' && c != '\n' && c != '\t') || (c >= '\u202A' && c <= '\u202E') || (c >= '\u2066' && c <= '\u2069')) return null;
            }
            return notes;
        }

        /// <summary>
        /// Fails fast when the declared length contradicts the signed size, then hands the stream
        /// to CopyAndVerify. CopyAndVerify writes the file, hashes it, reports cumulative byte
        /// counts to progress and removes the file on failure.
        /// </summary>
        public static void DownloadPackage(Uri uri, string destination, long expectedSize, string expectedSha256, Action<long> progress = null)
        {
            if (uri == null) throw new ArgumentNullException("uri"); HttpsUri.Parse(uri.AbsoluteUri, "package URL");
            try
            {
                using (HttpWebResponse response = Open(uri, "application/zip, application/octet-stream", false))
                {
                    // When Content-Length is absent (-1), the size check falls to VerifyStream,
                    // which counts the bytes actually received.
                    if (response.ContentLength >= 0 && response.ContentLength != expectedSize) throw new UpdaterException(UpdaterError.PackageIntegrity, "The update package Content-Length does not match its signed size.");
                    string encoding = response.Headers[HttpResponseHeader.ContentEncoding]; if (!string.IsNullOrWhiteSpace(encoding) && !string.Equals(encoding.Trim(), "identity", StringComparison.OrdinalIgnoreCase)) throw new UpdaterException(UpdaterError.PackageIntegrity, "Encoded update responses are not accepted.");
                    using (Stream input = response.GetResponseStream()) PackageIntegrity.CopyAndVerify(input, destination, expectedSize, expectedSha256, progress);
                }
            }
            catch (UpdaterException) { throw; }
            catch (Exception error) { throw new UpdaterException(UpdaterError.Network, "The update package could not be downloaded.", error); }
        }

        /// <summary>
        /// Each hop is a fresh GET with keep-alive off. On success the open 200 response is
        /// returned, and every other response is closed before throwing.
        /// </summary>
        private static HttpWebResponse Open(Uri initial, string accept, bool manifestRequest, int timeout = 20000, bool followRedirects = true)
        {
            Uri current = initial;
            // This sets the process-wide ServicePointManager protocol, so it also applies to other
            // WebRequest users in the same process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            for (int redirect = 0; redirect <= MaximumRedirects; redirect++)
            {
                HttpsUri.Parse(current.AbsoluteUri, "download URL");
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(current);
                // Redirects are handled in the loop so that every Location target passes
                // HttpsUri.Parse before it is requested.
                request.Method = "GET"; request.AllowAutoRedirect = false; request.AutomaticDecompression = DecompressionMethods.None;
                // Redirect-following calls get a 30-second read/write timeout; the notes call
                // reuses its short connect timeout for reads too.
                request.Accept = accept; request.UserAgent = "HEX-Tuner-Updater/1"; request.Timeout = timeout; request.ReadWriteTimeout = followRedirects ? 30000 : timeout; request.KeepAlive = false;
                request.Headers[HttpRequestHeader.AcceptEncoding] = "identity";
                HttpWebResponse response;
                try { response = (HttpWebResponse)request.GetResponse(); }
                catch (WebException error)
                {
                    HttpWebResponse http = error.Response as HttpWebResponse;
                    // A 404 on the manifest becomes ManifestUnavailable, so callers can tell "not
                    // published" apart from a general network failure.
                    if (manifestRequest && http != null && http.StatusCode == HttpStatusCode.NotFound) { http.Close(); throw new UpdaterException(UpdaterError.ManifestUnavailable, "The update manifest is not published.", error); }
                    // Closing the error response releases its connection before the exception is
                    // thrown.
                    if (error.Response != null) error.Response.Close();
                    throw new UpdaterException(UpdaterError.Network, "HTTPS request failed.", error);
                }
                int code = (int)response.StatusCode;
                if (code == 301 || code == 302 || code == 303 || code == 307 || code == 308)
                {
                    // The response is closed before the next hop; Location may be relative and is
                    // resolved against the current URL below.
                    string location = response.Headers[HttpResponseHeader.Location]; response.Close();
                    // Fails when redirects are disabled, when the sixth response is still a
                    // redirect, or when Location is missing.
                    if (!followRedirects || redirect == MaximumRedirects || string.IsNullOrWhiteSpace(location)) throw new UpdaterException(UpdaterError.Network, "Too many or malformed HTTPS redirects.");
                    Uri redirected; if (!Uri.TryCreate(current, location, out redirected)) throw new UpdaterException(UpdaterError.Network, "The update redirect is invalid.");
                    current = HttpsUri.Parse(redirected.AbsoluteUri, "redirect URL"); continue;
                }
                // Any status other than 200 is rejected, including other 2xx codes such as 204 or
                // 206.
                if (code != 200) { response.Close(); throw new UpdaterException(UpdaterError.Network, "Update server returned HTTP " + code.ToString(System.Globalization.CultureInfo.InvariantCulture) + "."); }
                return response;
            }
            throw new UpdaterException(UpdaterError.Network, "Too many HTTPS redirects.");
        }

        /// <summary>
        /// Buffers the whole body in memory in 16 KiB reads. A body of exactly maximumBytes is
        /// accepted. With a limit of 12288, reads of 8192 and 4096 succeed, and one more byte
        /// throws before anything further is written.
        /// </summary>
        private static byte[] ReadLimited(Stream input, int maximumBytes)
        {
            using (MemoryStream output = new MemoryStream())
            {
                byte[] buffer = new byte[16384];
                while (true)
                {
                    int count = input.Read(buffer, 0, buffer.Length); if (count == 0) break;
                    if (output.Length + count > maximumBytes) throw new UpdaterException(UpdaterError.Network, "The update manifest is oversized.");
                    output.Write(buffer, 0, count);
                }
                return output.ToArray();
            }
        }
    }
}
