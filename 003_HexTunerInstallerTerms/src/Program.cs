/*
 * Prints a terms text file passed as --print and a path: it reads the file as strict UTF-8, runs
 * the dialog, preflight and print flow, and reports any failure in a right-to-left message box.
 */
using System;
using System.Drawing.Printing;
using System.Windows.Forms;

namespace HexTuner.InstallerTerms {
    internal static class Program {
        [STAThread]
        private static int Main(string[] args) {
            // Any other argument shape exits with 64, and a cancelled print dialog still exits
            // with 0.
            if (args.Length != 2 || args[0] != "--print") return 64;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try {
                using (var document = new TermsPrintDocument(TermsText.ReadUtf8(args[1]))) {
                    TermsPrintFlow.Run(document, TermsPrintFlow.ShowDialog, _ => document.Preflight(), chosen => chosen.Print());
                }
                return 0;
            } catch (Exception ex) {
                MessageBox.Show("چاپ شرایط انجام نشد.\r\n" + ex.Message, "HEX Tuner", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign);
                return 1;
            }
        }
    }
}
