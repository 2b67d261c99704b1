using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace HexTuner.Updater
{
    /// <summary>
    /// The per-user cache that prepare fills without elevation and that verify-prepared,
    /// install-prepared and the retention commands read. Under the root: cache.lock, work/ with
    /// one 32-hex folder per operation, packages/ with one "package sha256-envelope sha256" folder
    /// per update holding package.zip and manifest.htu, and the ready.json pointer.
    /// </summary>
    internal sealed class PreparedUpdateCache
    {
        /// <summary>
        /// Both limits are in bytes and are checked against the file length before anything is
        /// read.
        /// </summary>
        private const int MaximumEnvelopeBytes = 128 * 1024;
        private const int MaximumReadyBytes = 4 * 1024;
        private readonly string root;
        private readonly string lockPath;
        private readonly string work;
        private readonly string packages;
        private readonly string readyPath;

        public PreparedUpdateCache(string cacheRoot)
        {
            if (String.IsNullOrWhiteSpace(cacheRoot))
            {
                throw new UpdaterException(UpdaterError.Configuration, "A prepared-update cache path is required.");
            }
            // The path is made absolute so that PublishOperation can compare a work folder's
            // parent with the work field.
            root = Path.GetFullPath(cacheRoot);
            lockPath = Path.Combine(root, "cache.lock");
            work = Path.Combine(root, "work");
            packages = Path.Combine(root, "packages");
            readyPath = Path.Combine(root, "ready.json");
        }

        /// <summary>
        /// The same per-user path that UpdateExitLauncherProgram.CanonicalPreparedCachePath pins.
        /// </summary>
        public static string UserCacheRoot
        {
            get
            {
                string localData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (String.IsNullOrWhiteSpace(localData))
                {
                    throw new UpdaterException(UpdaterError.Configuration, "The local application-data directory is unavailable.");
                }
                return Path.GetFullPath(Path.Combine(localData, "JalneRo", "HEX Tuner", "Update Cache", "v1"));
            }
        }

        public void Initialize()
        {
            // Root comes first because the other two sit inside it. CreateDirectory leaves an
            // existing folder alone, and the reparse check then runs either way.
            foreach (string directory in new string[] { root, work, packages })
            {
                Directory.CreateDirectory(directory);
                RequirePlainDirectory(directory);
            }
        }

        /// <summary>
        /// Creates nothing: the elevated install only reads a cache that prepare already built.
        /// </summary>
        public void OpenReadOnly()
        {
            foreach (string directory in new string[] { root, work, packages })
            {
                RequirePlainDirectory(directory);
            }
            // The lock file must already exist, because a read-only open never creates it.
            RequirePlainFile(lockPath, "prepared-update cache lock");
        }

        public PreparedCacheLock AcquireLock()
        {
            RequirePlainDirectory(root);
            // The lock is created on first use. An existing one must not be a link.
            if (File.Exists(lockPath))
            {
                RequirePlainFile(lockPath, "prepared-update cache lock");
            }
            return new PreparedCacheLock(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite);
        }

        public PreparedCacheLock AcquireReadOnlyLock()
        {
            RequirePlainFile(lockPath, "prepared-update cache lock");
            // FileShare.None refuses even other readers while this read-only handle is open.
            return new PreparedCacheLock(lockPath, FileMode.Open, FileAccess.Read);
        }

        public string CreateOperationDirectory()
        {
            RequirePlainDirectory(work);
            // The "N" format gives 32 lowercase hex digits, the shape CleanupOwnedWork looks for.
            string operation = Path.Combine(work, Guid.NewGuid().ToString("N"));
            if (Directory.Exists(operation) || File.Exists(operation))
            {
                throw new UpdaterException(UpdaterError.InstallState, "The prepared-update work path already exists.");
            }
            Directory.CreateDirectory(operation);
            RequirePlainDirectory(operation);
            return operation;
        }

        /// <summary>
        /// Removes the operation folders an earlier run left behind, and nothing else.
        /// </summary>
        public void CleanupOwnedWork()
        {
            RequirePlainDirectory(work);
            foreach (string directory in Directory.GetDirectories(work))
            {
                // \A and \z anchor the whole name, so a trailing newline or any other folder name
                // is left in place.
                if (Regex.IsMatch(Path.GetFileName(directory), "\\A[0-9a-f]{32}\\z", RegexOptions.CultureInvariant))
                {
                    SafeZipExtractor.SafeDeleteOwnedTree(directory);
                }
            }
        }

        public string GetPackageDirectory(string packageSha256, string envelopeSha256)
        {
            // Both digests are checked before they reach the path, so no separator or ".." can
            // enter it. The folder name is 64 + 1 + 64 = 129 characters.
            if (!HexEncoding.IsLowerSha256(packageSha256) || !HexEncoding.IsLowerSha256(envelopeSha256))
            {
                throw new UpdaterException(UpdaterError.PackageIntegrity, "The prepared update identity is invalid.");
            }
            return Path.Combine(packages, packageSha256 + "-" + envelopeSha256);
        }

        public string GetPackagePath(PreparedUpdatePointer pointer)
        {
            return Path.Combine(GetPackageDirectory(pointer.PackageSha256, pointer.EnvelopeSha256), "package.zip");
        }

        public string ReadEnvelope(PreparedUpdatePointer pointer)
        {
            string path = Path.Combine(GetPackageDirectory(pointer.PackageSha256, pointer.EnvelopeSha256), "manifest.htu");
            // This check sits outside the try, so a missing or linked file stays an InstallState
            // error rather than PackageIntegrity.
            RequirePlainFile(path, "prepared update manifest");
            try
            {
                if (new FileInfo(path).Length > MaximumEnvelopeBytes)
                {
                    throw new FormatException("The prepared update manifest is oversized.");
                }
                byte[] bytes = File.ReadAllBytes(path);
                // The folder is named by the digest of these bytes, so a changed envelope is
                // refused here.
                if (!HexEncoding.FixedTimeEquals(Sha256(bytes), pointer.EnvelopeSha256))
                {
                    throw new FormatException("The prepared update manifest does not match its digest.");
                }
                // The decoder throws on invalid UTF-8, and the catch below reports that as
                // PackageIntegrity.
                return new UTF8Encoding(false, true).GetString(bytes);
            }
            catch (Exception exception)
            {
                throw new UpdaterException(UpdaterError.PackageIntegrity, "The prepared update manifest is invalid.", exception);
            }
        }

        /// <summary>
        /// Moves a finished work folder holding exactly package.zip and manifest.htu into place.
        /// </summary>
        public void PublishOperation(string operation, string packageSha256, string envelopeSha256)
        {
            string target = GetPackageDirectory(packageSha256, envelopeSha256);
            string source = Path.GetFullPath(operation);
            // The folder's parent must be exactly the work folder, compared case-insensitively as
            // on Windows. It must hold no subfolders and exactly two files, and the next two
            // checks fix their names.
            if (!String.Equals(Path.GetDirectoryName(source), work, StringComparison.OrdinalIgnoreCase) || Directory.GetDirectories(source).Length != 0 || Directory.GetFiles(source).Length != 2)
            {
                throw new UpdaterException(UpdaterError.InstallState, "The prepared-update work folder is not publishable.");
            }
            RequirePlainFile(Path.Combine(source, "package.zip"), "prepared update package");
            RequirePlainFile(Path.Combine(source, "manifest.htu"), "prepared update manifest");
            RequirePlainDirectory(packages);
            // An identity already present is refused, never merged or overwritten.
            if (Directory.Exists(target) || File.Exists(target))
            {
                throw new UpdaterException(UpdaterError.InstallState, "The prepared update already exists in the cache.");
            }
            Directory.Move(source, target);
        }

        public void DiscardPackage(string packageSha256, string envelopeSha256)
        {
            SafeZipExtractor.SafeDeleteOwnedTree(GetPackageDirectory(packageSha256, envelopeSha256));
        }

        public void WriteReady(UpdateManifest manifest, string envelopeSha256)
        {
            // The members written here must match the five names that ReadReady allows.
            string json = "{\"schema_version\":1,\"version\":" + JsonText.Quote(manifest.Version)
                + ",\"package_sha256\":" + JsonText.Quote(manifest.Sha256)
                + ",\"envelope_sha256\":" + JsonText.Quote(envelopeSha256)
                + ",\"prepared_at\":" + DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture)
                + "}\n";
            // The pointer is written to a temporary file and renamed, so readers see either no
            // pointer or a complete one.
            string temporary = Path.Combine(root, ".ready.json." + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                WriteNewFile(temporary, new UTF8Encoding(false).GetBytes(json));
                // File.Replace needs an existing destination, which is why the first write uses
                // Move.
                if (File.Exists(readyPath))
                {
                    RequirePlainFile(readyPath, "prepared update pointer");
                    File.Replace(temporary, readyPath, null, true);
                }
                else
                {
                    File.Move(temporary, readyPath);
                }
            }
            finally
            {
                // After a successful rename the temporary is gone. It only remains when a step
                // above threw.
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }
        }

        public PreparedUpdatePointer ReadReady()
        {
            RequirePlainFile(readyPath, "prepared update pointer");
            try
            {
                if (new FileInfo(readyPath).Length > MaximumReadyBytes)
                {
                    throw new FormatException("The prepared update pointer is oversized.");
                }
                // The strict decoder throws on invalid UTF-8. The same limit is applied again as a
                // character count.
                FlatJsonObject document = FlatJsonObject.Parse(File.ReadAllText(readyPath, new UTF8Encoding(false, true)), MaximumReadyBytes);
                // Extra members are refused first. All five are then required, because the Require
                // calls throw when a member is absent.
                document.RequireOnly("schema_version", "version", "package_sha256", "envelope_sha256", "prepared_at");
                PreparedUpdatePointer pointer = new PreparedUpdatePointer
                {
                    Version = document.RequireString("version", 96),
                    PackageSha256 = document.RequireString("package_sha256", 64),
                    EnvelopeSha256 = document.RequireString("envelope_sha256", 64),
                    PreparedAt = document.RequireInteger("prepared_at")
                };
                SemanticVersion version;
                if (document.RequireInteger("schema_version") != 1 || !SemanticVersion.TryParse(pointer.Version, out version)
                    || !HexEncoding.IsLowerSha256(pointer.PackageSha256) || !HexEncoding.IsLowerSha256(pointer.EnvelopeSha256)
                    || pointer.PreparedAt < 1L || pointer.PreparedAt > 253402300799L)
                {
                    throw new FormatException("The prepared update pointer is invalid.");
                }
                return pointer;
            }
            catch (Exception exception)
            {
                throw new UpdaterException(UpdaterError.PackageIntegrity, "The prepared update pointer is invalid.", exception);
            }
        }

        public void ClearReady()
        {
            // A directory at the pointer path is refused, never deleted.
            if (Directory.Exists(readyPath))
            {
                throw new UpdaterException(UpdaterError.InstallState, "The prepared update pointer is not a file.");
            }
            if (File.Exists(readyPath))
            {
                RequirePlainFile(readyPath, "prepared update pointer");
                File.Delete(readyPath);
            }
        }

        public static string Sha256(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return HexEncoding.Lower(sha.ComputeHash(bytes));
            }
        }

        /// <summary>
        /// Creates the file, never overwriting one, and flushes it to disk before returning.
        /// </summary>
        public static void WriteNewFile(string path, byte[] bytes)
        {
            // CreateNew throws if the path exists. WriteThrough together with Flush(true) pushes
            // the bytes past the OS cache.
            using (FileStream stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
        }

        public static void RequirePlainFile(string path, string description)
        {
            string full = Path.GetFullPath(path);
            // A link or junction at the path itself is refused.
            if (!File.Exists(full) || (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0)
            {
                throw new UpdaterException(UpdaterError.InstallState, "The " + description + " is missing or is a reparse point.");
            }
        }

        private static void RequirePlainDirectory(string path)
        {
            // File.GetAttributes also reads directory attributes.
            if (!Directory.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            {
                throw new UpdaterException(UpdaterError.InstallState, "The prepared-update cache folder " + path + " is missing or is a reparse point.");
            }
        }
    }

    internal sealed class PreparedUpdatePointer
    {
        public string Version { get; set; }
        public string PackageSha256 { get; set; }
        public string EnvelopeSha256 { get; set; }
        public long PreparedAt { get; set; }
    }

    internal sealed class PreparedCacheLock : IDisposable
    {
        private readonly FileStream stream;

        public PreparedCacheLock(string path, FileMode mode, FileAccess access)
        {
            // FileShare.None keeps every other opener out until Dispose. The lock file itself
            // stays on disk.
            try { stream = new FileStream(path, mode, access, FileShare.None); }
            catch (Exception exception) { throw new UpdaterException(UpdaterError.InstallState, "Another prepared-update operation is running.", exception); }
        }

        /// <summary>
        /// Dispose releases the exclusive handle. The file stays for the next opener.
        /// </summary>
        public void Dispose() { stream.Dispose(); }
    }
}
