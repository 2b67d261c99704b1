using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace HexTuner.Updater
{
    /// <summary>
    /// One instance serves one install root and holds only fixed paths and injected collaborators,
    /// so coordination between processes comes from the operation lock file and the journals on
    /// disk rather than from any in-memory state.
    /// </summary>
    public sealed class VersionedInstallStore
    {
        /// <summary>
        /// The marker's "product" field must equal this constant exactly (ordinal comparison in
        /// ValidateMarker), and the marker text that InstallBaseline and Initialize write embeds
        /// the same value literally, so the two must change together.
        /// </summary>
        private const string Product = "HEX-Tuner";
        /// <summary>
        /// Set from Path.GetFullPath, so this path and every path derived from it is absolute,
        /// which the prefix checks in GetVersionPath and OwnedFilePath depend on.
        /// </summary>
        private readonly string root;
        private readonly string versions;
        /// <summary>
        /// The control directory holds the marker, lock, journals, ledgers and work files; every
        /// caller of AcquireLock creates it if it is missing and rejects it if it is a reparse
        /// point.
        /// </summary>
        private readonly string control;
        private readonly string currentPath;
        private readonly string markerPath;
        private readonly string lockPath;
        /// <summary>
        /// Each journal file exists only while an activation or repair is in flight;
        /// HasActivationJournal treats any entry at one of these three paths as pending work and
        /// blocks retention until it is gone.
        /// </summary>
        private readonly string setupJournalPath;
        private readonly string bootstrapRepairJournalPath;
        private readonly string updateJournalPath;
        private readonly IUpdateTransport transport;
        private readonly IAuthenticodeVerifier authenticodeVerifier;
        /// <summary>
        /// Invoked by WriteCurrent after the JSON has been built and before the atomic write, so an
        /// exception thrown here aborts the commit and leaves the previous current.json untouched.
        /// </summary>
        private readonly Action beforeCurrentCommit;
        /// <summary>
        /// Receives phase names from Checkpoint at fixed points in activation, recovery and
        /// retention; an exception thrown from it interrupts the operation at that phase, which
        /// exercises the catch blocks and the recovery paths.
        /// </summary>
        private readonly Action<string> checkpointHook;

        /// <summary>
        /// Production wiring: the HTTPS transport and the Windows Authenticode verifier, with no
        /// commit or phase hooks.
        /// </summary>
        public VersionedInstallStore(string installRoot)
            : this(installRoot, new HttpsUpdateTransport(), new WindowsAuthenticodeVerifier(), null, null)
        {
        }

        internal VersionedInstallStore(string installRoot, IUpdateTransport updateTransport, IAuthenticodeVerifier signatureVerifier)
            : this(installRoot, updateTransport, signatureVerifier, null, null)
        {
        }

        internal VersionedInstallStore(string installRoot, IUpdateTransport updateTransport, IAuthenticodeVerifier signatureVerifier, Action currentCommitHook)
            : this(installRoot, updateTransport, signatureVerifier, currentCommitHook, null)
        {
        }

        /// <summary>
        /// All overloads end here; the collaborators are checked before any path is computed, so a
        /// misconfigured store fails with a Configuration error instead of failing later inside an
        /// operation.
        /// </summary>
        internal VersionedInstallStore(string installRoot, IUpdateTransport updateTransport, IAuthenticodeVerifier signatureVerifier, Action currentCommitHook, Action<string> phaseHook)
        {
            if (String.IsNullOrWhiteSpace(installRoot))
            {
                throw new UpdaterException(UpdaterError.Configuration, "An installation root is required.");
            }
            if (updateTransport == null)
            {
                throw new UpdaterException(UpdaterError.Configuration, "An update transport is required.");
            }
            if (signatureVerifier == null)
            {
                throw new UpdaterException(UpdaterError.Configuration, "An Authenticode verifier is required.");
            }

            // The full path is fixed at construction, so a later change of the process working
            // directory does not move the store to another location.
            root = Path.GetFullPath(installRoot);
            versions = Path.Combine(root, "versions");
            control = Path.Combine(root, ".updater");
            currentPath = Path.Combine(root, "current.json");
            markerPath = Path.Combine(control, "root.json");
            lockPath = Path.Combine(control, "operation.lock");
            setupJournalPath = Path.Combine(control, "setup-activation.json");
            bootstrapRepairJournalPath = Path.Combine(control, "setup-bootstrap-repair.json");
            updateJournalPath = Path.Combine(control, "update-activation.json");
            transport = updateTransport;
            authenticodeVerifier = signatureVerifier;
            beforeCurrentCommit = currentCommitHook;
            checkpointHook = phaseHook;
        }

        public string RootPath
        {
            get { return root; }
        }

        /// <summary>
        /// Read-mostly check that Setup runs before it stages anything. A missing root returns at
        /// once because nothing can conflict with it. When a pointer exists, the requested version
        /// must be newer than the active one, or equal with an incomplete bootstrap. A newer
        /// version must not already have a directory. Leftover staging roots are then cleared so
        /// Setup can stage into empty locations.
        /// </summary>
        public void PreflightBaseline(string version)
        {
            // Parsing first makes an invalid version fail before the file system is touched.
            SemanticVersion parsed = ParseVersion(version);
            if (!Directory.Exists(root))
            {
                // A file at the root path can never be turned into a managed install, so it is
                // rejected rather than ignored.
                if (File.Exists(root))
                {
                    throw new UpdaterException(UpdaterError.InstallState, "The installation root is not a directory.");
                }
                return;
            }

            RejectReparse(root, "installation root");
            // Pending journals are replayed only when the control directory already exists, so
            // preflight creates no updater data in a root that has never been managed.
            if (Directory.Exists(control))
            {
                RejectReparse(control, "updater control directory");
                // Recovery can move version and bootstrap trees, so it runs under the lock and
                // before the presence flags below are sampled.
                using (AcquireLock())
                {
                    RecoverPendingSetupActivation();
                    RecoverPendingUpdateActivation();
                }
            }

            // These flags are read after recovery on purpose, because a rolled-back activation may
            // have moved trees back into staging.
            bool hasVersions = Directory.Exists(versions);
            bool hasControl = Directory.Exists(control);
            bool hasCurrent = File.Exists(currentPath);
            bool hasMarker = File.Exists(markerPath);
            // A pointer without a marker cannot be tied to this updater, and a directory at either
            // state-file path is corrupt, so all three cases stop Setup.
            if (Directory.Exists(currentPath) || Directory.Exists(markerPath) || (hasCurrent && !hasMarker))
            {
                throw new UpdaterException(UpdaterError.InstallState, "The updater state is incomplete or invalid.");
            }

            // Without current.json there is no committed install; only leftovers from an
            // interrupted fresh Setup are checked and removed.
            if (!hasCurrent)
            {
                ValidateAndClearInterruptedFreshBaseline(hasVersions, hasControl, hasMarker);
                return;
            }

            // A pointer whose versions or control directory is missing describes an install that
            // cannot be activated safely, so Setup refuses rather than guessing.
            if (!hasVersions || !hasControl)
            {
                throw new UpdaterException(UpdaterError.InstallState, "The updater state is incomplete or invalid.");
            }

            RejectReparse(versions, "versions directory");
            RejectReparse(control, "updater control directory");

            // The lock covers the version comparison and the staging cleanup so that no concurrent
            // activation can change the active version between them; the finally block releases it
            // on every path.
            UpdateLock preflightLock = AcquireLock();
            try
            {
                ValidateMarker();
                CurrentInstallation current = ReadCurrentCore();
                // Example: requested 2.1.0 against active 2.0.5 gives a positive result (upgrade);
                // 2.0.5 against 2.0.5 gives zero, which is allowed only for a bootstrap repair;
                // 2.0.4 gives a negative result and is rejected.
                int comparison = parsed.CompareTo(ParseVersion(current.ActiveVersion));
                if (comparison < 0)
                {
                    throw new UpdaterException(UpdaterError.VersionRejected, "Setup may not install a version older than the active version.");
                }
                if (comparison == 0 && !BootstrapNeedsRepair())
                {
                    throw new UpdaterException(UpdaterError.VersionRejected, "This Setup version is already installed and its bootstrap is complete.");
                }

                string target = GetVersionPath(parsed.Text);
                // The existence check applies only to upgrades, because for the same version the
                // target is the active directory itself and is expected to exist.
                if (comparison > 0 && (Directory.Exists(target) || File.Exists(target)))
                {
                    throw new UpdaterException(UpdaterError.InstallState, "The Setup target version already exists and will not be overwritten.");
                }

                // Both staging roots are emptied of version-named candidates from earlier runs;
                // ClearSetupStageRoot throws on anything it does not recognise instead of deleting
                // it.
                ClearSetupStageRoot(Path.Combine(versions, ".setup-baseline"), "Setup baseline staging");
                ClearSetupStageRoot(Path.Combine(root, ".setup-bootstrap"), "Setup bootstrap staging");
            }
            finally
            {
                if (preflightLock != null)
                {
                    preflightLock.Dispose();
                }
            }
        }

        /// <summary>
        /// Activates a baseline and bootstrap that Setup staged at
        /// versions/.setup-baseline/&lt;version&gt; and .setup-bootstrap/&lt;version&gt;. There are
        /// three outcomes: a fresh install when no pointer exists, an upgrade to a newer version,
        /// or a same-version repair that replaces only the bootstrap. FreshInstall is true only
        /// when there was no prior pointer.
        /// </summary>
        public BaselineInstallResult InstallBaseline(string version)
        {
            SemanticVersion parsed = ParseVersion(version);
            // Setup creates the root and versions directory while staging, so their absence means
            // nothing was staged and there is nothing to activate.
            if (!Directory.Exists(root) || !Directory.Exists(versions))
            {
                throw new UpdaterException(UpdaterError.InstallState, "The Setup baseline root is missing.");
            }
            RejectReparse(root, "installation root");
            RejectReparse(versions, "versions directory");

            string setupRoot = Path.Combine(versions, ".setup-baseline");
            string staged = Path.Combine(setupRoot, parsed.Text);
            string setupBootstrapRoot = Path.Combine(root, ".setup-bootstrap");
            string stagedBootstrap = Path.Combine(setupBootstrapRoot, parsed.Text);
            // The control directory is created before locking because the lock file lives inside
            // it.
            Directory.CreateDirectory(control);
            RejectReparse(control, "updater control directory");
            using (AcquireLock())
            {
                // Setup recovery runs first and itself starts with bootstrap-repair recovery; any
                // leftover journal is settled before this activation writes its own.
                RecoverPendingSetupActivation();
                RecoverPendingUpdateActivation();
                // The staged trees are checked only after recovery because rolling back an
                // uncommitted activation moves the target directory back into the staging path.
                if (!Directory.Exists(setupRoot) || !Directory.Exists(staged))
                {
                    throw new UpdaterException(UpdaterError.InstallState, "The staged Setup baseline is missing.");
                }
                if (!Directory.Exists(setupBootstrapRoot) || !Directory.Exists(stagedBootstrap))
                {
                    throw new UpdaterException(UpdaterError.InstallState, "The staged Setup bootstrap is missing.");
                }
                RejectReparse(setupRoot, "Setup baseline staging directory");
                RejectReparse(staged, "staged Setup baseline");
                RejectReparse(setupBootstrapRoot, "Setup bootstrap staging directory");
                RejectReparse(stagedBootstrap, "staged Setup bootstrap");

                // The state flags are re-read under the lock because another Setup may have
                // committed between the checks above and acquiring the lock.
                bool hasCurrent = File.Exists(currentPath);
                bool hasMarker = File.Exists(markerPath);
                if (Directory.Exists(currentPath) || Directory.Exists(markerPath) || (hasCurrent && !hasMarker))
                {
                    throw new UpdaterException(UpdaterError.InstallState, "The updater state is incomplete or invalid.");
                }

                CurrentInstallation priorCurrent = null;
                bool sameVersionBootstrapRepair = false;
                if (hasCurrent)
                {
                    // The marker is checked before the pointer is trusted, matching the rule that
                    // a pointer without a valid marker is never used.
                    ValidateMarker();
                    priorCurrent = ReadCurrentCore();
                    SemanticVersion activeVersion = ParseVersion(priorCurrent.ActiveVersion);
                    int versionComparison = parsed.CompareTo(activeVersion);
                    if (versionComparison < 0)
                    {
                        throw new UpdaterException(UpdaterError.VersionRejected, "Setup may not activate a version older than the active version.");
                    }
                    // Equal versions continue only as a repair: the runtime is left alone and only
                    // the bootstrap is replaced, which the flag below selects.
                    if (versionComparison == 0)
                    {
                        if (!BootstrapNeedsRepair())
                        {
                            throw new UpdaterException(UpdaterError.VersionRejected, "This Setup version is already installed and its bootstrap is complete.");
                        }
                        sameVersionBootstrapRepair = true;
                    }
                }
                else
                {
                    // A marker without a pointer can remain from an interrupted fresh install; it
                    // is validated and reused rather than rewritten.
                    if (hasMarker)
                    {
                        ValidateMarker();
                    }
                    // On a fresh install, versions may hold only the single staged candidate under
                    // the Setup root, and the control directory only the lock and marker, so stray
                    // data is never taken over.
                    RejectUnmanagedFreshInstallEntries(setupRoot, staged);
                    RejectUnmanagedFreshControlEntries();
                }

                string target = GetVersionPath(parsed.Text);
                // The repair keeps the active directory in place, so only real activations require
                // the target path to be free.
                if (!sameVersionBootstrapRepair && (Directory.Exists(target) || File.Exists(target)))
                {
                    throw new UpdaterException(UpdaterError.InstallState, "The Setup target version already exists and will not be overwritten.");
                }
                // Each staging root must contain exactly the expected version directory and no
                // loose files, so nothing else can be moved in by mistake.
                ValidateSetupStageRoot(setupRoot, staged, "Setup baseline staging");
                ValidateSetupStageRoot(setupBootstrapRoot, stagedBootstrap, "Setup bootstrap staging");
                // The baseline must contain the entry-point executable and no reparse points; the
                // bootstrap must contain its four fixed files.
                ValidateBaselineTree(staged);
                ValidateBootstrapTree(stagedBootstrap);

                // The repair path leaves current.json and the runtime unchanged and returns the
                // prior pointer's versions.
                if (sameVersionBootstrapRepair)
                {
                    RepairBootstrapAndKeepRuntime(staged, stagedBootstrap, priorCurrent.ActiveVersion);
                    // The staging roots are removed only if empty; failures are ignored because
                    // leftovers are cleared by the next preflight.
                    TryDeleteEmptyDirectory(setupRoot);
                    TryDeleteEmptyDirectory(setupBootstrapRoot);
                    return new BaselineInstallResult
                    {
                        FreshInstall = false,
                        ActiveVersion = priorCurrent.ActiveVersion,
                        PreviousVersion = priorCurrent.PreviousVersion
                    };
                }

                // The marker is created without replace, so AtomicWrite throws if one appeared in
                // the meantime rather than overwriting it.
                if (!hasMarker)
                {
                    AtomicWrite(markerPath, "{\"schema_version\":1,\"product\":\"HEX-Tuner\"}\n", false);
                }

                // For a fresh install both previous fields are null; ActivatedAt is whole seconds
                // since the Unix epoch from UnixNow.
                CurrentInstallation next = new CurrentInstallation
                {
                    ActiveVersion = parsed.Text,
                    ActivePath = RelativeVersionPath(parsed.Text),
                    PreviousVersion = priorCurrent == null ? null : priorCurrent.ActiveVersion,
                    PreviousPath = priorCurrent == null ? null : priorCurrent.ActivePath,
                    ActivatedAt = UnixNow()
                };
                // Both flags are true only when a prior pointer exists: replace because
                // current.json must then be replaced rather than created, and managedInstall
                // because only a managed install may have its existing bootstrap directory backed
                // up.
                ReplaceBootstrapAndCommit(staged, target, stagedBootstrap, next, priorCurrent != null, priorCurrent != null);
                // The result is built from next, whose previous fields FinalizeActiveOnly may have
                // cleared, so PreviousVersion reports null once retention has dropped the rollback
                // pointer.
                TryDeleteEmptyDirectory(setupRoot);
                TryDeleteEmptyDirectory(setupBootstrapRoot);

                return new BaselineInstallResult
                {
                    FreshInstall = priorCurrent == null,
                    ActiveVersion = next.ActiveVersion,
                    PreviousVersion = next.PreviousVersion
                };
            }
        }

        /// <summary>
        /// Creates the layout and the first pointer for a runtime that has already been placed at
        /// versions/&lt;version&gt;. It writes no journal and no ownership ledger, so retention
        /// later skips this version until a ledger is adopted. It can run only once, because an
        /// existing current.json aborts it.
        /// </summary>
        public void Initialize(string version)
        {
            SemanticVersion parsed = ParseVersion(version);
            Directory.CreateDirectory(root);
            RejectReparse(root, "installation root");
            Directory.CreateDirectory(versions);
            Directory.CreateDirectory(control);
            RejectReparse(versions, "versions directory");
            RejectReparse(control, "updater control directory");

            string target = GetVersionPath(parsed.Text);
            // Nothing is staged or moved here; the runtime directory must already exist under its
            // final name.
            if (!Directory.Exists(target))
            {
                throw new UpdaterException(UpdaterError.InstallState, "Stage the clean runtime at versions/" + parsed.Text + " before initialization.");
            }
            RejectReparse(target, "initial version directory");

            using (AcquireLock())
            {
                // Checked under the lock, and the non-replacing write below would also fail if
                // another initializer committed first.
                if (File.Exists(currentPath))
                {
                    throw new UpdaterException(UpdaterError.InstallState, "current.json already exists; initialization is not repeatable.");
                }
                if (File.Exists(markerPath))
                {
                    ValidateMarker();
                }
                else
                {
                    AtomicWrite(markerPath, "{\"schema_version\":1,\"product\":\"HEX-Tuner\"}\n", false);
                }
                // replace is false, so the atomic write refuses to overwrite a pointer that
                // another process has created.
                WriteCurrent(new CurrentInstallation
                {
                    ActiveVersion = parsed.Text,
                    ActivePath = RelativeVersionPath(parsed.Text),
                    PreviousVersion = null,
                    PreviousPath = null,
                    ActivatedAt = UnixNow()
                }, false);
            }
        }

        /// <summary>
        /// Takes no lock and runs no recovery: it returns whatever pointer is committed, after the
        /// full validation in ReadCurrentCore.
        /// </summary>
        public CurrentInstallation ReadCurrent()
        {
            EnsureInitialized();
            return ReadCurrentCore();
        }

        /// <summary>
        /// Online update in a single locked call. The manifest is fetched with a size cap and
        /// verified against the key, the channel and the active version. Nothing is downloaded when
        /// it is not newer, and partial rollouts are refused. Otherwise the package is downloaded
        /// to control/work, extracted into versions/.staging, passed through the Authenticode gate
        /// and then moved and committed by MoveUpdateAndCommit.
        /// </summary>
        public ApplyResult Apply(Uri manifestUri, string expectedChannel, UpdatePublicKey publicKey)
        {
            if (manifestUri == null)
            {
                throw new UpdaterException(UpdaterError.Configuration, "A manifest URL is required.");
            }
            // The parse only validates that the URL is HTTPS; its result is discarded.
            HttpsUri.Parse(manifestUri.AbsoluteUri, "manifest URL");
            EnsureInitialized();

            using (AcquireLock())
            {
                RecoverPendingSetupActivation();
                RecoverPendingUpdateActivation();
                CurrentInstallation current = ReadCurrentCore();
                // 128 * 1024 = 131072 bytes is the largest manifest the transport may return.
                string manifestText = transport.ReadManifest(manifestUri, 128 * 1024);
                UpdateManifest manifest = UpdateManifestVerifier.Verify(manifestText, publicKey, expectedChannel, current.ActiveVersion);
                // An up-to-date install returns Installed = false with the pointer unchanged; no
                // package is downloaded.
                if (!manifest.IsNewer)
                {
                    return new ApplyResult
                    {
                        Installed = false,
                        ActiveVersion = current.ActiveVersion,
                        PreviousVersion = current.PreviousVersion
                    };
                }
                if (manifest.RolloutPercent < 100)
                {
                    throw new UpdaterException(UpdaterError.VersionRejected, "A partial rollout requires server-side installation eligibility; this standalone updater will not guess a rollout bucket.");
                }

                // GetVersionPath re-parses the manifest version and confines the directory to
                // versions/, so a signed version string cannot point outside the managed tree.
                string target = GetVersionPath(manifest.Version);
                if (Directory.Exists(target) || File.Exists(target))
                {
                    throw new UpdaterException(UpdaterError.InstallState, "The target version directory already exists and will not be overwritten.");
                }

                // Staging is created under versions/ and work under control/; the later
                // Directory.Move from staging into versions/ is then a rename within one parent
                // directory.
                string staging = Path.Combine(versions, ".staging");
                string work = Path.Combine(control, "work");
                Directory.CreateDirectory(staging);
                Directory.CreateDirectory(work);
                RejectReparse(staging, "version staging directory");
                RejectReparse(work, "updater work directory");
                // The operation name is the version, a hyphen and 32 lowercase hex digits, for
                // example "2.1.0-" followed by the GUID; RecoverPendingUpdateActivation checks
                // exactly this shape when it reads the journal.
                string operationName = manifest.Version + "-" + Guid.NewGuid().ToString("N");
                string extractionDirectory = Path.Combine(staging, operationName);
                string partial = Path.Combine(work, operationName + ".zip.partial");
                // Set only after the commit, because once MoveUpdateAndCommit returns the
                // extraction directory has become the target and must not be deleted in finally.
                bool activated = false;

                try
                {
                    // The transport receives the expected size and SHA-256 from the signed
                    // manifest, and extraction is capped by the manifest's extracted size and file
                    // count.
                    transport.DownloadPackage(manifest.PackageUri, partial, manifest.PackageSize, manifest.Sha256);
                    SafeZipExtractor.Extract(partial, extractionDirectory, manifest.ExtractedSize, manifest.FileCount);
                    // The signed Authenticode manifest is mandatory. Extraction and
                    // policy checks both run before any move into versions/.
                    AuthenticodeGate.Verify(extractionDirectory, manifest, authenticodeVerifier);

                    CurrentInstallation next = new CurrentInstallation
                    {
                        ActiveVersion = manifest.Version,
                        ActivePath = RelativeVersionPath(manifest.Version),
                        PreviousVersion = current.ActiveVersion,
                        PreviousPath = current.ActivePath,
                        ActivatedAt = UnixNow()
                    };
                    // Writes the journal and ledger, moves, verifies, commits current.json and
                    // then runs retention; on failure it rolls back through the journal before
                    // rethrowing.
                    MoveUpdateAndCommit(extractionDirectory, target, operationName, next);
                    activated = true;
                    return new ApplyResult
                    {
                        Installed = true,
                        ActiveVersion = next.ActiveVersion,
                        PreviousVersion = next.PreviousVersion
                    };
                }
                catch (UpdaterException)
                {
                    // Typed updater errors pass through unchanged so callers keep the specific
                    // error code.
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other failure is reported as an install-state error with the original
                    // exception attached.
                    throw new UpdaterException(UpdaterError.InstallState, "The update could not be activated.", ex);
                }
                finally
                {
                    // The partial package is always removed; the extraction tree is removed only
                    // if activation did not move it into versions/.
                    TryDeleteFile(partial);
                    if (!activated)
                    {
                        SafeZipExtractor.SafeDeleteOwnedTree(extractionDirectory);
                    }
                }
            }
        }

        /// <summary>
        /// Ledgers live at .updater/ownership/&lt;version&gt;.json, outside every version
        /// directory, so deleting a version never deletes its own ledger.
        /// </summary>
        private string OwnershipRoot { get { return Path.Combine(control, "ownership"); } }

        /// <summary>
        /// The canonical parsed text is used in the file name, so different spellings of one
        /// version resolve to the same ledger.
        /// </summary>
        private string OwnershipPath(string version)
        {
            return Path.Combine(OwnershipRoot, ParseVersion(version).Text + ".json");
        }

        /// <summary>
        /// Walks from the given path up to its root and rejects any existing component that is a
        /// reparse point; components that do not exist yet are skipped, so a path can be checked
        /// before it is created. For C:\a\b the checks visit C:\a\b, C:\a and then the drive root,
        /// and the loop ends when no distinct parent remains.
        /// </summary>
        private static void RequirePlainAncestors(string path)
        {
            string current = Path.GetFullPath(path);
            while (!String.IsNullOrEmpty(current))
            {
                if (File.Exists(current) || Directory.Exists(current))
                {
                    RejectReparse(current, "retention path");
                }
                // A Unix root trims to nothing and has no parent.
                string trimmed = current.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                // A path that trims to nothing has no parent; for other paths GetDirectoryName
                // yields the next ancestor up.
                string parent = trimmed.Length == 0 ? null : Path.GetDirectoryName(trimmed);
                // Stopping when the parent is empty or equal to the current path ends the walk at
                // the root instead of looping there.
                if (String.IsNullOrEmpty(parent) || String.Equals(current, parent, StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }
                current = parent;
            }
        }

        /// <summary>
        /// Ledger paths are relative and separated by forward slashes. Backslashes, colons, rooted
        /// forms and control characters are refused; tab and newline are also the ledger's field
        /// and line separators, so allowing them would corrupt parsing. The value is returned
        /// unchanged when it passes.
        /// </summary>
        private static string OwnedRelative(string value)
        {
            // The 2048-character cap and the character checks run on the whole string before it is
            // split into segments.
            if (String.IsNullOrEmpty(value) || value.Length > 2048 || value.IndexOf('\\') >= 0 || value.IndexOf(':') >= 0 || Path.IsPathRooted(value) || value.IndexOf('\n') >= 0 || value.IndexOf('\r') >= 0 || value.IndexOf('\t') >= 0)
            {
                throw new UpdaterException(UpdaterError.InstallState, "An ownership ledger path is invalid.");
            }
            foreach (string part in value.Split('/'))
            {
                // Empty segments (from doubled or trailing slashes), "." and "..", names ending in
                // a dot or space, and invalid file-name characters are all refused. Example:
                // "lib/a.dll" passes, while "lib/../a.dll" and "lib//a.dll" fail.
                if (part.Length == 0 || part == "." || part == ".." || part.EndsWith(".", StringComparison.Ordinal) || part.EndsWith(" ", StringComparison.Ordinal) || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                {
                    throw new UpdaterException(UpdaterError.InstallState, "An ownership ledger path is unsafe.");
                }
            }
            return value;
        }

        /// <summary>
        /// Turns a ledger-relative path into an absolute path under directory, refusing anything
        /// that escapes it or crosses a reparse point. Example: directory versions\2.0.0 and
        /// "lib/a.dll" become &lt;root&gt;\versions\2.0.0\lib\a.dll.
        /// </summary>
        private static string OwnedFilePath(string directory, string relative)
        {
            // The trailing separator makes the prefix test exact, so a sibling such as
            // versions\2.0.0x cannot pass as being inside versions\2.0.0.
            string baseDirectory = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string result = Path.GetFullPath(Path.Combine(directory, OwnedRelative(relative).Replace('/', Path.DirectorySeparatorChar)));
            // The prefix comparison ignores case, matching how the ledgers compare paths.
            if (!result.StartsWith(baseDirectory, StringComparison.OrdinalIgnoreCase))
            {
                throw new UpdaterException(UpdaterError.InstallState, "An ownership path escapes its version directory.");
            }
            // The resolved path is checked all the way up to the root, so a reparse point in any
            // existing ancestor stops the operation.
            RequirePlainAncestors(result);
            return result;
        }

        /// <summary>
        /// Returns the lowercase hex SHA-256 of the file content, the same 64-character form stored
        /// in ledgers and compared with FixedTimeEquals.
        /// </summary>
        private static string FileDigest(string path)
        {
            RequirePlainAncestors(path);
            // FileShare.Read lets others read the file while it is hashed but refuses concurrent
            // writers.
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
            {
                return HexEncoding.Lower(sha.ComputeHash(stream));
            }
        }

        /// <summary>
        /// Builds a map from relative forward-slash path to digest for every file under directory,
        /// after checking the tree for reparse points. The keys ignore case, the same rule
        /// ReadOwnership uses, so a snapshot and a ledger can be compared entry by entry.
        /// </summary>
        private static Dictionary<string, string> SnapshotFiles(string directory)
        {
            RequirePlainAncestors(directory);
            ValidateNoReparseTree(directory, "owned runtime");
            var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string baseDirectory = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (string file in Directory.GetFiles(directory, "*", SearchOption.AllDirectories))
            {
                // The count is checked before each add, so at most 100000 files are accepted.
                if (files.Count >= 100000)
                {
                    throw new UpdaterException(UpdaterError.InstallState, "The ownership inventory is oversized.");
                }
                // Removing the base prefix, which ends in a separator, leaves a relative path;
                // separators become '/' so the key matches the ledger format and goes through the
                // same OwnedRelative checks.
                string relative = OwnedRelative(Path.GetFullPath(file).Substring(baseDirectory.Length).Replace(Path.DirectorySeparatorChar, '/'));
                files.Add(relative, FileDigest(file));
            }
            // A payload without the entry-point executable cannot be a runtime, so no ledger is
            // ever produced for one.
            if (!files.ContainsKey("HEX-Tuner.exe"))
            {
                throw new UpdaterException(UpdaterError.InstallState, "The owned payload has no application entry point.");
            }
            return files;
        }

        /// <summary>
        /// Records the digests of the staged tree before it is moved, so VerifyOwnedRuntime can
        /// later prove that the moved copy is unchanged.
        /// </summary>
        private void CaptureStagedOwnership(string staged, string version, string previousVersion)
        {
            var files = SnapshotFiles(staged);
            WriteOwnershipInventory(files, version, previousVersion, "active-only-v1");
        }

        /// <summary>
        /// Serialises the inventory as one JSON string field. Each line is
        /// "&lt;digest&gt;\t&lt;path&gt;\n", sorted by ordinal path so the same file set always
        /// yields the same text. The ledger is replaced if it exists and created otherwise.
        /// </summary>
        private void WriteOwnershipInventory(Dictionary<string, string> files, string version, string previousVersion, string policy)
        {
            // Both the control directory and the ownership root are checked for reparse points in
            // their ancestry before the ledger is written beneath them.
            RequirePlainAncestors(control);
            Directory.CreateDirectory(OwnershipRoot);
            RequirePlainAncestors(OwnershipRoot);

            List<string> paths = new List<string>(files.Keys);
            paths.Sort(StringComparer.Ordinal);
            StringBuilder inventory = new StringBuilder();
            foreach (string path in paths)
            {
                // Example line: 64 lowercase hex characters, a tab, "bin/core.dll", then a
                // newline; ReadOwnership checks exactly this layout.
                inventory.Append(files[path]).Append('\t').Append(path).Append('\n');
            }

            string destination = OwnershipPath(version);
            // An existing ledger is replaced only if it is a plain file; a directory at that path
            // is refused rather than removed.
            if (File.Exists(destination))
            {
                RejectReparse(destination, "ownership ledger");
            }
            else if (Directory.Exists(destination))
            {
                throw new UpdaterException(UpdaterError.InstallState, "The ownership ledger is not a file.");
            }
            // The replace flag is the file's current existence, so an existing ledger goes through
            // File.Replace and a new one is created with a non-overwriting move.
            AtomicWrite(destination, "{\"schema_version\":1,\"policy\":" + JsonText.Quote(policy) + ",\"version\":" + JsonText.Quote(version) + ",\"previous_version\":" + JsonText.Quote(previousVersion) + ",\"files\":" + JsonText.Quote(inventory.ToString()) + "}\n", File.Exists(destination));
        }

        /// <summary>
        /// Parses and validates a ledger and returns path-to-digest entries. With activeOnly true
        /// only "active-only-v1" ledgers are accepted; with false, "retired-only-v1" ledgers
        /// written by retention are accepted too. Example: policy "retired-only-v1" with activeOnly
        /// false makes the inner condition false, so the ledger passes.
        /// </summary>
        private Dictionary<string, string> ReadOwnership(string version, bool activeOnly = true)
        {
            string path = OwnershipPath(version);
            RequirePlainAncestors(path);
            FileInfo info = new FileInfo(path);
            // The short-circuit OR reads Length only when the file exists; the cap is 16 MiB.
            if (!File.Exists(path) || info.Length > 16L * 1024L * 1024L)
            {
                throw new UpdaterException(UpdaterError.InstallState, "The ownership ledger is missing or oversized.");
            }
            FlatJsonObject document = FlatJsonObject.Parse(File.ReadAllText(path, new UTF8Encoding(false, true)), 16 * 1024 * 1024);
            // RequireOnly rejects unknown keys, so a ledger with extra fields is treated as
            // invalid rather than partly trusted.
            document.RequireOnly("schema_version", "policy", "version", "previous_version", "files");
            string previousValue = document.OptionalString("previous_version", 96);
            // A recorded predecessor must be strictly older than the ledger's own version.
            if (previousValue != null && ParseVersion(previousValue).CompareTo(ParseVersion(version)) >= 0)
            {
                throw new UpdaterException(UpdaterError.InstallState, "The ownership predecessor is invalid.");
            }
            string policy = document.RequireString("policy", 32);
            // The schema must be 1 and the version field must match the requested version exactly,
            // so a ledger copied onto another version's name is refused.
            if (document.RequireInteger("schema_version") != 1 || (policy != "active-only-v1" && (activeOnly || policy != "retired-only-v1")) || !String.Equals(document.RequireString("version", 96), version, StringComparison.Ordinal))
            {
                throw new UpdaterException(UpdaterError.InstallState, "The ownership ledger does not match its version and policy.");
            }
            // The inventory string is capped at 15 MiB, inside the 16 MiB file cap.
            string inventory = document.RequireString("files", 15 * 1024 * 1024);
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string rawLine in inventory.Split('\n'))
            {
                // Empty lines, including the one after the final newline, are skipped.
                if (rawLine.Length == 0)
                {
                    continue;
                }
                // A line needs at least 66 characters (64 digest characters, a tab and at least
                // one path character), a tab at index 64 and a lowercase hex digest; the 100000
                // cap matches SnapshotFiles.
                if (result.Count >= 100000 || rawLine.Length < 66 || rawLine[64] != '\t' || !HexEncoding.IsLowerSha256(rawLine.Substring(0, 64)))
                {
                    throw new UpdaterException(UpdaterError.InstallState, "The ownership inventory is invalid.");
                }
                string relative = OwnedRelative(rawLine.Substring(65));
                // The dictionary ignores case, so paths that differ only by case count as a
                // collision and the ledger is rejected.
                if (result.ContainsKey(relative))
                {
                    throw new UpdaterException(UpdaterError.InstallState, "The ownership inventory has colliding paths.");
                }
                result.Add(relative, rawLine.Substring(0, 64));
            }
            // As in SnapshotFiles, a ledger without the entry-point executable is refused.
            if (!result.ContainsKey("HEX-Tuner.exe"))
            {
                throw new UpdaterException(UpdaterError.InstallState, "The ownership inventory has no entry point.");
            }
            return result;
        }

        /// <summary>
        /// Proves that the version directory still holds every ledger file with its recorded
        /// digest. Files on disk that are not in the ledger are not checked here.
        /// </summary>
        private void VerifyOwnedRuntime(string version)
        {
            var ownership = ReadOwnership(version);
            string directory = GetVersionPath(version);
            RequirePlainAncestors(directory);
            // The whole tree is checked for reparse points before any file is opened for hashing.
            ValidateNoReparseTree(directory, "active owned runtime");
            foreach (var entry in ownership)
            {
                string path = OwnedFilePath(directory, entry.Key);
                // FixedTimeEquals compares the two hex digests; a missing file or any difference
                // stops the operation.
                if (!File.Exists(path) || !HexEncoding.FixedTimeEquals(FileDigest(path), entry.Value))
                {
                    throw new UpdaterException(UpdaterError.InstallState, "The activated runtime no longer matches its verified staged payload.");
                }
            }
        }

        /// <summary>
        /// Used when recovering a committed journal: versions committed without a ledger skip
        /// verification. A directory at the ledger path still goes to VerifyOwnedRuntime, where
        /// ReadOwnership rejects it.
        /// </summary>
        private void VerifyCommittedOwnershipIfPresent(string version)
        {
            if (File.Exists(OwnershipPath(version)) || Directory.Exists(OwnershipPath(version)))
            {
                VerifyOwnedRuntime(version);
            }
        }

        /// <summary>
        /// Removes the ledger of an activation that was rolled back: first any temp files left by
        /// an interrupted AtomicWrite of that ledger, then the ledger itself, then the ownership
        /// root if it is empty.
        /// </summary>
        private void ClearUncommittedOwnership(string version)
        {
            string destination = OwnershipPath(version);
            if (Directory.Exists(OwnershipRoot))
            {
                RequirePlainAncestors(OwnershipRoot);
                // For version 2.1.0 this matches ".2.1.0.json.<32 hex>.tmp", the temp name
                // AtomicWrite gives the ledger's destination.
                string temporaryPattern = "\\A\\." + Regex.Escape(Path.GetFileName(destination)) + "\\.[0-9a-f]{32}\\.tmp\\z";
                foreach (string temporary in Directory.GetFiles(OwnershipRoot))
                {
                    if (Regex.IsMatch(Path.GetFileName(temporary), temporaryPattern, RegexOptions.CultureInvariant))
                    {
                        RequirePlainAncestors(temporary);
                        File.Delete(temporary);
                    }
                }
            }
            if (File.Exists(destination))
            {
                // The ledger is parsed before deletion, so an unreadable or mismatched file at
                // that path is reported rather than silently removed.
                ReadOwnership(version);
                RequirePlainAncestors(destination);
                File.Delete(destination);
            }
            else if (Directory.Exists(destination))
            {
                throw new UpdaterException(UpdaterError.InstallState, "The uncommitted ownership ledger is invalid.");
            }
            // The ownership root is removed only when empty; a failure there is ignored.
            if (Directory.Exists(OwnershipRoot))
            {
                RequirePlainAncestors(OwnershipRoot);
                TryDeleteEmptyDirectory(OwnershipRoot);
            }
        }

        /// <summary>
        /// Standalone retention pass: under the operation lock, after settling any journals, it
        /// applies the active-only policy with no freshly activated pointer to update.
        /// </summary>
        public RetentionResult MaintainActiveOnly()
        {
            RequirePlainAncestors(root);
            EnsureInitialized();
            using (AcquireLock())
            {
                RecoverPendingSetupActivation();
                RecoverPendingUpdateActivation();
                return FinalizeActiveOnly(null);
            }
        }

        /// <summary>
        /// Reports whether any of the three journal paths has an entry. GetAttributes succeeds for
        /// files and directories alike, so even a directory at a journal path counts as pending;
        /// errors other than not-found propagate.
        /// </summary>
        private bool HasActivationJournal()
        {
            string[] journals = new string[] { setupJournalPath, updateJournalPath, bootstrapRepairJournalPath };
            foreach (string journal in journals)
            {
                try
                {
                    File.GetAttributes(journal);
                    return true;
                }
                catch (FileNotFoundException)
                {
                }
                catch (DirectoryNotFoundException)
                {
                }
            }
            return false;
        }

        /// <summary>
        /// Applies the active-only policy and always returns a result. Failures inside the try are
        /// recorded as deferred entries with a message rather than thrown, and a report is
        /// attempted in every case. Retention is skipped while any journal exists. An active
        /// version without a ledger returns without applying the policy, because ownership of older
        /// trees cannot be judged against it.
        /// </summary>
        private RetentionResult FinalizeActiveOnly(CurrentInstallation activated)
        {
            RetentionResult result = new RetentionResult();
            try
            {
                RequirePlainAncestors(root);
                EnsureInitialized();
                // Throwing here sends control to the outer catch, so the pending journal is
                // reported as deferred and nothing is removed.
                if (HasActivationJournal())
                {
                    throw new IOException("Activation recovery is still pending; retention was deferred.");
                }
                CurrentInstallation current = ReadCurrentCore();
                result.ActiveVersion = current.ActiveVersion;
                string ownership = OwnershipPath(current.ActiveVersion);
                if (!File.Exists(ownership) && !Directory.Exists(ownership))
                {
                    return result;
                }
                // The active runtime must still match its ledger before the ledger's paths are
                // used to classify files in older versions.
                VerifyOwnedRuntime(current.ActiveVersion);
                var activeFiles = ReadOwnership(current.ActiveVersion);
                Checkpoint("before-retention-pointer");
                // The predecessor comes from the pointer or, if the pointer has none, from the
                // ledger; LegacyVersionIsOwned accepts that version without the product checks.
                string previous = current.PreviousVersion;
                if (previous == null)
                {
                    FlatJsonObject document = FlatJsonObject.Parse(File.ReadAllText(ownership, new UTF8Encoding(false, true)), 16 * 1024 * 1024);
                    previous = document.OptionalString("previous_version", 96);
                }
                // The rollback pointer is cleared before any deletion, so Rollback reports no
                // previous version instead of pointing at a directory that is being removed.
                if (current.PreviousVersion != null)
                {
                    current.PreviousVersion = null;
                    current.PreviousPath = null;
                    WriteCurrent(current, true);
                }
                // The caller's object is updated as well, so the results returned by Apply,
                // InstallBaseline and InstallPrepared report no previous version once the pointer
                // has been cleared.
                if (activated != null)
                {
                    activated.PreviousVersion = null;
                    activated.PreviousPath = null;
                }
                // PolicyApplied becomes true once the pointer no longer names a rollback target,
                // even if some version directories are deferred below.
                result.PolicyApplied = true;
                Checkpoint("after-retention-pointer");
                // Only directory names that parse, equal their canonical text and are older than
                // the active version are candidates. Example: with active 3.0.0, a directory 2.5.0
                // is processed, 3.1.0 is left alone as newer, and names that do not parse are
                // skipped.
                foreach (string directory in Directory.GetDirectories(versions))
                {
                    string version = Path.GetFileName(directory);
                    SemanticVersion parsed;
                    if (SemanticVersion.TryParse(version, out parsed) && String.Equals(parsed.Text, version, StringComparison.Ordinal) && !String.Equals(version, current.ActiveVersion, StringComparison.OrdinalIgnoreCase) && parsed.CompareTo(ParseVersion(current.ActiveVersion)) < 0)
                    {
                        // Each version is removed in its own try, so one locked or unowned
                        // directory defers only that version.
                        try
                        {
                            RemoveInactiveVersion(version, previous, activeFiles, result);
                        }
                        catch (Exception ex)
                        {
                            result.DeferredVersions++;
                            result.Details.Add(version + ": " + ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                result.DeferredVersions++;
                result.Details.Add("Retention deferred: " + ex.Message);
            }
            // The report is written after both success and failure, so the control directory
            // always shows the outcome of the most recent pass when the write succeeds.
            TryWriteRetentionReport(result);
            return result;
        }

        /// <summary>
        /// Decides whether a version directory without a ledger may be treated as this product's
        /// own. The entry-point executable must exist. The recorded predecessor is accepted on that
        /// alone; any other version must also carry the expected product and company names in the
        /// executable's version resource, plus three further known files.
        /// </summary>
        private bool LegacyVersionIsOwned(string directory, string version, string previous)
        {
            RequirePlainAncestors(directory);
            string executable = Path.Combine(directory, "HEX-Tuner.exe");
            if (!File.Exists(executable))
            {
                return false;
            }
            if (String.Equals(version, previous, StringComparison.Ordinal))
            {
                return true;
            }
            // The version resource is read only for versions other than the predecessor.
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(executable);
            return String.Equals(info.ProductName, "HEX Tuner", StringComparison.Ordinal) && String.Equals(info.CompanyName, "ECU Service", StringComparison.Ordinal) && File.Exists(Path.Combine(directory, "FormulaCatalogue.exe")) && File.Exists(Path.Combine(directory, "commercial-settings.json")) && File.Exists(Path.Combine(directory, "HexTuner.Licensing.dll"));
        }

        /// <summary>
        /// Removes one older version directory. Files it can prove it owns are deleted after a last
        /// digest check; everything else is moved into a unique preservation folder. Any exception
        /// leaves the remaining files in place and is counted by the caller as a deferral.
        /// </summary>
        private void RemoveInactiveVersion(string version, string previous, Dictionary<string, string> activeFiles, RetentionResult result)
        {
            // Checked again here because the journal state can change between the caller's check
            // and this version's turn.
            if (HasActivationJournal())
            {
                throw new IOException("An activation journal prevents retention.");
            }
            CurrentInstallation current = ReadCurrentCore();
            if (String.Equals(version, current.ActiveVersion, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("The active version is never a cleanup target.");
            }
            string directory = GetVersionPath(version);
            RequirePlainAncestors(directory);
            // A reparse point anywhere in the tree stops processing before any file is classified
            // or moved.
            ValidateNoReparseTree(directory, "inactive version");
            string ownershipPath = OwnershipPath(version);
            Dictionary<string, string> owned = null;
            // With its own ledger a version must match that ledger; without one it must pass the
            // legacy ownership test or it is left untouched.
            bool hasOwnership = File.Exists(ownershipPath) || Directory.Exists(ownershipPath);
            if (hasOwnership)
            {
                owned = ReadOwnership(version, false);
            }
            else if (!LegacyVersionIsOwned(directory, version, previous))
            {
                throw new IOException("Unowned version directory was left untouched.");
            }
            // Known paths are the active ledger's paths plus a fixed list of application file
            // names; a file outside this set is never deleted.
            var knownFiles = new HashSet<string>(activeFiles.Keys, StringComparer.OrdinalIgnoreCase);
            string[] exactEntries = new string[] { "HEX-Tuner.exe", "HEX-Tuner.exe.config", "FormulaCatalogue.exe", "FormulaCatalogue.exe.config", "HexTuner.CommercialIntegration.dll", "HexTuner.CommercialIntegration.dll.config", "HexTuner.Licensing.dll", "commercial-settings.json", "run.py", "THIRD_PARTY_LICENSES.txt" };
            foreach (string entry in exactEntries)
            {
                knownFiles.Add(entry);
            }

            string baseDirectory = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            List<string> files = new List<string>(Directory.GetFiles(directory, "*", SearchOption.AllDirectories));
            List<string> preserved = new List<string>();
            List<string> deletable = new List<string>();
            Dictionary<string, string> deletableDigests = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string file in files)
            {
                string relative = OwnedRelative(Path.GetFullPath(file).Substring(baseDirectory.Length).Replace(Path.DirectorySeparatorChar, '/'));
                // A file is deletable only if its path is known and, when the version has a
                // ledger, its digest matches that ledger. Example: a known file whose content was
                // edited after install fails the digest check and is preserved instead.
                bool knownAndOwned = knownFiles.Contains(relative) && (!hasOwnership || (owned.TryGetValue(relative, out var owner) && HexEncoding.FixedTimeEquals(FileDigest(file), owner)));
                if (knownAndOwned)
                {
                    deletable.Add(relative);
                    // The digest is recorded now and compared again just before deletion, so a
                    // file that changes between classification and deletion stops the pass.
                    deletableDigests.Add(relative, FileDigest(file));
                }
                else
                {
                    preserved.Add(relative);
                }
            }
            // A legacy version receives a retired-only ledger listing the deletable files, so an
            // interrupted pass can resume later through the ledger branch with the same set.
            if (!hasOwnership)
            {
                WriteOwnershipInventory(deletableDigests, version, null, "retired-only-v1");
            }

            // Opening each file with FileShare.None fails if another process holds it open; this
            // happens before any move or delete, so a version in use is deferred intact. The
            // handle is closed immediately, so the check applies only at that moment.
            foreach (string file in files)
            {
                RequirePlainAncestors(file);
                using (FileStream old = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                }
            }

            string preservation = null;
            // Preserved files go to preserved-user-files/<version>-<32 hex>, a new folder for each
            // pass, so earlier preservations are never overwritten.
            if (preserved.Count != 0)
            {
                string preservationRoot = Path.Combine(root, "preserved-user-files");
                RequirePlainAncestors(preservationRoot);
                if (File.Exists(preservationRoot))
                {
                    throw new IOException("The preservation directory is invalid.");
                }
                Directory.CreateDirectory(preservationRoot);
                preservation = Path.Combine(preservationRoot, version + "-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(preservation);
                RequirePlainAncestors(preservation);
                foreach (string relative in preserved)
                {
                    string source = OwnedFilePath(directory, relative);
                    string destination = OwnedFilePath(preservation, relative);
                    // Subdirectories are recreated under the preservation folder so each file
                    // keeps its relative path.
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    RequirePlainAncestors(destination);
                    // Moving rather than copying empties the version directory, which is what lets
                    // DeleteEmptyOwnedDirectories remove it later.
                    File.Move(source, destination);
                    result.PreservedFiles++;
                }
                result.Details.Add("Unknown or changed files preserved at " + preservation);
            }

            // Preservation is finished before the first delete, so an interruption here leaves
            // only owned files in the version directory.
            Checkpoint("before-retention-delete");
            foreach (string relative in deletable)
            {
                // Re-checked before every file: a new journal, or this version becoming active,
                // stops deletion at once.
                if (HasActivationJournal() || String.Equals(ReadCurrentCore().ActiveVersion, version, StringComparison.OrdinalIgnoreCase))
                {
                    throw new IOException("Installation state changed during retention.");
                }
                string source = OwnedFilePath(directory, relative);
                // A file that is already gone is skipped, so a resumed pass does not fail on files
                // an earlier pass removed.
                if (File.Exists(source))
                {
                    // A digest that differs from the one recorded during classification stops the
                    // pass and leaves the changed file in place.
                    if (!HexEncoding.FixedTimeEquals(FileDigest(source), deletableDigests[relative]))
                    {
                        throw new IOException("An inactive file changed during retention; it was left untouched.");
                    }
                    File.Delete(source);
                    Checkpoint("after-retention-file-delete");
                }
            }
            // Directories are removed from the bottom up and only when empty; whatever remains
            // keeps the version directory alive.
            DeleteEmptyOwnedDirectories(directory);
            // A directory that still exists means something was locked or left behind, so the
            // version is reported as deferred and retried on a later pass.
            if (Directory.Exists(directory))
            {
                throw new IOException("The old version is locked or contains unprocessed files; retry is pending.");
            }
            result.DeletedVersions++;
            result.Details.Add("Removed inactive version " + version + ".");
        }

        /// <summary>
        /// Post-order walk: children first, then this directory with a non-recursive delete, so a
        /// directory that still has content is never removed.
        /// </summary>
        private static void DeleteEmptyOwnedDirectories(string directory)
        {
            RequirePlainAncestors(directory);
            foreach (string child in Directory.GetDirectories(directory))
            {
                DeleteEmptyOwnedDirectories(child);
            }
            RequirePlainAncestors(directory);
            if (Directory.GetFileSystemEntries(directory).Length == 0)
            {
                Directory.Delete(directory, false);
            }
        }

        /// <summary>
        /// Writes .updater/retention-result.json with the counts and messages of one pass. Every
        /// failure is swallowed, so the report can never change the retention outcome; a directory
        /// at the report path simply skips the write.
        /// </summary>
        private void TryWriteRetentionReport(RetentionResult result)
        {
            try
            {
                RequirePlainAncestors(control);
                string path = Path.Combine(control, "retention-result.json");
                if (File.Exists(path))
                {
                    RejectReparse(path, "retention report");
                }
                else if (Directory.Exists(path))
                {
                    return;
                }
                // Details are joined with newlines into one JSON string, as the ownership
                // inventory is.
                string details = String.Join("\n", result.Details.ToArray());
                AtomicWrite(path, "{\"schema_version\":1,\"active_version\":" + JsonText.Quote(result.ActiveVersion) + ",\"active_only\":" + (result.PolicyApplied ? "true" : "false") + ",\"deleted_versions\":" + result.DeletedVersions.ToString(CultureInfo.InvariantCulture) + ",\"deferred_versions\":" + result.DeferredVersions.ToString(CultureInfo.InvariantCulture) + ",\"preserved_files\":" + result.PreservedFiles.ToString(CultureInfo.InvariantCulture) + ",\"details\":" + JsonText.Quote(details) + "}\n", File.Exists(path));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Swaps the active and previous versions. Example: active 2.1.0 with previous 2.0.0
        /// becomes active 2.0.0 with previous 2.1.0, and a second call swaps them back. Only the
        /// directory's existence and reparse status are checked; no ledger verification or
        /// retention runs here.
        /// </summary>
        public CurrentInstallation Rollback()
        {
            EnsureInitialized();
            using (AcquireLock())
            {
                RecoverPendingSetupActivation();
                RecoverPendingUpdateActivation();
                CurrentInstallation current = ReadCurrentCore();
                // Once FinalizeActiveOnly has cleared the previous pointer, rollback is
                // unavailable by design, because the older directory may already have been
                // removed.
                if (String.IsNullOrEmpty(current.PreviousVersion))
                {
                    throw new UpdaterException(UpdaterError.RollbackUnavailable, "No previous version is available for rollback.");
                }
                string target = GetVersionPath(current.PreviousVersion);
                if (!Directory.Exists(target))
                {
                    throw new UpdaterException(UpdaterError.RollbackUnavailable, "The previous version directory is missing.");
                }
                RejectReparse(target, "previous version directory");

                // The previous path is rebuilt from the version rather than copied from the old
                // active path; ReadCurrentCore enforces the same form.
                CurrentInstallation next = new CurrentInstallation
                {
                    ActiveVersion = current.PreviousVersion,
                    ActivePath = RelativeVersionPath(current.PreviousVersion),
                    PreviousVersion = current.ActiveVersion,
                    PreviousPath = RelativeVersionPath(current.ActiveVersion),
                    ActivatedAt = UnixNow()
                };
                WriteCurrent(next, true);
                return next;
            }
        }

        /// <summary>
        /// Test-only activation: it points current.json at an existing directory without a journal,
        /// a ledger or any recovery, and takes the previous fields from the current pointer.
        /// </summary>
        internal CurrentInstallation ActivatePreparedForTest(string version)
        {
            EnsureInitialized();
            SemanticVersion parsed = ParseVersion(version);
            using (AcquireLock())
            {
                CurrentInstallation current = ReadCurrentCore();
                string target = GetVersionPath(parsed.Text);
                if (!Directory.Exists(target))
                {
                    throw new UpdaterException(UpdaterError.InstallState, "Prepared version directory is missing.");
                }
                CurrentInstallation next = new CurrentInstallation
                {
                    ActiveVersion = parsed.Text,
                    ActivePath = RelativeVersionPath(parsed.Text),
                    PreviousVersion = current.ActiveVersion,
                    PreviousPath = current.ActivePath,
                    ActivatedAt = UnixNow()
                };
                WriteCurrent(next, true);
                return next;
            }
        }

        /// <summary>
        /// Strict reader for current.json. It requires the exact key set and schema 1, versions
        /// that parse, paths that equal "versions/&lt;version&gt;" exactly, a previous path only
        /// together with a previous version, an activation time within bounds, and an active
        /// directory that exists and is not a reparse point. Example: active "2.0.0" requires
        /// active_path "versions/2.0.0"; a backslash form fails.
        /// </summary>
        private CurrentInstallation ReadCurrentCore()
        {
            try
            {
                // GetAttributes throws when the file is missing, and the catch below turns that
                // into the "missing or invalid" install-state error.
                RejectReparse(currentPath, "current.json");
                // The decoder throws on invalid UTF-8, so a corrupted pointer is rejected rather
                // than read with replacement characters.
                string raw = File.ReadAllText(currentPath, new UTF8Encoding(false, true));
                FlatJsonObject document = FlatJsonObject.Parse(raw, 32 * 1024);
                document.RequireOnly("schema_version", "active_version", "active_path", "previous_version", "previous_path", "activated_at");
                if (document.RequireInteger("schema_version") != 1)
                {
                    throw new FormatException("Unsupported current.json schema.");
                }
                string active = document.RequireString("active_version", 96);
                ParseVersion(active);
                string activePath = document.RequireString("active_path", 256);
                if (!String.Equals(activePath, RelativeVersionPath(active), StringComparison.Ordinal))
                {
                    throw new FormatException("Invalid active path.");
                }
                // OptionalString lets both previous fields be absent, which is the normal state
                // after a fresh install or a retention pass.
                string previous = document.OptionalString("previous_version", 96);
                string previousPath = document.OptionalString("previous_path", 256);
                if (previous != null)
                {
                    ParseVersion(previous);
                    if (!String.Equals(previousPath, RelativeVersionPath(previous), StringComparison.Ordinal))
                    {
                        throw new FormatException("Invalid previous path.");
                    }
                }
                else if (previousPath != null)
                {
                    throw new FormatException("Unexpected previous path.");
                }
                long activatedAt = document.RequireInteger("activated_at");
                // Zero, negative or larger-than-limit timestamps are refused.
                if (activatedAt < 1 || activatedAt > 253402300799L)
                {
                    throw new FormatException("Invalid activation time.");
                }

                // The pointer is valid only while its target exists, so a version directory
                // removed outside the updater shows up as an install-state error everywhere the
                // pointer is read.
                string targetDirectory = GetVersionPath(active);
                if (!Directory.Exists(targetDirectory))
                {
                    throw new FormatException("Active version directory is missing.");
                }
                RejectReparse(targetDirectory, "active version directory");
                return new CurrentInstallation
                {
                    ActiveVersion = active,
                    ActivePath = activePath,
                    PreviousVersion = previous,
                    PreviousPath = previousPath,
                    ActivatedAt = activatedAt
                };
            }
            catch (UpdaterException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Parse, format and I/O failures all become one install-state error, with the
                // cause attached.
                throw new UpdaterException(UpdaterError.InstallState, "current.json is missing or invalid.", ex);
            }
        }

        /// <summary>
        /// Serialises the pointer in the fixed key order that ReadCurrentCore accepts and commits
        /// it atomically; replace selects between replacing an existing file and creating a new
        /// one.
        /// </summary>
        private void WriteCurrent(CurrentInstallation state, bool replace)
        {
            string json = "{\"schema_version\":1,\"active_version\":" + JsonText.Quote(state.ActiveVersion)
                + ",\"active_path\":" + JsonText.Quote(state.ActivePath)
                + ",\"previous_version\":" + JsonText.Quote(state.PreviousVersion)
                + ",\"previous_path\":" + JsonText.Quote(state.PreviousPath)
                + ",\"activated_at\":" + state.ActivatedAt.ToString(CultureInfo.InvariantCulture)
                + "}\n";
            // The hook runs after serialisation and before any disk write, so a failure it raises
            // leaves the committed pointer unchanged.
            if (beforeCurrentCommit != null)
            {
                beforeCurrentCommit();
            }
            AtomicWrite(currentPath, json, replace);
        }

        /// <summary>
        /// Moves a staged tree into place and commits the pointer; if the commit fails the tree is
        /// moved back, so the staged copy remains for a retry.
        /// </summary>
        private void MoveAndCommit(string staged, string target, CurrentInstallation next, bool replace)
        {
            Directory.Move(staged, target);
            try
            {
                WriteCurrent(next, replace);
            }
            catch (Exception ex)
            {
                // If the restore itself fails, RestoreMovedTree throws its own install-state
                // error, which replaces the commit failure.
                RestoreMovedTree(target, staged);
                UpdaterException typed = ex as UpdaterException;
                if (typed != null)
                {
                    throw typed;
                }
                throw new UpdaterException(UpdaterError.InstallState, "The activation state could not be committed; the staged version was restored for retry.", ex);
            }
        }

        /// <summary>
        /// Setup activation transaction. The order is: journal, ledger of the staged baseline, old
        /// bootstrap moved to a backup under control, staged bootstrap moved into place, baseline
        /// moved into versions/, moved files verified against the ledger, pointer committed. Any
        /// failure runs RecoverPendingSetupActivation, which reverses the moves while the pointer
        /// still names the old version.
        /// </summary>
        private void ReplaceBootstrapAndCommit(string staged, string target, string stagedBootstrap, CurrentInstallation next, bool replace, bool managedInstall)
        {
            string bootstrapPath = Path.Combine(root, "bootstrap");
            // The backup name includes a fresh GUID; recovery accepts only names of the form
            // bootstrap-backup-<32 hex>.
            string backupName = "bootstrap-backup-" + Guid.NewGuid().ToString("N");
            string backupPath = Path.Combine(control, backupName);
            // A file at the bootstrap path is invalid layout, and the backup path must be free
            // before the journal names it.
            if (File.Exists(bootstrapPath) || Directory.Exists(backupPath) || File.Exists(backupPath))
            {
                throw new UpdaterException(UpdaterError.InstallState, "The fixed bootstrap layout is invalid.");
            }
            bool hadBootstrap = Directory.Exists(bootstrapPath);
            if (hadBootstrap)
            {
                // A fresh install with an existing bootstrap directory is refused because recovery
                // rejects a journal that records a bootstrap without a previous version, so such a
                // backup could never be restored.
                if (!managedInstall)
                {
                    throw new UpdaterException(UpdaterError.InstallState, "An uninitialized install contains an unmanaged bootstrap directory.");
                }
                ValidateNoReparseTree(bootstrapPath, "installed bootstrap directory");
            }

            // The journal is written before the first move, so an interruption at any later point
            // leaves a record that recovery can act on.
            WriteSetupJournal(next.ActiveVersion, next.PreviousVersion, backupName, hadBootstrap);
            Checkpoint("after-journal");
            try
            {
                // The ledger is captured from the staged tree while it is still in staging, so the
                // verification after the move compares against the content that passed validation.
                CaptureStagedOwnership(staged, next.ActiveVersion, next.PreviousVersion);
                // Checked again instead of relying on hadBootstrap, so the move runs only if the
                // directory is still there.
                if (Directory.Exists(bootstrapPath))
                {
                    Directory.Move(bootstrapPath, backupPath);
                }
                Checkpoint("after-old-bootstrap-move");
                Directory.Move(stagedBootstrap, bootstrapPath);
                Checkpoint("after-new-bootstrap-move");
                Directory.Move(staged, target);
                Checkpoint("after-baseline-move");
                // Verification happens before the commit; a mismatch throws here, and recovery
                // moves the baseline and bootstrap back because the pointer still names the old
                // version.
                VerifyOwnedRuntime(next.ActiveVersion);
                // Writing the pointer is the commit point: from here on, recovery keeps the new
                // trees instead of reversing them.
                WriteCurrent(next, replace);
                Checkpoint("after-current-commit");
            }
            catch (Exception ex)
            {
                // Recover while the fixed bootstrap and setup transaction lock are
                // still present. A retry never proceeds until current.json agrees.
                RecoverPendingSetupActivation();
                // The original typed error is rethrown after recovery so the caller sees why
                // activation failed rather than a generic message.
                UpdaterException typed = ex as UpdaterException;
                if (typed != null)
                {
                    throw typed;
                }
                throw new UpdaterException(UpdaterError.InstallState, "Setup activation failed and was restored for retry.", ex);
            }
            // After a successful commit this call takes the committed branch: it checks the new
            // trees, deletes the bootstrap backup and removes the journal. It must run before
            // FinalizeActiveOnly, which defers all retention while any journal exists.
            RecoverPendingSetupActivation();
            FinalizeActiveOnly(next);
        }

        /// <summary>
        /// Calls the phase hook with a name when one is configured; the checkpoints only report
        /// progress and change no state.
        /// </summary>
        private void Checkpoint(string phase)
        {
            if (checkpointHook != null)
            {
                checkpointHook(phase);
            }
        }

        /// <summary>
        /// Update transaction, like the Setup one but without a bootstrap: journal, ledger of the
        /// staged tree, move into versions/, verification against the ledger, pointer commit, then
        /// recovery to clear the journal, then retention.
        /// </summary>
        private void MoveUpdateAndCommit(string staging, string target, string operation, CurrentInstallation next)
        {
            WriteUpdateJournal(next.ActiveVersion, next.PreviousVersion, operation);
            Checkpoint("after-update-journal");
            try
            {
                // As in Setup, the ledger is taken from the staging copy before the move, so the
                // verification after the move compares against what passed the Authenticode gate.
                CaptureStagedOwnership(staging, next.ActiveVersion, next.PreviousVersion);
                Directory.Move(staging, target);
                Checkpoint("after-update-move");
                VerifyOwnedRuntime(next.ActiveVersion);
                // replace is true because an update always has an existing pointer to replace.
                WriteCurrent(next, true);
                Checkpoint("after-update-current-commit");
            }
            catch (Exception ex)
            {
                // Recovery decides from current.json: if the commit happened it finishes cleanup;
                // if not, it removes the moved tree and the ledger.
                RecoverPendingUpdateActivation();
                UpdaterException typed = ex as UpdaterException;
                if (typed != null)
                {
                    throw typed;
                }
                throw new UpdaterException(UpdaterError.InstallState, "Update activation failed and was restored for retry.", ex);
            }
            // On success this removes the journal and partial package, which must happen before
            // FinalizeActiveOnly can apply retention.
            RecoverPendingUpdateActivation();
            FinalizeActiveOnly(next);
        }

        /// <summary>
        /// Creates the update journal without replace; an existing one means an earlier update is
        /// still unresolved, so this update stops before touching any tree.
        /// </summary>
        private void WriteUpdateJournal(string version, string previousVersion, string operation)
        {
            if (File.Exists(updateJournalPath) || Directory.Exists(updateJournalPath))
            {
                throw new UpdaterException(UpdaterError.InstallState, "An update activation recovery journal already exists.");
            }
            string content = "{\"schema_version\":1,\"version\":" + JsonText.Quote(version) + ",\"previous_version\":" + JsonText.Quote(previousVersion) + ",\"operation\":" + JsonText.Quote(operation) + "}\n";
            AtomicWrite(updateJournalPath, content, false);
        }

        /// <summary>
        /// Settles an interrupted update. Orphaned pointer temps are cleared first. Without a
        /// journal only orphaned journal temps are removed. With a journal, a pointer that already
        /// names the new version means the update was committed, and only the leftovers are
        /// removed. A pointer that still names the previous version means it was not committed, and
        /// the moved or staged tree, the partial package and the ledger are removed. Any other
        /// pointer is reported as a mismatch.
        /// </summary>
        private void RecoverPendingUpdateActivation()
        {
            // Leftover temp files of current.json are deleted before the pointer is read, so they
            // never accumulate beside it.
            ClearInterruptedCurrentTemps();
            if (!File.Exists(updateJournalPath))
            {
                if (Directory.Exists(updateJournalPath))
                {
                    throw new UpdaterException(UpdaterError.InstallState, "The update activation recovery journal is invalid.");
                }
                // With no journal, leftover temp files of the journal itself may remain from an
                // interrupted AtomicWrite; they are removed here.
                ClearInterruptedActivationTemps("update-activation");
                return;
            }
            try
            {
                RejectReparse(updateJournalPath, "update activation recovery journal");
                FlatJsonObject journal = FlatJsonObject.Parse(File.ReadAllText(updateJournalPath, new UTF8Encoding(false, true)), 16 * 1024);
                journal.RequireOnly("schema_version", "version", "previous_version", "operation");
                if (journal.RequireInteger("schema_version") != 1)
                {
                    throw new FormatException("Unsupported update activation journal schema.");
                }
                string version = journal.RequireString("version", 96);
                ParseVersion(version);
                // An update journal always names a previous version, because Apply and
                // InstallPrepared run only on an initialized install.
                string previous = journal.RequireString("previous_version", 96);
                ParseVersion(previous);
                string operation = journal.RequireString("operation", 160);
                // Example: version "2.1.0" with operation "2.1.0-" plus 32 hex digits; dropping
                // the last 32 characters leaves "2.1.0-", which must equal the version plus a
                // hyphen, and the regex requires those 32 characters to be lowercase hex.
                if (!String.Equals(operation.Substring(0, operation.Length - 32), version + "-", StringComparison.Ordinal) || !Regex.IsMatch(operation, "[0-9a-f]{32}\\z", RegexOptions.CultureInvariant))
                {
                    throw new FormatException("Invalid update operation name.");
                }

                string target = GetVersionPath(version);
                string staging = Path.Combine(versions, ".staging");
                string extracted = Path.Combine(staging, operation);
                string partial = Path.Combine(control, "work", operation + ".zip.partial");
                CurrentInstallation current = ReadCurrentCore();
                // Committed case: the new directory must exist and still match its ledger before
                // the leftovers are cleared.
                if (String.Equals(current.ActiveVersion, version, StringComparison.Ordinal))
                {
                    if (!Directory.Exists(target))
                    {
                        throw new UpdaterException(UpdaterError.InstallState, "Committed update files are missing.");
                    }
                    RejectReparse(target, "committed update version");
                    VerifyCommittedOwnershipIfPresent(version);
                    TryDeleteFile(partial);
                    TryDeleteFile(updateJournalPath);
                    return;
                }
                // A pointer that names neither version means the journal belongs to some other
                // state, which recovery will not guess at.
                if (!String.Equals(current.ActiveVersion, previous, StringComparison.Ordinal))
                {
                    throw new UpdaterException(UpdaterError.InstallState, "Update recovery does not match the active version.");
                }
                Directory.CreateDirectory(staging);
                RejectReparse(staging, "version staging directory");
                // An uncommitted move is undone by renaming the target back into staging, so all
                // deletion happens under .staging; a staging copy that also exists makes the state
                // ambiguous.
                if (Directory.Exists(target))
                {
                    RejectReparse(target, "uncommitted update target");
                    if (Directory.Exists(extracted) || File.Exists(extracted))
                    {
                        throw new UpdaterException(UpdaterError.InstallState, "Update recovery found two candidates.");
                    }
                    Directory.Move(target, extracted);
                }
                else if (File.Exists(extracted))
                {
                    throw new UpdaterException(UpdaterError.InstallState, "Update recovery found an invalid staging path.");
                }

                // The staging tree is checked for reparse points before it is deleted, and a tree
                // that survives deletion stops recovery with the journal still in place for the
                // next attempt.
                if (Directory.Exists(extracted))
                {
                    ValidateNoReparseTree(extracted, "uncommitted update staging");
                    SafeZipExtractor.SafeDeleteOwnedTree(extracted);
                    if (Directory.Exists(extracted))
                    {
                        throw new UpdaterException(UpdaterError.InstallState, "Update recovery could not clear its staging tree.");
                    }
                    Checkpoint("after-update-staging-delete");
                }
                TryDeleteFile(partial);
                Checkpoint("after-update-package-delete");
                // The ledger for the uncommitted version is removed after the trees, so a retry
                // that stops earlier still finds a ledger that matches its journal.
                ClearUncommittedOwnership(version);
                TryDeleteFile(updateJournalPath);
                // TryDeleteFile swallows errors, so the existence check turns a failed delete into
                // an error while the journal stays in place.
                if (File.Exists(updateJournalPath))
                {
                    throw new UpdaterException(UpdaterError.InstallState, "Update recovery could not clear its journal.");
                }
            }
            catch (UpdaterException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new UpdaterException(UpdaterError.InstallState, "The pending update activation could not be recovered safely.", ex);
            }
        }

        /// <summary>
        /// Same-version Setup repair that replaces only the bootstrap. The journal is written
        /// uncommitted, the old bootstrap is moved to a backup, the staged bootstrap is moved in
        /// and validated, and the journal is rewritten as committed. The follow-up recovery deletes
        /// the backup and the unused staged baseline. The runtime and current.json are never
        /// touched.
        /// </summary>
        private void RepairBootstrapAndKeepRuntime(string stagedBaseline, string stagedBootstrap, string version)
        {
            string bootstrapPath = Path.Combine(root, "bootstrap");
            // Uses its own backup name form, which RecoverPendingBootstrapRepair matches exactly;
            // the Setup activation backup form is not accepted here.
            string backupName = "bootstrap-repair-backup-" + Guid.NewGuid().ToString("N");
            string backupPath = Path.Combine(control, backupName);
            if (File.Exists(bootstrapPath) || Directory.Exists(backupPath) || File.Exists(backupPath))
            {
                throw new UpdaterException(UpdaterError.InstallState, "The fixed bootstrap repair layout is invalid.");
            }
            bool hadBootstrap = Directory.Exists(bootstrapPath);
            if (hadBootstrap)
            {
                ValidateNoReparseTree(bootstrapPath, "installed bootstrap directory");
            }

            // The first journal write records committed = false, so an interruption before the
            // rewrite below is rolled back by restoring the backup.
            WriteBootstrapRepairJournal(version, backupName, hadBootstrap, false, false);
            Checkpoint("after-bootstrap-repair-journal");
            try
            {
                if (hadBootstrap)
                {
                    Directory.Move(bootstrapPath, backupPath);
                }
                Checkpoint("after-bootstrap-repair-old-bootstrap-move");
                Directory.Move(stagedBootstrap, bootstrapPath);
                Checkpoint("after-bootstrap-repair-new-bootstrap-move");
                // The bootstrap is validated in its final place before the commit, so a tree with
                // missing files is never committed.
                ValidateBootstrapTree(bootstrapPath);
                // Rewriting the journal with committed = true is the commit point: after it,
                // recovery keeps the new bootstrap and removes the backup.
                WriteBootstrapRepairJournal(version, backupName, hadBootstrap, true, true);
                Checkpoint("after-bootstrap-repair-commit");
            }
            catch (Exception ex)
            {
                // On failure the uncommitted journal drives the rollback: the new bootstrap goes
                // back to staging and the backup is restored.
                RecoverPendingBootstrapRepair();
                UpdaterException typed = ex as UpdaterException;
                if (typed != null)
                {
                    throw typed;
                }
                throw new UpdaterException(UpdaterError.InstallState, "Setup bootstrap repair failed and was restored for retry.", ex);
            }
            // After the commit this clears the backup, the unused baseline stage and the journal.
            RecoverPendingBootstrapRepair();
            // Usually already deleted by the committed recovery branch; this handles a baseline
            // stage that is still present, and refuses a file standing in its place.
            if (Directory.Exists(stagedBaseline))
            {
                ValidateNoReparseTree(stagedBaseline, "same-version Setup baseline staging");
                SafeZipExtractor.SafeDeleteOwnedTree(stagedBaseline);
                if (Directory.Exists(stagedBaseline))
                {
                    throw new UpdaterException(UpdaterError.InstallState, "The unused same-version Setup baseline could not be cleared.");
                }
            }
            else if (File.Exists(stagedBaseline))
            {
                throw new UpdaterException(UpdaterError.InstallState, "The same-version Setup baseline path is invalid.");
            }
        }

        /// <summary>
        /// Writes the repair journal: a first write must not find an existing journal, and the
        /// commit rewrite must find the one it replaces. had_bootstrap is stored as 0 or 1 and
        /// committed as a JSON boolean.
        /// </summary>
        private void WriteBootstrapRepairJournal(string version, string backupName, bool hadBootstrap, bool committed, bool replace)
        {
            if (!replace)
            {
                if (File.Exists(bootstrapRepairJournalPath) || Directory.Exists(bootstrapRepairJournalPath))
                {
                    throw new UpdaterException(UpdaterError.InstallState, "A Setup bootstrap repair journal already exists.");
                }
            }
            // A journal that vanished before the commit rewrite stops the repair instead of
            // creating a new journal that records it as committed.
            if (replace && !File.Exists(bootstrapRepairJournalPath))
            {
                throw new UpdaterException(UpdaterError.InstallState, "The Setup bootstrap repair journal disappeared before commit.");
            }
            string content = "{\"schema_version\":1,\"version\":" + JsonText.Quote(version)
                + ",\"backup_name\":" + JsonText.Quote(backupName)
                + ",\"had_bootstrap\":" + (hadBootstrap ? "1" : "0")
                + ",\"committed\":" + (committed ? "true" : "false")
                + "}\n";
            AtomicWrite(bootstrapRepairJournalPath, content, replace);
        }

        /// <summary>
        /// Settles an interrupted bootstrap repair. Committed journals finish cleanup: the backup
        /// and the unused baseline stage are deleted, then the journal. Uncommitted journals
        /// reverse the bootstrap moves and leave both staged trees where they are, so Setup can
        /// retry. The pointer must name the journal's version in both cases.
        /// </summary>
        private void RecoverPendingBootstrapRepair()
        {
            // Orphaned temp files of this journal are removed whether or not the journal itself
            // exists.
            ClearInterruptedActivationTemps("setup-bootstrap-repair");
            if (!File.Exists(bootstrapRepairJournalPath))
            {
                if (Directory.Exists(bootstrapRepairJournalPath))
                {
                    throw new UpdaterException(UpdaterError.InstallState, "The Setup bootstrap repair journal is invalid.");
                }
                return;
            }
            try
            {
                RejectReparse(bootstrapRepairJournalPath, "Setup bootstrap repair journal");
                FlatJsonObject journal = FlatJsonObject.Parse(File.ReadAllText(bootstrapRepairJournalPath, new UTF8Encoding(false, true)), 16 * 1024);
                journal.RequireOnly("schema_version", "version", "backup_name", "had_bootstrap", "committed");
                if (journal.RequireInteger("schema_version") != 1)
                {
                    throw new FormatException("Unsupported Setup bootstrap repair journal schema.");
                }
                string version = journal.RequireString("version", 96);
                ParseVersion(version);
                string backupName = journal.RequireString("backup_name", 112);
                // Only names this class generates are accepted, so a tampered journal cannot
                // direct recovery at another path under control.
                if (!Regex.IsMatch(backupName, "\\Abootstrap-repair-backup-[0-9a-f]{32}\\z", RegexOptions.CultureInvariant))
                {
                    throw new FormatException("Invalid Setup bootstrap repair backup name.");
                }
                long hadBootstrapValue = journal.RequireInteger("had_bootstrap");
                if (hadBootstrapValue != 0 && hadBootstrapValue != 1)
                {
                    throw new FormatException("Invalid Setup bootstrap repair state.");
                }
                bool hadBootstrap = hadBootstrapValue == 1;
                // A missing committed flag is treated as false, which selects the rollback branch.
                bool committed = journal.OptionalBoolean("committed") ?? false;
                // A repair never changes the active version, so a pointer that names another
                // version means the journal does not belong to this install state.
                CurrentInstallation current = ReadCurrentCore();
                if (!String.Equals(current.ActiveVersion, version, StringComparison.Ordinal))
                {
                    throw new UpdaterException(UpdaterError.InstallState, "Setup bootstrap repair does not match the active version.");
                }

                string setupRoot = Path.Combine(versions, ".setup-baseline");
                string baselineStage = Path.Combine(setupRoot, version);
                string setupBootstrapRoot = Path.Combine(root, ".setup-bootstrap");
                string bootstrapStage = Path.Combine(setupBootstrapRoot, version);
                string bootstrapPath = Path.Combine(root, "bootstrap");
                string backupPath = Path.Combine(control, backupName);
                if (Directory.Exists(versions))
                {
                    RejectReparse(versions, "versions directory");
                }
                if (Directory.Exists(setupRoot))
                {
                    RejectReparse(setupRoot, "Setup baseline staging directory");
                }
                else if (File.Exists(setupRoot))
                {
                    throw new UpdaterException(UpdaterError.InstallState, "The Setup baseline staging path is invalid.");
                }
                if (Directory.Exists(setupBootstrapRoot))
                {
                    RejectReparse(setupBootstrapRoot, "Setup bootstrap staging directory");
                }
                else if (File.Exists(setupBootstrapRoot))
                {
                    throw new UpdaterException(UpdaterError.InstallState, "The Setup bootstrap staging path is invalid.");
                }
                // A file at any of the three bootstrap paths is invalid layout and is refused
                // before anything is moved.
                if (File.Exists(bootstrapPath) || File.Exists(bootstrapStage) || File.Exists(backupPath))
                {
                    throw new UpdaterException(UpdaterError.InstallState, "Setup bootstrap repair found an invalid path.");
                }

                bool bootstrapExists = Directory.Exists(bootstrapPath);
                bool bootstrapStageExists = Directory.Exists(bootstrapStage);
                bool backupExists = Directory.Exists(backupPath);
                // Committed: the new bootstrap must be in place and its stage empty; everything
                // else left over is removed.
                if (committed)
                {
                    if (!bootstrapExists || bootstrapStageExists)
                    {
                        throw new UpdaterException(UpdaterError.InstallState, "Committed Setup bootstrap repair files are incomplete.");
                    }
                    ValidateBootstrapTree(bootstrapPath);
                    // The backup is checked for reparse points, deleted, and confirmed gone before
                    // the journal is removed.
                    if (backupExists)
                    {
                        ValidateNoReparseTree(backupPath, "Setup bootstrap repair backup");
                        SafeZipExtractor.SafeDeleteOwnedTree(backupPath);
                        if (Directory.Exists(backupPath))
                        {
                            throw new UpdaterException(UpdaterError.InstallState, "The Setup bootstrap repair backup could not be cleared.");
                        }
                    }
                    if (Directory.Exists(baselineStage))
                    {
                        ValidateNoReparseTree(baselineStage, "unused same-version Setup baseline staging");
                        SafeZipExtractor.SafeDeleteOwnedTree(baselineStage);
                        if (Directory.Exists(baselineStage))
                        {
                            throw new UpdaterException(UpdaterError.InstallState, "The unused same-version Setup baseline could not be cleared.");
                        }
                    }
                    else if (File.Exists(baselineStage))
                    {
                        throw new UpdaterException(UpdaterError.InstallState, "The same-version Setup baseline path is invalid.");
                    }
                    TryDeleteFile(bootstrapRepairJournalPath);
                    if (File.Exists(bootstrapRepairJournalPath))
                    {
                        throw new UpdaterException(UpdaterError.InstallState, "Setup bootstrap repair could not clear its journal.");
                    }
                    return;
                }

                // Uncommitted: the baseline stage is never moved by a repair, so it must still be
                // present.
                if (!Directory.Exists(baselineStage) || File.Exists(baselineStage))
                {
                    throw new UpdaterException(UpdaterError.InstallState, "Setup bootstrap repair cannot find its baseline staging tree.");
                }
                ValidateNoReparseTree(baselineStage, "uncommitted same-version Setup baseline staging");
                // The original bootstrap existed. With a backup present, any new bootstrap in
                // place goes back to its stage before the backup is restored. Without a backup the
                // original was never moved, so it and the stage must both exist and are left as
                // they are.
                if (hadBootstrap)
                {
                    if (backupExists)
                    {
                        ValidateNoReparseTree(backupPath, "Setup bootstrap repair backup");
                        // A bootstrap in place while the stage also exists would be ambiguous, so
                        // recovery stops rather than choosing one.
                        if (bootstrapExists)
                        {
                            if (bootstrapStageExists)
                            {
                                throw new UpdaterException(UpdaterError.InstallState, "Setup bootstrap repair found ambiguous candidates.");
                            }
                            // The bootstrap in place at this point is the staged one that was
                            // moved in; it is validated, then returned to its stage.
                            ValidateBootstrapTree(bootstrapPath);
                            Directory.Move(bootstrapPath, bootstrapStage);
                        }
                        else if (!bootstrapStageExists)
                        {
                            throw new UpdaterException(UpdaterError.InstallState, "Setup bootstrap repair cannot find the staged bootstrap.");
                        }
                        // Restoring the backup completes the rollback to the original bootstrap.
                        Directory.Move(backupPath, bootstrapPath);
                    }
                    else if (!bootstrapExists || !bootstrapStageExists)
                    {
                        throw new UpdaterException(UpdaterError.InstallState, "Setup bootstrap repair cannot find the original bootstrap.");
                    }
                    else
                    {
                        // The original bootstrap never moved; it and the staged copy are only
                        // checked before the journal is cleared.
                        ValidateNoReparseTree(bootstrapPath, "original Setup bootstrap");
                        ValidateBootstrapTree(bootstrapStage);
                    }
                }
                else
                {
                    // No original bootstrap existed, so a backup here is unexpected, and any
                    // bootstrap in place is the staged copy that was moved in.
                    if (backupExists)
                    {
                        throw new UpdaterException(UpdaterError.InstallState, "Setup bootstrap repair found an unexpected backup.");
                    }
                    if (bootstrapExists)
                    {
                        if (bootstrapStageExists)
                        {
                            throw new UpdaterException(UpdaterError.InstallState, "Setup bootstrap repair found ambiguous candidates.");
                        }
                        ValidateBootstrapTree(bootstrapPath);
                        Directory.Move(bootstrapPath, bootstrapStage);
                    }
                    else if (!bootstrapStageExists)
                    {
                        throw new UpdaterException(UpdaterError.InstallState, "Setup bootstrap repair cannot find the staged bootstrap.");
                    }
                }
                // Cleared last, after the file system has been returned to a state Setup can retry
                // from.
                TryDeleteFile(bootstrapRepairJournalPath);
                if (File.Exists(bootstrapRepairJournalPath))
                {
                    throw new UpdaterException(UpdaterError.InstallState, "Setup bootstrap repair could not clear its journal.");
                }
            }
            catch (UpdaterException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new UpdaterException(UpdaterError.InstallState, "The pending Setup bootstrap repair could not be recovered safely.", ex);
            }
        }

        /// <summary>
        /// Creates the Setup activation journal without replace; an existing one means an earlier
        /// Setup is still unresolved. had_bootstrap is stored as 0 or 1, and a null previous
        /// version marks a fresh install.
        /// </summary>
        private void WriteSetupJournal(string version, string previousVersion, string backupName, bool hadBootstrap)
        {
            if (File.Exists(setupJournalPath) || Directory.Exists(setupJournalPath))
            {
                throw new UpdaterException(UpdaterError.InstallState, "A Setup activation recovery journal already exists.");
            }
            string content = "{\"schema_version\":1,\"version\":" + JsonText.Quote(version)
                + ",\"previous_version\":" + JsonText.Quote(previousVersion)
                + ",\"backup_name\":" + JsonText.Quote(backupName)
                + ",\"had_bootstrap\":" + (hadBootstrap ? "1" : "0")
                + "}\n";
            AtomicWrite(setupJournalPath, content, false);
        }

        /// <summary>
        /// Settles an interrupted Setup activation. A committed journal, whose version matches the
        /// pointer, gets its bootstrap backup deleted and is then removed. An uncommitted one,
        /// whose pointer still names the previous version or is absent on a fresh install, has its
        /// moves reversed: the target goes back to baseline staging, the bootstrap goes back to its
        /// stage, and the backup is restored. Its ledger and journal are then removed.
        /// </summary>
        private void RecoverPendingSetupActivation()
        {
            // A pending bootstrap repair is settled first so it cannot be mistaken for part of an
            // activation.
            RecoverPendingBootstrapRepair();
            ClearInterruptedCurrentTemps();
            if (!File.Exists(setupJournalPath))
            {
                if (Directory.Exists(setupJournalPath))
                {
                    throw new UpdaterException(UpdaterError.InstallState, "The Setup activation recovery journal is invalid.");
                }
                // Without a journal, leftover temp files of the journal are removed.
                ClearInterruptedActivationTemps("setup-activation");
                // When no pointer exists, leftover marker temps (".root.json.<32 hex>.tmp" in
                // control) from an interrupted fresh install are removed as well.
                if (!File.Exists(currentPath))
                {
                    ClearInterruptedActivationTemps("root");
                }
                return;
            }
            try
            {
                RejectReparse(setupJournalPath, "Setup activation recovery journal");
                FlatJsonObject journal = FlatJsonObject.Parse(File.ReadAllText(setupJournalPath, new UTF8Encoding(false, true)), 16 * 1024);
                journal.RequireOnly("schema_version", "version", "previous_version", "backup_name", "had_bootstrap");
                if (journal.RequireInteger("schema_version") != 1)
                {
                    throw new FormatException("Unsupported Setup activation journal schema.");
                }
                string version = journal.RequireString("version", 96);
                ParseVersion(version);
                // The previous version is optional because a fresh install has none.
                string previous = journal.OptionalString("previous_version", 96);
                if (previous != null) ParseVersion(previous);
                string backupName = journal.RequireString("backup_name", 96);
                if (!Regex.IsMatch(backupName, "\\Abootstrap-backup-[0-9a-f]{32}\\z", RegexOptions.CultureInvariant))
                {
                    throw new FormatException("Invalid Setup bootstrap backup name.");
                }
                long hadBootstrapValue = journal.RequireInteger("had_bootstrap");
                if (hadBootstrapValue != 0 && hadBootstrapValue != 1)
                {
                    throw new FormatException("Invalid Setup bootstrap state.");
                }
                bool hadBootstrap = hadBootstrapValue == 1;
                // A recorded bootstrap backup requires a previous version, matching
                // ReplaceBootstrapAndCommit's refusal to back up a bootstrap on a fresh install.
                if (hadBootstrap && previous == null) throw new FormatException("Inconsistent Setup activation journal.");
                string target = GetVersionPath(version);
                string setupRoot = Path.Combine(versions, ".setup-baseline");
                string staged = Path.Combine(setupRoot, version);
                string bootstrapPath = Path.Combine(root, "bootstrap");
                string setupBootstrapRoot = Path.Combine(root, ".setup-bootstrap");
                string stagedBootstrap = Path.Combine(setupBootstrapRoot, version);
                string backupPath = Path.Combine(control, backupName);
                // Stays null when no pointer exists, so a fresh-install journal compares against a
                // null active version.
                string activeVersion = null;
                if (File.Exists(currentPath))
                {
                    activeVersion = ReadCurrentCore().ActiveVersion;
                }
                // Committed case: the pointer already names the journal's version, so the new
                // trees stay and only the backup and journal are cleared.
                if (String.Equals(activeVersion, version, StringComparison.Ordinal))
                {
                    // Both the new version directory and the bootstrap must exist in their final
                    // places, or the commit is reported as incomplete.
                    if (!Directory.Exists(target) || !Directory.Exists(bootstrapPath))
                    {
                        throw new UpdaterException(UpdaterError.InstallState, "Committed Setup activation files are incomplete.");
                    }
                    RejectReparse(target, "committed Setup version");
                    VerifyCommittedOwnershipIfPresent(version);
                    RejectReparse(bootstrapPath, "committed Setup bootstrap");
                    ValidateBootstrapTree(bootstrapPath);
                    if (Directory.Exists(backupPath)) SafeZipExtractor.SafeDeleteOwnedTree(backupPath);
                    // The journal is removed only when the backup has really been deleted, so a
                    // failed delete is retried on the next recovery.
                    if (!Directory.Exists(backupPath)) TryDeleteFile(setupJournalPath);
                    return;
                }
                // Uncommitted case: String.Equals treats two nulls as equal, so a fresh-install
                // journal (no previous version) matches a missing pointer and proceeds to
                // rollback.
                if (!String.Equals(activeVersion, previous, StringComparison.Ordinal))
                {
                    throw new UpdaterException(UpdaterError.InstallState, "Setup recovery does not match the active version.");
                }
                // The staging roots are recreated in case they were removed, so the moves back
                // into them have a parent directory.
                Directory.CreateDirectory(setupRoot);
                Directory.CreateDirectory(setupBootstrapRoot);
                RejectReparse(setupRoot, "Setup baseline staging directory");
                RejectReparse(setupBootstrapRoot, "Setup bootstrap staging directory");
                // A target present here was moved in but never committed; it goes back to baseline
                // staging, unless a staged copy also exists, which would be ambiguous.
                if (Directory.Exists(target))
                {
                    RejectReparse(target, "uncommitted Setup target");
                    if (Directory.Exists(staged) || File.Exists(staged))
                    {
                        throw new UpdaterException(UpdaterError.InstallState, "Setup recovery found two baseline candidates.");
                    }
                    Directory.Move(target, staged);
                }
                else if (!Directory.Exists(staged))
                {
                    throw new UpdaterException(UpdaterError.InstallState, "Setup recovery cannot find the baseline candidate.");
                }

                // The three presence flags record how far the bootstrap swap got before the
                // interruption.
                bool bootstrapExists = Directory.Exists(bootstrapPath);
                bool stagedExists = Directory.Exists(stagedBootstrap);
                bool backupExists = Directory.Exists(backupPath);
                if (File.Exists(bootstrapPath) || File.Exists(stagedBootstrap) || File.Exists(backupPath))
                {
                    throw new UpdaterException(UpdaterError.InstallState, "Setup recovery found an invalid bootstrap path.");
                }
                if (hadBootstrap)
                {
                    // The original bootstrap was backed up: any new bootstrap in place goes back
                    // to staging, then the backup is restored. Without a backup the original never
                    // moved, and the staged copy must still be waiting.
                    if (backupExists)
                    {
                        ValidateNoReparseTree(backupPath, "Setup bootstrap backup");
                        if (bootstrapExists)
                        {
                            if (stagedExists)
                            {
                                throw new UpdaterException(UpdaterError.InstallState, "Setup recovery found ambiguous bootstrap candidates.");
                            }
                            RejectReparse(bootstrapPath, "uncommitted Setup bootstrap");
                            Directory.Move(bootstrapPath, stagedBootstrap);
                        }
                        else if (!stagedExists)
                        {
                            throw new UpdaterException(UpdaterError.InstallState, "Setup recovery cannot find the staged bootstrap.");
                        }
                        Directory.Move(backupPath, bootstrapPath);
                    }
                    else if (!bootstrapExists || !stagedExists)
                    {
                        throw new UpdaterException(UpdaterError.InstallState, "Setup recovery cannot find the original bootstrap.");
                    }
                }
                else
                {
                    // No original bootstrap: a backup is unexpected, and a bootstrap in place is
                    // the staged one, which goes back to its stage.
                    if (backupExists)
                    {
                        throw new UpdaterException(UpdaterError.InstallState, "Setup recovery found an unexpected bootstrap backup.");
                    }
                    if (bootstrapExists)
                    {
                        if (stagedExists)
                        {
                            throw new UpdaterException(UpdaterError.InstallState, "Setup recovery found ambiguous bootstrap candidates.");
                        }
                        ValidateNoReparseTree(bootstrapPath, "uncommitted Setup bootstrap");
                        Directory.Move(bootstrapPath, stagedBootstrap);
                    }
                    else if (!stagedExists)
                    {
                        throw new UpdaterException(UpdaterError.InstallState, "Setup recovery cannot find the staged bootstrap.");
                    }
                }
                // The ledger captured for the uncommitted version is removed, so a retry writes a
                // fresh one.
                ClearUncommittedOwnership(version);
                TryDeleteFile(setupJournalPath);
                if (File.Exists(setupJournalPath))
                {
                    throw new UpdaterException(UpdaterError.InstallState, "Setup recovery could not clear its journal.");
                }
            }
            catch (UpdaterException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new UpdaterException(UpdaterError.InstallState, "The pending Setup activation could not be recovered safely.", ex);
            }
        }

        /// <summary>
        /// Deletes temp files that AtomicWrite left beside a control-directory state file whose
        /// base name is stateName. Example: "update-activation" matches
        /// ".update-activation.json.&lt;32 hex&gt;.tmp"; nothing else is touched.
        /// </summary>
        private void ClearInterruptedActivationTemps(string stateName)
        {
            if (!Directory.Exists(control))
            {
                return;
            }

            foreach (string file in Directory.GetFiles(control))
            {
                string name = Path.GetFileName(file);
                string pattern = "\\A\\." + Regex.Escape(stateName)
                    + "\\.json\\.[0-9a-f]{32}\\.tmp\\z";
                if (Regex.IsMatch(name, pattern, RegexOptions.CultureInvariant))
                {
                    RejectReparse(file, "interrupted activation state temporary file");
                    File.Delete(file);
                }
            }
        }

        /// <summary>
        /// Deletes temp files that AtomicWrite left beside current.json in the root; only exact
        /// ".current.json.&lt;32 hex&gt;.tmp" names match, and each must be a plain file.
        /// </summary>
        private void ClearInterruptedCurrentTemps()
        {
            if (!Directory.Exists(root))
            {
                return;
            }
            foreach (string file in Directory.GetFiles(root))
            {
                string name = Path.GetFileName(file);
                if (Regex.IsMatch(name, "\\A\\.current\\.json\\.[0-9a-f]{32}\\.tmp\\z", RegexOptions.CultureInvariant))
                {
                    RejectReparse(file, "interrupted current state temporary file");
                    File.Delete(file);
                }
            }
        }

        /// <summary>
        /// Moves a committed-but-unrecorded tree back to staging. It requires exactly the target to
        /// exist and the staged path to be free, and refuses any other state instead of merging
        /// trees.
        /// </summary>
        private static void RestoreMovedTree(string target, string staged)
        {
            try
            {
                if (!Directory.Exists(target) || File.Exists(target) || Directory.Exists(staged) || File.Exists(staged))
                {
                    throw new IOException("The moved version tree is not in a recoverable state.");
                }
                RejectReparse(target, "version target awaiting state commit");
                Directory.Move(target, staged);
            }
            catch (UpdaterException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new UpdaterException(UpdaterError.InstallState, "The version files were moved but activation state could not be committed or restored.", ex);
            }
        }

        /// <summary>
        /// Writes contents to a sibling temp file named "." + file name + "." + 32 hex + ".tmp"
        /// with write-through and a flush to disk, then swaps it in: File.Replace when replace is
        /// true, File.Move otherwise. The finally block removes the temp on every path; after a
        /// successful swap it no longer exists. The Clear...Temps methods recognise this naming.
        /// </summary>
        private void AtomicWrite(string destination, string contents, bool replace)
        {
            string directory = Path.GetDirectoryName(destination);
            Directory.CreateDirectory(directory);
            // The temp file sits in the destination's directory, so the final swap is a rename
            // within one directory.
            string temporary = Path.Combine(directory, "." + Path.GetFileName(destination) + "." + Guid.NewGuid().ToString("N") + ".tmp");
            byte[] bytes;
            try
            {
                // Encoded as UTF-8 without a byte-order mark.
                bytes = new UTF8Encoding(false).GetBytes(contents);
                // CreateNew fails rather than reusing a file, and the GUID makes collisions with
                // other writers' temps unlikely.
                using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    // Flush(true) asks the OS to push the bytes to disk before the swap makes them
                    // visible under the real name.
                    stream.Flush(true);
                }
                // Checkpoints fire between the temp write and the swap, the moment whose
                // interruption leaves orphaned temps for recovery to clear.
                if (String.Equals(Path.GetFullPath(destination), Path.GetFullPath(currentPath), StringComparison.OrdinalIgnoreCase))
                {
                    Checkpoint("after-current-temp-write");
                }
                if (String.Equals(Path.GetFullPath(directory), Path.GetFullPath(OwnershipRoot), StringComparison.OrdinalIgnoreCase))
                {
                    Checkpoint("after-ownership-temp-write");
                }
                if (replace)
                {
                    // Replacing requires an existing plain file; a pointer or ledger that vanished
                    // mid-operation is reported instead of being recreated.
                    if (!File.Exists(destination))
                    {
                        throw new UpdaterException(UpdaterError.InstallState, "The state file disappeared during activation.");
                    }
                    RejectReparse(destination, "state file");
                    File.Replace(temporary, destination, null, true);
                }
                else
                {
                    // Create mode refuses to overwrite, which is how marker, journal and
                    // first-pointer writes detect a competing writer.
                    if (File.Exists(destination))
                    {
                        throw new UpdaterException(UpdaterError.InstallState, "The state file already exists.");
                    }
                    File.Move(temporary, destination);
                }
            }
            finally
            {
                TryDeleteFile(temporary);
            }
        }

        /// <summary>
        /// Requires the root, versions and control directories, none of them reparse points, a
        /// valid marker and an existing current.json; the pointer's content is validated later by
        /// ReadCurrentCore.
        /// </summary>
        private void EnsureInitialized()
        {
            if (!Directory.Exists(root) || !Directory.Exists(versions) || !Directory.Exists(control))
            {
                throw new UpdaterException(UpdaterError.InstallState, "The commercial install root has not been initialized.");
            }
            RejectReparse(root, "installation root");
            RejectReparse(versions, "versions directory");
            RejectReparse(control, "updater control directory");
            ValidateMarker();
            if (!File.Exists(currentPath))
            {
                throw new UpdaterException(UpdaterError.InstallState, "current.json is missing.");
            }
        }

        /// <summary>
        /// The marker must contain exactly schema_version 1 and the expected product value, parsed
        /// with a 4096-byte cap; every other failure becomes one install-state error.
        /// </summary>
        private void ValidateMarker()
        {
            try
            {
                RejectReparse(markerPath, "updater root marker");
                FlatJsonObject document = FlatJsonObject.Parse(File.ReadAllText(markerPath, new UTF8Encoding(false, true)), 4096);
                document.RequireOnly("schema_version", "product");
                if (document.RequireInteger("schema_version") != 1 || !String.Equals(document.RequireString("product", 64), Product, StringComparison.Ordinal))
                {
                    throw new FormatException("Wrong updater root marker.");
                }
            }
            catch (UpdaterException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new UpdaterException(UpdaterError.InstallState, "The updater root marker is invalid.", ex);
            }
        }

        /// <summary>
        /// Creates the control directory if needed, rejects a reparse point there, and returns the
        /// lock object that state-changing callers hold in a using block for the whole operation.
        /// </summary>
        private UpdateLock AcquireLock()
        {
            Directory.CreateDirectory(control);
            RejectReparse(control, "updater control directory");
            return new UpdateLock(lockPath);
        }

        /// <summary>
        /// Returns the absolute directory for a version, confined to versions/. Example: "2.0.0"
        /// gives &lt;root&gt;\versions\2.0.0. It does not check whether the directory exists or is
        /// a reparse point.
        /// </summary>
        private string GetVersionPath(string version)
        {
            ParseVersion(version);
            string full = Path.GetFullPath(Path.Combine(versions, version));
            // The separator is appended unless already present, so the prefix test cannot accept a
            // sibling such as versionsX.
            string parent = versions.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) ? versions : versions + Path.DirectorySeparatorChar;
            if (!full.StartsWith(parent, StringComparison.OrdinalIgnoreCase))
            {
                throw new UpdaterException(UpdaterError.InstallState, "The version path escapes the managed root.");
            }
            return full;
        }

        /// <summary>
        /// Always uses a forward slash, the exact form ReadCurrentCore compares against.
        /// </summary>
        private static string RelativeVersionPath(string version)
        {
            return "versions/" + version;
        }

        /// <summary>
        /// Every unparseable version, including one supplied by a caller, becomes an install-state
        /// error.
        /// </summary>
        private static SemanticVersion ParseVersion(string version)
        {
            SemanticVersion parsed;
            if (!SemanticVersion.TryParse(version, out parsed))
            {
                throw new UpdaterException(UpdaterError.InstallState, "The installation version is invalid.");
            }
            return parsed;
        }

        /// <summary>
        /// Checks only the path itself, not its ancestors, which is what RequirePlainAncestors is
        /// for. GetAttributes throws for a missing path, so callers also rely on this as an
        /// existence check.
        /// </summary>
        private static void RejectReparse(string path, string description)
        {
            FileAttributes attributes = File.GetAttributes(path);
            if ((attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new UpdaterException(UpdaterError.InstallState, "The " + description + " cannot be a reparse point.");
            }
        }

        /// <summary>
        /// Requires the entry-point executable at the top of the baseline, then walks the tree with
        /// an explicit stack, refusing reparse points and stopping after 100000 entries. Any other
        /// exception is reported as an invalid baseline.
        /// </summary>
        private static void ValidateBaselineTree(string path)
        {
            try
            {
                string executable = Path.Combine(path, "HEX-Tuner.exe");
                if (!File.Exists(executable))
                {
                    throw new UpdaterException(UpdaterError.InstallState, "The staged Setup baseline has no HEX-Tuner.exe entry point.");
                }
                RejectReparse(executable, "staged Setup entry point");

                Stack<string> pending = new Stack<string>();
                pending.Push(path);
                int entries = 0;
                while (pending.Count != 0)
                {
                    string current = pending.Pop();
                    foreach (string entry in Directory.GetFileSystemEntries(current))
                    {
                        // The counter spans the whole tree, not each directory.
                        if (++entries > 100000)
                        {
                            throw new UpdaterException(UpdaterError.InstallState, "The staged Setup baseline contains too many entries.");
                        }
                        FileAttributes attributes = File.GetAttributes(entry);
                        if ((attributes & FileAttributes.ReparsePoint) != 0)
                        {
                            throw new UpdaterException(UpdaterError.InstallState, "The staged Setup baseline cannot contain reparse points.");
                        }
                        // Directories are pushed only after their reparse bit has been checked, so
                        // the walk never follows a link.
                        if ((attributes & FileAttributes.Directory) != 0)
                        {
                            pending.Push(entry);
                        }
                    }
                }
            }
            catch (UpdaterException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new UpdaterException(UpdaterError.InstallState, "The staged Setup baseline is invalid.", ex);
            }
        }

        /// <summary>
        /// Requires the whole tree to be free of reparse points and the four fixed bootstrap files
        /// to be present as plain files at its top level; any other content is allowed.
        /// </summary>
        private static void ValidateBootstrapTree(string path)
        {
            try
            {
                ValidateNoReparseTree(path, "Setup bootstrap");
                string[] expectedFiles = new string[] {
                    "HexTuner.Bootstrap.exe",
                    "HexTuner.Updater.exe",
                    "HexTuner.UpdateExitLauncher.exe",
                    "hex-tuner-update-public-key.json"
                };
                foreach (string expected in expectedFiles)
                {
                    string file = Path.Combine(path, expected);
                    if (!File.Exists(file))
                    {
                        throw new UpdaterException(UpdaterError.InstallState, "The Setup bootstrap is missing " + expected + ".");
                    }
                    RejectReparse(file, "Setup bootstrap file");
                }
            }
            catch (UpdaterException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new UpdaterException(UpdaterError.InstallState, "The Setup bootstrap is invalid.", ex);
            }
        }

        /// <summary>
        /// Returns true when the bootstrap directory is missing or lacks any of the four fixed
        /// files. A file at that path or a reparse point inside throws instead, because neither can
        /// be repaired in place.
        /// </summary>
        private bool BootstrapNeedsRepair()
        {
            string path = Path.Combine(root, "bootstrap");
            if (File.Exists(path))
            {
                throw new UpdaterException(UpdaterError.InstallState, "The fixed bootstrap path is not a directory.");
            }
            if (!Directory.Exists(path))
            {
                return true;
            }
            ValidateNoReparseTree(path, "installed bootstrap directory");
            string[] expectedFiles = new string[] {
                "HexTuner.Bootstrap.exe",
                "HexTuner.Updater.exe",
                "HexTuner.UpdateExitLauncher.exe",
                "hex-tuner-update-public-key.json"
            };
            foreach (string expected in expectedFiles)
            {
                if (!File.Exists(Path.Combine(path, expected)))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A staging root must hold no loose files and exactly one subdirectory, the expected
        /// version; the path comparison ignores case.
        /// </summary>
        private static void ValidateSetupStageRoot(string stageRoot, string expectedStage, string description)
        {
            RejectReparse(stageRoot, description + " directory");
            if (Directory.GetFiles(stageRoot).Length != 0)
            {
                throw new UpdaterException(UpdaterError.InstallState, "The " + description + " contains unexpected files.");
            }
            string expected = Path.GetFullPath(expectedStage);
            string[] candidates = Directory.GetDirectories(stageRoot);
            if (candidates.Length != 1 || !String.Equals(Path.GetFullPath(candidates[0]), expected, StringComparison.OrdinalIgnoreCase))
            {
                throw new UpdaterException(UpdaterError.InstallState, "The " + description + " contains an unexpected candidate.");
            }
        }

        /// <summary>
        /// Empties a Setup staging root of earlier candidates. Every candidate is validated first
        /// (a canonical version name and no reparse points), and only then are all of them deleted,
        /// so one bad entry stops the pass before anything is removed.
        /// </summary>
        private static void ClearSetupStageRoot(string stageRoot, string description)
        {
            if (!Directory.Exists(stageRoot))
            {
                if (File.Exists(stageRoot))
                {
                    throw new UpdaterException(UpdaterError.InstallState, "The " + description + " root is not a directory.");
                }
                return;
            }

            RejectReparse(stageRoot, description + " directory");
            if (Directory.GetFiles(stageRoot).Length != 0)
            {
                throw new UpdaterException(UpdaterError.InstallState, "The " + description + " contains unexpected files.");
            }
            foreach (string candidate in Directory.GetDirectories(stageRoot))
            {
                string expectedName = Path.GetFileName(candidate);
                SemanticVersion parsed;
                // Example: "2.0.0" passes if it is its own canonical text; a name that does not
                // parse, or parses to different text, stops the clear.
                if (!SemanticVersion.TryParse(expectedName, out parsed) || !String.Equals(expectedName, parsed.Text, StringComparison.Ordinal))
                {
                    throw new UpdaterException(UpdaterError.InstallState, "The " + description + " contains an unexpected candidate.");
                }
                ValidateNoReparseTree(candidate, "interrupted " + description);
            }

            // A second pass deletes recursively; reaching it means every candidate passed
            // validation.
            foreach (string candidate in Directory.GetDirectories(stageRoot))
            {
                Directory.Delete(candidate, true);
            }
            // The root itself is removed only if empty; failures are ignored.
            TryDeleteEmptyDirectory(stageRoot);
        }

        /// <summary>
        /// Used when no pointer exists. The control directory may contain only the lock and the
        /// marker, versions may contain only the baseline staging root, and both staging roots are
        /// cleared of leftover candidates so Setup can start clean.
        /// </summary>
        private void ValidateAndClearInterruptedFreshBaseline(bool hasVersions, bool hasControl, bool hasMarker)
        {
            try
            {
                if (hasControl)
                {
                    RejectReparse(control, "updater control directory");
                    // Any subdirectory in control, such as ownership or work, means an earlier
                    // activation progressed further than a fresh Setup should clean up.
                    if (Directory.GetDirectories(control).Length != 0)
                    {
                        throw new UpdaterException(UpdaterError.InstallState, "An uninitialized install contains updater control data.");
                    }
                    foreach (string file in Directory.GetFiles(control))
                    {
                        string full = Path.GetFullPath(file);
                        if (!String.Equals(full, Path.GetFullPath(lockPath), StringComparison.OrdinalIgnoreCase)
                            && !String.Equals(full, Path.GetFullPath(markerPath), StringComparison.OrdinalIgnoreCase))
                        {
                            throw new UpdaterException(UpdaterError.InstallState, "An uninitialized install contains updater control data.");
                        }
                    }
                    if (hasMarker)
                    {
                        ValidateMarker();
                    }
                }
                else if (hasMarker)
                {
                    // A marker reported while control is absent is treated as inconsistent state.
                    throw new UpdaterException(UpdaterError.InstallState, "The updater state is incomplete or invalid.");
                }

                // Without versions only the bootstrap staging root can hold leftovers.
                if (!hasVersions)
                {
                    ClearSetupStageRoot(Path.Combine(root, ".setup-bootstrap"), "Setup bootstrap staging");
                    return;
                }

                RejectReparse(versions, "versions directory");
                // Loose files in versions are refused before any staging is deleted.
                if (Directory.GetFiles(versions).Length != 0)
                {
                    throw new UpdaterException(UpdaterError.InstallState, "An uninitialized install contains unmanaged version files.");
                }

                string setupRoot = Path.Combine(versions, ".setup-baseline");
                // Any directory other than the baseline staging root would be an unmanaged
                // runtime, which this method refuses to delete.
                foreach (string directory in Directory.GetDirectories(versions))
                {
                    if (!String.Equals(Path.GetFullPath(directory), Path.GetFullPath(setupRoot), StringComparison.OrdinalIgnoreCase))
                    {
                        throw new UpdaterException(UpdaterError.InstallState, "An uninitialized install contains an unmanaged version directory.");
                    }
                }
                if (Directory.Exists(setupRoot))
                {
                    RejectReparse(setupRoot, "Setup baseline staging directory");
                    if (Directory.GetFiles(setupRoot).Length != 0)
                    {
                        throw new UpdaterException(UpdaterError.InstallState, "An uninitialized install contains unexpected Setup staging files.");
                    }
                    ClearSetupStageRoot(setupRoot, "Setup baseline staging");
                }
                ClearSetupStageRoot(Path.Combine(root, ".setup-bootstrap"), "Setup bootstrap staging");
            }
            catch (UpdaterException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new UpdaterException(UpdaterError.InstallState, "The interrupted Setup baseline could not be cleared safely.", ex);
            }
        }

        /// <summary>
        /// Rejects a reparse point at the path itself or anywhere below it, walking with an
        /// explicit stack and stopping after 100000 entries; directories are descended only after
        /// their own reparse bit is checked.
        /// </summary>
        private static void ValidateNoReparseTree(string path, string description)
        {
            RejectReparse(path, description);
            Stack<string> pending = new Stack<string>();
            pending.Push(path);
            int entries = 0;
            while (pending.Count != 0)
            {
                string current = pending.Pop();
                foreach (string entry in Directory.GetFileSystemEntries(current))
                {
                    if (++entries > 100000)
                    {
                        throw new UpdaterException(UpdaterError.InstallState, "The " + description + " contains too many entries.");
                    }
                    FileAttributes attributes = File.GetAttributes(entry);
                    if ((attributes & FileAttributes.ReparsePoint) != 0)
                    {
                        throw new UpdaterException(UpdaterError.InstallState, "The " + description + " cannot contain reparse points.");
                    }
                    if ((attributes & FileAttributes.Directory) != 0)
                    {
                        pending.Push(entry);
                    }
                }
            }
        }

        /// <summary>
        /// For a fresh install: versions may contain only the Setup root and no files, and the
        /// Setup root must contain exactly the staged candidate and no files.
        /// </summary>
        private void RejectUnmanagedFreshInstallEntries(string setupRoot, string staged)
        {
            try
            {
                foreach (string directory in Directory.GetDirectories(versions))
                {
                    if (!String.Equals(Path.GetFullPath(directory), Path.GetFullPath(setupRoot), StringComparison.OrdinalIgnoreCase))
                    {
                        throw new UpdaterException(UpdaterError.InstallState, "An uninitialized install contains an unmanaged version directory.");
                    }
                }
                if (Directory.GetFiles(versions).Length != 0)
                {
                    throw new UpdaterException(UpdaterError.InstallState, "An uninitialized install contains unmanaged version files.");
                }

                string[] setupVersions = Directory.GetDirectories(setupRoot);
                if (setupVersions.Length != 1
                    || !String.Equals(Path.GetFullPath(setupVersions[0]), Path.GetFullPath(staged), StringComparison.OrdinalIgnoreCase)
                    || Directory.GetFiles(setupRoot).Length != 0)
                {
                    throw new UpdaterException(UpdaterError.InstallState, "An uninitialized install contains an unexpected staged baseline.");
                }
            }
            catch (UpdaterException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new UpdaterException(UpdaterError.InstallState, "The uninitialized install layout could not be validated.", ex);
            }
        }

        /// <summary>
        /// For a fresh install: the control directory may contain only the lock and the marker, and
        /// no subdirectories.
        /// </summary>
        private void RejectUnmanagedFreshControlEntries()
        {
            try
            {
                if (Directory.GetDirectories(control).Length != 0)
                {
                    throw new UpdaterException(UpdaterError.InstallState, "An uninitialized install contains updater control data.");
                }
                foreach (string file in Directory.GetFiles(control))
                {
                    string full = Path.GetFullPath(file);
                    if (!String.Equals(full, Path.GetFullPath(lockPath), StringComparison.OrdinalIgnoreCase)
                        && !String.Equals(full, Path.GetFullPath(markerPath), StringComparison.OrdinalIgnoreCase))
                    {
                        throw new UpdaterException(UpdaterError.InstallState, "An uninitialized install contains updater control data.");
                    }
                }
            }
            catch (UpdaterException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new UpdaterException(UpdaterError.InstallState, "The uninitialized updater control directory could not be validated.", ex);
            }
        }

        /// <summary>
        /// Whole seconds since the Unix epoch in UTC, truncated toward zero by the cast.
        /// </summary>
        private static long UnixNow()
        {
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        /// <summary>
        /// Best-effort delete that swallows every error; callers that need the file gone check for
        /// it again afterwards.
        /// </summary>
        private static void TryDeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Removes a directory only when it is empty; every error is swallowed.
        /// </summary>
        private static void TryDeleteEmptyDirectory(string path)
        {
            try
            {
                if (Directory.Exists(path) && Directory.GetFileSystemEntries(path).Length == 0)
                {
                    Directory.Delete(path);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Compares full paths with trailing separators trimmed and case ignored; for example
        /// "C:\Cache\" and "c:\cache" count as the same path.
        /// </summary>
        private static bool MigrationSamePath(string first, string second)
        {
            string left = Path.GetFullPath(first).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string right = Path.GetFullPath(second).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return String.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True only for strict descendants: a separator is appended to the parent, so the parent
        /// itself and a sibling such as C:\cache2 against C:\cache both return false.
        /// </summary>
        private static bool MigrationWithin(string child, string parent)
        {
            string directory = Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(child).StartsWith(directory, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The cache and install roots must be distinct and neither may contain the other, so cache
        /// cleanup and retention can never reach each other's files.
        /// </summary>
        private void RequireMigrationCacheRoot(string cacheRoot)
        {
            if (String.IsNullOrWhiteSpace(cacheRoot) || MigrationSamePath(cacheRoot, root) || MigrationWithin(cacheRoot, root) || MigrationWithin(root, cacheRoot))
            {
                throw new UpdaterException(UpdaterError.InstallState, "The migration cache and installation roots must be independent.");
            }
            RequirePlainAncestors(cacheRoot);
            if (File.Exists(cacheRoot))
            {
                throw new UpdaterException(UpdaterError.InstallState, "The migration cache is not a directory.");
            }
        }

        /// <summary>
        /// Confirms that the install is in the state the migration was approved for. The expected
        /// version must be canonical, no journal may be pending, the pointer must name that version
        /// with its standard path, and any recorded predecessor must be older.
        /// </summary>
        private CurrentInstallation MigrationCurrent(string expectedVersion)
        {
            if (!String.Equals(ParseVersion(expectedVersion).Text, expectedVersion, StringComparison.Ordinal))
            {
                throw new UpdaterException(UpdaterError.Configuration, "The expected active version is not canonical.");
            }
            RequirePlainAncestors(root);
            EnsureInitialized();
            if (HasActivationJournal())
            {
                throw new UpdaterException(UpdaterError.InstallState, "Activation recovery is pending; legacy retention is not eligible.");
            }
            CurrentInstallation current = ReadCurrentCore();
            if (!String.Equals(current.ActiveVersion, expectedVersion, StringComparison.Ordinal) || !String.Equals(current.ActivePath, RelativeVersionPath(expectedVersion), StringComparison.Ordinal))
            {
                throw new UpdaterException(UpdaterError.InstallState, "The active version changed before retention verification.");
            }
            if (current.PreviousVersion != null && ParseVersion(current.PreviousVersion).CompareTo(ParseVersion(current.ActiveVersion)) >= 0)
            {
                throw new UpdaterException(UpdaterError.InstallState, "The legacy predecessor is not older than the active version.");
            }
            return current;
        }

        /// <summary>
        /// Opens the existing lock file with FileShare.None, which fails while another handle to it
        /// is open; the returned stream serves as the lock for the read-only verification and must
        /// be disposed by the caller.
        /// </summary>
        private IDisposable AcquireMigrationReadLock()
        {
            RequirePlainAncestors(lockPath);
            PreparedUpdateCache.RequirePlainFile(lockPath, "existing updater operation lock");
            try
            {
                return new FileStream(lockPath, FileMode.Open, FileAccess.Read, FileShare.None);
            }
            catch (Exception ex)
            {
                throw new UpdaterException(UpdaterError.InstallState, "Another installation operation is running.", ex);
            }
        }

        /// <summary>
        /// Requires two inventories to be identical: equal counts plus every trusted entry present
        /// with an equal digest means the actual set has no extra paths either. Example: one extra
        /// file on disk changes the count and fails before any digest is compared.
        /// </summary>
        private static void RequireMigrationInventory(Dictionary<string, string> actual, Dictionary<string, string> trusted)
        {
            if (actual.Count != trusted.Count)
            {
                throw new UpdaterException(UpdaterError.PackageIntegrity, "The active version does not have the complete signed payload inventory.");
            }
            foreach (var entry in trusted)
            {
                string digest;
                if (!actual.TryGetValue(entry.Key, out digest) || !HexEncoding.FixedTimeEquals(digest, entry.Value))
                {
                    throw new UpdaterException(UpdaterError.PackageIntegrity, "The active version differs from the independently verified signed payload.");
                }
            }
        }

        /// <summary>
        /// Picks the predecessor used for legacy ownership. Without an active ledger it is the
        /// pointer's previous version. With one, the ledger must match the given files, and its
        /// recorded predecessor must agree with the pointer's whenever the pointer has one.
        /// </summary>
        private string MigrationPrevious(CurrentInstallation current, Dictionary<string, string> activeFiles)
        {
            string ownership = OwnershipPath(current.ActiveVersion);
            if (!File.Exists(ownership) && !Directory.Exists(ownership))
            {
                return current.PreviousVersion;
            }
            var owned = ReadOwnership(current.ActiveVersion);
            // Throws unless the active ledger lists exactly the given files with the same digests.
            RequireMigrationInventory(owned, activeFiles);
            FlatJsonObject document = FlatJsonObject.Parse(File.ReadAllText(ownership, new UTF8Encoding(false, true)), 16 * 1024 * 1024);
            string ownerPrevious = document.OptionalString("previous_version", 96);
            if (current.PreviousVersion != null && !String.Equals(current.PreviousVersion, ownerPrevious, StringComparison.Ordinal))
            {
                throw new UpdaterException(UpdaterError.InstallState, "The active ownership predecessor changed.");
            }
            // The pointer's value wins when present; otherwise the ledger's value is used, which
            // may also be null.
            return current.PreviousVersion ?? ownerPrevious;
        }

        /// <summary>
        /// Reports whether retention would find anything to remove. Older canonical versions are
        /// scanned: one with a ledger qualifies if a ledgered file is still present, is shared with
        /// the active inventory and matches its digest, or if its directory is empty; one without a
        /// ledger qualifies if LegacyVersionIsOwned accepts it. A reparse point in any candidate
        /// tree throws rather than being skipped.
        /// </summary>
        private bool HasMigrationCleanupCandidate(CurrentInstallation current, Dictionary<string, string> activeFiles, string previous)
        {
            bool cleanup = false;
            foreach (string directory in Directory.GetDirectories(versions))
            {
                string version = Path.GetFileName(directory);
                SemanticVersion parsed;
                // Non-canonical names and versions at or above the active one are never
                // candidates, matching FinalizeActiveOnly's filter.
                if (!SemanticVersion.TryParse(version, out parsed) || !String.Equals(parsed.Text, version, StringComparison.Ordinal) || parsed.CompareTo(ParseVersion(current.ActiveVersion)) >= 0)
                {
                    continue;
                }
                RequirePlainAncestors(directory);
                ValidateNoReparseTree(directory, "legacy inactive version");
                if (File.Exists(OwnershipPath(version)) || Directory.Exists(OwnershipPath(version)))
                {
                    var owned = ReadOwnership(version, false);
                    foreach (var entry in owned)
                    {
                        string path = OwnedFilePath(directory, entry.Key);
                        if (File.Exists(path) && activeFiles.ContainsKey(entry.Key) && HexEncoding.FixedTimeEquals(FileDigest(path), entry.Value))
                        {
                            cleanup = true;
                            break;
                        }
                    }
                    // An empty ledgered directory still counts, because retention would remove it.
                    if (Directory.GetFileSystemEntries(directory).Length == 0)
                    {
                        cleanup = true;
                    }
                }
                else if (LegacyVersionIsOwned(directory, version, previous))
                {
                    cleanup = true;
                }
            }
            return cleanup;
        }

        /// <summary>
        /// Binds the migration to the installed trust root. The supplied key must equal the
        /// bootstrap's key file on id, issuer, audience, modulus and exponent. The active
        /// configuration must name this version and channel, and must point at that same key file.
        /// </summary>
        private void RequireMigrationTrust(UpdatePublicKey supplied, string channel, string version)
        {
            if (supplied == null)
            {
                throw new UpdaterException(UpdaterError.Configuration, "A trusted update public key is required.");
            }
            string installedKeyPath = Path.Combine(root, "bootstrap", "hex-tuner-update-public-key.json");
            RequirePlainAncestors(installedKeyPath);
            PreparedUpdateCache.RequirePlainFile(installedKeyPath, "installed update public key");
            // The installed key file is capped at 32768 bytes before it is loaded.
            if (new FileInfo(installedKeyPath).Length > 32768)
            {
                throw new UpdaterException(UpdaterError.Configuration, "The installed update public key is oversized.");
            }
            UpdatePublicKey installed = UpdatePublicKey.Load(installedKeyPath);
            // Modulus and exponent are compared as lowercase hex with FixedTimeEquals; the
            // identifying fields use plain string equality.
            if (installed.KeyId != supplied.KeyId || installed.Issuer != supplied.Issuer
                || installed.Audience != supplied.Audience
                || !HexEncoding.FixedTimeEquals(HexEncoding.Lower(installed.Modulus), HexEncoding.Lower(supplied.Modulus))
                || !HexEncoding.FixedTimeEquals(HexEncoding.Lower(installed.Exponent), HexEncoding.Lower(supplied.Exponent)))
            {
                throw new UpdaterException(UpdaterError.ManifestSignature, "The migration key differs from the installed update trust root.");
            }
            string configuration = Path.Combine(GetVersionPath(version), "commercial-settings.json");
            RequirePlainAncestors(configuration);
            PreparedUpdateCache.RequirePlainFile(configuration, "active commercial configuration");
            if (new FileInfo(configuration).Length > 64L * 1024L)
            {
                throw new UpdaterException(UpdaterError.Configuration, "The active commercial configuration is oversized.");
            }
            FlatJsonObject document = FlatJsonObject.Parse(File.ReadAllText(configuration, new UTF8Encoding(false, true)), 64 * 1024);
            if (!String.Equals(document.RequireString("application_version", 96), version, StringComparison.Ordinal) || !String.Equals(document.RequireString("updater_channel", 32), channel, StringComparison.Ordinal))
            {
                throw new UpdaterException(UpdaterError.ChannelMismatch, "The migration version or channel differs from the active configuration.");
            }
            string keyReference = document.RequireString("updater_public_key_file", 4096);
            // A relative key reference is resolved against the configuration file's directory
            // before it is compared with the installed key path.
            string keyPath = Path.IsPathRooted(keyReference) ? keyReference : Path.Combine(Path.GetDirectoryName(configuration), keyReference);
            if (!MigrationSamePath(keyPath, installedKeyPath))
            {
                throw new UpdaterException(UpdaterError.Configuration, "The active configuration names a different update trust root.");
            }
        }

        /// <summary>
        /// Creates a new empty work directory named retention-&lt;32 hex&gt;: under control/work
        /// when privileged, under the user temp directory otherwise. It must lie inside its parent
        /// and outside the cache, and the unprivileged one also outside the install root.
        /// </summary>
        private string CreateMigrationWork(bool privileged, string cacheRoot)
        {
            string parent = privileged ? Path.Combine(control, "work") : Path.GetTempPath();
            RequirePlainAncestors(parent);
            if (privileged)
            {
                Directory.CreateDirectory(parent);
                RequirePlainAncestors(parent);
            }
            string result = Path.GetFullPath(Path.Combine(parent, "retention-" + Guid.NewGuid().ToString("N")));
            if (!MigrationWithin(result, parent) || MigrationWithin(result, cacheRoot) || (!privileged && MigrationWithin(result, root)))
            {
                throw new UpdaterException(UpdaterError.InstallState, "The independent migration staging path is invalid.");
            }
            // An existing entry at the generated path is refused rather than reused.
            if (File.Exists(result) || Directory.Exists(result))
            {
                throw new UpdaterException(UpdaterError.InstallState, "The independent migration staging path already exists.");
            }
            Directory.CreateDirectory(result);
            RequirePlainAncestors(result);
            return result;
        }

        /// <summary>
        /// Deletes a work directory only if it lies under the expected parent and has the exact
        /// generated name shape; anything else is left alone, and all errors are swallowed.
        /// </summary>
        private void ClearMigrationWork(string operation, bool privileged)
        {
            if (operation == null)
            {
                return;
            }
            try
            {
                string parent = privileged ? Path.Combine(control, "work") : Path.GetTempPath();
                string leaf = Path.GetFileName(operation);
                Guid nonce;
                // 42 characters is the 10-character "retention-" prefix plus 32 hex digits, which
                // TryParseExact with "N" must accept as a GUID.
                if (!MigrationWithin(operation, parent) || leaf.Length != 42 || !leaf.StartsWith("retention-", StringComparison.Ordinal) || !Guid.TryParseExact(leaf.Substring(10), "N", out nonce))
                {
                    return;
                }
                RequirePlainAncestors(operation);
                SafeZipExtractor.SafeDeleteOwnedTree(operation);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Carries the results of one payload verification so adoption can re-check the same
        /// pointer digest, predecessor and file set without verifying again.
        /// </summary>
        private sealed class RetentionMigrationProof
        {
            internal CurrentInstallation Current;
            internal string CurrentSha256;
            internal string Previous;
            internal string PackageSha256;
            internal string EnvelopeSha256;
            internal Dictionary<string, string> Files;
        }

        /// <summary>
        /// Proves that the active runtime equals a signed cached release of the same version. It
        /// hashes current.json, checks the trust binding, requires the cached pointer and the
        /// re-verified manifest to name the active version with matching hashes, copies and
        /// hash-checks the package, extracts it, applies the Authenticode gate and compares both
        /// file snapshots exactly. Finally it confirms that current.json is unchanged and no
        /// journal has appeared.
        /// </summary>
        private RetentionMigrationProof VerifyMigrationPayload(PreparedUpdateCache cache, CurrentInstallation current, UpdatePublicKey key, string channel, string operation, string expectedPackage, string expectedEnvelope)
        {
            // The pointer digest taken first lets the end of the method detect any activation that
            // happened during the long verification.
            string currentDigest = FileDigest(currentPath);
            RequireMigrationTrust(key, channel, current.ActiveVersion);
            PreparedUpdatePointer pointer = cache.ReadReady();
            // Null expected hashes skip those comparisons, which is how the read-only eligibility
            // check calls this; the adopting migration always passes them.
            if (!String.Equals(pointer.Version, current.ActiveVersion, StringComparison.Ordinal) || (expectedPackage != null && !String.Equals(pointer.PackageSha256, expectedPackage, StringComparison.Ordinal)) || (expectedEnvelope != null && !String.Equals(pointer.EnvelopeSha256, expectedEnvelope, StringComparison.Ordinal)))
            {
                throw new UpdaterException(UpdaterError.PackageIntegrity, "The cached proof no longer names the already activated version.");
            }
            string envelope = cache.ReadEnvelope(pointer);
            UpdateManifest manifest = UpdateManifestVerifier.Verify(envelope, key, channel, current.ActiveVersion);
            // The manifest must describe exactly the active release at full rollout, and its
            // package hash must equal the pointer's.
            if (manifest.IsNewer || manifest.RolloutPercent != 100 || manifest.Version != current.ActiveVersion || manifest.Sha256 != pointer.PackageSha256)
            {
                throw new UpdaterException(UpdaterError.PackageIntegrity, "The signed cached package does not name the complete active release.");
            }
            string package = cache.GetPackagePath(pointer);
            string partial = Path.Combine(operation, "package.zip");
            string extracted = Path.Combine(operation, "extract");
            RequirePlainAncestors(package);
            using (FileStream source = new FileStream(package, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan))
            {
                // The cached package is copied into the work directory with size and hash
                // verification, so extraction reads a private copy rather than the shared cache
                // file.
                PackageIntegrity.CopyAndVerify(source, partial, manifest.PackageSize, manifest.Sha256, null);
            }
            SafeZipExtractor.Extract(partial, extracted, manifest.ExtractedSize, manifest.FileCount);
            AuthenticodeGate.Verify(extracted, manifest, authenticodeVerifier);
            Dictionary<string, string> payload = SnapshotFiles(extracted);
            Dictionary<string, string> active = SnapshotFiles(GetVersionPath(current.ActiveVersion));
            // The active directory must contain exactly the signed payload's files with identical
            // digests, with no additions and no omissions.
            RequireMigrationInventory(active, payload);
            string previous = MigrationPrevious(current, payload);
            // The pointer digest and the journal state are re-checked last, so a proof is returned
            // only for a state that stayed the same throughout.
            if (HasActivationJournal() || !HexEncoding.FixedTimeEquals(FileDigest(currentPath), currentDigest))
            {
                throw new UpdaterException(UpdaterError.InstallState, "The activation state changed during migration verification.");
            }
            return new RetentionMigrationProof { Current = current, CurrentSha256 = currentDigest, Previous = previous, Files = payload, PackageSha256 = manifest.Sha256, EnvelopeSha256 = pointer.EnvelopeSha256 };
        }

        /// <summary>
        /// Read-only eligibility check. It returns Eligible only when a retention candidate exists
        /// both before and after the cached signed package has been proven identical to the active
        /// runtime. A missing cache or ready pointer returns a non-eligible result, and work files
        /// go to the user temp directory.
        /// </summary>
        public ActiveRetentionVerification VerifyActiveRetention(string expectedChannel, UpdatePublicKey publicKey, string cacheRoot, string expectedVersion)
        {
            CurrentInstallation current = MigrationCurrent(expectedVersion);
            RequireMigrationCacheRoot(cacheRoot);
            ActiveRetentionVerification result = new ActiveRetentionVerification { Version = current.ActiveVersion };
            if (!Directory.Exists(cacheRoot) || !File.Exists(Path.Combine(cacheRoot, "ready.json")))
            {
                return result;
            }
            PreparedUpdateCache cache = new PreparedUpdateCache(cacheRoot);
            cache.OpenReadOnly();
            // Both locks are held for the whole check: the cache lock in read-only mode and the
            // operation lock file opened exclusively.
            using (PreparedCacheLock cacheLock = cache.AcquireReadOnlyLock())
            using (IDisposable operationLock = AcquireMigrationReadLock())
            {
                // The state is re-read after the locks are acquired, because it may have changed
                // since the first check outside them.
                current = MigrationCurrent(expectedVersion);
                var activeFiles = SnapshotFiles(GetVersionPath(current.ActiveVersion));
                // Without any candidate the expensive package verification is skipped.
                if (!HasMigrationCleanupCandidate(current, activeFiles, MigrationPrevious(current, activeFiles)))
                {
                    return result;
                }
                string operation = null;
                try
                {
                    operation = CreateMigrationWork(false, cacheRoot);
                    var proof = VerifyMigrationPayload(cache, current, publicKey, expectedChannel, operation, null, null);
                    // The candidate test is repeated with the proven payload's file set and
                    // predecessor, which may differ from the snapshot taken before.
                    if (!HasMigrationCleanupCandidate(proof.Current, proof.Files, proof.Previous))
                    {
                        return result;
                    }
                    return new ActiveRetentionVerification { Eligible = true, Version = current.ActiveVersion, PackageSha256 = proof.PackageSha256, EnvelopeSha256 = proof.EnvelopeSha256 };
                }
                finally
                {
                    // The temp work directory is removed on every exit path, including early
                    // returns.
                    ClearMigrationWork(operation, false);
                }
            }
        }

        /// <summary>
        /// Privileged counterpart of VerifyActiveRetention that adopts a ledger and runs retention.
        /// The caller supplies the identity approved during verification, the operation lock is
        /// held, and the proof is rebuilt with the expected hashes enforced. Read handles on every
        /// payload and active file block writers while state is checked one last time, then a
        /// ledger is written or confirmed, and FinalizeActiveOnly runs.
        /// </summary>
        public RetentionResult MigrateActiveRetention(string expectedChannel, UpdatePublicKey publicKey, string cacheRoot, string expectedVersion, string expectedPackageSha256, string expectedEnvelopeSha256)
        {
            // The expected identity is validated before any file system access.
            RequireExpectedIdentity(expectedVersion, expectedPackageSha256, expectedEnvelopeSha256);
            CurrentInstallation current = MigrationCurrent(expectedVersion);
            RequireMigrationCacheRoot(cacheRoot);
            RetentionResult result = new RetentionResult { ActiveVersion = current.ActiveVersion };
            if (!Directory.Exists(cacheRoot) || !File.Exists(Path.Combine(cacheRoot, "ready.json")))
            {
                return result;
            }
            PreparedUpdateCache cache = new PreparedUpdateCache(cacheRoot);
            cache.OpenReadOnly();
            using (PreparedCacheLock cacheLock = cache.AcquireReadOnlyLock())
            using (UpdateLock state = AcquireLock())
            {
                current = MigrationCurrent(expectedVersion);
                var before = SnapshotFiles(GetVersionPath(current.ActiveVersion));
                if (!HasMigrationCleanupCandidate(current, before, MigrationPrevious(current, before)))
                {
                    return result;
                }
                string operation = null;
                var handles = new List<FileStream>();
                try
                {
                    operation = CreateMigrationWork(true, cacheRoot);
                    RetentionMigrationProof proof = VerifyMigrationPayload(cache, current, publicKey, expectedChannel, operation, expectedPackageSha256, expectedEnvelopeSha256);
                    if (!HasMigrationCleanupCandidate(proof.Current, proof.Files, proof.Previous))
                    {
                        return result;
                    }
                    string extracted = Path.Combine(operation, "extract");
                    string active = GetVersionPath(current.ActiveVersion);
                    foreach (string relative in proof.Files.Keys)
                    {
                        // FileShare.Read lets others read but refuses writers, so neither copy can
                        // change between the final snapshots and the adoption; the handles are
                        // released in finally.
                        handles.Add(new FileStream(OwnedFilePath(extracted, relative), FileMode.Open, FileAccess.Read, FileShare.Read));
                        handles.Add(new FileStream(OwnedFilePath(active, relative), FileMode.Open, FileAccess.Read, FileShare.Read));
                    }
                    Checkpoint("before-retention-migration-adoption");
                    // Pointer, journals and trust binding are all checked again after the handles
                    // are in place.
                    MigrationCurrent(expectedVersion);
                    RequireMigrationTrust(publicKey, expectedChannel, expectedVersion);
                    if (!HexEncoding.FixedTimeEquals(FileDigest(currentPath), proof.CurrentSha256))
                    {
                        throw new UpdaterException(UpdaterError.InstallState, "The active pointer changed before migration adoption.");
                    }
                    // Both trees are re-snapshotted while the handles are held and must still
                    // equal the proven file set.
                    RequireMigrationInventory(SnapshotFiles(extracted), proof.Files);
                    RequireMigrationInventory(SnapshotFiles(active), proof.Files);
                    // An existing ledger must already list exactly the proven files; otherwise a
                    // new active-only ledger is captured from the verified extraction with the
                    // proven predecessor.
                    string ownership = OwnershipPath(expectedVersion);
                    if (File.Exists(ownership) || Directory.Exists(ownership))
                    {
                        RequireMigrationInventory(ReadOwnership(expectedVersion), proof.Files);
                    }
                    else
                    {
                        CaptureStagedOwnership(extracted, expectedVersion, proof.Previous);
                    }
                    Checkpoint("after-retention-migration-adoption");
                    // Retention runs while the handles are held; it deletes only from older
                    // version directories, not from the active or extracted files the handles
                    // cover.
                    return FinalizeActiveOnly(null);
                }
                catch (UpdaterException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    throw new UpdaterException(UpdaterError.InstallState, "Legacy active-only retention could not complete safely.", ex);
                }
                finally
                {
                    foreach (FileStream stream in handles)
                    {
                        stream.Dispose();
                    }
                    // The privileged work directory under control/work is removed on every exit
                    // path.
                    ClearMigrationWork(operation, true);
                }
            }
        }

        /// <summary>
        /// Lock-free availability check. The envelope hash is computed over the trimmed manifest
        /// text as UTF-8 without a byte-order mark, the same computation PrepareCore uses, so this
        /// result can serve as the expected identity for PrepareChecked.
        /// </summary>
        public UpdateAvailabilityResult Check(Uri manifestUri, string expectedChannel, UpdatePublicKey publicKey)
        {
            if (manifestUri == null)
            {
                throw new UpdaterException(UpdaterError.Configuration, "A manifest URL is required.");
            }
            HttpsUri.Parse(manifestUri.AbsoluteUri, "manifest URL");
            EnsureInitialized();
            // Reading the pointer also validates it and the active directory, so a broken install
            // fails here before any network request.
            CurrentInstallation current = ReadCurrentCore();
            string manifestText = transport.ReadManifest(manifestUri, 128 * 1024);
            UpdateManifest manifest = UpdateManifestVerifier.Verify(manifestText, publicKey, expectedChannel, current.ActiveVersion);
            // Not newer returns Available = false with the active version.
            if (!manifest.IsNewer)
            {
                return new UpdateAvailabilityResult { Available = false, Version = current.ActiveVersion };
            }
            if (manifest.RolloutPercent < 100)
            {
                throw new UpdaterException(UpdaterError.VersionRejected, "A partial rollout requires server-side installation eligibility; this updater will not guess a rollout bucket.");
            }
            string envelopeSha256 = PreparedUpdateCache.Sha256(new UTF8Encoding(false).GetBytes(manifestText.Trim()));
            return new UpdateAvailabilityResult
            {
                Available = true,
                Version = manifest.Version,
                PackageSha256 = manifest.Sha256,
                EnvelopeSha256 = envelopeSha256,
                PackageSize = manifest.PackageSize,
                PublishedAt = manifest.PublishedAt,
                ReleaseNotesUri = manifest.ReleaseNotesUri
            };
        }

        /// <summary>
        /// Prepares into the per-user cache root with no progress reporting.
        /// </summary>
        public PrepareResult Prepare(Uri manifestUri, string expectedChannel, UpdatePublicKey publicKey)
        {
            return Prepare(manifestUri, expectedChannel, publicKey, PreparedUpdateCache.UserCacheRoot, null);
        }

        internal PrepareResult Prepare(Uri manifestUri, string expectedChannel, UpdatePublicKey publicKey, string cacheRoot, Action<string, long, long> progress = null)
        {
            return PrepareCore(manifestUri, expectedChannel, publicKey, cacheRoot, null, null, null, progress);
        }

        /// <summary>
        /// Used after the user has approved a specific update: the identity is validated and then
        /// enforced against the fresh manifest inside PrepareCore.
        /// </summary>
        internal PrepareResult PrepareChecked(Uri manifestUri, string expectedChannel, UpdatePublicKey publicKey, string cacheRoot, string expectedVersion, string expectedPackageSha256, string expectedEnvelopeSha256, Action<string, long, long> progress = null)
        {
            RequireExpectedIdentity(expectedVersion, expectedPackageSha256, expectedEnvelopeSha256);
            return PrepareCore(manifestUri, expectedChannel, publicKey, cacheRoot, expectedVersion, expectedPackageSha256, expectedEnvelopeSha256, progress);
        }

        /// <summary>
        /// Downloads and verifies an update into the prepared cache without touching the install.
        /// The ready pointer is cleared first, so any failure leaves no stale ready state. An
        /// existing package directory is reused only if its stored envelope equals the fresh
        /// manifest and its package verifies, extracts and passes Authenticode; otherwise it is
        /// discarded and downloaded again. The ready pointer is written only at the end.
        /// </summary>
        private PrepareResult PrepareCore(Uri manifestUri, string expectedChannel, UpdatePublicKey publicKey, string cacheRoot, string expectedVersion, string expectedPackageSha256, string expectedEnvelopeSha256, Action<string, long, long> progress)
        {
            if (manifestUri == null)
            {
                throw new UpdaterException(UpdaterError.Configuration, "A manifest URL is required.");
            }
            HttpsUri.Parse(manifestUri.AbsoluteUri, "manifest URL");
            EnsureInitialized();
            PreparedUpdateCache cache = new PreparedUpdateCache(cacheRoot);
            cache.Initialize();
            using (PreparedCacheLock cacheLock = cache.AcquireLock())
            {
                cache.CleanupOwnedWork();
                // Clearing the ready pointer before the network request means a prepare that fails
                // or finds nothing newer never leaves an earlier package marked as ready.
                cache.ClearReady();
                CurrentInstallation current = ReadCurrentCore();
                string manifestText = transport.ReadManifest(manifestUri, 128 * 1024);
                UpdateManifest manifest = UpdateManifestVerifier.Verify(manifestText, publicKey, expectedChannel, current.ActiveVersion);
                if (!manifest.IsNewer)
                {
                    return new PrepareResult { Ready = false, Version = current.ActiveVersion };
                }
                if (manifest.RolloutPercent < 100)
                {
                    throw new UpdaterException(UpdaterError.VersionRejected, "A partial rollout requires server-side installation eligibility; this updater will not guess a rollout bucket.");
                }
                // The stored envelope is the trimmed manifest text, encoded the same way as in
                // Check, so both compute identical hashes.
                byte[] envelope = new UTF8Encoding(false).GetBytes(manifestText.Trim());
                string envelopeSha256 = PreparedUpdateCache.Sha256(envelope);
                // With an expected identity, any change in version, package hash or envelope hash
                // since approval stops the prepare.
                if (expectedVersion != null)
                {
                    if (!String.Equals(manifest.Version, expectedVersion, StringComparison.Ordinal)
                        || !String.Equals(manifest.Sha256, expectedPackageSha256, StringComparison.Ordinal)
                        || !String.Equals(envelopeSha256, expectedEnvelopeSha256, StringComparison.Ordinal))
                    {
                        throw new UpdaterException(UpdaterError.PackageIntegrity,
                            "The signed update changed after the user approved its download.");
                    }
                }

                // The pointer is used here only to locate the cached envelope and package files.
                PreparedUpdatePointer pointer = new PreparedUpdatePointer
                {
                    PackageSha256 = manifest.Sha256,
                    EnvelopeSha256 = envelopeSha256,
                    Version = manifest.Version,
                    PreparedAt = 1
                };
                string packageDirectory = cache.GetPackageDirectory(manifest.Sha256, envelopeSha256);
                bool alreadyPrepared = false;
                if (Directory.Exists(packageDirectory))
                {
                    try
                    {
                        string cachedEnvelope = cache.ReadEnvelope(pointer);
                        if (!String.Equals(cachedEnvelope, manifestText.Trim(), StringComparison.Ordinal))
                        {
                            throw new UpdaterException(UpdaterError.ManifestSignature, "The cached update manifest differs from the signed server response.");
                        }
                        string cachedPackage = cache.GetPackagePath(pointer);
                        // The cached package must match the signed size and hash before it is
                        // extracted.
                        PackageIntegrity.VerifyFile(cachedPackage, manifest.PackageSize, manifest.Sha256);
                        string operation = cache.CreateOperationDirectory();
                        try
                        {
                            string extraction = Path.Combine(operation, "extract");
                            SafeZipExtractor.Extract(cachedPackage, extraction, manifest.ExtractedSize, manifest.FileCount);
                            AuthenticodeGate.Verify(extraction, manifest, authenticodeVerifier);
                            // Reuse is confirmed only after a full extraction and Authenticode
                            // pass; the trial extraction is deleted either way.
                            alreadyPrepared = true;
                        }
                        finally
                        {
                            SafeZipExtractor.SafeDeleteOwnedTree(operation);
                        }
                    }
                    catch (UpdaterException)
                    {
                        // Only typed updater errors discard the cached package for a fresh
                        // download; other exceptions propagate out of the prepare.
                        cache.DiscardPackage(manifest.Sha256, envelopeSha256);
                    }
                }

                if (!alreadyPrepared)
                {
                    string operation = cache.CreateOperationDirectory();
                    bool published = false;
                    try
                    {
                        string partial = Path.Combine(operation, "package.zip");
                        long packageSize = manifest.PackageSize;
                        // Progress is reported only when the transport is the HTTPS
                        // implementation, whose download overload accepts a callback; other
                        // transports download without progress.
                        HttpsUpdateTransport packageTransport = transport as HttpsUpdateTransport;
                        if (progress != null && packageTransport != null)
                        {
                            progress("download", 0, packageSize);
                            packageTransport.DownloadPackage(manifest.PackageUri, partial, packageSize, manifest.Sha256, delegate (long downloaded) { progress("download", downloaded, packageSize); });
                        }
                        else
                        {
                            transport.DownloadPackage(manifest.PackageUri, partial, packageSize, manifest.Sha256);
                        }
                        if (progress != null)
                        {
                            progress("verify", packageSize, packageSize);
                        }
                        string extraction = Path.Combine(operation, "extract");
                        SafeZipExtractor.Extract(partial, extraction, manifest.ExtractedSize, manifest.FileCount);
                        AuthenticodeGate.Verify(extraction, manifest, authenticodeVerifier);
                        // The extraction only verifies the package; the cache keeps the package
                        // zip and the envelope, not the extracted files.
                        SafeZipExtractor.SafeDeleteOwnedTree(extraction);
                        PreparedUpdateCache.WriteNewFile(Path.Combine(operation, "manifest.htu"), envelope);
                        // Publishing moves the finished operation into the cache under its package
                        // and envelope hashes; the finally block deletes an unpublished operation
                        // directory.
                        cache.PublishOperation(operation, manifest.Sha256, envelopeSha256);
                        published = true;
                    }
                    finally
                    {
                        if (!published)
                        {
                            SafeZipExtractor.SafeDeleteOwnedTree(operation);
                        }
                    }
                }
                if (alreadyPrepared)
                {
                    if (progress != null)
                    {
                        progress("verify", manifest.PackageSize, manifest.PackageSize);
                    }
                }
                // Written last, so the ready pointer exists only when a verified package is in the
                // cache.
                cache.WriteReady(manifest, envelopeSha256);
                return new PrepareResult
                {
                    Ready = true,
                    Version = manifest.Version,
                    PackageSha256 = manifest.Sha256,
                    EnvelopeSha256 = envelopeSha256
                };
            }
        }

        /// <summary>
        /// Non-elevated re-check of a prepared update. The ready pointer must still carry the
        /// expected identity, the stored envelope must verify against the current active version,
        /// and the cached package must pass the hash, extraction and Authenticode checks. An update
        /// that is no longer newer returns Ready = false.
        /// </summary>
        public PrepareResult VerifyPrepared(string expectedChannel, UpdatePublicKey publicKey, string cacheRoot, string expectedVersion, string expectedPackageSha256, string expectedEnvelopeSha256)
        {
            EnsureInitialized();
            RequireExpectedIdentity(expectedVersion, expectedPackageSha256, expectedEnvelopeSha256);
            PreparedUpdateCache cache = new PreparedUpdateCache(cacheRoot);
            cache.Initialize();
            using (PreparedCacheLock cacheLock = cache.AcquireLock())
            {
                cache.CleanupOwnedWork();
                CurrentInstallation current = ReadCurrentCore();
                PreparedUpdatePointer pointer = cache.ReadReady();
                if (!String.Equals(pointer.Version, expectedVersion, StringComparison.Ordinal)
                    || !String.Equals(pointer.PackageSha256, expectedPackageSha256, StringComparison.Ordinal)
                    || !String.Equals(pointer.EnvelopeSha256, expectedEnvelopeSha256, StringComparison.Ordinal))
                {
                    throw new UpdaterException(UpdaterError.PackageIntegrity, "The prepared update no longer matches the startup check.");
                }
                string manifestText = cache.ReadEnvelope(pointer);
                UpdateManifest manifest = UpdateManifestVerifier.Verify(manifestText, publicKey, expectedChannel, current.ActiveVersion);
                if (!manifest.IsNewer)
                {
                    return new PrepareResult { Ready = false, Version = current.ActiveVersion };
                }
                // The pointer's hash and version must match the manifest that was just verified,
                // not only the caller's expectations.
                if (manifest.RolloutPercent < 100 || !String.Equals(pointer.PackageSha256, manifest.Sha256, StringComparison.Ordinal)
                    || !String.Equals(pointer.Version, manifest.Version, StringComparison.Ordinal))
                {
                    throw new UpdaterException(UpdaterError.PackageIntegrity, "The prepared update pointer does not match the signed manifest.");
                }
                string package = cache.GetPackagePath(pointer);
                PackageIntegrity.VerifyFile(package, manifest.PackageSize, manifest.Sha256);
                string operation = cache.CreateOperationDirectory();
                try
                {
                    string extraction = Path.Combine(operation, "extract");
                    // Extraction happens in a throwaway operation directory that is deleted in
                    // finally; the cache itself is not modified.
                    SafeZipExtractor.Extract(package, extraction, manifest.ExtractedSize, manifest.FileCount);
                    AuthenticodeGate.Verify(extraction, manifest, authenticodeVerifier);
                }
                finally
                {
                    SafeZipExtractor.SafeDeleteOwnedTree(operation);
                }
                return new PrepareResult
                {
                    Ready = true,
                    Version = manifest.Version,
                    PackageSha256 = manifest.Sha256,
                    EnvelopeSha256 = pointer.EnvelopeSha256
                };
            }
        }

        /// <summary>
        /// Elevated install from the prepared cache, holding the read-only cache lock and the
        /// operation lock. Pending journals are settled, the pointer and envelope are re-verified
        /// against the expected identity, and the package is copied with hash verification into
        /// control/work. It is then extracted into versions/.staging, gated and committed through
        /// MoveUpdateAndCommit. stage reports 1 after the copy and 2 just before the commit.
        /// </summary>
        internal ApplyResult InstallPrepared(string expectedChannel, UpdatePublicKey publicKey, string cacheRoot, string expectedVersion, string expectedPackageSha256, string expectedEnvelopeSha256, Action<int> stage = null)
        {
            EnsureInitialized();
            RequireExpectedIdentity(expectedVersion, expectedPackageSha256, expectedEnvelopeSha256);
            PreparedUpdateCache cache = new PreparedUpdateCache(cacheRoot);
            cache.OpenReadOnly();
            using (PreparedCacheLock cacheLock = cache.AcquireReadOnlyLock())
            using (UpdateLock installLock = AcquireLock())
            {
                // Journals are settled before the active version is read, so the manifest is
                // compared against a settled pointer.
                RecoverPendingSetupActivation();
                RecoverPendingUpdateActivation();
                CurrentInstallation current = ReadCurrentCore();
                PreparedUpdatePointer pointer = cache.ReadReady();
                if (!String.Equals(pointer.Version, expectedVersion, StringComparison.Ordinal)
                    || !String.Equals(pointer.PackageSha256, expectedPackageSha256, StringComparison.Ordinal)
                    || !String.Equals(pointer.EnvelopeSha256, expectedEnvelopeSha256, StringComparison.Ordinal))
                {
                    throw new UpdaterException(UpdaterError.PackageIntegrity,
                        "The prepared update changed after its non-elevated verification.");
                }
                string manifestText = cache.ReadEnvelope(pointer);
                UpdateManifest manifest = UpdateManifestVerifier.Verify(manifestText, publicKey, expectedChannel, current.ActiveVersion);
                // A version that is no longer newer, for example because another path already
                // installed it, returns Installed = false without changing anything.
                if (!manifest.IsNewer)
                {
                    return new ApplyResult { Installed = false, ActiveVersion = current.ActiveVersion, PreviousVersion = current.PreviousVersion };
                }
                if (manifest.RolloutPercent < 100 || !String.Equals(pointer.PackageSha256, manifest.Sha256, StringComparison.Ordinal)
                    || !String.Equals(pointer.Version, manifest.Version, StringComparison.Ordinal))
                {
                    throw new UpdaterException(UpdaterError.PackageIntegrity, "The prepared update pointer does not match the signed manifest.");
                }
                string package = cache.GetPackagePath(pointer);
                string target = GetVersionPath(manifest.Version);
                if (Directory.Exists(target) || File.Exists(target))
                {
                    throw new UpdaterException(UpdaterError.InstallState, "The target version directory already exists and will not be overwritten.");
                }
                string staging = Path.Combine(versions, ".staging");
                string work = Path.Combine(control, "work");
                Directory.CreateDirectory(staging);
                Directory.CreateDirectory(work);
                RejectReparse(staging, "version staging directory");
                RejectReparse(work, "updater work directory");
                // Same operation-name shape as Apply, so RecoverPendingUpdateActivation handles
                // both install paths.
                string operationName = manifest.Version + "-" + Guid.NewGuid().ToString("N");
                string extractionDirectory = Path.Combine(staging, operationName);
                string partial = Path.Combine(work, operationName + ".zip.partial");
                bool activated = false;
                try
                {
                    PreparedUpdateCache.RequirePlainFile(package, "prepared update package");
                    using (FileStream source = new FileStream(package, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan))
                    {
                        // The package is copied into control/work with size and hash checks, so
                        // later changes to the cache file cannot affect extraction.
                        PackageIntegrity.CopyAndVerify(source, partial, manifest.PackageSize, manifest.Sha256, null);
                    }
                    if (stage != null)
                    {
                        stage(1);
                    }
                    SafeZipExtractor.Extract(partial, extractionDirectory, manifest.ExtractedSize, manifest.FileCount);
                    AuthenticodeGate.Verify(extractionDirectory, manifest, authenticodeVerifier);
                    CurrentInstallation next = new CurrentInstallation
                    {
                        ActiveVersion = manifest.Version,
                        ActivePath = RelativeVersionPath(manifest.Version),
                        PreviousVersion = current.ActiveVersion,
                        PreviousPath = current.ActivePath,
                        ActivatedAt = UnixNow()
                    };
                    if (stage != null)
                    {
                        stage(2);
                    }
                    MoveUpdateAndCommit(extractionDirectory, target, operationName, next);
                    activated = true;
                    return new ApplyResult { Installed = true, ActiveVersion = next.ActiveVersion, PreviousVersion = next.PreviousVersion };
                }
                catch (UpdaterException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    throw new UpdaterException(UpdaterError.InstallState, "The prepared update could not be activated.", ex);
                }
                finally
                {
                    // As in Apply, the partial copy is always removed, and the extraction tree
                    // only when activation did not move it into versions/.
                    TryDeleteFile(partial);
                    if (!activated)
                    {
                        SafeZipExtractor.SafeDeleteOwnedTree(extractionDirectory);
                    }
                }
            }
        }

        /// <summary>
        /// An identity is a parseable version plus two 64-character lowercase hex digests; anything
        /// else is a Configuration error before any cache or install access.
        /// </summary>
        private static void RequireExpectedIdentity(string version, string packageSha256, string envelopeSha256)
        {
            SemanticVersion parsed;
            if (!SemanticVersion.TryParse(version, out parsed) ||
                !HexEncoding.IsLowerSha256(packageSha256) ||
                !HexEncoding.IsLowerSha256(envelopeSha256))
            {
                throw new UpdaterException(UpdaterError.Configuration,
                    "A valid verified prepared-update identity is required.");
            }
        }
    }
}
