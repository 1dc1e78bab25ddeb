/*
 * Logs startup, starts the monitor on a thread-pool task, then runs a Windows Forms message loop
 * with no main form, which keeps the process running.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ReLauncher
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            var logger = LogWriter.Instance;
            logger.WriteToLog("Relauncher starting");
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Task.Run(() => { Monitor.Start(); });
            Application.Run();
        }
    }
}
