using System.Drawing;
using System.Windows.Forms;

namespace MpvNet.Windows.WinForms
{
    /// <summary>The player window: mpv draws into it, and the home view covers it while idle.</summary>
    public class MainForm : Form
    {
        public MainForm()
        {
            Text = "Quadero";
            BackColor = Color.Black;
            ClientSize = new Size(1024, 640);
            var home = new QuaderoHomeOverlay();
            home.Attach(this);
            Global.Player.Init(Handle, idle => BeginInvoke(idle ? home.ShowIdle : home.HideIdle));
            FormClosed += delegate { Global.Player.Destroy(); };
        }
    }
}
