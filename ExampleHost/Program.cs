using System;
using System.Windows.Forms;

namespace ExampleHost
{
    static class Program
    {
        // The plug-ins read the program's arguments themselves (Environment.GetCommandLineArgs).
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }
    }
}
