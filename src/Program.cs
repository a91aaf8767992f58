/*
 * Entry point: enables visual styles, turns off compatible text rendering, then runs Form1, whose
 * load event starts the update.
 */
using System;
using System.Windows.Forms;

namespace UpdateApplication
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
            Application.Run(new Form1());
        }
    }
}
