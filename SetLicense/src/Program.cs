using System;
using System.Windows.Forms;

namespace SetLicense
{
    static class Program
    {
        // The main entry point for the tool
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new SetLicense());
        }
    }
}
