/*
 * Shows a borderless progress window in the screen's bottom-right corner and drives an update
 * install through InstallService. The constructor creates the service and fills labels and icons
 * only when its initialisation succeeded; otherwise Load exits the application. On Load, a helper
 * thread invokes a slide-up animation on the UI thread, which then raises FormShown asynchronously
 * so StartInstaller runs off the UI thread. StartInstaller runs each phase only while IsSuccess
 * stays true. Progress from InstallService events and from the phases is sent back to the controls
 * through InvokeRequired/Invoke. At the end the window slides down, and FormHidden removes the
 * tray icon, may launch PMC, and exits.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using System.Drawing;
using System.ServiceProcess;
using System.Threading;
using DORTAVO.Common;
using DORTAVO.Data;
using DORTAVO.ESF;
using DORTAVO.Installer.InstallService;

namespace DORTAVO.Windows.Forms
{
    public partial class SetupLogicForm : Form
    {
        // In画面デリゲート
        private delegate void DisplayDelegate();
        /// <summary>
        /// Only SetCustomDisplayForm subscribes to this event and only one handler is attached,
        /// which the delegate BeginInvoke in DisplaySetupLogicForm needs.
        /// </summary>
        private event EventHandler FormShown;

        // 非表示画面デリゲート
        private event EventHandler FormHidden;


        // グローバル変数
        // --共通
        private InstallService installService;
        /// <summary>
        /// These hold the primary screen's working-area size; every slide position is computed from
        /// them, so the form stays aligned to the bottom-right corner.
        /// </summary>
        private int screenWidth;
        private int screenHeight;
        // --アニメーション
        Icon[] IconList;
        Icon icnInstallDone;
        Icon icnInstallFailed;
        /// <summary>
        /// This is the index of the next animation frame, kept in the range 0..5 by iconTimer_Tick.
        /// </summary>
        int iconCounter;
        // --カスタムフォーム
        string productCode;
        string productName;
        /// <summary>
        /// The product and version are kept in fields for the tray tooltip, and productCode for the
        /// PMC check at exit.
        /// </summary>
        string targetVersion;
        // --ロールバック
        int rollbackStartedAt;

        // レジストリ情報
        private const string subKeyPath = @"SOFTWARE\\Broadleaf\Product\PMC";

        // メソッドハンドラー
        public SetupLogicForm()
        {
            // Controls must exist before the setup steps touch them, and installService must exist
            // before SetCustomDisplayForm reads Installer.
            InitializeComponent();
            SetInitialLocation();
            SetInstallerService();
            // On failure the labels, icons and tray icon are left unset, and SetupLogicForm_Load
            // then exits without showing the form.
            if (installService.IsSuccess == true)
            {
                SetCustomDisplayForm();
                SetAnimationIcon();
                SetNotifyIcon();
            }
        }

        /// 画面のローケーション位置を右下にセットする
        private void SetInitialLocation()
        {
            screenWidth = Screen.PrimaryScreen.WorkingArea.Width;
            screenHeight = Screen.PrimaryScreen.WorkingArea.Height;
            // The form's top-left corner is placed at the working area's bottom-right, so it
            // starts just off screen; StartPosition Manual keeps this location.
            this.Location = new System.Drawing.Point(screenWidth, screenHeight);
        }
        /// <summary>
        /// インストローラーにデータを渡して初期化する
        /// </summary>
        private void SetInstallerService()
        {
            // サービスを生成する
            installService = new InstallService();

            // イベントハンドラを登録する
            installService.UpdateArrived += new EventHandler(installService_UpdateArrived);
            // The InstallService handlers read the current progress position from sender as a
            // boxed int.
            installService.RollbackArrived += new EventHandler(installService_RollbackArrived);
            installService.RollbackStarted += new EventHandler(installService_RollbackStarted);
        }

        /// <summary>
        /// 画面の見栄えを調節
        /// </summary>
        private void SetCustomDisplayForm()
        {

            // 画面情報の取得
            productCode = installService.Installer.ProductCode;
            productName = installService.Installer.ProductName;
            targetVersion = installService.Installer.TargetVersion;

            // フォーム初期化（起動時の製品状況）
            lbl_JobStatus.Text = Msg.Caption_InstallerInitializing;
            lbl_UpdateName.Text = "アップデート:  v" + targetVersion;
            lbl_ProductName.Text = "製品名: " + productName;
            lbl_JobPercent.Text = "0%";
            lbl_TotalPercent.Text = "0%";

            // イベントハンドラを登録する
            FormShown += new EventHandler(SetupLogicForm_FormShown);
            // FormHidden is raised by HideSetupLogicForm and ends the application.
            FormHidden += new EventHandler(SetupLogicForm_FormHidden);            
        }

        /// <summary>
        /// アイコンを追加する
        /// </summary>
        private void SetAnimationIcon()
        {
            // The six frames must match the wrap at 6 in iconTimer_Tick.
            IconList = new Icon[6];
            System.Reflection.Assembly myAssembly = System.Reflection.Assembly.GetExecutingAssembly();
            IconList[0] = new Icon(myAssembly.GetManifestResourceStream("Setup.Icon.inst_0.ico"));
            IconList[1] = new Icon(myAssembly.GetManifestResourceStream("Setup.Icon.inst_1.ico"));
            IconList[2] = new Icon(myAssembly.GetManifestResourceStream("Setup.Icon.inst_2.ico"));
            IconList[3] = new Icon(myAssembly.GetManifestResourceStream("Setup.Icon.inst_3.ico"));
            IconList[4] = new Icon(myAssembly.GetManifestResourceStream("Setup.Icon.inst_4.ico"));
            IconList[5] = new Icon(myAssembly.GetManifestResourceStream("Setup.Icon.inst_5.ico"));

            // インストール結果アイコン
            icnInstallDone = new Icon(myAssembly.GetManifestResourceStream("Setup.Icon.inst_Done.ico"));
            icnInstallFailed = new Icon(myAssembly.GetManifestResourceStream("Setup.Icon.inst_Fail.ico"));
        }
        private void SetNotifyIcon()
        {
            // タスクトレアイコンを登録する
            nfi_Show.Icon = IconList[0];
            // NotifyIcon rejects tooltip text over 63 characters, so the product name and version
            // together must stay short.
            nfi_Show.Text = "対象製品: " + productName + Msg.NextLine + "バージョン: " + targetVersion;
        }

        /// オブジェクトが破棄される直前に解放されないすべてのリソースを解放します。
        protected override void Dispose(bool disposing)
        {
            // components owns the ToolTip, NotifyIcon and Timer, so disposing it also removes the
            // tray icon.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Builds the fixed 300x249 layout and wires the handlers for pbx_Hide.Click,
        /// nfi_Show.DoubleClick, Load and the 200 ms iconTimer.Tick.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SetupLogicForm));
            this.pgb_JobPercent = new System.Windows.Forms.ProgressBar();
            this.lbl_JobStatus = new System.Windows.Forms.Label();
            this.lbl_JobPercent = new System.Windows.Forms.Label();
            this.pgb_TotalPercent = new System.Windows.Forms.ProgressBar();
            this.lbl_TotalStatus = new System.Windows.Forms.Label();
            this.lbl_TotalPercent = new System.Windows.Forms.Label();
            this.lbl_UpdateName = new System.Windows.Forms.Label();
            this.pbx_Hide = new System.Windows.Forms.PictureBox();
            this.ttp_Help = new System.Windows.Forms.ToolTip(this.components);
            this.nfi_Show = new System.Windows.Forms.NotifyIcon(this.components);
            this.iconTimer = new System.Windows.Forms.Timer(this.components);
            this.lbl_ProductName = new System.Windows.Forms.Label();
            this.pnl_View = new System.Windows.Forms.Panel();
            ((System.ComponentModel.ISupportInitialize)(this.pbx_Hide)).BeginInit();
            this.pnl_View.SuspendLayout();
            this.SuspendLayout();
            // 
            // pgb_JobPercent
            // 
            this.pgb_JobPercent.BackColor = System.Drawing.Color.MistyRose;
            this.pgb_JobPercent.Location = new System.Drawing.Point(17, 81);
            this.pgb_JobPercent.Name = "pgb_JobPercent";
            this.pgb_JobPercent.Size = new System.Drawing.Size(264, 22);
            this.pgb_JobPercent.TabIndex = 0;
            // 
            // lbl_JobStatus
            // 
            this.lbl_JobStatus.BackColor = System.Drawing.Color.Transparent;
            this.lbl_JobStatus.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbl_JobStatus.Location = new System.Drawing.Point(13, 61);
            this.lbl_JobStatus.Name = "lbl_JobStatus";
            this.lbl_JobStatus.Size = new System.Drawing.Size(184, 20);
            this.lbl_JobStatus.TabIndex = 1;
            this.lbl_JobStatus.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lbl_JobPercent
            // 
            this.lbl_JobPercent.BackColor = System.Drawing.Color.Transparent;
            this.lbl_JobPercent.Location = new System.Drawing.Point(241, 61);
            this.lbl_JobPercent.Name = "lbl_JobPercent";
            this.lbl_JobPercent.Size = new System.Drawing.Size(40, 21);
            this.lbl_JobPercent.TabIndex = 2;
            this.lbl_JobPercent.Text = "100%";
            this.lbl_JobPercent.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // pgb_TotalPercent
            // 
            this.pgb_TotalPercent.BackColor = System.Drawing.Color.MistyRose;
            this.pgb_TotalPercent.Location = new System.Drawing.Point(17, 135);
            this.pgb_TotalPercent.Name = "pgb_TotalPercent";
            this.pgb_TotalPercent.Size = new System.Drawing.Size(264, 22);
            this.pgb_TotalPercent.TabIndex = 4;
            // 
            // lbl_TotalStatus
            // 
            this.lbl_TotalStatus.BackColor = System.Drawing.Color.Transparent;
            this.lbl_TotalStatus.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbl_TotalStatus.Location = new System.Drawing.Point(13, 113);
            this.lbl_TotalStatus.Name = "lbl_TotalStatus";
            this.lbl_TotalStatus.Size = new System.Drawing.Size(184, 20);
            this.lbl_TotalStatus.TabIndex = 6;
            this.lbl_TotalStatus.Text = "全体の状況";
            this.lbl_TotalStatus.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lbl_TotalPercent
            // 
            this.lbl_TotalPercent.BackColor = System.Drawing.Color.Transparent;
            this.lbl_TotalPercent.Location = new System.Drawing.Point(241, 113);
            this.lbl_TotalPercent.Name = "lbl_TotalPercent";
            this.lbl_TotalPercent.Size = new System.Drawing.Size(40, 21);
            this.lbl_TotalPercent.TabIndex = 5;
            this.lbl_TotalPercent.Text = "100%";
            this.lbl_TotalPercent.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // lbl_UpdateName
            // 
            this.lbl_UpdateName.BackColor = System.Drawing.Color.Transparent;
            this.lbl_UpdateName.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbl_UpdateName.Location = new System.Drawing.Point(8, 0);
            this.lbl_UpdateName.Name = "lbl_UpdateName";
            this.lbl_UpdateName.Size = new System.Drawing.Size(248, 22);
            this.lbl_UpdateName.TabIndex = 5;
            this.lbl_UpdateName.Text = "アップデート  v1.1.0.0";
            this.lbl_UpdateName.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // pbx_Hide
            // 
            this.pbx_Hide.BackColor = System.Drawing.Color.Transparent;
            this.pbx_Hide.Cursor = System.Windows.Forms.Cursors.Hand;
            this.pbx_Hide.Enabled = false;
            this.pbx_Hide.Image = ((System.Drawing.Image)(resources.GetObject("pbx_Hide.Image")));
            this.pbx_Hide.Location = new System.Drawing.Point(272, 2);
            this.pbx_Hide.Name = "pbx_Hide";
            this.pbx_Hide.Size = new System.Drawing.Size(20, 18);
            this.pbx_Hide.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.pbx_Hide.TabIndex = 3;
            this.pbx_Hide.TabStop = false;
            this.ttp_Help.SetToolTip(this.pbx_Hide, "閉じる");
            this.pbx_Hide.Click += new System.EventHandler(this.pbx_Hide_Click);
            // 
            // ttp_Help
            // 
            this.ttp_Help.AutoPopDelay = 2000;
            this.ttp_Help.InitialDelay = 500;
            this.ttp_Help.ReshowDelay = 100;
            // 
            // nfi_Show
            // 
            this.nfi_Show.DoubleClick += new System.EventHandler(this.nfi_Show_DoubleClick);
            // 
            // iconTimer
            // 
            this.iconTimer.Interval = 200;
            this.iconTimer.Tick += new System.EventHandler(this.iconTimer_Tick);
            // 
            // lbl_ProductName
            // 
            this.lbl_ProductName.BackColor = System.Drawing.Color.Transparent;
            this.lbl_ProductName.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbl_ProductName.Location = new System.Drawing.Point(14, 35);
            this.lbl_ProductName.Name = "lbl_ProductName";
            this.lbl_ProductName.Size = new System.Drawing.Size(272, 22);
            this.lbl_ProductName.TabIndex = 7;
            this.lbl_ProductName.Text = "製品名: スーパーフロントマン";
            this.lbl_ProductName.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // pnl_View
            // 
            this.pnl_View.BackColor = System.Drawing.Color.Transparent;
            this.pnl_View.Controls.Add(this.lbl_TotalPercent);
            this.pnl_View.Controls.Add(this.lbl_UpdateName);
            this.pnl_View.Controls.Add(this.pgb_JobPercent);
            this.pnl_View.Controls.Add(this.pgb_TotalPercent);
            this.pnl_View.Controls.Add(this.lbl_JobStatus);
            this.pnl_View.Controls.Add(this.lbl_JobPercent);
            this.pnl_View.Controls.Add(this.pbx_Hide);
            this.pnl_View.Controls.Add(this.lbl_ProductName);
            this.pnl_View.Controls.Add(this.lbl_TotalStatus);
            this.pnl_View.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnl_View.Location = new System.Drawing.Point(0, 0);
            this.pnl_View.Name = "pnl_View";
            this.pnl_View.Size = new System.Drawing.Size(300, 249);
            this.pnl_View.TabIndex = 8;
            // 
            // SetupLogicForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 12);
            this.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("$this.BackgroundImage")));
            this.ClientSize = new System.Drawing.Size(300, 249);
            this.Controls.Add(this.pnl_View);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SetupLogicForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "アップデート";
            this.Load += new System.EventHandler(this.SetupLogicForm_Load);
            ((System.ComponentModel.ISupportInitialize)(this.pbx_Hide)).EndInit();
            this.pnl_View.ResumeLayout(false);
            this.ResumeLayout(false);

        }




        /// <summary>
        /// Windows Forms and the tray icon need a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.DoEvents();
            // The form constructor, including InstallService creation, runs before the message
            // loop starts.
            Application.Run(new SetupLogicForm());
        }

        /// <summary>
        /// 起動する
        /// </summary>
        private void SetupLogicForm_Load(object sender, EventArgs e)
        {
            if (installService.IsSuccess == true)
            {
                StartShowingForm();
            }
            else
            {
                // The form is never shown; Exit ends the loop that Main started.
                Application.Exit();
            }
        }
        /// <summary>
        /// 画面を起動する
        /// </summary>
        private void StartShowingForm()
        {
            // The thread only calls Invoke, which waits for the UI thread, so the slide runs after
            // Load has returned; IsBackground keeps the thread from holding the process open.
            Thread myThread = new Thread(new ThreadStart(DisplayForm));
            myThread.IsBackground = true;
            myThread.Start();
            // The tray icon appears and starts animating at once, on the UI thread, while the
            // slide is still queued.
            ShowNotifyIcon();
        }
        /// <summary>
        /// フォームを画面に表示する
        /// </summary>
        private void DisplayForm()
        {
            DisplayDelegate myDelegate = new DisplayDelegate(DisplaySetupLogicForm);
            // Invoke blocks this helper thread until the whole animation has run on the UI thread.
            this.Invoke(myDelegate);
        }
        /// <summary>
        /// フォームを下から表示する
        /// </summary>
        private void DisplaySetupLogicForm()
        {
            pnl_View.Visible = false;
            // The top edge rises 5 px per step while position is below the height; for a height of
            // 249 that is 50 steps, ending at screenHeight minus 245.
            int position = 0;
            while (position < this.Size.Height)
            {
                this.Location = new System.Drawing.Point(screenWidth - this.Size.Width, screenHeight - position);
                position = position + 5;
            }
            pnl_View.Visible = true;
            // Raised asynchronously, so the install runs on a pool thread and not inside this UI
            // call; the methods it calls that touch controls marshal back through Invoke.
            FormShown.BeginInvoke(true, EventArgs.Empty, null, null);
        }
        /// <summary>
        /// フォームを閉じる
        /// </summary>
        public void StartClosingForm()
        {
            // This is called from StartInstaller off the UI thread, so the slide is again queued
            // through a helper thread and Invoke.
            Thread myThread = new Thread(new ThreadStart(HideForm));
            myThread.IsBackground = true;
            myThread.Start();
        }
        /// <summary>
        /// フォームを閉じる
        /// </summary>
        private void HideForm()
        {
            DisplayDelegate myDelegate = new DisplayDelegate(HideSetupLogicForm);
            this.Invoke(myDelegate);
        }
        /// <summary>
        /// フォームを下に隠す
        /// </summary>
        private void HideSetupLogicForm()
        {
            pnl_View.Visible = false;
            int position = 0;
            while (position < this.Size.Height)
            {
                // This mirrors the slide up: for a height of 249 the top moves from screenHeight
                // minus 249 to screenHeight minus 4.
                this.Location = new System.Drawing.Point(screenWidth - this.Size.Width, screenHeight - this.Size.Height + position);
                position = position + 5;
            }
            pnl_View.Visible = true;
            // Posted to the UI thread, so the exit handler runs there after the hide animation has
            // returned.
            BeginInvoke(FormHidden, false, EventArgs.Empty);
        }
        /// <summary>
        /// 画面を閉じる
        /// </summary>
        private void pbx_Hide_Click(object sender, EventArgs e)
        {
            // Hiding does not stop the install; pbx_Hide is clickable only between SetJobStatus
            // and EndJobStatus, and a double-click on the tray icon brings the window back.
            this.Hide();
        }
        /// <summary>
        /// 画面を最前面表示にする
        /// </summary>
        private void nfi_Show_DoubleClick(object sender, System.EventArgs e)
        {
            Show();
            // Turning TopMost on and then off brings the window to the front without leaving it
            // always on top.
            TopMost = true;
            TopMost = false;
        }

        // 通知領域処理
        private void ShowNotifyIcon()
        {
            iconTimer.Start();
            nfi_Show.Visible = true;
        }
        private void EndNotifyIcon(Icon icon)
        {
            // Stops the animation and leaves the given done or failed icon visible in the tray.
            iconTimer.Stop();
            nfi_Show.Icon = icon;
        }
        private void HideNotifyIcon()
        {
            iconTimer.Stop();
            nfi_Show.Visible = false;
        }

        // 自動更新処理
        public void SetJobStatus(int MaximumValue, string Caption)
        {
            // Every progress method re-enters itself on the UI thread when called from the install
            // thread.
            if (InvokeRequired)
            {
                Invoke(new Action<int, string>(SetJobStatus), MaximumValue, Caption);
                return;
            }
            // The bar is reset to zero for the new phase; later values from UpdateArrived must
            // stay within 0..MaximumValue.
            pgb_JobPercent.Value = 0;
            pgb_JobPercent.Maximum = MaximumValue;
            lbl_JobStatus.Text = Caption;
            pbx_Hide.Enabled = true;   
        }
        public void SetRollbackStatus(int StoppedPoint, string Caption)
        {
            if (InvokeRequired)
            {
                Invoke(new Action<int, string>(SetRollbackStatus), StoppedPoint, Caption);
                return;
            }
            // The point where rollback began is recorded so that DecreaseJobStatus only ever moves
            // the bar downward from it.
            rollbackStartedAt = StoppedPoint;
            lbl_JobStatus.Text = Caption;
        }
        private void UpdateJobStatus(int Value)
        {
            if (InvokeRequired)
            {
                Invoke(new Action<int>(UpdateJobStatus), Value);
                return;
            }
            pgb_JobPercent.Value = Value;
            // For example, Maximum 8 and Value 3 gives 37.5, which is truncated to "37%".
            lbl_JobPercent.Text = CalculatePercentage(pgb_JobPercent.Maximum, Value) + "%";
        }
        private void DecreaseJobStatus(int Value)
        {
            if (InvokeRequired)
            {
                Invoke(new Action<int>(DecreaseJobStatus), Value);
                return;
            }
            // For example, if rollback started at 5, the values 4, 3 and lower move the bar, while
            // 5 and above are ignored.
            if (Value < rollbackStartedAt)
            {
                pgb_JobPercent.Value = Value;
                lbl_JobPercent.Text = CalculatePercentage(pgb_JobPercent.Maximum, Value) + "%";
            }
        }
        private void EndJobStatus(string Caption)
        {
            if (InvokeRequired)
            {
                Invoke(new Action<string>(EndJobStatus), Caption);
                return;
            }
            pbx_Hide.Enabled = false;
            // Show brings back a window the user hid, so the final caption is visible.
            Show();
            lbl_JobStatus.Text = Caption;
            // This runs on the UI thread after marshaling, so the window is frozen for one second
            // before StartClosingForm slides it away.
            System.Threading.Thread.Sleep(1000);
        }
        private int CalculatePercentage(int MaxValue, int Value)
        {
            // The division is done in double, so a MaxValue of 0 does not throw; the cast
            // truncates, so 2 of 3 gives 66.
            Double result =  (Value/(Double)MaxValue) * 100;
            return (int)result;
        }
        private void UpdateTotalStatus(int Value)
        {
            if (InvokeRequired)
            {
                Invoke(new Action<int>(UpdateTotalStatus), Value);
                return;
            }
            // The total bar keeps its default 0..100 range, so Value is used directly as the
            // percentage.
            pgb_TotalPercent.Value = Value;
            lbl_TotalPercent.Text = Value + "%";
        }

        // インストール
        private void StartInstaller()
        {
            // 開始
            if (installService.IsSuccess == true)
            {
                // Each phase below runs only if IsSuccess is still true, so the first failure
                // skips every later phase and leads to the cancelled branch.
                SetJobStatus(installService.JobInstallCount, Msg.Caption_InstallerInitializing);

                // 一時保管フォルダを空にする
                installService.RemoveAllTempFolder();

                // 古いバージョンのファイルがあれば一時保管フォルダに待避
                installService.MoveOldVersionFiles();

                // サービス停止
                if ((installService.Installer.TargetType == 1) && (installService.Installer.InstallerType == 0))
                {
                    // The service is stopped only for TargetType 1 with InstallerType 0, and the
                    // same condition restarts it after the registry phase.
                    installService.StopWindowsService();
                }

                // 全体の更新率
                if (installService.IsSuccess == true)
                {
                    // The total bar advances in fixed steps of 20, 40, 60, 80 and 100, each only
                    // after its phase succeeds.
                    UpdateTotalStatus(20);
                }
            }

            // インストール
            if (installService.IsSuccess == true)
            {
                SetJobStatus(installService.JobInstallCount, Msg.Caption_Installing);
                installService.Install();

                // 全体の更新率
                if (installService.IsSuccess == true)
                {
                    UpdateTotalStatus(40);
                }
            }

            // レジストリ更新
            if (installService.IsSuccess == true)
            {
                SetJobStatus(installService.JobRegistryCount, Msg.Caption_RegistryUpdating);
                installService.InstallRegistry();

                // 全体の更新率
                if (installService.IsSuccess == true)
                {
                    UpdateTotalStatus(60);
                }
            }

            // 一時保管フォルダを削除する
            if (installService.IsSuccess == true)
            {
                SetJobStatus(1, Msg.Caption_DeletingTempFolder);

                // サービス開始
                if ((installService.Installer.TargetType == 1) && (installService.Installer.InstallerType == 0))
                {
                    // The service is restarted before the temporary folder is removed, and both
                    // happen within the phase shown as deleting the temporary folder.
                    installService.StartWindowsService();
                }
                installService.RemoveTempDirectory();

                // 全体の更新率
                if (installService.IsSuccess == true)
                {
                    UpdateTotalStatus(80);
                }
            }
            // 実行ファイル起動
            if (installService.IsSuccess == true)
            {
                // The auto-run phase uses its own count as the job bar maximum.
                SetJobStatus(installService.JobAutoRunCount, Msg.Caption_AutoRunning);
                installService.AutoRun();

                // 全体の更新率
                if (installService.IsSuccess == true)
                {
                    UpdateTotalStatus(100);
                }
            }

            // 終了
            if (installService.IsSuccess == true)
            {
                // フラグを立てる
                installService.Installer.SetInstallSuccess();

                // アイコン・ステータス表示
                EndNotifyIcon(icnInstallDone);
                EndJobStatus(Msg.Caption_UpdateComplete);
            }
            else
            {
                // StartInstaller runs off the UI thread, so the bar reset is done through Invoke;
                // a failure shows 0% total.
                Invoke(new MethodInvoker(delegate
                {
                    pgb_TotalPercent.Value = 0;
                    lbl_TotalPercent.Text = "0%";
                }));
                EndNotifyIcon(icnInstallFailed);
                // The cancelled caption is shown for one second before the window closes.
                EndJobStatus(Msg.Caption_UpdateCancelled);
            }

            // - フォームを閉じる
            StartClosingForm();
        }
        /// <summary>
        /// 画面が表示されたとき → イベント処理
        /// </summary>
        private void SetupLogicForm_FormShown(object sender, EventArgs e)
        {
            // The asynchronous raise in DisplaySetupLogicForm runs the whole install on a
            // thread-pool thread.
            StartInstaller();
        }
        /// <summary>
        /// 作業が終了したとき → イベント処理
        /// </summary>
        private void SetupLogicForm_FormHidden(object sender, EventArgs e)
        {
            // 通知領域、メイン画面を消す
            HideNotifyIcon();

            // PMCだけは終了後ショートカット先を実行する
            if (installService.Installer.TargetType == TargetType.NORMAL)
            {
                // StartPMCProcess also requires productCode "PMC", so both conditions must hold
                // before anything is launched.
                StartPMCProcess();
            }
            // The tray icon is already hidden, so no stale icon remains after exit.
            Application.Exit();
        }
        /// <summary>
        /// PMCを実行するメソッド
        /// </summary>
        private void StartPMCProcess()
        {
            if (productCode == "PMC")
            {
                try
                {
                    // An empty string from the registry lookup means there is no path to launch.
                    string target = RegistryInfo.GetPMCProcessPath(subKeyPath);

                    if (target != "")
                    {
                        if (File.Exists(target) == true)
                        {
                            ProcessStartInfo startInfo = new ProcessStartInfo();
                            startInfo.FileName = target;
                            // The program starts with its own folder as the working directory.
                            startInfo.WorkingDirectory = Path.GetDirectoryName(target);
                            Process.Start(startInfo);
                        }
                    }
                }
                catch (Exception)
	            {

	            }
            }
        }

        /// <summary>
        /// アップデート
        /// </summary>
        private void installService_UpdateArrived(object sender, EventArgs e)
        {
            // The sender carries the progress count as a boxed int; any other type makes the cast
            // throw.
            UpdateJobStatus((int)sender);
        }

        /// <summary>
        /// ロールバック
        /// </summary>
        private void installService_RollbackArrived(object sender, EventArgs e)
        {
            // Rollback progress lowers the job bar through DecreaseJobStatus.
            DecreaseJobStatus((int)sender);
        }

        private void installService_RollbackStarted(object sender, EventArgs e)
        {
            // The boxed int in sender becomes rollbackStartedAt.
            SetRollbackStatus((int)sender, Msg.Caption_Rollbacking);
        }


        // 通知領域アニメーション
        private void iconTimer_Tick(object sender, EventArgs e)
        {
            // The counter wraps after frame 5, so the six frames repeat every 1.2 seconds at the
            // 200 ms interval.
            if (iconCounter == 6)
            {
                iconCounter = 0;
            }
            nfi_Show.Icon = IconList[iconCounter];
            iconCounter = iconCounter + 1;
        }
    }
}
