using System;

namespace RalvaRioHost
{
    /// <summary>
    /// Does the COM host's part: creates ZalsalinWellFormedChecker, calls WellFormedCheck with the
    /// XML text and the comma-separated tags to ignore, and prints what comes back.
    /// Usage: RalvaRioHost.exe WellFormedCheck xml [ignoreTags]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2 || args[0] != "WellFormedCheck")
            {
                Console.WriteLine("Usage: RalvaRioHost.exe WellFormedCheck xml [ignoreTags]");
                return 1;
            }
            RalvaRio.ICheckWellFormed checker = new RalvaRio.ZalsalinWellFormedChecker();
            Console.WriteLine(checker.WellFormedCheck(args[1], args.Length > 2 ? args[2] : ""));
            return 0;
        }
    }
}
