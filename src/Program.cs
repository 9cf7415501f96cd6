/*
 * Starts the Windows Forms message loop with MainScreen, whose tray icon is the whole interface.
 */
using System.Windows.Forms;

namespace HostSwitcher {
    static class Program {
        [System.STAThread]
        static void Main() {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainScreen());
        }
    }
}
