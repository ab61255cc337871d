using System;

namespace AL2PDF
{
    public class Helper
    {
        /// <summary>
        /// Progress markers from the program go through here; each is written as a line on the
        /// console.
        /// </summary>
        public static void MyLog(string as_what)
        {
            Console.WriteLine(as_what);
        }
    }
}
