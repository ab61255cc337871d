// Stand-in for Spire.Pdf, which the NuGet registry here does not serve: only the members that
// AL2PDF calls. PdfPig reads the text with its positions, PDFsharp writes the links and saves.
// Rectangles are in points from the page's top-left corner, y downwards.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Annotations;
using PdfSharp.Pdf.IO;
using Spire.Pdf.Actions;
using Spire.Pdf.Annotations;
using Spire.Pdf.Graphics;
using UglyToad.PdfPig.Content;

namespace Spire.Pdf
{
    /// <summary>
    /// Wraps one PDF in two libraries at once: PdfPig answers the text searches, and PDFsharp takes
    /// the link annotations and writes the file. LoadFromFile must therefore run before any page,
    /// annotation, search or save is used.
    /// </summary>
    public enum FileFormat
    {
        PDF
    }

    public class PdfDocument : IDisposable
    {
        private PdfSharp.Pdf.PdfDocument m_document;
        private UglyToad.PdfPig.PdfDocument m_text;

        public List<PdfPageBase> Pages { get; } = new List<PdfPageBase>();

        public void LoadFromFile(string as_path)
        {
            // Read whole, so the file is not kept open and can be saved over.
            byte[] lb_pdf = File.ReadAllBytes(as_path);
            m_document = PdfReader.Open(new MemoryStream(lb_pdf), PdfDocumentOpenMode.Modify);
            m_text = UglyToad.PdfPig.PdfDocument.Open(lb_pdf);

            for (int li_page = 0; li_page < m_document.PageCount; li_page++)
            {
                Pages.Add(new PdfPageBase(m_document.Pages[li_page], m_text, li_page));
            }
        }

        /// <summary>
        /// a_format is ignored and the file is always written as PDF, whereas Spire's own
        /// SaveToFile writes the format passed in; since PDF is the only value defined here, the
        /// result is the same.
        /// </summary>
        public void SaveToFile(string as_path, FileFormat a_format)
        {
            // Without a licence key (see LicenseProvider) every saved document is marked.
            m_document.Info.Elements.SetString("/Evaluation", "Evaluation Warning: made without a licence key.");
            m_document.Save(as_path);
        }

        public void Dispose()
        {
            m_document?.Dispose();
            m_text?.Dispose();
        }
    }

    public class PdfPageBase
    {
        internal readonly PdfPage m_page;
        internal readonly UglyToad.PdfPig.PdfDocument m_text;
        internal readonly int m_index;

        internal PdfPageBase(PdfPage a_page, UglyToad.PdfPig.PdfDocument a_text, int ai_index)
        {
            m_page = a_page;
            m_text = a_text;
            m_index = ai_index;
            Annotations = new PdfAnnotationCollection(this);
        }

        public PdfAnnotationCollection Annotations { get; }
    }
}

namespace Spire.Pdf.Actions
{
    public class PdfGoToAction
    {
        internal readonly Spire.Pdf.General.PdfDestination m_destination;

        public PdfGoToAction(Spire.Pdf.General.PdfDestination a_destination)
        {
            m_destination = a_destination;
        }
    }
}

namespace Spire.Pdf.General
{
    public class PdfDestination
    {
        internal readonly PdfPageBase m_page;

        public PdfDestination(PdfPageBase a_page)
        {
            m_page = a_page;
        }
    }
}

namespace Spire.Pdf.Annotations
{
    public class PdfAnnotationBorder
    {
        public PdfAnnotationBorder(float af_width)
        {
            Width = af_width;
        }

        public float Width { get; set; }
    }

    public abstract class PdfAnnotation
    {
        internal readonly RectangleF m_rectangle;

        protected PdfAnnotation(RectangleF a_rectangle)
        {
            m_rectangle = a_rectangle;
        }

        // PDF's own default border is one point wide.
        public PdfAnnotationBorder Border { get; set; } = new PdfAnnotationBorder(1);

        public PdfRGBColor Color { get; set; }

        internal abstract PdfLinkAnnotation Create_Link(PdfRectangle a_rectangle);
    }

    public class PdfActionAnnotation : PdfAnnotation
    {
        private readonly PdfGoToAction m_action;

        public PdfActionAnnotation(RectangleF a_rectangle, PdfGoToAction a_action) : base(a_rectangle)
        {
            m_action = a_action;
        }

        internal override PdfLinkAnnotation Create_Link(PdfRectangle a_rectangle)
        {
            // PDFsharp counts pages from one.
            return PdfLinkAnnotation.CreateDocumentLink(a_rectangle, m_action.m_destination.m_page.m_index + 1, null);
        }
    }

    public class PdfUriAnnotation : PdfAnnotation
    {
        public PdfUriAnnotation(RectangleF a_rectangle) : base(a_rectangle)
        {
        }

        public string Uri { get; set; }

