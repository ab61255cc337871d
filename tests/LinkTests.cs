/*
 * Runs the AL2PDF program end to end on PDFs built with PdfPig, then reads its links back with
 * PdfPig. Each test writes a PDF and a links file into its own temporary directory, starts the
 * program's entry point in this process with the console captured, and checks the status XML, the
 * console text and the page annotations. Each links line has eight tab-separated fields: type,
 * text, four coordinates in tenths of a millimetre, a zero-based source page and a zero-based
 * target page, as the expected page numbers show.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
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
        /// <summary>
        /// xUnit makes a new instance for every test, so each test gets its own empty directory,
        /// and the fixed names in.pdf, links.txt and status.xml cannot clash between tests.
        /// </summary>
        private readonly string m_dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        private string m_out;
        private string m_error;

        // Letter-size pages; page i holds the lines of as_lines[i], from y = 700 down.
        private string Make_Pdf(params string[][] as_lines)
        {
            PdfDocumentBuilder lo_builder = new PdfDocumentBuilder();
            PdfDocumentBuilder.AddedFont lo_font = lo_builder.AddStandard14Font(Standard14Font.Helvetica);
            foreach (string[] ls_page in as_lines)
            {
                PdfPageBuilder lo_page = lo_builder.AddPage(PageSize.Letter);
                for (int li = 0; li < ls_page.Length; li++)
                {
                    // Baselines step 100 pt down the page (700, 600, and so on); Letter pages are
                    // 792 pt tall, the height the tests use to flip rectangles.
                    lo_page.AddText(ls_page[li], 12, new PdfPoint(50, 700 - 100 * li), lo_font);
                }
            }
            string ls_pdf = Path.Combine(m_dir, "in.pdf");
            File.WriteAllBytes(ls_pdf, lo_builder.Build());
            return ls_pdf;
        }

        // Starts the program with the arguments; what it writes to the console is kept in m_out
        // and m_error.
        private void Start(params string[] as_args)
        {
            TextWriter lo_out = Console.Out, lo_error = Console.Error;
            StringWriter lo_new_out = new StringWriter(), lo_new_error = new StringWriter();
            Console.SetOut(lo_new_out);
            Console.SetError(lo_new_error);
            try
            {
                // An exception from Main arrives wrapped by reflection and skips the two lines
                // that keep the output, but the finally still restores the console.
                typeof(Worker).Assembly.EntryPoint.Invoke(null, new object[] { as_args });
            }
            finally
            {
                Console.SetOut(lo_out);
                Console.SetError(lo_error);
            }
            m_out = lo_new_out.ToString();
            m_error = lo_new_error.ToString();
        }

        private string Links_File(params string[] as_links)
        {
            string ls_links = Path.Combine(m_dir, "links.txt");
            File.WriteAllLines(ls_links, as_links);
            return ls_links;
        }

        // Runs the program on the PDF and the links, and returns the status file's text.
        private string Run(string as_pdf, params string[] as_links)
        {
            Start(as_pdf, Links_File(as_links), Path.Combine(m_dir, "status.xml"));
            return XDocument.Load(Path.Combine(m_dir, "status.xml")).Root.Element("status").Value;
        }

        private static Annotation[] Links(string as_pdf, int ai_page)
        {
            using (PdfDocument lo_pdf = PdfDocument.Open(as_pdf))
            {
                // PdfPig counts pages from one, so ai_page 1 is the page the links file calls 0.
                return lo_pdf.GetPage(ai_page).GetAnnotations().ToArray();
            }
        }

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void Symbol_Or_Wire_Links_Text_In_Lines_With_Slash(int ai_type)
        {
            // K12 appears in both lines but only the first has a slash, and the single expected
            // link shows the second line gets none.
            string ls_pdf = Make_Pdf(new[] { "-K12 /3.4", "K12 alone" }, new[] { "" }, new[] { "" });

            Assert.Equal("ok", Run(ls_pdf, ai_type + "\tK12\t0\t0\t0\t0\t0\t2"));

            Annotation lo_link = Assert.Single(Links(ls_pdf, 1));
            Assert.Equal(3, ((GoToAction)lo_link.Action).Destination.PageNumber);
            // "-" is about 4 pt wide at 12 pt; K12 stands on the baseline at y = 700.
            Assert.InRange(lo_link.Rectangle.Left, 53, 55);
            // Helvetica's K, 1 and 2 are 667, 556 and 556 thousandths of an em wide, so 1.779 × 12
            // ≈ 21.3 pt, and the 0.718 em cap height puts the top near 708.6.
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

            // The second links line targets page index 3, past the last of three pages, yet the
            // status stays ok and no second link appears.
            Annotation lo_link = Assert.Single(Links(ls_pdf, 2));
            Assert.Equal(3, ((GoToAction)lo_link.Action).Destination.PageNumber);
            // The rectangle flips around the 792 pt page height: y field 200 becomes 792 − 56 =
            // 736, and y field 400 becomes 792 − 113 = 679.
            Assert.Equal(new PdfRectangle(70, 792 - 113, 85, 792 - 56), lo_link.Rectangle);
        }

        [Fact]
        public void External_Link_Is_Blue_With_Border()
        {
            string ls_pdf = Make_Pdf(new[] { "" }, new[] { "" }, new[] { "" });

            Assert.Equal("ok", Run(ls_pdf, "4\thttps://example.org/a\t100\t100\t500\t200\t0\t0"));

            Annotation lo_link = Assert.Single(Links(ls_pdf, 1));
            Assert.Equal(new[] { "start", "params ok", "files exist", "done" }, m_out.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
            Assert.Equal("https://example.org/a", ((UriAction)lo_link.Action).Uri);
            Assert.Equal(1, lo_link.Border.BorderWidth);
            ArrayToken lo_color = (ArrayToken)lo_link.AnnotationDictionary.Data["C"];
            // The annotation's C entry holds the colour as RGB components from 0 to 1, here pure
            // blue.
            Assert.Equal(new[] { 0.0, 0.0, 1.0 }, lo_color.Data.Select(t => ((NumericToken)t).Double));
        }

        [Theory]
        [InlineData("0\tK12\t0\t0\t0\t0\t0\t0", "Unknown link type: pdf_link_none")]
        [InlineData("1\tK12\t0\t0\t0\t0\t1\t0", "did not find string K12 in page 1")]
        public void Status_Holds_The_Error(string as_link, string as_error)
        {
            string ls_pdf = Make_Pdf(new[] { "K12 /1" }, new[] { "" }, new[] { "" });

            // The first case uses the unknown type 0. The second searches page index 1, which is
            // blank, even though K12 with a slash is on page index 0.
            Assert.Contains(as_error, Run(ls_pdf, as_link));
            Assert.Empty(Links(ls_pdf, 1));
        }

        [Fact]
        public void Two_Paths_Are_A_Usage_Error_Without_Status()
        {
            Start(Make_Pdf(new[] { "" }), Path.Combine(m_dir, "status.xml"));

            Assert.Contains("Raygun report: System.Exception: Usage: AL2PDF 3 paths", m_error);
            Assert.False(File.Exists(Path.Combine(m_dir, "status.xml")));
        }

        [Theory]
        [InlineData(0, "PDF file not found: ")]
        [InlineData(1, "Links file not found: ")]
        public void Missing_File_Is_Named_Without_Status(int ai_arg, string as_message)
        {
            string[] ls_args = { Make_Pdf(new[] { "" }), Links_File("3\t\t0\t0\t10\t10\t0\t0"), Path.Combine(m_dir, "status.xml") };
            ls_args[ai_arg] = Path.Combine(m_dir, "missing");

            Start(ls_args);

            Assert.Contains(as_message + ls_args[ai_arg], m_out);
            Assert.False(File.Exists(Path.Combine(m_dir, "status.xml")));
        }

        [Fact]
        public void Pdf_Held_For_Two_Seconds_Is_Waited_For()
        {
            string ls_pdf = Make_Pdf(new[] { "" });
            // FileShare.Read lets the program read the PDF but keeps it from being opened for
            // writing until the task closes the handle after 2000 ms.
            FileStream lo_held = File.Open(ls_pdf, FileMode.Open, FileAccess.Read, FileShare.Read);
            Task.Run(() => { Thread.Sleep(2000); lo_held.Dispose(); });

            Assert.Equal("ok", Run(ls_pdf, "3\t\t0\t0\t100\t100\t0\t0"));

            Assert.Contains("File is in use by another process. Waiting...", m_out);
            Assert.Single(Links(ls_pdf, 1));
        }

        [Fact]
        public void Failed_Save_Goes_To_New_Pdf()
        {
            string ls_pdf = Make_Pdf(new[] { "" });

            // The handle stays open for the whole call, so saving over in.pdf fails. The method
            // returns false, the input keeps no links, and the linked copy appears as in_new.pdf
            // beside it.
            using (File.Open(ls_pdf, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                Assert.False(Worker.Add_Links_To_PDF(ls_pdf, Links_File("3\t\t0\t0\t100\t100\t0\t0")));
            }

            Assert.Empty(Links(ls_pdf, 1));
            Assert.Single(Links(Path.Combine(m_dir, "in_new.pdf"), 1));
        }
    }
}
