/*
 * Starts the WinForms UI only when no other process holds the named mutex, after enabling TLS 1.2.
 */
using System;
using System.Threading;
using System.Net;
using System.Windows.Forms;

namespace AlneTro
{
    internal static class Program
    {
        //
        // App entry point — single instance via named mutex.
        //
        [STAThread]
        static void Main()
        {
            bool createdNew;
            // The mutex stays held until Application.Run returns, so a second launch exits while
            // this window is open.
            using (var mutex = new Mutex(true, "AlneTro_SingleInstance", out createdNew))
            {
                if (!createdNew)
                {
                    return;
                }

                try
                {
                    // OR-ing keeps protocols already enabled, and a failure here is ignored.
                    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                }
                catch (Exception)
                {
                }

                // For example, "C:\App\" becomes "C:\App".
                string baseDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm(baseDir));
            }
        }
    }
}
