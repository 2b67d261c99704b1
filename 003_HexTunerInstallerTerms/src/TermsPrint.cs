/*
 * Lays out and prints right-to-left terms text with System.Drawing. TermsPaginator splits the text
 * into TermsLine records that together cover every character in order. It wraps at text-element
 * boundaries using binary-searched measurement, prefers whitespace breaks, and groups the lines
 * into fixed-size pages. TermsPrintDocument works out the content frame from the margins and
 * printable area, reserves header and footer bands, and builds the layout in Preflight with the
 * printer's measurement graphics. OnPrintPage then draws the heading, the page footer and one page
 * of lines, and refuses a frame that differs from the one measured.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;

namespace HexTuner.InstallerTerms {
    /// <summary>
    /// One output line: Start and Length span the characters it consumes from the whole text, which
    /// includes the paragraph's line break on the paragraph's last line. VisibleLength is the
    /// prefix that is drawn, and Width is that prefix's measured width.
    /// </summary>
    internal sealed class TermsLine {
        internal readonly int Start;
        internal readonly int Length;
        internal readonly int VisibleLength;
        internal readonly float Width;

        internal TermsLine(int start, int length, int visibleLength, float width) {
            Start = start; Length = length; VisibleLength = visibleLength; Width = width;
        }
    }

    /// <summary>
    /// Result of pagination: the lines, the body rectangle they are drawn in and the per-line
    /// height, with lines indented by HorizontalInset on both sides.
    /// </summary>
    internal sealed class TermsLayout {
        internal readonly string Text;
        internal readonly IList<TermsLine> Lines;
        internal readonly RectangleF Body;
        internal readonly float LineHeight;
        internal readonly float HorizontalInset;
        internal readonly int LinesPerPage;
        internal float TextWidth { get { return Body.Width - HorizontalInset * 2f; } }
        internal int PageCount {
            // Ceiling division; e.g. 45 lines at 20 per page gives (45 + 19) / 20 = 3 pages.
            get { return (Lines.Count + LinesPerPage - 1) / LinesPerPage; }
        }

        internal TermsLayout(string text, IList<TermsLine> lines, RectangleF body, float lineHeight, float horizontalInset, int linesPerPage) {
            Text = text; Lines = lines; Body = body; LineHeight = lineHeight;
            HorizontalInset = horizontalInset; LinesPerPage = linesPerPage;
        }
    }

    internal static class TermsPaginator {
        /// <summary>
        /// Typographic right-to-left format with no wrapping or clipping that counts trailing
        /// spaces, so measured widths match what Render draws. Each call returns a new clone that
        /// the caller disposes.
        /// </summary>
        internal static StringFormat CreateFormat() {
            var format = (StringFormat)StringFormat.GenericTypographic.Clone();
            format.FormatFlags = StringFormatFlags.DirectionRightToLeft | StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap | StringFormatFlags.NoClip;
            format.Alignment = StringAlignment.Near;
            format.LineAlignment = StringAlignment.Near;
            format.Trimming = StringTrimming.None;
            return format;
        }

        /// <summary>
        /// Walks paragraphs separated by CR, LF or CRLF and breaks each one into lines no wider
        /// than the body minus both insets. Throws when the text is empty, when the body is
        /// narrower than two line heights, when less than one line fits per page, or when a single
        /// text element is wider than the wrap width.
        /// </summary>
        internal static TermsLayout Create(Graphics graphics, Font font, string text, RectangleF body) {
            if (graphics == null || font == null) throw new ArgumentNullException();
            if (String.IsNullOrEmpty(text)) throw new ArgumentException("متن شرایط خالی است.");
            // Line spacing is 1.32 font heights, and the horizontal inset is a third of one line.
            var lineHeight = font.GetHeight(graphics) * 1.32f;
            var inset = lineHeight * 0.33f;
            var wrapWidth = body.Width - inset * 2f;
            // One line is held back from what fits; e.g. a body 500 high with line height 18 fits
            // floor(27.7) = 27 lines, leaving 26 per page.
            var linesPerPage = (int)Math.Floor(body.Height / lineHeight) - 1;
            if (body.Width < lineHeight * 2f || linesPerPage < 1) throw new InvalidOperationException("اندازه کاغذ یا حاشیه\u200cهای چاپ برای متن شرایط مناسب نیست.");
            var lines = new List<TermsLine>();
            using (var format = CreateFormat()) {
                int paragraphStart = 0;
                while (paragraphStart < text.Length) {
                    int paragraphEnd = paragraphStart;
                    while (paragraphEnd < text.Length && text[paragraphEnd] != '\r' && text[paragraphEnd] != '\n') paragraphEnd++;
                    // next skips one CR, one LF, or one CRLF pair, so in "\r\r" the second CR
                    // starts a new, empty paragraph.
                    int next = paragraphEnd;
                    if (next < text.Length && text[next] == '\r') next++;
                    if (next < text.Length && text[next] == '\n') next++;
                    // An empty paragraph still becomes a blank line that consumes its break, so
                    // blank lines take vertical space and the line coverage stays contiguous.
                    if (paragraphEnd == paragraphStart) {
                        lines.Add(new TermsLine(paragraphStart, next - paragraphStart, 0, 0f));
                        paragraphStart = next;
                        continue;
                    }
                    string paragraph = text.Substring(paragraphStart, paragraphEnd - paragraphStart);
                    // Breaks are only tried at text-element boundaries, so combining marks stay
                    // with their base character.
                    int[] starts = StringInfo.ParseCombiningCharacters(paragraph);
                    int offset = 0;
                    while (offset < starts.Length) {
                        int first = starts[offset];
                        // Binary search for the largest element index whose substring from first
                        // fits wrapWidth; it relies on width growing as elements are added, and
                        // best stays at offset when not even one element fits.
                        int low = offset + 1, high = starts.Length, best = offset;
                        while (low <= high) {
                            int middle = low + (high - low) / 2;
                            // An index equal to starts.Length stands for the end of the paragraph.
                            int end = middle == starts.Length ? paragraph.Length : starts[middle];
                            float width = Measure(graphics, font, paragraph.Substring(first, end - first), format);
                            if (width <= wrapWidth) { best = middle; low = middle + 1; } else high = middle - 1;
                        }
                        if (best == offset) throw new InvalidOperationException("یک نویسه از عرض قابل چاپ بزرگ\u200cتر است. کاغذ یا حاشیه\u200cها را تغییر دهید.");
                        int splitEnd = best == starts.Length ? paragraph.Length : starts[best];
                        // When the rest of the paragraph does not fit, step back to the latest
                        // element that ends in whitespace and keep the whitespace on this line;
                        // without such an element the line is cut at the fitting limit.
                        if (best < starts.Length) {
                            for (int candidate = best; candidate > offset; candidate--) {
                                int candidateEnd = candidate == starts.Length ? paragraph.Length : starts[candidate];
                                if (Char.IsWhiteSpace(paragraph[candidateEnd - 1])) { best = candidate; splitEnd = candidateEnd; break; }
                            }
                        }
                        int visible = splitEnd - first;
                        // Only the paragraph's last line also consumes the break characters; e.g.
                        // a final 12-character line followed by CRLF has VisibleLength 12 and
                        // Length 14.
                        int consumed = visible + (best == starts.Length ? next - paragraphEnd : 0);
                        // Remeasured because a whitespace break may have shortened the line.
                        var lineWidth = Measure(graphics, font, paragraph.Substring(first, visible), format);
                        lines.Add(new TermsLine(paragraphStart + first, consumed, visible, lineWidth));
                        offset = best;
                    }
                    paragraphStart = next;
                }
            }
            ValidateCoverage(text, lines);
            return new TermsLayout(text, lines.AsReadOnly(), body, lineHeight, inset, linesPerPage);
        }

        private static float Measure(Graphics graphics, Font font, string value, StringFormat format) {
            return graphics.MeasureString(value, font, PointF.Empty, format).Width;
        }

        /// <summary>
        /// Throws unless each line starts where the previous one ended, has positive length, keeps
        /// its visible part inside that length and stays within the text, and unless the lengths
        /// sum to the text length.
        /// </summary>
        internal static void ValidateCoverage(string text, IList<TermsLine> lines) {
            int expected = 0;
            foreach (var line in lines) {
                if (line.Start != expected || line.Length <= 0 || line.VisibleLength < 0 || line.VisibleLength > line.Length || line.Start + line.Length > text.Length)
                    throw new InvalidOperationException("تقسیم\u200cبندی متن چاپ کامل نیست.");
                expected += line.Length;
            }
            if (expected != text.Length) throw new InvalidOperationException("بخشی از متن شرایط در چاپ جا افتاده است.");
        }

        /// <summary>
        /// Draws the lines of one zero-based page in one-line-high boxes stacked from the body top
        /// and skips blank lines; e.g. with 26 lines per page, page 2 draws indices 52 to 77.
        /// </summary>
        internal static void Render(Graphics graphics, Font font, TermsLayout layout, int page) {
            if (page < 0 || page >= layout.PageCount) throw new ArgumentOutOfRangeException("page");
            using (var format = CreateFormat()) {
                int first = page * layout.LinesPerPage;
                int last = Math.Min(first + layout.LinesPerPage, layout.Lines.Count);
                for (int index = first; index < last; index++) {
                    var line = layout.Lines[index];
                    if (line.VisibleLength == 0) continue;
                    var box = new RectangleF(layout.Body.Left + layout.HorizontalInset, layout.Body.Top + (index - first) * layout.LineHeight, layout.TextWidth, layout.LineHeight);
                    graphics.DrawString(layout.Text.Substring(line.Start, line.VisibleLength), font, Brushes.Black, box, format);
                }
            }
        }
    }

    /// <summary>
    /// Print document that owns three Tahoma fonts and the prepared layout. Preflight fills in
    /// frame and layout, or OnBeginPrint runs it, and page counts pages within one print job.
    /// </summary>
    internal sealed class TermsPrintDocument : PrintDocument {
        private readonly string text;
        private readonly Font bodyFont = new Font("Tahoma", 10.5f, FontStyle.Regular, GraphicsUnit.Point);
        private readonly Font headingFont = new Font("Tahoma", 11f, FontStyle.Bold, GraphicsUnit.Point);
        private readonly Font footerFont = new Font("Tahoma", 8f, FontStyle.Regular, GraphicsUnit.Point);
        /// <summary>
        /// Null until Preflight has run.
        /// </summary>
        internal TermsLayout PreparedLayout { get { return layout; } }
        private TermsLayout layout;
        private RectangleF frame;
        private int page;

        internal TermsPrintDocument(string terms) {
            text = terms;
            DocumentName = "HEX Tuner - قوانین و شرایط استفاده";
            // Page-settings margins are in hundredths of an inch, so 75 is three quarters of an
            // inch on every side.
            DefaultPageSettings.Margins = new Margins(75, 75, 75, 75);
            OriginAtMargins = false;
        }

        /// <summary>
        /// Intersects the margin rectangle with the printable area and shrinks it by 6 on each
        /// side; e.g. an 850 by 1100 page with margins of 75 requests 75,75 sized 700 by 950 before
        /// the intersection. Throws when nothing is left.
        /// </summary>
        internal static RectangleF ContentFrame(PageSettings settings) {
            var bounds = settings.Bounds; var margins = settings.Margins;
            var requested = new RectangleF(margins.Left, margins.Top, bounds.Width - margins.Left - margins.Right, bounds.Height - margins.Top - margins.Bottom);
            var printable = settings.PrintableArea; var intersection = RectangleF.Intersect(requested, printable);
            intersection.Inflate(-6f, -6f);
            if (intersection.Width <= 0f || intersection.Height <= 0f) throw new InvalidOperationException("حاشیه\u200cها خارج از محدوده قابل چاپ کاغذ هستند.");
            return intersection;
        }

        private TermsLayout Prepare(Graphics graphics, RectangleF available) {
            // On a printer, Display units are hundredths of an inch, the same units as the page
            // settings the frame comes from.
            graphics.PageUnit = GraphicsUnit.Display;
            // The header band is 2.1 heading-font heights and the footer band is 2 footer-font
            // heights, both taken out of the body.
            var headerHeight = headingFont.GetHeight(graphics) * 2.1f;
            var footerHeight = footerFont.GetHeight(graphics) * 2f;
            var body = new RectangleF(available.Left, available.Top + headerHeight, available.Width, available.Height - headerHeight - footerHeight);
            return TermsPaginator.Create(graphics, bodyFont, text, body);
        }

        /// <summary>
        /// Stores the frame and a layout measured on the printer's measurement graphics for the
        /// default page settings; OnPrintPage draws against both.
        /// </summary>
        internal void Preflight() {
            if (!PrinterSettings.IsValid) throw new InvalidOperationException("چاپگر انتخاب\u200cشده در دسترس نیست.");
            frame = ContentFrame(DefaultPageSettings);
            using (var measurement = PrinterSettings.CreateMeasurementGraphics(DefaultPageSettings)) layout = Prepare(measurement, frame);
        }

        protected override void OnBeginPrint(PrintEventArgs e) {
            // Resets the counter for each job so a reused document starts again at the first page.
            page = 0;
            if (layout == null) Preflight();
            base.OnBeginPrint(e);
        }

        protected override void OnPrintPage(PrintPageEventArgs e) {
            e.Graphics.PageUnit = GraphicsUnit.Display;
            // With OriginAtMargins false the origin sits at the printable area, so shifting by the
            // hard margins puts drawing in the page coordinates ContentFrame uses.
            e.Graphics.TranslateTransform(-e.PageSettings.HardMarginX, -e.PageSettings.HardMarginY);
            var current = ContentFrame(e.PageSettings);
            // The layout was measured for the preflighted frame, so a frame off by more than 0.1
            // on any edge stops the job.
            if (Math.Abs(current.Width - frame.Width) > .1f || Math.Abs(current.Height - frame.Height) > .1f || Math.Abs(current.Left - frame.Left) > .1f || Math.Abs(current.Top - frame.Top) > .1f)
                throw new InvalidOperationException("اندازه کاغذ حین چاپ تغییر کرد. چاپ را دوباره آغاز کنید.");
            using (var format = TermsPaginator.CreateFormat()) {
                // The heading takes 1.5 heading-font heights of its 2.1-height band, and the
                // footer takes 1.5 of its 2.
                var headingBox = new RectangleF(frame.Left, frame.Top, frame.Width, headingFont.GetHeight(e.Graphics) * 1.5f);
                e.Graphics.DrawString("HEX Tuner — قوانین و شرایط استفاده", headingFont, Brushes.Black, headingBox, format);
                var footerHeight = footerFont.GetHeight(e.Graphics) * 1.5f;
                var footerBox = new RectangleF(frame.Left, frame.Bottom - footerHeight, frame.Width, footerHeight);
                // page is zero-based, so the footer shows page + 1 of PageCount.
                var pageText = String.Format("صفحه {0} از {1}", page + 1, layout.PageCount);
                e.Graphics.DrawString(pageText, footerFont, Brushes.Gray, footerBox, format);
            }
            TermsPaginator.Render(e.Graphics, bodyFont, layout, page);
            page++;
            // Asks for further pages until every page of the layout has been printed.
            e.HasMorePages = page < layout.PageCount;
            base.OnPrintPage(e);
        }

        protected override void Dispose(bool disposing) {
            // Fonts are released only on explicit disposal, not from the finalizer path.
            if (disposing) { bodyFont.Dispose(); headingFont.Dispose(); footerFont.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
