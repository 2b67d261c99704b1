/*
 * Validates an update ZIP, extracts it into a staging directory that it creates itself, and checks
 * the staged entry point's Authenticode signer against a certificate hash pinned in a manifest. It
 * also defines the result and state types that report installation outcomes, and a file lock that
 * serializes updater operations. Extract validates everything in Preflight before any byte is
 * written, then creates directories and copies files under an exact-size check. Any failure hands
 * the stage to SafeDeleteOwnedTree, which deletes it without following reparse points.
 * AuthenticodeGate.Verify expects the manifest's entry point to already exist inside the stage,
 * and then calls an IAuthenticodeVerifier such as WindowsAuthenticodeVerifier. That verifier runs
 * WinVerifyTrust and then hashes the signer certificate's DER bytes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace HexTuner.Updater
{
    /// <summary>
    /// Splits the work so that no file is written until every entry has passed validation. Failures
    /// inside Extract's try block trigger removal of the stage the method created.
    /// </summary>
    internal static class SafeZipExtractor
    {
        /// <summary>
        /// Upper bound on the total entry count, directory entries included, which Preflight checks
        /// first. An archive with 4097 entries is refused before any path work is done.
        /// </summary>
        public const int MaximumEntries = 4096;
        /// <summary>
        /// Cap of 1,073,741,824 bytes on the sum of the declared uncompressed lengths of file
        /// entries. Directory entries must have length zero, so they add nothing to the sum.
        /// </summary>
        public const long MaximumExtractedBytes = 1024L * 1024L * 1024L;

        /// <summary>
        /// The signed size and count are optional, and when one is null Preflight skips that
        /// comparison. The stage must not exist yet, so everything under it belongs to this call
        /// and the cleanup may remove the whole tree.
        /// </summary>
        public static void Extract(string zipPath, string stagingDirectory, long? signedExtractedSize, int? signedFileCount)
        {
            string stage = Path.GetFullPath(stagingDirectory);
            // Both files and directories are refused at this path. The throw sits before the try,
            // so the cleanup never touches content that existed before this call.
            if (Directory.Exists(stage) || File.Exists(stage))
            {
                throw new UpdaterException(UpdaterError.InstallState, "The version staging path already exists.");
            }
            Directory.CreateDirectory(stage);
            try
            {
                // Checked right after creation. If the path is a reparse point, writes could land
                // elsewhere, so extraction stops. SafeDeleteOwnedTree then removes only the link
                // itself, without recursing into it.
                if ((File.GetAttributes(stage) & FileAttributes.ReparsePoint) != 0)
                {
                    throw new UpdaterException(UpdaterError.UnsafeArchive, "The staging directory cannot be a reparse point.");
                }
                // The ZIP is opened read-only and shared only for reading, so no other writer can
                // change it mid-extraction. Passing leaveOpen false means disposing the archive
                // also closes the stream.
                using (FileStream source = new FileStream(Path.GetFullPath(zipPath), FileMode.Open, FileAccess.Read, FileShare.Read))
                using (ZipArchive archive = new ZipArchive(source, ZipArchiveMode.Read, false))
                {
                    // All validation happens here first. If any entry is rejected, only the empty
                    // stage exists, and the catch below removes it.
                    List<EntryPlan> plans = Preflight(archive, stage, signedExtractedSize, signedFileCount);
                    for (int directoryIndex = 0; directoryIndex < plans.Count; directoryIndex++)
                    {
                        if (plans[directoryIndex].IsDirectory)
                        {
                            // Create empty directories up front so they are present even when no
                            // files are written beneath them.
                            Directory.CreateDirectory(plans[directoryIndex].FullPath);
                        }
                    }
                    // The second pass writes the files. Each file's parent is created here because
                    // an archive may list files without separate entries for their directories.
                    for (int index = 0; index < plans.Count; index++)
                    {
                        EntryPlan plan = plans[index];
                        if (plan.IsDirectory)
                        {
                            continue;
                        }
                        string parent = Path.GetDirectoryName(plan.FullPath);
                        Directory.CreateDirectory(parent);
                        // CreateNew fails if the target already exists, which backs up the
                        // duplicate check in Preflight. FileShare.None keeps other processes from
                        // touching the file while it is written.
                        using (Stream input = plan.Entry.Open())
                        using (FileStream output = new FileStream(plan.FullPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.SequentialScan))
                        {
                            // Entry.Length is the declared uncompressed size that Preflight
                            // summed. CopyExact holds the actual stream to exactly that many
                            // bytes.
                            CopyExact(input, output, plan.Entry.Length);
                            // Flush(true) pushes the data through to disk before the handle
                            // closes, so a returned Extract leaves durable file contents.
                            output.Flush(true);
                        }
                    }
                }
            }
            catch (UpdaterException)
            {
                SafeDeleteOwnedTree(stage);
                throw;
            }
            catch (Exception exception)
            {
                SafeDeleteOwnedTree(stage);
                throw new UpdaterException(UpdaterError.UnsafeArchive, "The update ZIP is invalid or unsafe.", exception);
            }
        }

        /// <summary>
        /// One entry that has passed validation. RelativePath uses the platform separator and
        /// matches the key stored in Preflight's seen map. FullPath is the absolute target inside
        /// the stage.
        /// </summary>
        private sealed class EntryPlan
        {
            public ZipArchiveEntry Entry;
            public string RelativePath;
            public string FullPath;
            public bool IsDirectory;
        }

        /// <summary>
        /// Returns one plan per entry, in archive order, or throws at the first violation. The
        /// signed count and size are compared only after all entries have been walked, because both
        /// are totals.
        /// </summary>
        private static List<EntryPlan> Preflight(ZipArchive archive, string stage, long? signedExtractedSize, int? signedFileCount)
        {
            if (archive.Entries.Count < 1 || archive.Entries.Count > MaximumEntries)
            {
                throw new UpdaterException(UpdaterError.UnsafeArchive, "The update ZIP has an invalid number of entries.");
            }
            // This preallocation and every per-entry read below are both bounded by
            // archive.Entries.Count, itself constant at <= MaximumEntries immediately above.
            List<EntryPlan> plans = new List<EntryPlan>(archive.Entries.Count);
            // The keys are relative paths compared case-insensitively, so "Bin/App.dll" and
            // "bin/app.dll" collide just as they would on a Windows file system. Each value
            // records whether the entry was a directory, which the parent check below uses.
            Dictionary<string, bool> seen = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            long total = 0;
            int filesInArchive = 0;
            // The trailing separator stops a sibling path such as "C:\stageX\f" from passing a
            // prefix test against "C:\stage".
            string destinationPrefix = EnsureTrailingSeparator(stage);

            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                string rawName = entry.FullName;
                // A trailing "/" marks a directory entry. Only the forward slash is checked
                // because ValidateRelativePath refuses backslashes outright.
                bool directory = rawName != null && rawName.EndsWith("/", StringComparison.Ordinal);
                ValidateEntryType(entry, directory);
                string relative = ValidateRelativePath(rawName, directory);
                // GetFullPath normalizes the combined path. The prefix test that follows is the
                // final containment check on that result.
                string full = Path.GetFullPath(Path.Combine(stage, relative));
                if (!full.StartsWith(destinationPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    throw new UpdaterException(UpdaterError.UnsafeArchive, "A ZIP entry escapes the version staging directory.");
                }
                // A directory entry "lib/" and a file entry "lib" both normalize to "lib", so this
                // check rejects the pair as a collision.
                if (seen.ContainsKey(relative))
                {
                    throw new UpdaterException(UpdaterError.UnsafeArchive, "The update ZIP contains duplicate or case-colliding paths.");
                }
                seen.Add(relative, directory);
                if (directory)
                {
                    if (entry.Length != 0)
                    {
                        throw new UpdaterException(UpdaterError.UnsafeArchive, "A directory ZIP entry contains data.");
                    }
                }
                else
                {
                    filesInArchive++;
                    // This form avoids overflow: instead of testing total + Length > Max, which
                    // could wrap around a long, it compares total with Max - Length. For example,
                    // with total at 900 MiB and a 200 MiB entry, 900 > 1024 - 200 = 824, so the
                    // entry is rejected. Negative lengths are refused first.
                    if (entry.Length < 0 || total > MaximumExtractedBytes - entry.Length)
                    {
                        throw new UpdaterException(UpdaterError.UnsafeArchive, "The update ZIP exceeds the extracted-size limit.");
                    }
                    total += entry.Length;
                }
                plans.Add(new EntryPlan { Entry = entry, RelativePath = relative, FullPath = full, IsDirectory = directory });
            }

            // Reject any file entry that is also used as a parent directory of another entry.
            foreach (EntryPlan plan in plans)
            {
                // Walks every ancestor of each entry; for "a\b\c.txt" it checks "a\b" and then
                // "a". An ancestor recorded as a file would collide with the directory that
                // extraction must create. Ancestors with no entry of their own are not in the map
                // and pass.
                string parent = Path.GetDirectoryName(plan.RelativePath);
                bool parentIsDirectory;
                while (!string.IsNullOrEmpty(parent))
                {
                    if (seen.TryGetValue(parent, out parentIsDirectory) && !parentIsDirectory)
                    {
                        throw new UpdaterException(UpdaterError.UnsafeArchive, "A ZIP file is also used as a parent directory.");
                    }
                    parent = Path.GetDirectoryName(parent);
                }
            }
            // Only file entries are counted here, so an archive holding nothing but directories is
            // refused.
            if (filesInArchive < 1)
            {
                throw new UpdaterException(UpdaterError.UnsafeArchive, "The update ZIP contains no files.");
            }
            // Compared only when the manifest provides a value. The total is the sum of declared
            // lengths, which CopyExact later enforces entry by entry.
            if (signedFileCount.HasValue && filesInArchive != signedFileCount.Value)
            {
                throw new UpdaterException(UpdaterError.UnsafeArchive, "The extracted file count does not match the signed manifest.");
            }
            if (signedExtractedSize.HasValue && total != signedExtractedSize.Value)
            {
                throw new UpdaterException(UpdaterError.UnsafeArchive, "The extracted size does not match the signed manifest.");
            }
            return plans;
        }

        /// <summary>
        /// The high 16 bits of ExternalAttributes carry a Unix st_mode when the creating tool
        /// stored one. The low bits carry DOS attributes. Both halves are inspected here.
        /// </summary>
        private static void ValidateEntryType(ZipArchiveEntry entry, bool directory)
        {
            int attributes = entry.ExternalAttributes;
            int unixMode = (attributes >> 16) & 0xF000; // POSIX S_IFMT — file-type bits only, not permission bits (0x0FFF holds those).
            switch (unixMode)
            {
                case 0: // No embedded Unix mode.
                    break;
                case 0x8000: // Regular file.
                    break;
                case 0x4000: // Directory.
                    break;
                default:
                    // Symlinks (0xA000), block/char devices (0x6000/0x2000), FIFOs (0x1000),
                    // sockets (0xC000), and anything unrecognized are all rejected alike.
                    throw new UpdaterException(UpdaterError.UnsafeArchive, "Links and special files are not accepted in update ZIPs.");
            }
            if ((attributes & 0x400) != 0) // MSDOS/NTFS bit for "reparse point".
            {
                throw new UpdaterException(UpdaterError.UnsafeArchive, "Reparse-point entries are not accepted in update ZIPs.");
            }
            // The type bits must agree with the trailing-slash form: a name ending in "/" marked
            // as a regular file, or a plain name marked as a directory, is refused. A mode of 0
            // passes in either case.
            if (directory && unixMode == 0x8000)
            {
                throw new UpdaterException(UpdaterError.UnsafeArchive, "A ZIP entry has conflicting file type metadata.");
            }
            if (!directory && unixMode == 0x4000)
            {
                throw new UpdaterException(UpdaterError.UnsafeArchive, "A ZIP entry has conflicting directory type metadata.");
            }
        }

        /// <summary>
        /// Converts a ZIP name into a relative path joined with Path.DirectorySeparatorChar, or
        /// throws. On Windows, "bin/app.dll" becomes "bin\app.dll", while "a/../b" is refused at
        /// the ".." segment.
        /// </summary>
        private static string ValidateRelativePath(string raw, bool directory)
        {
            if (string.IsNullOrEmpty(raw) || raw.Length > 2048 || raw.IndexOf('\\') >= 0 || raw[0] == '/' || Path.IsPathRooted(raw))
            {
                throw new UpdaterException(UpdaterError.UnsafeArchive, "The update ZIP contains an absolute or malformed path.");
            }
            string[] rawParts = raw.Split('/');
            int count = rawParts.Length;
            // For the directory name "data/", Split yields ["data", ""], and dropping the trailing
            // empty segment leaves one part. An empty segment anywhere else, as in "a//b", is
            // refused by the loop.
            if (directory)
            {
                if (rawParts.Length > 0 && rawParts[rawParts.Length - 1].Length == 0)
                {
                    count--;
                }
            }
            if (count < 1)
            {
                throw new UpdaterException(UpdaterError.UnsafeArchive, "The update ZIP contains an empty path.");
            }
            // Each segment must also be at most 255 characters, contain no colon or invalid
            // file-name character, and not end in a dot or space. Windows trims trailing dots and
            // spaces, so two distinct names could otherwise resolve to one file.
            char[] invalid = Path.GetInvalidFileNameChars();
            string[] parts = new string[count];
            for (int i = 0; i < count; i++)
            {
                string part = rawParts[i];
                if (string.IsNullOrEmpty(part) || part == "." || part == ".." || part.Length > 255 || part.IndexOf(':') >= 0 || part.IndexOfAny(invalid) >= 0 ||
                    part.EndsWith(".", StringComparison.Ordinal) || part.EndsWith(" ", StringComparison.Ordinal) || IsReservedDosName(part))
                {
                    throw new UpdaterException(UpdaterError.UnsafeArchive, "The update ZIP contains an unsafe Windows file name.");
                }
                parts[i] = part;
            }
            return string.Join(Path.DirectorySeparatorChar.ToString(), parts);
        }

        /// <summary>
        /// Only the text before the first dot is compared, after trimming trailing spaces, slashes
        /// and dots and ignoring case, so "con.txt" and "Com1.log" count as reserved. COM and LPT
        /// names need exactly one digit from 1 to 9, so "COM10" and "COM0" are allowed.
        /// </summary>
        private static bool IsReservedDosName(string part)
        {
            // No NTFS alternate-data-stream handling is needed: ":" is already
            // rejected in ValidateRelativePath before this method is called.
            string name = part;
            int dot = name.IndexOf('.');
            if (dot >= 0)
            {
                name = name.Substring(0, dot);
            }
            name = name.TrimEnd(' ', '/', '.').ToUpperInvariant();
            if (name == "CON" || name == "PRN" || name == "AUX" || name == "NUL")
            {
                return true;
            }
            if (name.Length == 4 && (name.StartsWith("COM", StringComparison.Ordinal) || name.StartsWith("LPT", StringComparison.Ordinal)) && name[3] >= '1' && name[3] <= '9')
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Copies in 64 KiB chunks and throws before writing any chunk that would take the count
        /// past expected. For example, with expected = 100000 and copied = 65536, a second read of
        /// 65536 fails because 65536 &gt; 100000 - 65536 = 34464. A stream that ends short is
        /// refused after the loop.
        /// </summary>
        private static void CopyExact(Stream input, Stream output, long expected)
        {
            byte[] buffer = new byte[65536];
            long copied = 0;
            while (true)
            {
                int read = input.Read(buffer, 0, buffer.Length);
                if (read == 0)
                {
                    break;
                }
                if (copied > expected - read)
                {
                    throw new UpdaterException(UpdaterError.UnsafeArchive, "A ZIP entry expands beyond its declared size.");
                }
                output.Write(buffer, 0, read);
                copied += read;
            }
            if (copied != expected)
            {
                throw new UpdaterException(UpdaterError.UnsafeArchive, "A ZIP entry did not match its declared size.");
            }
        }

        /// <summary>
        /// Adds the platform separator only when it is missing, so "C:\stage\" is returned
        /// unchanged.
        /// </summary>
        private static string EnsureTrailingSeparator(string path)
        {
            if (!path.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                return path + Path.DirectorySeparatorChar;
            }
            return path;
        }

        /// <summary>
        /// Best-effort recursive delete that never descends through reparse points: a linked root
        /// or subdirectory is removed as a link only, so content it points to is left alone. Every
        /// error is swallowed, so the call always returns, and any item that could not be deleted
        /// stays in place.
        /// </summary>
        internal static void SafeDeleteOwnedTree(string root)
        {
            try
            {
                if (!Directory.Exists(root))
                {
                    return;
                }
                FileAttributes rootAttributes = File.GetAttributes(root);
                if ((rootAttributes & FileAttributes.ReparsePoint) != 0)
                {
                    Directory.Delete(root, false);
                    return;
                }
                foreach (string file in Directory.GetFiles(root))
                {
                    // Resetting the attributes to Normal first lets read-only files be deleted.
                    try { File.SetAttributes(file, FileAttributes.Normal); File.Delete(file); } catch { }
                }
                foreach (string directory in Directory.GetDirectories(root))
                {
                    try
                    {
                        FileAttributes attributes = File.GetAttributes(directory);
                        if ((attributes & FileAttributes.ReparsePoint) != 0)
                        {
                            Directory.Delete(directory, false);
                        }
                        else
                        {
                            SafeDeleteOwnedTree(directory);
                        }
                    }
                    catch { }
                }
                // This non-recursive delete succeeds only once every child is gone. If anything is
                // left, it throws, and the outer catch swallows the error.
                Directory.Delete(root, false);
            }
            catch { }
        }
    }

    /// <summary>
    /// Has Windows validate the file's Authenticode signature and chain first, and only then
    /// returns the lowercase hex SHA-256 of the signer certificate's raw bytes for the caller to
    /// compare with a pinned value.
    /// </summary>
    internal sealed class WindowsAuthenticodeVerifier : IAuthenticodeVerifier
    {
        /// <summary>
        /// Managed layout of the Win32 WINTRUST_DATA structure that is passed by reference to
        /// WinVerifyTrust. Field order and types must match the native layout, and cbStruct is
        /// filled from Marshal.SizeOf.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustData
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        /// <summary>
        /// The file subject for WinVerifyTrust. Only the path pointer is set; hFile stays zero, so
        /// Windows opens the file by its path.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo
        {
            public uint cbStruct;
            public IntPtr pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// Action identifier passed to WinVerifyTrust for both the verify call and the close call.
        /// </summary>
        private static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true)]
        private static extern int WinVerifyTrust(IntPtr windowHandle, ref Guid actionId, ref WinTrustData trustData);

        /// <summary>
        /// WinTrust flag values: no UI, revocation checks over the whole chain, a file subject, and
        /// verify and close state actions. The provider flags exclude the root from revocation
        /// checking and disable MD2 and MD4.
        /// </summary>
        private const uint WtdUiNone = 2;
        private const uint WtdRevokeWholeChain = 1;
        private const uint WtdChoiceFile = 1;
        private const uint WtdStateActionVerify = 1;
        private const uint WtdStateActionClose = 2;
        private const uint WtdRevocationCheckChainExcludeRoot = 0x00000080;
        private const uint WtdDisableMd2Md4 = 0x00002000;

        /// <summary>
        /// The path is resolved and shown to be an existing file that is not a reparse point, and
        /// WinVerifyTrust must return 0 before the certificate is read. A hash is therefore
        /// returned only for a file whose signature Windows accepted.
        /// </summary>
        public string GetTrustedSignerCertificateSha256(string executablePath)
        {
            string path;
            try
            {
                path = Path.GetFullPath(executablePath);
            }
            catch (Exception exception)
            {
                throw new UpdaterException(UpdaterError.PackageIntegrity, "The signed entry point path is invalid.", exception);
            }
            if (!File.Exists(path))
            {
                throw new UpdaterException(UpdaterError.PackageIntegrity, "The signed entry point is missing.");
            }
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            {
                throw new UpdaterException(UpdaterError.PackageIntegrity, "The signed entry point cannot be a reparse point.");
            }
            VerifyTrust(path);
            X509Certificate certificate = null;
            try
            {
                // Reads the signer certificate embedded in the file. Trust is established by the
                // VerifyTrust call above, not by this read.
                certificate = X509Certificate.CreateFromSignedFile(path);
                byte[] raw = certificate.GetRawCertData(); // Exact DER; no SubjectName/Subject translation.
                using (SHA256 sha256 = SHA256.Create())
                {
                    return HexEncoding.Lower(sha256.ComputeHash(raw));
                }
            }
            catch (UpdaterException)
            {
                throw;
            }
            catch (Exception exception)
            {
                throw new UpdaterException(UpdaterError.PackageIntegrity, "The trusted Authenticode signer certificate could not be read.", exception);
            }
            finally
            {
                if (certificate != null)
                {
                    // Reset releases the certificate's resources whether or not hashing succeeded.
                    certificate.Reset();
                }
            }
        }

        /// <summary>
        /// Allocates unmanaged copies of the path and the file-info structure, calls WinVerifyTrust
        /// with the verify action, and treats any nonzero result as a rejection. The code is shown
        /// as 8-digit hex; a result of -1, for example, is reported as 0xFFFFFFFF.
        /// </summary>
        private static void VerifyTrust(string path)
        {
            IntPtr pathPointer = IntPtr.Zero;
            IntPtr fileInfoPointer = IntPtr.Zero;
            Guid actionId = GenericVerifyV2;
            WinTrustData trustData = new WinTrustData();
            bool createdState = false;
            try
            {
                pathPointer = Marshal.StringToCoTaskMemUni(path);
                WinTrustFileInfo fileInfo = new WinTrustFileInfo
                {
                    cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo)),
                    pcwszFilePath = pathPointer,
                    hFile = IntPtr.Zero,
                    pgKnownSubject = IntPtr.Zero
                };
                fileInfoPointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustFileInfo)));
                Marshal.StructureToPtr(fileInfo, fileInfoPointer, false);
                trustData = new WinTrustData
                {
                    cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustData)),
                    pPolicyCallbackData = IntPtr.Zero,
                    pSIPClientData = IntPtr.Zero,
                    dwUIChoice = WtdUiNone,
                    fdwRevocationChecks = WtdRevokeWholeChain,
                    dwUnionChoice = WtdChoiceFile,
                    pFile = fileInfoPointer,
                    dwStateAction = WtdStateActionVerify,
                    hWVTStateData = IntPtr.Zero,
                    pwszURLReference = IntPtr.Zero,
                    dwProvFlags = WtdRevocationCheckChainExcludeRoot | WtdDisableMd2Md4,
                    dwUIContext = 0,
                    pSignatureSettings = IntPtr.Zero
                };
                // Set just before the call so the close action in finally runs whenever a verify
                // was attempted, releasing the state handle that the verify call stored in
                // hWVTStateData.
                createdState = true;
                int result = WinVerifyTrust(IntPtr.Zero, ref actionId, ref trustData);
                if (result != 0)
                {
                    throw new UpdaterException(UpdaterError.PackageIntegrity, "WinVerifyTrust rejected the signed entry point (0x" + ((uint)result).ToString("X8", CultureInfo.InvariantCulture) + ").");
                }
            }
            catch (UpdaterException)
            {
                throw;
            }
            catch (Exception exception)
            {
                throw new UpdaterException(UpdaterError.PackageIntegrity, "Authenticode trust verification could not be completed.", exception);
            }
            finally
            {
                if (createdState)
                {
                    try
                    {
                        // The close call reuses the same trustData, which now carries that state
                        // handle. Errors here are ignored so they cannot replace the verify
                        // outcome.
                        trustData.dwStateAction = WtdStateActionClose;
                        WinVerifyTrust(IntPtr.Zero, ref actionId, ref trustData);
                    }
                    catch { }
                }
                // Unmanaged memory is freed only after the close call, since trustData still
                // points at it until then.
                if (fileInfoPointer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(fileInfoPointer);
                }
                if (pathPointer != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(pathPointer);
                }
            }
        }
    }

    /// <summary>
    /// Rejects an entry point that escapes the stage or is missing, then applies the signature
    /// policy named in the manifest.
    /// </summary>
    internal static class AuthenticodeGate
    {
        public static void Verify(string stagingDirectory, UpdateManifest manifest, IAuthenticodeVerifier verifier)
        {
            if (manifest == null)
            {
                throw new ArgumentNullException("manifest");
            }
            // Containment plus leaf reparse-point rejection before signature verification.
            string stage = Path.GetFullPath(stagingDirectory);
            // EntryPoint is combined with the stage and normalized, so a value such as "..\x.exe"
            // resolves outside the stage and fails the prefix test. A rooted EntryPoint is
            // returned unchanged by Path.Combine and fails the same test.
            string companion = Path.GetFullPath(Path.Combine(stage, manifest.EntryPoint));
            string withSeparator = stage.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
                ? stage
                : stage + Path.DirectorySeparatorChar;
            if (!companion.StartsWith(withSeparator, StringComparison.OrdinalIgnoreCase) ||
                !File.Exists(companion) ||
                (File.GetAttributes(companion) & FileAttributes.ReparsePoint) != 0)
            {
                throw new UpdaterException(UpdaterError.PackageIntegrity, "The signed entry point is missing or unsafe.");
            }
            // Under "htu1-sha256-v1", the gate ends after the containment check and makes no
            // Authenticode call. Any policy other than the two named here is refused.
            if (string.Equals(manifest.PackageSignaturePolicy, "htu1-sha256-v1", StringComparison.Ordinal))
            {
                return;
            }
            if (!string.Equals(manifest.PackageSignaturePolicy, "authenticode-v1", StringComparison.Ordinal))
            {
                throw new UpdaterException(UpdaterError.PackageIntegrity, "The signed package policy is unsupported.");
            }
            // A verifier is needed only for the Authenticode policy, so a missing one is reported
            // as a configuration error rather than an integrity error.
            if (verifier == null)
            {
                throw new UpdaterException(UpdaterError.Configuration, "An Authenticode verifier is required.");
            }
            string accepted;
            try
            {
                accepted = verifier.GetTrustedSignerCertificateSha256(companion);
            }
            catch (UpdaterException)
            {
                throw;
            }
            catch (Exception exception)
            {
                throw new UpdaterException(UpdaterError.PackageIntegrity, "Authenticode verification failed.", exception);
            }
            // Both conditions must hold. Because || short-circuits, a result that fails the format
            // check is refused before the comparison with the manifest's pinned value runs.
            if (!HexEncoding.IsLowerSha256(accepted) || !HexEncoding.FixedTimeEquals(accepted, manifest.AuthenticodeThumbprintSha256))
            {
                throw new UpdaterException(UpdaterError.PackageIntegrity, "The Authenticode signer certificate does not match the signed manifest.");
            }
        }
    }
    /// <summary>
    /// A snapshot of the active and previous installed versions and their paths. The setters are
    /// internal, so only code in this assembly fills them.
    /// </summary>
    public sealed class CurrentInstallation
    {
        public string ActiveVersion { get; internal set; }
        public string ActivePath { get; internal set; }
        public string PreviousVersion { get; internal set; }
        public string PreviousPath { get; internal set; }
        public long ActivatedAt { get; internal set; }
    }

    /// <summary>
    /// Outcome of applying an update, with the versions that are active and previous afterwards.
    /// </summary>
    public sealed class ApplyResult
    {
        public bool Installed { get; internal set; }
        public string ActiveVersion { get; internal set; }
        public string PreviousVersion { get; internal set; }
    }

    /// <summary>
    /// Describes an update offer. The hashes, size and publication time are reported to the caller
    /// alongside the Available flag.
    /// </summary>
    public sealed class UpdateAvailabilityResult
    {
        public bool Available { get; internal set; }
        public string Version { get; internal set; }
        public string PackageSha256 { get; internal set; }
        public string EnvelopeSha256 { get; internal set; }
        public long PackageSize { get; internal set; }
        public long PublishedAt { get; internal set; }
        public Uri ReleaseNotesUri { get; internal set; }
    }

    /// <summary>
    /// Reports whether a prepared version is ready, together with the package and envelope hashes
    /// it was prepared from.
    /// </summary>
    public sealed class PrepareResult
    {
        public bool Ready { get; internal set; }
        public string Version { get; internal set; }
        public string PackageSha256 { get; internal set; }
        public string EnvelopeSha256 { get; internal set; }
    }

    /// <summary>
    /// Reports whether the active version qualifies for retention, with the hashes that identify
    /// it.
    /// </summary>
    public sealed class ActiveRetentionVerification
    {
        public bool Eligible { get; internal set; }
        public string Version { get; internal set; }
        public string PackageSha256 { get; internal set; }
        public string EnvelopeSha256 { get; internal set; }
    }

    /// <summary>
    /// Distinguishes a first install from one that left a previous version behind.
    /// </summary>
    public sealed class BaselineInstallResult
    {
        public bool FreshInstall { get; internal set; }
        public string ActiveVersion { get; internal set; }
        public string PreviousVersion { get; internal set; }
    }

    /// <summary>
    /// Counts what a retention pass deleted, deferred and preserved.
    /// </summary>
    public sealed class RetentionResult
    {
        public bool PolicyApplied { get; internal set; }
        public string ActiveVersion { get; internal set; }
        public int DeletedVersions { get; internal set; }
        public int DeferredVersions { get; internal set; }
        public int PreservedFiles { get; internal set; }
        /// <summary>
        /// The field is readonly, but the list itself stays mutable within the assembly, so code
        /// here can append detail lines.
        /// </summary>
        internal readonly List<string> Details = new List<string>();
    }

    /// <summary>
    /// Serializes updater operations across processes by holding the lock file open with
    /// FileShare.None until Dispose. OpenOrCreate creates the file on first use. Any failure to
    /// open it, not only one caused by a held lock, is reported as InstallState with the cause
    /// attached.
    /// </summary>
    internal sealed class UpdateLock : IDisposable
    {
        private readonly FileStream stream;
        public UpdateLock(string path)
        {
            try { stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (Exception exception) { throw new UpdaterException(UpdaterError.InstallState, "Another updater operation is running.", exception); }
        }
        public void Dispose() { stream.Dispose(); }
    }
}
