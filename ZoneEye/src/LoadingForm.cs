/*
 * Topmost busy window without a control box, centered on the screen after designer setup.
 */
using System.Windows.Forms;

namespace ZoneEye {
    public partial class LoadingForm : Form {
        public LoadingForm() {
            this.InitializeComponent();
            this.CenterToScreen();
        }
    }
}
