using System;
using System.Windows.Forms;

namespace LanraTec
{
    public static class Program
    {
        public static string Version { get { return AppVersion.Value; } }

        /// <summary>
        /// The running program's file. ManualUpdate puts the checked update beside it as ExePath + ".new".
        /// </summary>
        public static string ExePath { get { return typeof(Program).Assembly.Location; } }

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
