namespace AL2PDF
{
    public class Helper
    {
        /// <summary>
        /// Progress markers from the program go through here; with an empty body, these calls
        /// produce no output.
        /// </summary>
        public static void MyLog(string as_what)
        {
        }
    }
}
