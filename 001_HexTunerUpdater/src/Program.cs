/*
 * Runs the updater from the command line. It reads a command word and `--name value` pairs,
 * rejects any option the command does not allow, hands the work to VersionedInstallStore and
 * prints result lines with fixed tokens for a calling process to parse. Exit code 10 means an
 * update or retention step is ready, and 0 means nothing to do. Each UpdaterException maps to a
 * category exit code, and any other exception returns 9. For install-prepared with presentation,
 * the install runs on a background worker behind a modal dialog, and the worker's failure is
 * rethrown after the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace HexTuner.Updater {
  internal static class Program {
    /// <summary>
    /// Windows Forms needs the main thread in a single-threaded apartment, which
    /// InstallProgressDialog relies on when it shows its modal dialog.
    /// </summary>
    [STAThread]
    public static int Main(string[] args) {
      // A UTF-8 encoding without a byte-order mark keeps any marker bytes from being written ahead
      // of the first output token the caller reads.
      Console.OutputEncoding = new UTF8Encoding(false);
      try {
        // With no arguments the usage text is printed and the process returns 2, the same code as
        // a Configuration error.
        if (args == null || args.Length == 0) { Usage(); return 2; }
        // The command word is matched without regard to case, but option names are compared
        // ordinally, so `--Root` is not `--root`.
        string command = args[0].ToLowerInvariant();
        Dictionary<string,string> options = ParseOptions(args, 1);
        if (command == "presentation-version") {
          // With an empty allowed list, RequireOnly rejects every option, so this command takes
          // none.
          RequireOnly(options);
          Console.WriteLine("PRESENTATION 1");
          return 0;
        }
        if (command == "verify-active-retention") {
          RequireOnly(options, "root", "channel", "public-key", "prepared-cache", "expected-version");
          VersionedInstallStore store = new VersionedInstallStore(Required(options, "root"));
          UpdatePublicKey key = UpdatePublicKey.Load(Required(options, "public-key"));
          ActiveRetentionVerification verification = store.VerifyActiveRetention(Required(options, "channel"),
            key, Required(options, "prepared-cache"), Required(options, "expected-version"));
          // Only an eligible result prints anything: RETENTION_READY with version and both hashes,
          // exit 10. Otherwise the command exits 0 silently.
          if (verification.Eligible) {
            Console.WriteLine("RETENTION_READY " + verification.Version + " " +
              verification.PackageSha256 + " " + verification.EnvelopeSha256);
            return 10;
          }
          return 0;
        }
        if (command == "migrate-active-retention") {
          RequireOnly(options, "root", "channel", "public-key", "prepared-cache", "expected-version",
            "expected-package-sha256", "expected-envelope-sha256");
          VersionedInstallStore store = new VersionedInstallStore(Required(options, "root"));
          UpdatePublicKey key = UpdatePublicKey.Load(Required(options, "public-key"));
          RetentionResult result = store.MigrateActiveRetention(Required(options, "channel"), key,
            Required(options, "prepared-cache"), Required(options, "expected-version"),
            Required(options, "expected-package-sha256"), Required(options, "expected-envelope-sha256"));
          // A migration that did not apply its policy becomes an InstallState error, which
          // ExitCode maps to 7 through its default branch.
          if (!result.PolicyApplied) { throw new UpdaterException(UpdaterError.InstallState,
            "The verified active-only migration could not be committed; the previous files were preserved."); }
          Console.WriteLine("Verified active-only retention: removed=" + result.DeletedVersions +
            ", deferred=" + result.DeferredVersions + ", preserved=" + result.PreservedFiles + ".");
          if (result.PreservedFiles > 0)
            Console.WriteLine("Unexpected files were preserved under preserved-user-files; see .updater/retention-result.json.");
          return 0;
        }
        if (command == "maintain-active-only") {
          RequireOnly(options, "root");
          RetentionResult result = new VersionedInstallStore(Required(options, "root")).MaintainActiveOnly();
          Console.WriteLine("Active-only maintenance: removed=" + result.DeletedVersions +
            ", deferred=" + result.DeferredVersions + ", preserved=" + result.PreservedFiles + ".");
          if (result.PreservedFiles > 0)
            Console.WriteLine("Unexpected files were preserved under preserved-user-files; see .updater/retention-result.json.");
          return 0;
        }
        if (command == "initialize") {
          RequireOnly(options, "root", "version");
          VersionedInstallStore store = new VersionedInstallStore(Required(options, "root"));
          store.Initialize(Required(options, "version"));
          // The reported version is read back from the store after initialization rather than
          // echoed from the argument.
          Console.WriteLine("Updater root initialized at version " + store.ReadCurrent().ActiveVersion + ".");
          return 0;
        }
        if (command == "install-baseline") {
          RequireOnly(options, "root", "version");
          VersionedInstallStore store = new VersionedInstallStore(Required(options, "root"));
          BaselineInstallResult result = store.InstallBaseline(Required(options, "version"));
          // FreshInstall selects between the first-install message and the message for activating
          // a Setup baseline over existing versions.
          if (result.FreshInstall) Console.WriteLine("Installed initial baseline " + result.ActiveVersion + ".");
          else Console.WriteLine("Activated Setup baseline " + result.ActiveVersion + "; obsolete installed versions are cleaned after verified activation.");
          return 0;
        }
        if (command == "preflight-baseline") {
          RequireOnly(options, "root", "version");
          VersionedInstallStore store = new VersionedInstallStore(Required(options, "root"));
          store.PreflightBaseline(Required(options, "version"));
          Console.WriteLine("Setup baseline preflight passed.");
          return 0;
        }
        if (command == "apply") {
          RequireOnly(options, "root", "manifest-url", "channel", "public-key");
          VersionedInstallStore store = new VersionedInstallStore(Required(options, "root"));
          Uri manifest = HttpsUri.Parse(Required(options, "manifest-url"), "manifest URL");
          UpdatePublicKey key = UpdatePublicKey.Load(Required(options, "public-key"));
          ApplyResult result = store.Apply(manifest, Required(options, "channel"), key);
          if (result.Installed) Console.WriteLine("Activated " + result.ActiveVersion + "; obsolete installed versions are cleaned after verified activation.");
          else Console.WriteLine("Already current at " + result.ActiveVersion + ".");
          return 0;
        }
        if (command == "check") {
          RequireOnly(options, "root", "manifest-url", "channel", "public-key", "presentation");
          // The presentation value is checked before the store is built or the key loaded, so an
          // unsupported value fails first as a Configuration error.
          bool presentation = PresentationRequested(options);
          VersionedInstallStore store = new VersionedInstallStore(Required(options, "root"));
          Uri manifest = HttpsUri.Parse(Required(options, "manifest-url"), "manifest URL");
          UpdatePublicKey key = UpdatePublicKey.Load(Required(options, "public-key"));
          try {
            UpdateAvailabilityResult result = store.Check(manifest, Required(options, "channel"), key);
            if (result.Available) {
              Console.WriteLine("AVAILABLE " + result.Version + " " +
                result.PackageSha256 + " " + result.EnvelopeSha256);
              // The DETAILS line is written only after AVAILABLE, and only when presentation was
              // requested.
              if (presentation) WriteAvailabilityDetails(result);
              return 10;
            }
            Console.WriteLine("CURRENT " + result.Version);
            return 0;
          } catch (UpdaterException exception) {
            // A missing manifest counts as a normal no-update outcome here: it prints NO_MANIFEST
            // and exits 0 instead of 4. Every other updater error goes on to the outer handler.
            if (exception.Error == UpdaterError.ManifestUnavailable) {
              Console.WriteLine("NO_MANIFEST");
              return 0;
            }
            throw;
          }
        }
        if (command == "prepare") {
          RequireOnly(options, "root", "manifest-url", "channel", "public-key", "prepared-cache",
            "expected-version", "expected-package-sha256", "expected-envelope-sha256", "presentation");
          // The progress writer exists only in presentation mode; otherwise null is passed and no
          // PROGRESS lines are written.
          Action<string,long,long> progress = PresentationRequested(options) ? CreateProgressWriter() : null;
          VersionedInstallStore store = new VersionedInstallStore(Required(options, "root"));
          Uri manifest = HttpsUri.Parse(Required(options, "manifest-url"), "manifest URL");
          UpdatePublicKey key = UpdatePublicKey.Load(Required(options, "public-key"));
          try {
            bool hasVersion = options.ContainsKey("expected-version");
            bool hasPayload = options.ContainsKey("expected-package-sha256");
            bool hasEnvelope = options.ContainsKey("expected-envelope-sha256");
            // The expected identity is optional but all-or-none. For example, supplying only
            // `--expected-version` fails here with a Configuration error and exit code 2.
            if (hasVersion || hasPayload || hasEnvelope) {
              if (!hasVersion || !hasPayload || !hasEnvelope) {
                throw new UpdaterException(UpdaterError.Configuration,
                  "The approved update identity must be supplied as one complete set.");
              }
            }
            // After the check above, hasVersion implies all three values are present, so it alone
            // selects the checked path.
            PrepareResult result = hasVersion
              ? store.PrepareChecked(manifest, Required(options, "channel"), key,
                  Required(options, "prepared-cache"), Required(options, "expected-version"),
                  Required(options, "expected-package-sha256"), Required(options, "expected-envelope-sha256"), progress)
              : store.Prepare(manifest, Required(options, "channel"), key,
                  Required(options, "prepared-cache"), progress);
            if (result.Ready) {
              Console.WriteLine("READY " + result.Version + " " +
                result.PackageSha256 + " " + result.EnvelopeSha256);
              return 10;
            }
            Console.WriteLine("CURRENT " + result.Version);
            return 0;
          } catch (UpdaterException exception) {
            if (exception.Error == UpdaterError.ManifestUnavailable) {
              Console.WriteLine("NO_MANIFEST");
              return 0;
            }
            throw;
          }
        }
        if (command == "install-prepared") {
          RequireOnly(options, "root", "channel", "public-key", "prepared-cache",
            "expected-version", "expected-package-sha256", "expected-envelope-sha256", "presentation");
          bool presentation = PresentationRequested(options);
          // The install is wrapped in a delegate so the store and key are created on whichever
          // thread runs it: the dialog's worker thread, or the current thread with a null stage
          // callback.
          Func<Action<int>,ApplyResult> installPrepared = stage => {
            VersionedInstallStore store = new VersionedInstallStore(Required(options, "root"));
            UpdatePublicKey key = UpdatePublicKey.Load(Required(options, "public-key"));
            return store.InstallPrepared(Required(options, "channel"), key,
              Required(options, "prepared-cache"), Required(options, "expected-version"),
              Required(options, "expected-package-sha256"), Required(options, "expected-envelope-sha256"), stage);
          };
          // The dialog is used only when presentation is requested and the process runs
          // interactively; otherwise the install runs directly with no stage reporting.
          ApplyResult result = presentation && Environment.UserInteractive ?
            InstallProgressDialog.Run(Required(options, "expected-version"), installPrepared) :
            installPrepared(null);
          if (result.Installed) Console.WriteLine("Activated " + result.ActiveVersion + "; obsolete installed versions are cleaned after verified activation.");
          else Console.WriteLine("Already current at " + result.ActiveVersion + ".");
          return 0;
        }
        if (command == "verify-prepared") {
          RequireOnly(options, "root", "channel", "public-key", "prepared-cache",
            "expected-version", "expected-package-sha256", "expected-envelope-sha256");
          VersionedInstallStore store = new VersionedInstallStore(Required(options, "root"));
          UpdatePublicKey key = UpdatePublicKey.Load(Required(options, "public-key"));
          // VerifyPrepared uses the same READY/CURRENT output and exit codes as prepare but needs
          // no manifest URL, working only from the prepared cache.
          PrepareResult result = store.VerifyPrepared(Required(options, "channel"), key,
            Required(options, "prepared-cache"), Required(options, "expected-version"),
            Required(options, "expected-package-sha256"), Required(options, "expected-envelope-sha256"));
          if (result.Ready) {
            Console.WriteLine("READY " + result.Version + " " +
              result.PackageSha256 + " " + result.EnvelopeSha256);
            return 10;
          }
          Console.WriteLine("CURRENT " + result.Version);
          return 0;
        }
        if (command == "rollback") {
          RequireOnly(options, "root");
          CurrentInstallation current = new VersionedInstallStore(Required(options, "root")).Rollback();
          Console.WriteLine("Rolled back to " + current.ActiveVersion + ".");
          return 0;
        }
        if (command == "status") {
          RequireOnly(options, "root");
          CurrentInstallation current = new VersionedInstallStore(Required(options, "root")).ReadCurrent();
          Console.WriteLine("active_version=" + current.ActiveVersion);
          Console.WriteLine("active_path=" + current.ActivePath);
          // When there is no previous version or path, the key is printed with an empty value so
          // the line count stays fixed.
          Console.WriteLine("previous_version=" + (current.PreviousVersion ?? ""));
          Console.WriteLine("previous_path=" + (current.PreviousPath ?? ""));
          return 0;
        }
        // The message quotes the original command text, not the lowercased form.
        throw new UpdaterException(UpdaterError.Configuration, "Unknown command: " + args[0]);
      } catch (UpdaterException exception) {
        Console.Error.WriteLine("Updater failed [" + exception.Error + "]: " + exception.Message);
        // The error category name is printed in brackets, and the process exit code comes from
        // ExitCode.
        return ExitCode(exception.Error);
      } catch (Exception exception) {
        Console.Error.WriteLine("Updater failed: " + exception.Message);
        // Code 9 is kept for exceptions outside UpdaterException and differs from every value
        // ExitCode returns.
        return 9;
      }
    }

    /// <summary>
    /// Absent means false, and only the value "1" is accepted, matching the "PRESENTATION 1" reply
    /// of presentation-version. Any other value is a Configuration error.
    /// </summary>
    private static bool PresentationRequested(Dictionary<string,string> options) {
      string value;
      if (!options.TryGetValue("presentation", out value)) return false;
      if (value != "1") throw new UpdaterException(UpdaterError.Configuration, "Unsupported presentation protocol.");
      return true;
    }

    private static void WriteAvailabilityDetails(UpdateAvailabilityResult result) {
      string notes = HttpsDownload.ReadPresentationNotes(result.ReleaseNotesUri, result.Version);
      // Notes are base64-encoded UTF-8 so text with spaces or line breaks stays a single
      // space-separated token. Missing notes print as "-".
      string encodedNotes = notes == null ? "-" : Convert.ToBase64String(Encoding.UTF8.GetBytes(notes));
      Console.WriteLine("DETAILS " +
        result.PackageSize.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " +
        result.PublishedAt.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " +
        encodedNotes);
    }

    private static Action<string,long,long> CreateProgressWriter() {
      // lastPercent is captured by the delegate, so it persists across all calls to one writer
      // instance.
      int lastPercent = -1;
      return delegate(string stage, long completed, long total) {
        // For example, completed 512 of total 2048 gives 100 × 512 / 2048 = 25.
        int percent = (int)(100d * completed / total);
        // Only the download stage is throttled: calls that round to the same whole percent as the
        // previous printed download line are dropped. Other stages print on every call.
        if (stage == "download") {
          if (percent == lastPercent) return;
          lastPercent = percent;
        }
        try {
          Console.WriteLine("PROGRESS " + stage + " " +
            completed.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " +
            total.ToString(System.Globalization.CultureInfo.InvariantCulture));
          // Flushing after each line lets the reading process see progress while the download is
          // still running.
          Console.Out.Flush();
        } catch (System.IO.IOException) {
          // The caller may close its pipe while download/verification continues.
        }
      };
    }

    private static Dictionary<string,string> ParseOptions(string[] args, int start) {
      Dictionary<string,string> options = new Dictionary<string,string>(StringComparer.Ordinal);
      // Arguments are consumed two at a time, so each name must be followed by its value.
      for (int i = start; i < args.Length; i += 2) {
        // This rejects a trailing name with no value, a token not starting with `--`, and a bare
        // `--`. The value itself is not checked, so `--root --channel` stores "--channel" as root.
        if (i + 1 >= args.Length || !args[i].StartsWith("--", StringComparison.Ordinal) || args[i].Length < 3)
          throw new UpdaterException(UpdaterError.Configuration, "Options must be --name value pairs.");
        string name = args[i].Substring(2);
        // A repeated option is an error rather than letting the last value win.
        if (options.ContainsKey(name)) throw new UpdaterException(UpdaterError.Configuration, "Duplicate option: --" + name);
        options.Add(name, args[i + 1]);
      }
      return options;
    }
    private static string Required(Dictionary<string,string> options, string name) {
      string value;
      // A blank or whitespace-only value counts as missing.
      if (!options.TryGetValue(name, out value) || string.IsNullOrWhiteSpace(value))
        throw new UpdaterException(UpdaterError.Configuration, "Missing option: --" + name);
      return value;
    }
    /// <summary>
    /// RequireOnly only rejects names outside the list; presence is enforced separately by
    /// Required, so listed names such as presentation can stay optional.
    /// </summary>
    private static void RequireOnly(Dictionary<string,string> options, params string[] names) {
      HashSet<string> allowed = new HashSet<string>(names, StringComparer.Ordinal);
      foreach (string key in options.Keys)
        if (!allowed.Contains(key)) throw new UpdaterException(UpdaterError.Configuration, "Unknown option: --" + key);
    }
    /// <summary>
    /// Manifest content and trust problems map to 3, unavailable or network failures to 4, package
    /// integrity to 5, unsafe archives to 6 and rollback unavailability to 8. InstallState and
    /// anything unlisted map to 7.
    /// </summary>
    private static int ExitCode(UpdaterError error) {
      switch (error) {
        case UpdaterError.Configuration: return 2;
        case UpdaterError.ManifestFormat: case UpdaterError.ManifestSignature:
        case UpdaterError.ChannelMismatch: case UpdaterError.VersionRejected:
        case UpdaterError.MinimumVersionNotMet: return 3;
        case UpdaterError.ManifestUnavailable: return 4;
        case UpdaterError.Network: return 4;
        case UpdaterError.PackageIntegrity: return 5;
        case UpdaterError.UnsafeArchive: return 6;
        case UpdaterError.RollbackUnavailable: return 8;
        default: return 7;
      }
    }
    /// <summary>
    /// Usage goes to standard output; the caller sees exit code 2 from Main.
    /// </summary>
    private static void Usage() {
      Console.WriteLine("HEX Tuner updater");
      Console.WriteLine("  presentation-version");
      Console.WriteLine("  initialize --root PATH --version X.Y.Z");
      Console.WriteLine("  preflight-baseline --root PATH --version X.Y.Z");
      Console.WriteLine("  install-baseline --root PATH --version X.Y.Z");
      Console.WriteLine("  apply --root PATH --manifest-url HTTPS_URL --channel NAME --public-key FILE");
      Console.WriteLine("  check --root PATH --manifest-url HTTPS_URL --channel NAME --public-key FILE [--presentation 1]");
      Console.WriteLine("  prepare --root PATH --manifest-url HTTPS_URL --channel NAME --public-key FILE --prepared-cache PATH [--expected-version X.Y.Z --expected-package-sha256 HEX --expected-envelope-sha256 HEX] [--presentation 1]");
      Console.WriteLine("  install-prepared --root PATH --channel NAME --public-key FILE --prepared-cache PATH --expected-version X.Y.Z --expected-package-sha256 HEX --expected-envelope-sha256 HEX [--presentation 1]");
      Console.WriteLine("  verify-prepared --root PATH --channel NAME --public-key FILE --prepared-cache PATH --expected-version X.Y.Z --expected-package-sha256 HEX --expected-envelope-sha256 HEX");
      Console.WriteLine("  rollback --root PATH");
      Console.WriteLine("  status --root PATH");
      Console.WriteLine("  maintain-active-only --root PATH");
      Console.WriteLine("  verify-active-retention --root PATH --channel NAME --public-key FILE --prepared-cache PATH --expected-version X.Y.Z");
      Console.WriteLine("  migrate-active-retention --root PATH --channel NAME --public-key FILE --prepared-cache PATH --expected-version X.Y.Z --expected-package-sha256 HEX --expected-envelope-sha256 HEX");
    }
  }

  /// <summary>
  /// A right-to-left modal dialog showing the target version, the current install stage and a
  /// marquee bar. The user cannot close it until the install has finished.
  /// </summary>
  internal sealed class InstallProgressDialog : Form {
    private readonly Label stageLabel;
    private readonly ProgressBar progress;
    /// <summary>
    /// Set only by Run's completion handler; OnFormClosing refuses ordinary closes until it is
    /// true.
    /// </summary>
    private bool finished;

    private InstallProgressDialog(string version) {
      Text = "نصب به‌روزرسانی HEX Tuner";
      AutoScaleMode = AutoScaleMode.Font;
      Font = new Font("Segoe UI", 10F);
      // Both properties are needed: RightToLeft flips text direction, and RightToLeftLayout
      // mirrors the form's layout.
      RightToLeft = RightToLeft.Yes;
      RightToLeftLayout = true;
      FormBorderStyle = FormBorderStyle.FixedDialog;
      StartPosition = FormStartPosition.CenterScreen;
      MaximizeBox = false;
      MinimizeBox = false;
      ControlBox = false;
      ClientSize = new Size(480, 184);
      BackColor = Color.FromArgb(247, 250, 249);

      TableLayoutPanel layout = new TableLayoutPanel {
        Dock = DockStyle.Fill, Padding = new Padding(24, 18, 24, 18),
        ColumnCount = 1, RowCount = 4
      };
      // Fixed heights for the heading, progress and note rows; the percent row holds the stage
      // text and takes the remaining height.
      layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
      layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
      layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
      layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
      Controls.Add(layout);

      Label heading = new Label {
        Text = "نصب نسخهٔ " + version, Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleLeft,
        Font = new Font(Font, FontStyle.Bold),
        ForeColor = Color.FromArgb(24, 55, 46)
      };
      stageLabel = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
      // A marquee style fits here because the install reports only stage numbers, not a completed
      // fraction.
      progress = new ProgressBar {
        Dock = DockStyle.Fill, Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 28,
        AccessibleName = "پیشرفت نصب به‌روزرسانی"
      };
      Label note = new Label {
        Text = "پس از نصب موفق، هگزتیونر دوباره باز می‌شود.", Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleLeft,
        ForeColor = Color.FromArgb(84, 97, 92)
      };
      layout.Controls.Add(heading, 0, 0);
      layout.Controls.Add(stageLabel, 0, 1);
      layout.Controls.Add(progress, 0, 2);
      layout.Controls.Add(note, 0, 3);
      // Stage 0 falls to the default branch, so the dialog opens with the default stage text.
      ShowStage(0);
    }

    /// <summary>
    /// Stage 1 and stage 2 have their own texts; every other value, including 0, shows the default
    /// text.
    /// </summary>
    private void ShowStage(int stage) {
      switch (stage) {
        case 1: stageLabel.Text = "در حال آماده‌سازی فایل‌های نسخهٔ جدید…"; break;
        case 2: stageLabel.Text = "در حال فعال‌سازی نسخهٔ جدید…"; break;
        default: stageLabel.Text = "در حال بررسی اعتبار بستهٔ به‌روزرسانی…"; break;
      }
    }

    protected override void OnFormClosing(FormClosingEventArgs e) {
      // The marshaled installer is intentionally not interrupted. Windows shutdown
      // and Task Manager closes remain available, so a stuck dialog cannot trap
      // either the caller or the user.
      if (!finished && e.CloseReason != CloseReason.WindowsShutDown &&
          e.CloseReason != CloseReason.TaskManagerClosing) e.Cancel = true;
      base.OnFormClosing(e);
    }

    /// <summary>
    /// The dialog is built, the worker is wired up, and the install starts from the Shown event.
    /// ShowDialog blocks until the completion handler closes the form, and the outcome is returned
    /// or rethrown afterward on the calling thread.
    /// </summary>
    internal static ApplyResult Run(string version, Func<Action<int>,ApplyResult> install) {
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      ApplyResult result = null;
      Exception failure = null;
      using (InstallProgressDialog form = new InstallProgressDialog(version)) {
        using (BackgroundWorker worker = new BackgroundWorker { WorkerReportsProgress = true }) {
          worker.DoWork += delegate(object sender, DoWorkEventArgs args) {
            // The stage callback given to the install forwards each stage number through
            // ReportProgress, which carries it as the progress percentage.
            args.Result = install(delegate(int stage) { worker.ReportProgress(stage); });
          };
          worker.ProgressChanged += delegate(object sender, ProgressChangedEventArgs args) {
            // The IsDisposed check skips updates that arrive after the form has been torn down.
            if (!form.IsDisposed) form.ShowStage(args.ProgressPercentage);
          };
          worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs args) {
            // finished must be set before Close below, or OnFormClosing would cancel the close and
            // the dialog would stay open.
            form.finished = true;
            failure = args.Error;
            if (failure == null) result = (ApplyResult)args.Result;
            else {
              // The marquee is stopped while the failure message box is shown, so the bar no
              // longer looks busy.
              form.progress.MarqueeAnimationSpeed = 0;
              MessageBox.Show(form, "به‌روزرسانی نصب نشد." + Environment.NewLine + failure.Message,
                form.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button1, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
            }
            form.Close();
          };
          // Starting the worker from the Shown handler puts RunWorkerAsync on the UI thread once
          // the dialog is visible, so progress and completion events run on that thread.
          form.Shown += delegate(object sender, EventArgs args) { worker.RunWorkerAsync(); };
          form.ShowDialog();
        }
      }
      // ExceptionDispatchInfo rethrows the worker's original exception with its stack intact, so
      // an UpdaterException keeps its Error and gets its own exit code in Main.
      if (failure != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
      // No failure and no result, such as when the dialog is closed by shutdown before the worker
      // completes, is reported as an InstallState error.
      if (result == null) throw new UpdaterException(UpdaterError.InstallState, "Installation did not complete.");
      return result;
    }
  }
}
