using System;

namespace LANNOLOR.Services
{
    /// <summary>
    /// The host program's log; this library writes its error reports through it.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// Writes one line to standard error.
        /// </summary>
        public static void Write(string message)
        {
            Console.Error.WriteLine(message);
        }
    }
}
