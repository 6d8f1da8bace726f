using System;
using System.Linq;

namespace SytaRiaHost
{
    /// <summary>
    /// Does the COM host's part: creates ZalsalinGUnzip, calls the method named by the first
    /// argument with the remaining arguments and prints what comes back.
    /// Usage: SytaRiaHost.exe Unzip input.gz output | Test | Why
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: SytaRiaHost.exe Unzip input.gz output | Test | Why");
                return 1;
            }
            SytaRia.IGUnZip unzip = new SytaRia.ZalsalinGUnzip();
            Console.WriteLine(typeof(SytaRia.IGUnZip).GetMethod(args[0]).Invoke(unzip, args.Skip(1).ToArray()));
            return 0;
        }
    }
}
