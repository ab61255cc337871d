/*
 * Command-line entry point that adds links to a PDF in place and reports the outcome in a small
 * XML file. Main registers Raygun reporting for unhandled exceptions, sets the Spire.PDF license
 * and runs StartProgram, sending any exception it throws to Raygun. StartProgram expects the PDF
 * path, the links file path and the result XML path, checks that both inputs exist, waits until
 * the PDF can be opened exclusively, and then hands both paths to Worker.Add_Links_To_PDF.
 * Argument and missing-file errors go only to Raygun and write no XML.
 */
using Mindscape.Raygun4Net;
using Spire.Pdf.License;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;

namespace AL2PDF
{
    internal class Program
    {
        static void Main(string[] args)
        {
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            // The license is set before StartProgram so that it is in place when Worker loads the
            // document.
            LicenseProvider.SetLicenseKey("YOUR_SPIRE_PDF_LICENSE_KEY");

            try 
            { 
                StartProgram(args); 
            }
            catch (Exception ex)
            {
                m_raygunClient.Send(ex);
            }
        }

        private static void StartProgram(string[] args)
        {
            Helper.MyLog("start");

            if (args.Count() != 3)
            {
                throw new Exception("Usage: AL2PDF 3 paths");
            }

            Helper.MyLog("params ok");

            string file_pdf = args[0];
            string file_links = args[1];
            string file_result = args[2];

            if (File.Exists(file_pdf) == false)
            {
                string msg = "PDF file not found: " + file_pdf;
                Console.WriteLine(msg);
                throw new Exception(msg);
            }

            if (File.Exists(file_links) == false)
            {
                string msg = "Links file not found: " + file_links;
                Console.WriteLine(msg);
                throw new Exception(msg);
            }

            Helper.MyLog("files exist");

            // This stays false unless Worker returns true. A false return without an exception,
            // when saving over the original fails, leaves the result file unwritten.
            bool result = false;
            try
            {
                WaitForFile(file_pdf);
                result = Worker.Add_Links_To_PDF(file_pdf, file_links);
            }
            catch (Exception ex)
            {
                m_raygunClient.Send(ex);

                // Errors from waiting or linking become the status text of the result file, so the
                // caller sees the failure there.
                WriteToLogFileXml(file_result, ex.ToString() + " " + ex.StackTrace);
                result = false;
            }

            if (result)
            {
                WriteToLogFileXml(file_result, null);
            }

            Helper.MyLog("done");
        }

        // Define the RaygunClient object
        private static RaygunClient m_raygunClient = new RaygunClient("YOUR_RAYGUN_API_KEY");

        /// <summary>
        /// Polls by opening the file with FileShare.None, and an IOException counts as locked. The
        /// sixth failed try throws after five one-second sleeps, about five seconds in all. Any
        /// other exception is printed and ends the loop without throwing, so the caller goes on.
        /// </summary>
        static void WaitForFile(string filePath)
        {
            int counter = 0;
            bool fileReady = false;

            while (fileReady == false)
            {
                try
                {
                    using (FileStream fs = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.None))
                    {
                        // File is not locked and can be accessed
                        fileReady = true;
                        fs.Close();
                    }
                }
                catch (IOException)
                {
                    // File is in use or locked
                    Console.WriteLine("File is in use by another process. Waiting...");
                    counter++;

                    if (counter > 5)
                    {
                        throw new Exception("File is in use by another process. Giving up.");
                    }
                    
                    Thread.Sleep(1000); // Wait for 1 second
                }
                catch (Exception ex)
                {
                    Console.WriteLine("An error occurred: " + ex.Message);
                    break;
                }
            }
        }

        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            m_raygunClient.Send(e.ExceptionObject as Exception);
        }

        static void WriteToLogFileXml(string as_path, string as_error)
        {
            XmlWriterSettings settings = new XmlWriterSettings();

            using (XmlWriter writer = XmlWriter.Create(as_path, settings))
            {
                writer.WriteStartElement("msg");
                // A null or empty error gives a status of ok; otherwise the error text replaces
                // ok.
                writer.WriteElementString("status", string.IsNullOrEmpty(as_error) ? "ok" : as_error);
                writer.WriteEndElement();
            }
        }
    }
}