        internal override PdfLinkAnnotation Create_Link(PdfRectangle a_rectangle)
        {
            return PdfLinkAnnotation.CreateWebLink(a_rectangle, Uri);
        }
    }

    public class PdfAnnotationCollection
    {
        private readonly PdfPageBase m_page;

        internal PdfAnnotationCollection(PdfPageBase a_page)
        {
            m_page = a_page;
        }

        public void Add(PdfAnnotation a_annotation)
        {
            // From the top-left space to PDF's bottom-left space.
            double ld_height = m_page.m_page.Height.Point;
            RectangleF lr = a_annotation.m_rectangle;
            PdfLinkAnnotation lo_link = a_annotation.Create_Link(new PdfRectangle(
                new XPoint(lr.Left, ld_height - lr.Bottom), new XPoint(lr.Right, ld_height - lr.Top)));

            PdfDictionary lo_style = new PdfDictionary(m_page.m_page.Owner);
            lo_style.Elements.SetReal("/W", a_annotation.Border.Width);
            lo_link.Elements["/BS"] = lo_style;
            lo_link.Elements["/Border"] = new PdfArray(m_page.m_page.Owner, new PdfInteger(0), new PdfInteger(0), new PdfReal(a_annotation.Border.Width));

            if (a_annotation.Color != null)
            {
                lo_link.Color = XColor.FromArgb(a_annotation.Color.m_color.ToArgb());
            }

            m_page.m_page.Annotations.Add(lo_link);
        }
    }
}

namespace Spire.Pdf.Graphics
{
    /// <summary>
    /// Spire's PdfGraphicsUnit has more units, such as Inch and Pixel; this stub defines only these
    /// two.
    /// </summary>
    public enum PdfGraphicsUnit
    {
        Point,
        Millimeter
    }

    public class PdfRGBColor
    {
        internal readonly Color m_color;

        public PdfRGBColor(Color a_color)
        {
            m_color = a_color;
        }
    }

    public class PdfUnitConvertor
    {
        public float ConvertUnits(float af_value, PdfGraphicsUnit a_from, PdfGraphicsUnit a_to)
        {
            return (float)(af_value * Per_Inch(a_to) / Per_Inch(a_from));
        }

        // 25.4 mm = 72 pt = one inch.
        private static double Per_Inch(PdfGraphicsUnit a_unit)
        {
            return a_unit == PdfGraphicsUnit.Millimeter ? 25.4 : 72;
        }
    }
}

namespace Spire.Pdf.Texts
{
    public class PdfTextFragment
    {
        public string Text { get; internal set; }

        public string LineText { get; internal set; }

        public RectangleF[] Bounds { get; internal set; }
    }

    public class PdfTextFinder
    {
        private readonly PdfPageBase m_page;

        public PdfTextFinder(PdfPageBase a_page)
        {
            m_page = a_page;
        }

        /// <summary>
        /// Letters on one baseline, left to right, make a line; each ordinal occurrence of the
        /// text in a line is one fragment, bounded by the letters it covers.
        /// </summary>
        public List<PdfTextFragment> Find(string as_text)
        {
            List<PdfTextFragment> lo_fragments = new List<PdfTextFragment>();
            double ld_height = m_page.m_page.Height.Point;
            Page lo_page = m_page.m_text.GetPage(m_page.m_index + 1);

            foreach (var lo_line in lo_page.Letters.GroupBy(l => Math.Round(l.StartBaseLine.Y)))
            {
                List<Letter> lo_ordered = lo_line.OrderBy(l => l.StartBaseLine.X).ToList();
                string ls_line = string.Concat(lo_ordered.Select(l => l.Value));
                // One entry a character, so a letter of several characters stands for each.
                List<Letter> lo_owners = lo_ordered.SelectMany(l => l.Value.Select(c => l)).ToList();

                for (int li_at = ls_line.IndexOf(as_text, StringComparison.Ordinal); li_at >= 0; li_at = ls_line.IndexOf(as_text, li_at + 1, StringComparison.Ordinal))
                {
                    List<Letter> lo_letters = lo_owners.GetRange(li_at, as_text.Length);
                    double ld_left = lo_letters.Min(l => l.BoundingBox.Left);
                    double ld_top = lo_letters.Max(l => l.BoundingBox.Top);
                    RectangleF lr = new RectangleF((float)ld_left, (float)(ld_height - ld_top),
                        (float)(lo_letters.Max(l => l.BoundingBox.Right) - ld_left), (float)(ld_top - lo_letters.Min(l => l.BoundingBox.Bottom)));
                    lo_fragments.Add(new PdfTextFragment { Text = as_text, LineText = ls_line, Bounds = new[] { lr } });
                }
            }

            return lo_fragments;
        }
    }
}

namespace Spire.Pdf.License
{
    public static class LicenseProvider
    {
        // The stand-in cannot validate a key, so it takes none and always runs in evaluation mode.
        public static void SetLicenseKey(string as_key)
        {
        }
    }
}
