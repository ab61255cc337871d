/*
 * Reads a tab-separated links file, turns each matching line into a clickable annotation on the
 * page it names, and saves the PDF over its input. Add_Links_To_PDF walks the pages with a
 * zero-based counter. For each page it parses every line and dispatches lines whose page field
 * matches to a handler chosen by link type. Symbol and wire links are placed by searching the page
 * for their text. Free links use a rectangle given in tenths of a millimetre and converted to
 * points. The return value tells the caller whether the original file was overwritten.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Spire.Pdf;
using Spire.Pdf.Actions;
using Spire.Pdf.Annotations;
using Spire.Pdf.General;
using Spire.Pdf.Graphics;
using Spire.Pdf.Texts;

namespace AL2PDF
{
    internal class Worker
    {
        /// <summary>
        /// Each line needs at least eight tab-separated fields: type, text, left, top, right,
        /// bottom, page and target page. Every line is fully parsed on every page, so a non-numeric
        /// field or a short line throws on page 0 even when that line names a later page. The
        /// exception propagates to the caller.
        /// </summary>
        public static bool Add_Links_To_PDF(string as_file_pdf, string as_file_links)
        {
            //read links info into array
            string[] lines = File.ReadAllLines(as_file_links);

            using PdfDocument pdfDocument = new PdfDocument();
            pdfDocument.LoadFromFile(as_file_pdf);

            int li_page = -1;
            foreach (PdfPageBase pageBase in pdfDocument.Pages)
            {
                li_page += 1;

                System.Diagnostics.Trace.WriteLine(string.Format("page {0}", li_page));
                
                foreach (string line in lines)
                {
                    string[] fields = line.Split('\t');

                    string link_type_str = fields[0];
                    string link_text = fields[1];
                    RectangleF rectangle = Rectangle_From_Strings(fields[2], fields[3], fields[4], fields[5]);
                    int page_no = Convert.ToInt32(fields[6]);
                    int target_page = Convert.ToInt32(fields[7]);

                    if (page_no == li_page)
                    {
                        // Types 1 and 2 share the text-search handler, 3 links to a page and 4 to
                        // a URL. Zero or any other number reaches default and throws, which ends
                        // the run before anything is saved.
                        Pdf_link_type link_type = (Pdf_link_type)Convert.ToInt32(link_type_str);

                        switch (link_type)
                        {
                            case Pdf_link_type.pdf_link_symbol:
                                Process_Symbol_Or_Wire(li_page, pdfDocument, pageBase, link_text, target_page);
                                break;

                            case Pdf_link_type.pdf_link_wire:
                                Process_Symbol_Or_Wire(li_page, pdfDocument, pageBase, link_text, target_page);
                                break;

                            case Pdf_link_type.pdf_link_free_page:
                                Process_Free_Text_To_Page(pdfDocument, pageBase, rectangle, target_page);
                                break;

                            case Pdf_link_type.pdf_link_free_external:
                                Process_Free_Text_To_External(pdfDocument, pageBase, rectangle, link_text);
                                break;

                            default:
                                throw new Exception("Unknown link type: " + link_type.ToString());
                        }
                    }
                }
            }

            try
            { 
                pdfDocument.SaveToFile(as_file_pdf, FileFormat.PDF);
            }
            catch (Exception ex)
            {
                Console.WriteLine("An error occurred: " + ex.Message);

                // This is the fallback: the output is written next to the input, so plan.pdf
                // becomes plan_new.pdf, and false makes Program skip the ok status. Replace
                // changes every ".pdf" occurrence in the path.
                as_file_pdf = as_file_pdf.Replace(".pdf", "_new.pdf");
                pdfDocument.SaveToFile(as_file_pdf, FileFormat.PDF);

                return false;
            }

            return true;
        }

        private enum Pdf_link_type
        {
            pdf_link_none = 0,
            pdf_link_symbol = 1,
            pdf_link_wire = 2,
            pdf_link_free_page = 3,
            pdf_link_free_external = 4
        }

        private static void Process_Symbol_Or_Wire(int ai_current_page, PdfDocument pdfDocument, PdfPageBase pageBase, 
            string as_link_text, int ai_target)
        {
            PdfTextFinder finder = new PdfTextFinder(pageBase);

            List<PdfTextFragment> textFragments = finder.Find(as_link_text);

            if (textFragments.Count == 0)
            {
                // A page without the text ends the whole run, so each symbol or wire text must
                // appear on the page its line names.
                throw new Exception(string.Format("did not find string {0} in page {1}", as_link_text, ai_current_page));
            }

            //create a 'goto' action ID-Number given --> goto Page-ID of selected element
            //(current doc only)
            Console.WriteLine(string.Format("going to create a link to page {0}", ai_target));
            // A single goto action is shared by every annotation made for this text, and ai_target
            // is a zero-based index into the document's pages.
            PdfGoToAction gotoAction = new PdfGoToAction(new PdfDestination(pdfDocument.Pages[ai_target]));

            // Iterate through all text fragments to add hyperlinks
            foreach (PdfTextFragment frag in textFragments)
            {
                if (frag.Text != as_link_text)
                {
                    //do not create a link for part of a text, for example from string '215' create 2,15
                    continue;
                }

                //use only text in lines that have text after the desired link text
                if (frag.LineText.Contains("/") == false)
                {
                    continue;
                }

                // Add a hyperlink action on the text
                var lo_annotation = new PdfActionAnnotation(frag.Bounds[0], gotoAction);
                // Only the first bound of the fragment is used, and a zero border width keeps the
                // link area invisible.
                lo_annotation.Border.Width = 0;
                pageBase.Annotations.Add(lo_annotation);
            }
        }

        private static void Process_Free_Text_To_Page(PdfDocument pdfDocument, PdfPageBase pageBase, RectangleF a_rect, int ai_target)
        {
            // Targets outside 0 to Pages.Count-1 are skipped silently, unlike symbol links, where
            // missing text throws.
            if (ai_target < 0)
            {
                //do nothing - missing page
                return;
            }

            if (ai_target >= pdfDocument.Pages.Count)
            {
                //do nothing - missing page
                return;
            }

            //create a 'goto' action ID-Number given --> goto Page-ID of selected element
            //(current doc only)
            PdfGoToAction gotoAction = new PdfGoToAction(new PdfDestination(pdfDocument.Pages[ai_target]));

            // Add a hyperlink action on the text
            var lo_annotation = new PdfActionAnnotation(a_rect, gotoAction);
            lo_annotation.Border.Width = 0;
            pageBase.Annotations.Add(lo_annotation);
        }

        private static void Process_Free_Text_To_External(PdfDocument pdfDocument, PdfPageBase pageBase, RectangleF a_rect, string as_target_url)
        {
            // Create a URI annotation
            PdfUriAnnotation annotation = new PdfUriAnnotation(a_rect);
            annotation.Uri = as_target_url;

            // Set border and color for the hyperlink
            annotation.Border = new PdfAnnotationBorder(1);
            // External links, unlike page links, draw a visible blue border of width 1.
            annotation.Color = new PdfRGBColor(Color.Blue);

            // Add the annotation to the page
            pageBase.Annotations.Add(annotation);
        }

        static RectangleF Rectangle_From_Strings(string as_left, string as_top, string as_right, string as_bottom)
        {
            int li_left = Convert.ToInt32(as_left);
            int li_top = Convert.ToInt32(as_top);
            int li_right = Convert.ToInt32(as_right);
            int li_bottom = Convert.ToInt32(as_bottom);

            li_left = Tenth_MM_ToPoint(li_left);
            li_top = Tenth_MM_ToPoint(li_top);
            li_right = Tenth_MM_ToPoint(li_right);
            li_bottom = Tenth_MM_ToPoint(li_bottom);

            // Right and bottom are edges, not sizes: width is right minus left and height is
            // bottom minus top, both taken after conversion. A right value below left gives a
            // negative width.
            return new RectangleF(li_left, li_top, li_right - li_left, li_bottom - li_top);
        }

        static int Tenth_MM_ToPoint(int ai_input)
        {
            PdfUnitConvertor converter = new PdfUnitConvertor();
            // Integer division drops the last digit first. For example, 255 tenths gives 25 mm,
            // which ConvertUnits makes about 70.87 points, and the cast truncates that to 70.
            float val = converter.ConvertUnits(ai_input / 10, PdfGraphicsUnit.Millimeter, PdfGraphicsUnit.Point);
            return (int)val;
        }
    }
}
