/*
 * Enables visual styles, runs PCSETUP_Table.Init before any window exists, then runs the main form
 * until it closes.
 */
using System;
using System.Windows.Forms;

namespace PCSetup
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            PCSETUP_Table.Init();
            Application.Run(new frmPcSetup());
        }
    }
}
