using System;
using System.Globalization;
using System.Windows.Forms;

namespace SyneTorHost
{
    /// <summary>
    /// Does the COM host's part: creates SyneTor, connects it and shows a workflow diagram, then
    /// runs the message loop until the window is closed.
    /// Usage: SyneTorHost.exe database user password projectId instanceId [x y width height]
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length < 5)
            {
                Console.WriteLine("Usage: SyneTorHost.exe database user password projectId instanceId [x y width height]");
                return 1;
            }
            int[] place = { 50, 50, 740, 447 };
            for (int i = 5; i < args.Length && i < 9; i++)
            {
                place[i - 5] = int.Parse(args[i], CultureInfo.InvariantCulture);
            }
            SyneTor.IShowZalsalinWorkflow workflow = new SyneTor.SyneTor();
            workflow.SetConnectData(args[0], args[1], args[2]);
            workflow.ShowWorkflowGraphic(double.Parse(args[3], CultureInfo.InvariantCulture), double.Parse(args[4], CultureInfo.InvariantCulture),
                                         place[0], place[1], place[2], place[3]);
            if (Application.OpenForms.Count == 0)
            {
                return 1;
            }
            Application.Run(Application.OpenForms[Application.OpenForms.Count - 1]);
            return 0;
        }
    }
}
