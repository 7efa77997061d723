using System.Windows.Forms;

namespace EvdeRex
{
    // Bare main window until the main-window issue lands.
    public partial class Form1 : Form
    {
        public static bool CanSubAll = CfgManager.getInstance().CanSubAll;

        public Form1()
        {
        }
    }
}
