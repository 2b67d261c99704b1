/*
 * Exercises the terms program's parts directly. Reading is checked for encoding and blank text.
 * Layout is checked on a Bitmap-backed Graphics for full coverage of the text, wrapping at
 * whitespace, paging and ink on every page. The print flow is driven with delegates that record
 * the order of steps. Only the argument check starts the built program.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using HexTuner.InstallerTerms;
using Xunit;

namespace HexTuner.Tests
{
    /// <summary>
    /// HexTuner.InstallerTerms.exe: reading the terms, laying them out right-to-left into pages on
    /// any Graphics, and the print flow's order of steps.
    /// </summary>
    public class InstallerTermsTests
    {
        [Fact]
        public void TermsAreReadAsStrictUtf8WithoutTheByteOrderMark()
        {
            using (TempFolder folder = new TempFolder())
            {
                // A leading UTF-8 byte order mark is dropped from the returned text.
                File.WriteAllBytes(folder["bom.txt"], new byte[] { 0xEF, 0xBB, 0xBF }.Concat(Encoding.UTF8.GetBytes("شرایط")).ToArray());
                Assert.Equal("شرایط", TermsText.ReadUtf8(folder["bom.txt"]));
                File.WriteAllBytes(folder["invalid.txt"], new byte[] { 0x41, 0xC3, 0x28 });
                // A lead byte followed by a byte that is not a continuation byte is invalid UTF-8,
                // so the strict decoder throws instead of substituting.
                Assert.Throws<DecoderFallbackException>(() => TermsText.ReadUtf8(folder["invalid.txt"]));
                File.WriteAllText(folder["blank.txt"], " \r\n\t");
                // Text made only of whitespace is rejected with InvalidDataException.
                Assert.Throws<InvalidDataException>(() => TermsText.ReadUtf8(folder["blank.txt"]));
            }
        }

        [Fact]
        public void LayoutCoversEveryCharacterOnceWrapsAtWhitespaceAndPaginates()
        {
            string paragraph = string.Join(" ", Enumerable.Repeat("کاربر متن شرایط را می‌پذیرد", 40));
            // The text uses CRLF, a doubled LF and a lone CR, so every line-break form goes
            // through the layout.
            string text = "ماده ۱\r\n" + paragraph + "\n\n" + paragraph + "\rپایان";
            using (Bitmap bitmap = new Bitmap(600, 800))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (Font font = new Font(FontFamily.GenericSansSerif, 10f))
            {
                TermsLayout layout = TermsPaginator.Create(graphics, font, text, new RectangleF(20, 20, 400, 300));

                // The lines must tile the text: each starts where the previous one ended, none is
                // wider than the text width, and their lengths add up to the text length.
                int next = 0;
                foreach (TermsLine line in layout.Lines)
                {
                    Assert.Equal(next, line.Start);
                    Assert.True(line.Width <= layout.TextWidth + 0.01f);
                    next += line.Length;
                }
                Assert.Equal(text.Length, next);
                // The second LF of the doubled pair becomes its own line, one character long with
                // nothing visible.
                Assert.Contains(layout.Lines, line => line.VisibleLength == 0 && line.Length == 1 && text[line.Start] == '\n');
                // These are lines cut by wrapping rather than by a break character or the end of
                // the text, and each must end on whitespace.
                List<TermsLine> wrapped = layout.Lines.Where(line => line.Length == line.VisibleLength && line.Start + line.Length < text.Length
                    && text[line.Start + line.Length] != '\r' && text[line.Start + line.Length] != '\n').ToList();
                Assert.True(wrapped.Count > 4);
                Assert.All(wrapped, line => Assert.True(char.IsWhiteSpace(text[line.Start + line.Length - 1])));
                // The page count is the ceiling of lines over lines per page; for example, 25
                // lines at 10 per page give 3 pages.
                Assert.Equal((layout.Lines.Count + layout.LinesPerPage - 1) / layout.LinesPerPage, layout.PageCount);
                Assert.True(layout.PageCount > 1);

                for (int page = 0; page < layout.PageCount; page++)
                {
                    graphics.Clear(Color.White);
                    TermsPaginator.Render(graphics, font, layout, page);
                    Assert.True(HasInk(bitmap), "page " + page + " is blank");
                }
                Assert.Throws<ArgumentOutOfRangeException>(() => TermsPaginator.Render(graphics, font, layout, layout.PageCount));
                // A rectangle only one line tall is refused with InvalidOperationException.
                Assert.Throws<InvalidOperationException>(() => TermsPaginator.Create(graphics, font, text, new RectangleF(0, 0, 400, font.GetHeight(graphics))));
            }
        }

        private static bool HasInk(Bitmap bitmap)
        {
            // Checks every second pixel in both directions, and any red value below 128 on the
            // white page counts as ink.
            for (int x = 0; x < bitmap.Width; x += 2)
                for (int y = 0; y < bitmap.Height; y += 2)
                    if (bitmap.GetPixel(x, y).R < 128) return true;
            return false;
        }

        [Fact]
        public void PrintingRunsPreflightThenPrintOnlyAfterOk()
        {
            List<string> steps = new List<string>();
            using (PrintDocument document = new PrintDocument())
            {
                // When the dialog is cancelled, the flow returns false and runs neither preflight
                // nor print.
                Assert.False(TermsPrintFlow.Run(document, _ => DialogResult.Cancel, _ => steps.Add("preflight"), _ => steps.Add("print")));
                Assert.Empty(steps);
                Assert.True(TermsPrintFlow.Run(document, chosen => { steps.Add("dialog"); return DialogResult.OK; }, _ => steps.Add("preflight"), _ => steps.Add("print")));
                Assert.Equal(new[] { "dialog", "preflight", "print" }, steps);
            }
        }

        [Theory]
        [InlineData("")]
        [InlineData("--print")]
        [InlineData("--show terms.txt")]
        [InlineData("--print terms.txt extra")]
        public void OtherArgumentsExit64WithoutAWindow(string arguments)
        {
            // The built program must return 64 for each of these argument sets.
            Assert.Equal(64, Run.Process(Run.Built("HexTuner.InstallerTerms.exe"), arguments).Code);
        }
    }
}
