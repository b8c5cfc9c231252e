using System;
using System.Windows.Forms;

namespace ShellDotNet
{
    static class Program
    {
        /// <summary>
        /// The shell's start: one bar along the top of the primary screen.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
        }
    }
}
