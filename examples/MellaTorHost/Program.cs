using System;
using System.Linq;

namespace MellaTorHost
{
    /// <summary>
    /// Does the COM host's part: creates MellaTor, calls the method named by the first argument
    /// with the remaining arguments and prints what comes back.
    /// Usage: MellaTorHost.exe MethodName [argument ...]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: MellaTorHost.exe MethodName [argument ...]");
                return 1;
            }
            MellaTor.IViewBuilder builder = new MellaTor.MellaTor();
            object result = typeof(MellaTor.IViewBuilder).GetMethod(args[0]).Invoke(builder, args.Skip(1).ToArray());
            Console.WriteLine(result);
            if (args[0] == "GenerateHTMLFile")
            {
                Console.WriteLine(builder.GetHtmlFileName());
                Console.WriteLine(builder.GetTarFileName());
            }
            else if (args[0] == "DoExtractFromTarFile")
            {
                Console.WriteLine(builder.GetExtractedFileList());
            }
            return 0;
        }
    }
}
