using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Actions;
using UglyToad.PdfPig.Annotations;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Tokens;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace AL2PDF.Tests
{
    public class LinkTests
    {
        private readonly string m_dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        // Three letter-size pages; page i holds the lines of as_lines[i], from y = 700 down.
        private string Make_Pdf(params string[][] as_lines)
        {
            PdfDocumentBuilder lo_builder = new PdfDocumentBuilder();
            PdfDocumentBuilder.AddedFont lo_font = lo_builder.AddStandard14Font(Standard14Font.Helvetica);
            foreach (string[] ls_page in as_lines)
            {
                PdfPageBuilder lo_page = lo_builder.AddPage(PageSize.Letter);
                for (int li = 0; li < ls_page.Length; li++)
                {
                    lo_page.AddText(ls_page[li], 12, new PdfPoint(50, 700 - 100 * li), lo_font);
                }
            }
            string ls_pdf = Path.Combine(m_dir, "in.pdf");
            File.WriteAllBytes(ls_pdf, lo_builder.Build());
            return ls_pdf;
        }

        // Runs the program on the PDF and the links, and returns the status file's text.
        private string Run(string as_pdf, params string[] as_links)
        {
            string ls_links = Path.Combine(m_dir, "links.txt");
            string ls_status = Path.Combine(m_dir, "status.xml");
            File.WriteAllLines(ls_links, as_links);
            typeof(Worker).Assembly.EntryPoint.Invoke(null, new object[] { new[] { as_pdf, ls_links, ls_status } });
            return XDocument.Load(ls_status).Root.Element("status").Value;
        }

        private static Annotation[] Links(string as_pdf, int ai_page)
        {
            using (PdfDocument lo_pdf = PdfDocument.Open(as_pdf))
            {
                return lo_pdf.GetPage(ai_page).GetAnnotations().ToArray();
            }
        }

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void Symbol_Or_Wire_Links_Text_In_Lines_With_Slash(int ai_type)
        {
            string ls_pdf = Make_Pdf(new[] { "-K12 /3.4", "K12 alone" }, new[] { "" }, new[] { "" });

            Assert.Equal("ok", Run(ls_pdf, ai_type + "\tK12\t0\t0\t0\t0\t0\t2"));

            Annotation lo_link = Assert.Single(Links(ls_pdf, 1));
            Assert.Equal(3, ((GoToAction)lo_link.Action).Destination.PageNumber);
            // "-" is about 4 pt wide at 12 pt; K12 stands on the baseline at y = 700.
            Assert.InRange(lo_link.Rectangle.Left, 53, 55);
            Assert.InRange(lo_link.Rectangle.Width, 19, 22);
            Assert.InRange(lo_link.Rectangle.Bottom, 698, 700);
            Assert.InRange(lo_link.Rectangle.Top, 708, 712);
        }

        [Fact]
        public void Free_Page_Link_Lands_At_Converted_Rectangle()
        {
            string ls_pdf = Make_Pdf(new[] { "" }, new[] { "" }, new[] { "" });

            // 255 tenths of a millimetre are cut to 25 mm, 70 pt; 200 to 56, 300 to 85, 400 to 113.
            Assert.Equal("ok", Run(ls_pdf, "3\t\t255\t200\t300\t400\t1\t2", "3\t\t255\t200\t300\t400\t1\t3"));

            Annotation lo_link = Assert.Single(Links(ls_pdf, 2));
            Assert.Equal(3, ((GoToAction)lo_link.Action).Destination.PageNumber);
            Assert.Equal(new PdfRectangle(70, 792 - 113, 85, 792 - 56), lo_link.Rectangle);
        }

        [Fact]
        public void External_Link_Is_Blue_With_Border()
        {
            string ls_pdf = Make_Pdf(new[] { "" }, new[] { "" }, new[] { "" });

            Assert.Equal("ok", Run(ls_pdf, "4\thttps://example.org/a\t100\t100\t500\t200\t0\t0"));

            Annotation lo_link = Assert.Single(Links(ls_pdf, 1));
            Assert.Equal("https://example.org/a", ((UriAction)lo_link.Action).Uri);
            Assert.Equal(1, lo_link.Border.BorderWidth);
            ArrayToken lo_color = (ArrayToken)lo_link.AnnotationDictionary.Data["C"];
            Assert.Equal(new[] { 0.0, 0.0, 1.0 }, lo_color.Data.Select(t => ((NumericToken)t).Double));
        }

        [Theory]
        [InlineData("0\tK12\t0\t0\t0\t0\t0\t0", "Unknown link type: pdf_link_none")]
        [InlineData("1\tK12\t0\t0\t0\t0\t1\t0", "did not find string K12 in page 1")]
        public void Status_Holds_The_Error(string as_link, string as_error)
        {
            string ls_pdf = Make_Pdf(new[] { "K12 /1" }, new[] { "" }, new[] { "" });

            Assert.Contains(as_error, Run(ls_pdf, as_link));
            Assert.Empty(Links(ls_pdf, 1));
        }
    }
}
