/*
 * Calls Logic's functions directly, without a form: natural name comparison, page estimates from
 * bytes given by a reader function, text decoding, the skip rules, line wrapping, image fitting
 * and CSV output, with small inputs whose expected values can be traced by hand.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace ZenteBex.Tests
{
    /// <summary>
    /// The rules that the jobs rest on.
    /// </summary>
    public class LogicTests
    {
        [Fact]
        public void NaturalOrderComparesNumbersByValue()
        {
            Assert.True(Logic.Natural("a9.txt", "a10.txt") < 0);
            // The full-width ２ counts as the number 2, so it comes before 10.
            Assert.True(Logic.Natural("a２.txt", "a10.txt") < 0);
            // 007 and 7 are equal by value, so the letters after them decide.
            Assert.True(Logic.Natural("a007b", "a7c") < 0);
            Assert.Equal(0, Logic.Natural("Scan.PDF", "scan.pdf"));
            // A name that is a prefix of the other comes first.
            Assert.True(Logic.Natural("a1", "a1b") < 0);
        }

        [Fact]
        public void PagesAreEstimatedFromPdfMarksAndTextLines()
        {
            // Gives a reader that ignores the path and returns fixed bytes, so no file is needed.
            Func<string, Func<string, byte[]>> bytes = s => p => Encoding.ASCII.GetBytes(s);
            Assert.Equal(2, Logic.EstimatePages("a.pdf", Kind.Pdf,
                bytes("<</Type /Pages /Count 2>> <</Type /Page>> <</Type/Page /Parent 1 0 R>>")));
            // With two /Count values the larger, 5, is the estimate.
            Assert.Equal(5, Logic.EstimatePages("a.pdf", Kind.Pdf, bytes("/Count 3 ... /Count 5")));
            // A reader that throws gives 0 instead of an error.
            Assert.Equal(0, Logic.EstimatePages("a.pdf", Kind.Pdf, p => { throw new IOException(); }));
            Assert.Equal(0, Logic.EstimatePages("a.docx", Kind.Word, bytes("x")));
            // An image counts as one page, even with no bytes.
            Assert.Equal(1, Logic.EstimatePages("a.tif", Kind.Image, bytes("")));

            // 67 short lines and one line of 47 full-width characters (94 columns, two lines).
            string text = string.Concat(Enumerable.Repeat("abc\r\n", 67)) + new string('あ', 47);
            // Code page 932 is Shift-JIS, where each あ takes 2 bytes.
            byte[] sjis = Encoding.GetEncoding(932).GetBytes(text);
            // 67 lines plus the long line wrapped in two make 69 lines, one more than a 68-line
            // page, so 2 pages.
            Assert.Equal(2, Logic.EstimatePages("a.txt", Kind.Text, p => sjis));
            // Dropping the last 2 bytes removes one あ: 46 characters are 92 columns and fit one
            // line, giving 68 lines and 1 page, so the wrap width is 92 or 93.
            Assert.Equal(1, Logic.EstimatePages("a.txt", Kind.Text, p => sjis.Take(sjis.Length - 2).ToArray()));
        }

        [Fact]
        public void TextIsDecodedByItsMarkOrAsShiftJis()
        {
            Assert.Equal("日本", Logic.DecodeText(new byte[] { 0xEF, 0xBB, 0xBF }.Concat(Encoding.UTF8.GetBytes("日本")).ToArray()));
            Assert.Equal("日本", Logic.DecodeText(new byte[] { 0xFF, 0xFE }.Concat(Encoding.Unicode.GetBytes("日本")).ToArray()));
            // UTF-8 without a mark must also decode correctly.
            Assert.Equal("日本", Logic.DecodeText(Encoding.UTF8.GetBytes("日本")));
            Assert.Equal("日本", Logic.DecodeText(Encoding.GetEncoding(932).GetBytes("日本")));
        }

        [Fact]
        public void JunkIsSkipped()
        {
            // Matching ignores case, as THUMBS.DB and a.LNK show.
            foreach (string p in new[] { "~$a.docx", ".git", "THUMBS.DB", "Desktop.ini", "a.LNK", "a.exe", "a.zip", "a.msi" })
                Assert.True(Logic.Skip(Path.Combine("d", p)), p);
            // "a$.txt" has no leading ~$, and "zip" has no dot, so neither is skipped.
            foreach (string p in new[] { "a.docx", "a$.txt", "zip", "a.pdf" })
                Assert.False(Logic.Skip(Path.Combine("d", p)), p);
        }

        [Fact]
        public void WrapCountsFullWidthAsTwoAndKeepsEmptyLines()
        {
            // あい fills 4 columns; う and a take 3; CRLF and the lone CR each end a line, so the
            // empty line between them is kept.
            Assert.Equal(new[] { "あい", "うa", "", "b" }, Logic.Wrap("あいうa\r\n\rb", 4));
            // The result matches the tab becoming four spaces: "a    b" is 6 columns, split after
            // 4.
            Assert.Equal(new[] { "a   ", " b" }, Logic.Wrap("a\tb", 4));
        }

        [Fact]
        public void ImagesFitCentredAndWideOnesTurn()
        {
            // 400×200 scales by 2 to 800×400 and is centred at y = (800 − 400) / 2 = 200.
            Assert.Equal(new RectangleF(0, 200, 800, 400), Logic.Fit(new SizeF(400, 200), new RectangleF(0, 0, 800, 800)));
            Assert.False(Logic.WantLandscape(new Size(105, 100)));
            // The switch lies between width-to-height ratios 1.05 and 1.06.
            Assert.True(Logic.WantLandscape(new Size(106, 100)));
        }

        [Fact]
        public void CsvQuotesOnlyCellsThatNeedIt()
        {
            // A comma, a quote or a newline makes a cell quoted, with quotes doubled; null gives
            // an empty cell, and each row, the header included, ends with CRLF.
            string csv = Logic.LogCsv(new[] { new[] { "a,b", "say \"hi\"", "x\ny", null, "plain" } });
            Assert.Equal("日時,ファイル,種類,ページ見込み,部数,プリンター,結果\r\n" +
                "\"a,b\",\"say \"\"hi\"\"\",\"x\ny\",,plain\r\n", csv);
        }
    }
}
