/*
 * Provides the tests with temporary folders, output capture, a release signer, zip packages, a
 * local HTTPS server and an install root built through the updater's own commands. InstallRoot
 * ties these together: it writes the signer's public key, stages a payload and the built bootstrap
 * programs, and runs preflight-baseline and install-baseline through Program.Main. Run.Capture
 * reads the output of those calls from file descriptor 1. ReleaseSigner, Package and
 * TestHttpsServer.Publish together produce the signed manifest, the package and the notes a test
 * serves over HTTPS. The server clears the process-wide certificate callback it set when it is
 * disposed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using HexTuner.Updater;
using Xunit;

// Console output, the process-wide certificate callback and the file-share emulation are shared
// state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HexTuner.Tests
{
    internal sealed class TempFolder : IDisposable
    {
        public TempFolder()
        {
            // The N format gives 32 hex digits without hyphens, so every instance gets its own
            // folder.
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "hextuner-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
        }

        public string Path { get; }

        /// <summary>
        /// Relative names such as versions/1.0.0 keep their forward slashes and are joined onto the
        /// folder as they are.
        /// </summary>
        public string this[string relative] => System.IO.Path.Combine(Path, relative);

        public void Dispose()
        {
            // Failures while deleting are swallowed so that cleanup cannot replace the test's own
            // result.
            try { Directory.Delete(Path, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    internal sealed class Outcome
    {
        public int Code;
        public string Output;
        /// <summary>
        /// Splits on LF, drops empty entries and strips a trailing CR, so A CRLF CRLF B gives the
        /// two lines A and B.
        /// </summary>
        public string[] Lines => Output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(line => line.TrimEnd('\r')).ToArray();
    }

    internal static class Run
    {
        /// <summary>
        /// These are libc calls, so Capture works only where libc can be loaded.
        /// </summary>
        [DllImport("libc", SetLastError = true)] private static extern int pipe(int[] descriptors);
        [DllImport("libc", SetLastError = true)] private static extern int dup(int descriptor);
        [DllImport("libc", SetLastError = true)] private static extern int dup2(int descriptor, int target);
        [DllImport("libc", SetLastError = true)] private static extern int close(int descriptor);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr read(int descriptor, byte[] buffer, IntPtr count);

        /// <summary>
        /// The updater's Main sets Console.OutputEncoding, which makes Mono rebuild Console.Out on
        /// file descriptor 1, so standard output is captured at that descriptor.
        /// </summary>
        public static Outcome Capture(Func<int> main)
        {
            int[] ends = new int[2];
            // ends[0] is the read end of the pipe and ends[1] the write end.
            Assert.Equal(0, pipe(ends));
            MemoryStream buffer = new MemoryStream();
            // The pipe is drained at the same time as Main runs, so a filled pipe buffer cannot
            // block Main. read returns 0 once no write end is left open.
            Thread reader = new Thread(() =>
            {
                byte[] chunk = new byte[4096];
                long count;
                while ((count = (long)read(ends[0], chunk, (IntPtr)chunk.Length)) > 0) buffer.Write(chunk, 0, (int)count);
                close(ends[0]);
            });
            reader.Start();
            // Text already buffered before the redirection must not end up in the captured output.
            Console.Out.Flush();
            // Descriptor 1 is saved and then pointed at the pipe. The separate write descriptor is
            // closed so that, after descriptor 1 is restored, no writer remains and the reader
            // sees end of file.
            int saved = dup(1);
            dup2(ends[1], 1);
            close(ends[1]);
            int code;
            try
            {
                code = main();
            }
            finally
            {
                // The restore runs even if Main throws. Join waits until the reader has seen end
                // of file, so the buffer holds all of the output.
                Console.Out.Flush();
                dup2(saved, 1);
                close(saved);
                reader.Join();
            }
            return new Outcome { Code = code, Output = Encoding.UTF8.GetString(buffer.ToArray()) };
        }

        public static Outcome Updater(params string[] args)
        {
            return Capture(() => HexTuner.Updater.Program.Main(args));
        }

        /// <summary>A built program of this repository, started as its callers start it.</summary>
        public static Outcome Process(string executable, string arguments)
        {
            // No shell is used, so the executable is started directly and its standard output can
            // be redirected.
            ProcessStartInfo start = new ProcessStartInfo(executable, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            return Process(start);
        }

        public static Outcome Process(ProcessStartInfo start)
        {
            using (System.Diagnostics.Process process = System.Diagnostics.Process.Start(start))
            {
                // Standard output is read to the end before waiting, so a child that fills the
                // pipe cannot stall. The child gets 120000 ms, which is two minutes.
                string output = start.RedirectStandardOutput ? process.StandardOutput.ReadToEnd() : "";
                Assert.True(process.WaitForExit(120000), "the process did not exit");
                return new Outcome { Code = process.ExitCode, Output = output };
            }
        }

        public static string Built(string fileName)
        {
            // Built programs sit next to the test assembly.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
        }
    }

    /// <summary>
    /// A release-signing key made for one test, and the HTU1 envelopes signed with it.
    /// </summary>
    internal sealed class ReleaseSigner : IDisposable
    {
        public const string Channel = "stable-win7";
        /// <summary>
        /// Each signer makes its own 2048-bit key.
        /// </summary>
        private readonly RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048);

        public void WriteKey(string path)
        {
            // Only the public modulus and exponent are exported. The kid, iss and aud values match
            // the ones Claims writes, which a verified manifest must carry.
            RSAParameters parameters = rsa.ExportParameters(false);
            File.WriteAllText(path, "{\"kid\":\"test-key\",\"iss\":\"https://updates.test\",\"aud\":\"hex-tuner-tests\",\"n\":\""
                + Base64Url(parameters.Modulus) + "\",\"e\":\"" + Base64Url(parameters.Exponent) + "\"}");
        }

        public static string Base64Url(byte[] bytes)
        {
            // Padding is trimmed, + becomes - and / becomes _. For example, the bytes FB FF encode
            // as +/8= and come out as -_8.
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>The claims of a full htu1-sha256-v1 release of the package.</summary>
        public static Dictionary<string, object> Claims(string version, Package package, string baseUrl)
        {
            // The numbers are long and mandatory is a bool, so JsonValue writes them bare while
            // every other value is written as a JSON string.
            return new Dictionary<string, object>
            {
                { "iss", "https://updates.test" }, { "aud", "hex-tuner-tests" }, { "kid", "test-key" },
                { "version", version }, { "channel", Channel }, { "minimum_version", "1.0.0" },
                { "published_at", 1767225600L }, { "url", baseUrl + "/packages/" + version + ".zip" },
                { "size", (long)package.Bytes.Length }, { "sha256", package.Sha256 },
                { "package_signature_policy", "htu1-sha256-v1" }, { "entrypoint", "HEX-Tuner.exe" },
                { "extracted_size", package.ExtractedSize }, { "file_count", (long)package.FileCount },
                { "mandatory", false }, { "rollout_percent", 100L }, { "release_notes_url", baseUrl + "/notes/" + version + ".txt" }
            };
        }

        public string Sign(Dictionary<string, object> claims)
        {
            // The envelope is HTU1, a dot, the base64url JSON, a dot and the base64url signature.
            // The signature is RSA PKCS#1 v1.5 over the SHA-256 of the ASCII signing input.
            string json = "{" + string.Join(",", claims.Select(claim => JsonText.Quote(claim.Key) + ":" + JsonValue(claim.Value))) + "}";
            string signingInput = "HTU1." + Base64Url(Encoding.UTF8.GetBytes(json));
            using (SHA256 sha = SHA256.Create())
            {
                byte[] signature = rsa.SignHash(sha.ComputeHash(Encoding.ASCII.GetBytes(signingInput)), CryptoConfig.MapNameToOID("SHA256"));
                return signingInput + "." + Base64Url(signature);
            }
        }

        private static string JsonValue(object value)
        {
            if (value is string) return JsonText.Quote((string)value);
            if (value is bool) return (bool)value ? "true" : "false";
            // Any value that is neither a string nor a bool, here a long, is written in the
            // invariant culture so that no separators or other local digit forms appear.
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public void Dispose()
        {
            rsa.Dispose();
        }
    }

    internal sealed class Package
    {
        public byte[] Bytes;
        public string Sha256;
        public long ExtractedSize;
        public int FileCount;

        public static Dictionary<string, string> Payload(string version)
        {
            // The payload holds the entry point and one file in a subfolder, so staging and
            // packaging both have to create a folder.
            return new Dictionary<string, string> { { "HEX-Tuner.exe", "stand-in application " + version }, { "data/version.txt", version } };
        }

        public static Package Zip(Dictionary<string, string> files, Action<ZipArchive> extra = null)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                // leaveOpen keeps the stream usable after the archive is disposed. The archive
                // must be disposed before ToArray so that its central directory is written.
                using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
                {
                    foreach (KeyValuePair<string, string> file in files)
                    {
                        using (StreamWriter writer = new StreamWriter(archive.CreateEntry(file.Key).Open())) writer.Write(file.Value);
                    }
                    // Entries added by extra are left out of ExtractedSize and FileCount, which
                    // are computed from files alone.
                    extra?.Invoke(archive);
                }
                byte[] bytes = stream.ToArray();
                return new Package
                {
                    Bytes = bytes,
                    Sha256 = PreparedUpdateCache.Sha256(bytes),
                    ExtractedSize = files.Values.Sum(text => (long)Encoding.UTF8.GetByteCount(text)),
                    FileCount = files.Count
                };
            }
        }
    }

    /// <summary>
    /// An HTTPS server on 127.0.0.1 that the test starts itself, with a certificate made by
    /// openssl for this test run. Only that certificate is trusted while the server runs.
    /// </summary>
    internal sealed class TestHttpsServer : IDisposable
    {
        /// <summary>
        /// The certificate is made once and shared by every server in the test process.
        /// </summary>
        private static readonly Lazy<X509Certificate2> certificate = new Lazy<X509Certificate2>(CreateCertificate);
        /// <summary>
        /// Port 0 lets the system choose a free port, and BaseUrl reads the port actually bound.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly Dictionary<string, Tuple<string, byte[]>> routes = new Dictionary<string, Tuple<string, byte[]>>(StringComparer.Ordinal);

        public TestHttpsServer()
        {
            X509Certificate2 trusted = certificate.Value;
            // The callback is process-wide and trusts a server certificate only when its hash
            // equals that of the test certificate.
            ServicePointManager.ServerCertificateValidationCallback = (sender, presented, chain, errors) =>
                presented != null && presented.GetCertHashString() == trusted.GetCertHashString();
            listener.Start();
            BaseUrl = "https://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port.ToString(CultureInfo.InvariantCulture);
            // As a background thread, the accept loop does not keep the test process alive.
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public string BaseUrl { get; }
        public string ManifestUrl => BaseUrl + "/" + ReleaseSigner.Channel + "/manifest.htu";

        public void Serve(string path, string contentType, byte[] body)
        {
            // Respond runs on pool threads that read routes at the same time, so every access is
            // locked.
            lock (routes) routes[path] = Tuple.Create(contentType, body);
        }

        /// <summary>Serves the package, its notes and its signed manifest.</summary>
        public void Publish(ReleaseSigner signer, string version, Package package, Action<Dictionary<string, object>> edit = null)
        {
            Dictionary<string, object> claims = ReleaseSigner.Claims(version, package, BaseUrl);
            // The edit is applied before signing, so a changed claim still carries a valid
            // signature.
            edit?.Invoke(claims);
            Serve("/packages/" + version + ".zip", "application/zip", package.Bytes);
            Serve("/notes/" + version + ".txt", "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("VERSION " + version + "\nنسخهٔ " + version + ": faster tuning.\n"));
            Serve("/" + ReleaseSigner.Channel + "/manifest.htu", "text/plain", Encoding.UTF8.GetBytes(signer.Sign(claims) + "\n"));
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client;
                // Stop makes AcceptTcpClient throw, which ends the loop.
                try { client = listener.AcceptTcpClient(); }
                catch (SocketException) { return; }
                catch (ObjectDisposedException) { return; }
                ThreadPool.QueueUserWorkItem(_ => Respond(client));
            }
        }

        private void Respond(TcpClient client)
        {
            try
            {
                using (client)
                using (SslStream stream = new SslStream(client.GetStream()))
                {
                    // The server offers TLS 1.2 only, asks for no client certificate and skips the
                    // revocation check.
                    stream.AuthenticateAsServer(certificate.Value, false, SslProtocols.Tls12, false);
                    StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                    // For a request line such as GET /x HTTP/1.1, the second token is the path.
                    // The header lines are then skipped up to the blank line.
                    string path = reader.ReadLine().Split(' ')[1];
                    while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                    Tuple<string, byte[]> route;
                    lock (routes) routes.TryGetValue(path, out route);
                    byte[] body = route == null ? Encoding.ASCII.GetBytes("not found") : route.Item2;
                    // Content-Length together with Connection: close lets the client know where
                    // the body ends.
                    string head = (route == null ? "HTTP/1.1 404 Not Found" : "HTTP/1.1 200 OK") + "\r\nContent-Type: " + (route == null ? "text/plain" : route.Item1)
                        + "\r\nContent-Length: " + body.Length.ToString(CultureInfo.InvariantCulture) + "\r\nConnection: close\r\n\r\n";
                    byte[] headBytes = Encoding.ASCII.GetBytes(head);
                    stream.Write(headBytes, 0, headBytes.Length);
                    stream.Write(body, 0, body.Length);
                    stream.Flush();
                }
            }
            catch (IOException) { }
            catch (AuthenticationException) { }
        }

        private static X509Certificate2 CreateCertificate()
        {
            using (TempFolder folder = new TempFolder())
            {
                Openssl("req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=127.0.0.1 -keyout key.pem -out cert.pem", folder.Path);
                // The key and the certificate are packed into a password-protected PKCS#12 file,
                // which the constructor below loads.
                Openssl("pkcs12 -export -in cert.pem -inkey key.pem -out cert.pfx -passout pass:test -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1", folder.Path);
                return new X509Certificate2(folder["cert.pfx"], "test");
            }
        }

        private static void Openssl(string arguments, string directory)
        {
            ProcessStartInfo start = new ProcessStartInfo("openssl", arguments) { UseShellExecute = false, WorkingDirectory = directory, RedirectStandardError = true };
            using (System.Diagnostics.Process process = System.Diagnostics.Process.Start(start))
            {
                // Standard error is read before waiting, and its text goes into the assertion
                // message when the exit code is not 0.
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, "openssl " + arguments + ": " + error);
            }
        }

        public void Dispose()
        {
            listener.Stop();
            // Clearing the callback keeps later tests from inheriting trust in the test
            // certificate.
            ServicePointManager.ServerCertificateValidationCallback = null;
        }
    }

    /// <summary>
    /// An install root in a temp folder, set up the way Setup sets it up, with the updater
    /// commands run through Program.Main.
    /// </summary>
    internal sealed class InstallRoot : IDisposable
    {
        public readonly TempFolder Folder = new TempFolder();
        public readonly ReleaseSigner Signer = new ReleaseSigner();

        public InstallRoot()
        {
            Directory.CreateDirectory(Folder["keys"]);
            // The key is written outside the root, and Stage copies it into the staged bootstrap.
            Signer.WriteKey(KeyPath);
        }

        public string Root => Folder["root"];
        public string Cache => Folder["cache"];
        public string KeyPath => Folder["keys/hex-tuner-update-public-key.json"];
        public string Version(string version) => Path.Combine(Root, "versions", version);

        /// <summary>
        /// Setup's part: preflight, stage the payload and the bootstrap, then install-baseline.
        /// The bootstrap holds the real built programs, as the exit launcher starts them.
        /// </summary>
        public Outcome Setup(string version, Dictionary<string, string> payload = null)
        {
            // Staging must come first, because install-baseline installs from the staged folders.
            Stage(version, payload);
            return Run.Updater("install-baseline", "--root", Root, "--version", version);
        }

        /// <summary>Setup's part before install-baseline.</summary>
        public void Stage(string version, Dictionary<string, string> payload = null)
        {
            // The preflight must pass before anything is written under the root.
            Outcome preflight = Run.Updater("preflight-baseline", "--root", Root, "--version", version);
            Assert.True(preflight.Code == 0, preflight.Output);
            // The payload is written under versions/.setup-baseline/<version>, and the bootstrap
            // under .setup-bootstrap/<version>.
            Write(Path.Combine(Root, "versions", ".setup-baseline", version), payload ?? Package.Payload(version));
            string bootstrap = Path.Combine(Root, ".setup-bootstrap", version);
            Directory.CreateDirectory(bootstrap);
            // The staged bootstrap gets the three built programs and the public key.
            foreach (string program in new[] { "HexTuner.Bootstrap.exe", "HexTuner.Updater.exe", "HexTuner.UpdateExitLauncher.exe" })
                File.Copy(Run.Built(program), Path.Combine(bootstrap, program));
            File.Copy(KeyPath, Path.Combine(bootstrap, "hex-tuner-update-public-key.json"));
        }

        public static void Write(string directory, Dictionary<string, string> files)
        {
            foreach (KeyValuePair<string, string> file in files)
            {
                // Forward slashes in file names become the platform separator before the folders
                // are created.
                string path = Path.Combine(directory, file.Key.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, file.Value);
            }
        }

        public string[] Options(params string[] extra)
        {
            // These are the options that most updater commands share: root, channel and public
            // key.
            return new[] { "--root", Root, "--channel", ReleaseSigner.Channel, "--public-key", KeyPath }.Concat(extra).ToArray();
        }

        public Outcome Updater(string command, params string[] options)
        {
            return Run.Updater(new[] { command }.Concat(options).ToArray());
        }

        public string Current => File.ReadAllText(Path.Combine(Root, "current.json"));

        public void Dispose()
        {
            // The signer's key is released first, then the temporary folder is deleted.
            Signer.Dispose();
            Folder.Dispose();
        }
    }
}
