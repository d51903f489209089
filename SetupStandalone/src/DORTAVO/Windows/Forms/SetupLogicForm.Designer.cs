using System.Windows.Forms;
using System.Resources;

namespace DORTAVO.Windows.Forms
{
    partial class SetupLogicForm
    {
        // コントロールの初期化
        private System.ComponentModel.IContainer components;
        private ProgressBar pgb_JobPercent;
        private Label lbl_JobStatus;
        private Label lbl_JobPercent;
        private PictureBox pbx_Hide;
        private ToolTip ttp_Help;
        private NotifyIcon nfi_Show;
        private Timer iconTimer;
        private ProgressBar pgb_TotalPercent;
        private Label lbl_TotalPercent;
        private Label lbl_TotalStatus;
        private Label lbl_UpdateName;
        private Label lbl_ProductName;
        private Panel pnl_View;

    }
}
