/*
 * Checks an update package against its signed size and lowercase-hex SHA-256, either while copying
 * a download stream into a new file or by rereading a prepared file. Both paths run through
 * VerifyStream. VerifyStream hashes each chunk, stops once the byte count would pass the signed
 * size, and compares the final digest with HexEncoding.FixedTimeEquals. CopyAndVerify owns the
 * file it creates and tries to delete it on any failure.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace HexTuner.Updater
{
    internal static class PackageIntegrity
    {
        /// <summary>
        /// Refuses a missing file or a reparse point such as a symbolic link or junction before
        /// reading. Non-updater errors are wrapped as PackageIntegrity failures.
        /// </summary>
        public static void VerifyFile(string source, long expectedSize, string expectedSha256)
        {
            string full = Path.GetFullPath(source); if (!File.Exists(full) || (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0) throw new UpdaterException(UpdaterError.PackageIntegrity, "The prepared update package is missing or unsafe.");
            try { using (FileStream input = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan)) VerifyStream(input, expectedSize, expectedSha256, null); }
            catch (UpdaterException) { throw; } catch (Exception error) { throw new UpdaterException(UpdaterError.PackageIntegrity, "The prepared update package could not be verified.", error); }
        }

        public static void CopyAndVerify(Stream input, string destination, long expectedSize, string expectedSha256, Action<long> progress = null)
        {
            if (input == null) throw new ArgumentNullException("input");
            // The signed claims are validated before any directory or file is created, so a bad
            // size or digest touches nothing on disk.
            if (expectedSize < 1L || !HexEncoding.IsLowerSha256(expectedSha256)) throw new UpdaterException(UpdaterError.PackageIntegrity, "The signed package size or digest is invalid.");
            // A root path yields no parent directory and is rejected; otherwise the parent
            // directories are created as needed.
            string full = Path.GetFullPath(destination); string parent = Path.GetDirectoryName(full); if (string.IsNullOrEmpty(parent)) throw new UpdaterException(UpdaterError.InstallState, "The package destination is invalid."); Directory.CreateDirectory(parent);
            // The flag is set only after the open succeeds. CreateNew throws if the file already
            // exists, and in that case the existing file is left alone rather than deleted.
            bool createdDestination = false;
            try
            {
                using (SHA256 hash = SHA256.Create())
                using (FileStream output = new FileStream(full, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.WriteThrough | FileOptions.SequentialScan))
                {
                    // Flush(true) pushes the data to disk before the stream closes; a failure here
                    // or on close still reaches the catch below.
                    createdDestination = true; VerifyStream(input, expectedSize, expectedSha256, output, hash, progress); output.Flush(true);
                }
            }
            catch
            {
                // The bare throw keeps the original exception and stack after the cleanup attempt.
                if (createdDestination) TryDelete(full);
                throw;
            }
        }

        private static void VerifyStream(Stream input, long expectedSize, string expectedSha256, Stream output)
        {
            using (SHA256 hash = SHA256.Create()) VerifyStream(input, expectedSize, expectedSha256, output, hash, null);
        }

        /// <summary>
        /// Reads 64 KiB chunks, writes each to output if given, feeds the hash and reports the
        /// running total. The shorter overload supplies a throwaway SHA-256 and no output.
        /// </summary>
        private static void VerifyStream(Stream input, long expectedSize, string expectedSha256, Stream output, HashAlgorithm hash, Action<long> progress = null)
        {
            if (input == null) throw new ArgumentNullException("input");
            if (expectedSize < 1L || !HexEncoding.IsLowerSha256(expectedSha256)) throw new UpdaterException(UpdaterError.PackageIntegrity, "The signed package size or digest is invalid.");
            byte[] buffer = new byte[65536]; long total = 0L;
            while (true)
            {
                int count = input.Read(buffer, 0, buffer.Length); if (count == 0) break;
                // Written as a subtraction so that total + count cannot overflow; it also stops
                // before writing. Example: expectedSize 100, total 96, count 8: 96 > 92, so it
                // throws and nothing past 100 bytes is written.
                if (total > expectedSize - count) throw new UpdaterException(UpdaterError.PackageIntegrity, "The update package exceeds its signed size.");
                if (output != null) output.Write(buffer, 0, count);
                hash.TransformBlock(buffer, 0, count, null, 0); total += count;
                if (progress != null) progress(total);
            }
            hash.TransformFinalBlock(new byte[0], 0, 0);
            // A stream that ends early is caught here, after the hash has been finalized.
            if (total != expectedSize) throw new UpdaterException(UpdaterError.PackageIntegrity, "The update package size does not match its signed size.");
            string actualHash = HexEncoding.Lower(hash.Hash);
            if (!HexEncoding.FixedTimeEquals(actualHash, expectedSha256)) throw new UpdaterException(UpdaterError.PackageIntegrity, "The update package SHA-256 does not match the signed manifest.");
        }

        /// <summary>
        /// Delete errors are swallowed so that the original failure, not the cleanup error, is what
        /// propagates.
        /// </summary>
        private static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }
    }
}
