/*
 * Runs printing in order: show the dialog, and only on OK run preflight and then print, returning
 * whether printing went ahead. The dialog offers whole-document printing with print-to-file and no
 * page-range, selection or current-page choice.
 */
using System;
using System.Drawing.Printing;
using System.Windows.Forms;

namespace HexTuner.InstallerTerms {
    internal static class TermsPrintFlow {
        internal static bool Run(PrintDocument document, Func<PrintDocument, DialogResult> dialog, Action<PrintDocument> preflight, Action<PrintDocument> print) {
            if (dialog(document) != DialogResult.OK) return false;
            preflight(document); print(document);
            return true;
        }

        internal static DialogResult ShowDialog(PrintDocument document) {
            using (var dialog = new PrintDialog()) {
                dialog.Document = document; dialog.UseEXDialog = true; dialog.AllowPrintToFile = true;
                dialog.AllowSomePages = false; dialog.AllowSelection = false; dialog.AllowCurrentPage = false;
                return dialog.ShowDialog();
            }
        }
    }
}
