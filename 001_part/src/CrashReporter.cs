using System.IO;
using Eto.Drawing;
using Eto.Forms;

namespace VSCrashReporter
{
    /// <summary>
    /// The crash reporter window: shows the crash log, to which more can be added while it is open.
    /// </summary>
    public class CrashReporter : Form
    {
        public static CrashReporter Instance;

        readonly TextArea crashLog = new TextArea { ReadOnly = true };

        CrashReporter(string log)
        {
            Title = "Crash Reporter";
            ClientSize = new Size(800, 600);
            crashLog.Text = log;
            Content = crashLog;
        }

        /// <summary>
        /// Shows the crash log file that the first argument names and runs the application until
        /// the window closes.
        /// </summary>
        public static void Main(string[] args)
        {
            Instance = new CrashReporter(File.ReadAllText(args[0]));
            Application.Instance.Run(Instance);
        }

        public void AddToCrashtLog(string log)
        {
            crashLog.Text += log;
        }
    }
}
