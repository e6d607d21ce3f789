// Stand-in for the CAD host's dashboard form (UIFrameworkInterop.CEADashboardForm): one form that
// holds the results control.
using System.Windows.Forms;

namespace UIFrameworkInterop
{
    public class CEADashboardForm : Form
    {
        private static CEADashboardForm instance;
        private readonly CEAResultsCtrlLibrary.CEAResultsCtrl ctrl = new CEAResultsCtrlLibrary.CEAResultsCtrl { Dock = DockStyle.Fill };

        public CEADashboardForm()
        {
            Text = "Energy analysis dashboard";
            ClientSize = new System.Drawing.Size(480, 440);
            Controls.Add(ctrl);
        }

        public static CEADashboardForm GetInstance()
        {
            if (instance == null || instance.IsDisposed)
                instance = new CEADashboardForm();
            return instance;
        }

        public static bool isCEADashboardVisibleAndActive() => instance != null && instance.Visible && instance.ContainsFocus;

        public bool IsDashboardInitialized() => IsHandleCreated;

        public CEAResultsCtrlLibrary.CEAResultsCtrl GetCEACtrl() => ctrl;

        public void DisplayDialog()
        {
            Show();
            Activate();
        }
    }
}
