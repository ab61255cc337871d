// Stand-in for Mindscape.Raygun4Net, which the NuGet registry here does not serve. It sends
// nothing over the network: each report goes to standard error, for whoever ran the program.
using System;

namespace Mindscape.Raygun4Net
{
    public class RaygunClient
    {
        public RaygunClient(string as_api_key)
        {
        }

        // Writes the exception's type, message and stack trace; a null exception writes nothing.
        public void Send(Exception a_exception)
        {
            if (a_exception != null)
            {
                Console.Error.WriteLine("Raygun report: " + a_exception);
            }
        }
    }
}
