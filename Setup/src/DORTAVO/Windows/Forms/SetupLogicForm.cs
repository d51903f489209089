/*
 * Shows a borderless progress panel at the lower-right of the primary screen and drives an update
 * install through InstallService, then exits the application. The constructor creates the service
 * and, only if it started successfully, loads captions, tray icon frames and handlers; Load then
 * either starts the slide-in or exits. When the slide-in finishes, FormShown runs StartInstaller
 * on a thread-pool thread as a chain of stages, each skipped once installService.IsSuccess is
 * false, which is why every progress method marshals to the UI thread. Service events pass the
 * current job step as their sender and move the job bar forward, or backward during rollback.
 * After the result is shown the form slides out and FormHidden hides the tray icon, may restart
 * the product and exits.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Diagnostics;
using System.Threading;
using Common = DORTAVO.Common;
using InstallService = DORTAVO.Installer.InstallService;
using InstallErrorCode = DORTAVO.Installer.InstallErrorCode;
using InstallTargetType = DORTAVO.Installer.InstallTargetType;

namespace DORTAVO.Windows.Forms
{
	using Remoting = DORTAVO.Installer.Remoting;

	/// <summary>
	/// SetupLogicForm에 대한 요약 설명입니다.
	/// </summary>
	public class SetupLogicForm : System.Windows.Forms.Form
	{
		#region Field
		/// <summary>
		/// Passed to the remote service in StartPMCProcess to look up the product executable's
		/// path.
		/// </summary>
		private const string subKeyPath = @"SOFTWARE\\ExampleVendor\Product\PMC";
		/// <summary>
		/// Windows service stopped before installing and started again in StartPMCProcess.
		/// </summary>
		private const string pmcWinServiceName = "PMCWinService";
		private System.Windows.Forms.Label lbl_JobStatus;
		private System.Windows.Forms.Label lbl_JobPercent;
		private System.Windows.Forms.ProgressBar pgb_JobPercent;
		private System.Windows.Forms.PictureBox pbx_Hide;
		private System.Windows.Forms.ToolTip ttp_Help;
		private System.Windows.Forms.NotifyIcon nfi_Show;
		private System.Windows.Forms.ProgressBar pgb_TotalPercent;
		private System.Windows.Forms.Label lbl_TotalPercent;
		private System.Windows.Forms.Label lbl_TotalStatus;
		private System.Windows.Forms.Label lbl_UpdateName;
		private System.Windows.Forms.Timer iconTimer;
		/// <summary>
		/// Created in SetInstallerService; its IsSuccess flag decides the setup path and every
		/// install stage.
		/// </summary>
		private DORTAVO.Installer.InstallService.InstallService installService = null;
		/// <summary>
		/// Working-area size of the primary screen; all slide positions are computed from it so the
		/// form sits at the bottom-right corner.
		/// </summary>
		private int screenWidth;
		private int screenHeight;
		/// <summary>
		/// Index of the next tray animation frame; iconTimer_Tick wraps it back to 0 at 6.
		/// </summary>
		private int iconCounter;
		/// <summary>
		/// FormShown is raised when the slide-in ends and FormHidden when the slide-out ends; both
		/// have handlers only after SetCustomDisplayForm runs.
		/// </summary>
		private event EventHandler FormShown;
		private event EventHandler FormHidden;
		private delegate void DisplayDelegate();
		private Icon[] IconList;
		private Icon icnInstallDone;
		private Icon icnInstallFailed;
		/// <summary>
		/// Job step at which rollback began; DecreaseJobStatus ignores steps at or above it.
		/// </summary>
		private int rollbackStartedAt;
		private string productCode;
		private string productName;
		private string targetVersion;
		private System.Windows.Forms.Label lbl_ProductName;
		private System.Windows.Forms.Panel pnl_View;
		private System.ComponentModel.IContainer components;
		#endregion

		#region Constructor
		public SetupLogicForm()
		{
			//
			// Windows Form 디자이너 지원에 필요합니다.
			//
			InitializeComponent();

			// The form's top-left corner is placed at the working area's bottom-right, so it
			// starts outside the visible area; StartPosition is Manual, so this location is kept.
			this.SetInitialLocation();
			// Must run before the IsSuccess check below, because installService stays null until
			// it is created here.
			this.SetInstallerService();

			// When the install service fails to initialise, the display, icons and tray setup are
			// skipped and SetupLogicForm_Load exits the application instead.
			if( this.installService.IsSuccess )
			{
				this.SetCustomDisplayForm();
				this.SetAnimationIcon();
				this.SetNotifyIcon();
			}
		}
		#endregion

		#region Set Object
		private void SetInitialLocation()
		{
			// 모니터의 크기를 가져온다.
			screenWidth = Screen.PrimaryScreen.WorkingArea.Width;
			screenHeight = Screen.PrimaryScreen.WorkingArea.Height;
			// 화면의 위치를 조절한다. 
			this.Location  = new Point(screenWidth, screenHeight);
		}

		private void SetInstallerService()
		{
			this.installService = new InstallService.InstallService();
			// Handlers are attached before any install stage runs, so every progress step the
			// service raises reaches the bars.
			this.installService.UpdateArrived += new EventHandler(this.installService_UpdateArrived); 
			this.installService.RollbackArrived += new EventHandler(this.installService_RollbackArrived);
			this.installService.RollbackStarted += new EventHandler(this.installService_RollbackStarted);
		}

		private void SetCustomDisplayForm()
		{
			// Cached here because the labels, the tray text and the product-code checks in
			// StartInstaller and StartPMCProcess all read these fields.
			this.productCode = this.installService.Installer.ProductCode;
			this.productName = this.installService.Installer.ProductName; ;
			this.targetVersion = this.installService.Installer.TargetVersion;

			// 폼의 디스플레이 영역의 각종 속성을 셋팅한다.
			this.lbl_JobStatus.Text = Common.Msg.Caption_InstallerInitializing;
			this.lbl_UpdateName.Text = "アップデート:  v" + this.targetVersion;
			this.lbl_ProductName.Text = "製品名: " + this.productName;
			this.lbl_JobPercent.Text = "0%";
			this.lbl_TotalPercent.Text = "0%";

			// Without these handlers DisplaySetupLogicForm would have no FormShown to call and the
			// install would never start.
			this.FormShown += new EventHandler(SetupLogicForm_FormShown);
			this.FormHidden += new EventHandler(SetupLogicForm_FormHidden);
		}

		private void SetAnimationIcon()
		{
			// Six frames, matching the wrap at 6 in iconTimer_Tick; the done and failed icons
			// replace them when EndNotifyIcon stops the animation.
			this.IconList = new Icon[6];
			// 리소스에서 읽어 들여야 함
			System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
			this.IconList[0] = new Icon( assembly.GetManifestResourceStream( "Setup.Icon.inst_0.ico" ) );
			this.IconList[1] = new Icon( assembly.GetManifestResourceStream( "Setup.Icon.inst_1.ico" ) );
			this.IconList[2] = new Icon( assembly.GetManifestResourceStream( "Setup.Icon.inst_2.ico" ) );
			this.IconList[3] = new Icon( assembly.GetManifestResourceStream( "Setup.Icon.inst_3.ico" ) );
			this.IconList[4] = new Icon( assembly.GetManifestResourceStream( "Setup.Icon.inst_4.ico" ) );
			this.IconList[5] = new Icon( assembly.GetManifestResourceStream( "Setup.Icon.inst_5.ico" ) );
			this.icnInstallDone = new Icon( assembly.GetManifestResourceStream( "Setup.Icon.inst_Done.ico" ) );
			this.icnInstallFailed = new Icon( assembly.GetManifestResourceStream( "Setup.Icon.inst_Fail.ico" ) );
		}

		private void SetNotifyIcon()
		{
			// Shows the first frame until the timer starts cycling.
			this.nfi_Show.Icon = IconList[0] ;
			this.nfi_Show.Text = "対象製品: " + this.productName + Common.Msg.NextLine 
				+ "バージョン: " + this.targetVersion;
		}

		#endregion

		#region Dispose
		protected override void Dispose( bool disposing )
		{
			if ( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		#endregion

		#region Windows Form 디자이너에서 생성한 코드
		/// <summary>
		/// 디자이너 지원에 필요한 메서드입니다. 
		/// 이 메서드의 내용을 코드 편집기로 수정하지 마십시오.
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
			this.lbl_JobStatus.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.0F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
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
			this.lbl_TotalStatus.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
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
			this.lbl_UpdateName.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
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
			this.lbl_ProductName.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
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
		#endregion

		#region Main Entry Point
		[STAThread]
		static void Main() 
		{
			Application.EnableVisualStyles();
			Application.DoEvents();
			Application.Run( new SetupLogicForm() );
		}
		#endregion

		#region Form Event
		/// <summary>
		/// Runs after the constructor; a failed service start ends the application here without
		/// showing anything.
		/// </summary>
		private void SetupLogicForm_Load(object sender, EventArgs e)
		{
			if( this.installService.IsSuccess )
			{
				this.StartShowingForm();
			}
			else
			{
				// デフォルトはアプリケーション終了
				Application.Exit();
			}
		}

		#endregion


		#region Form Display
		private void StartShowingForm()
		{
			// The thread only calls Invoke, so the slide itself runs on the UI thread; it waits
			// until the Load handler has returned. IsBackground keeps this thread from holding the
			// process open.
			Thread thread = new Thread( new ThreadStart( DisplayForm ) );
			thread.IsBackground = true;
			thread.Start();

			// The tray icon and its animation start straight away, alongside the slide-in.
			this.ShowNotifyIcon();
		}

		private void DisplayForm()
		{
			DisplayDelegate delegatedObject = new DisplayDelegate( this.DisplaySetupLogicForm );
			this.Invoke( delegatedObject );
		}

		private void DisplaySetupLogicForm()
		{
			this.pnl_View.Visible = false;
			// Moves the form up 5 pixels per step; with a height of 249, i runs 0, 5, ... 245,
			// giving 50 positions and a final top at screenHeight - 245. The loop does not pump
			// messages, and the panel stays hidden until it ends.
			int i = 0;
			while( i < this.Size.Height )
			{
				this.Location = new Point( ( screenWidth - this.Size.Width), ( screenHeight - ( i ) ) );
				i += 5;
			}
			this.pnl_View.Visible = true;

			// Delegate BeginInvoke runs the handler on a thread-pool thread, so StartInstaller
			// runs off the UI thread and must reach controls through Invoke.
			this.FormShown.BeginInvoke( true, EventArgs.Empty, null, null );
		}

		/// <summary>
		/// Called once StartInstaller has shown the final result, whether the install succeeded or
		/// failed.
		/// </summary>
		public void StartClosingForm()
		{
			Thread thread = new Thread( new ThreadStart( this.HideForm ) );
			thread.IsBackground = true;
			thread.Start();
		}

		private void HideForm()
		{
			DisplayDelegate delegatedObject = new DisplayDelegate( this.HideSetupLogicForm );
			this.Invoke( delegatedObject );
		}

		private void HideSetupLogicForm()
		{
			this.pnl_View.Visible = false;
			int i = 0;
			while( i < this.Size.Height )
			{
				// Mirror of the slide-in: the top starts at screenHeight - Height and moves down 5
				// pixels per step until the form is below the working area.
				this.Location = new Point( ( screenWidth - this.Size.Width ), ( screenHeight - this.Size.Height + i ) );
				i += 5;
			}
			this.pnl_View.Visible = true;

			// FormHidden hides the tray icon, may restart the product, and exits the application;
			// it is posted to the UI thread and runs once the slide-out has returned.
			this.BeginInvoke( this.FormHidden, false, EventArgs.Empty );
		}
		#endregion

		#region Click Event
		/// <summary>
		/// Only hides the window; the install keeps running and a double-click on the tray icon
		/// brings it back.
		/// </summary>
		private void pbx_Hide_Click(object sender, System.EventArgs e)
		{
			this.Hide();
		}

		private void nfi_Show_DoubleClick(object sender, System.EventArgs e)
		{
			// Setting TopMost to true and then false brings the form to the front without leaving
			// it above other windows.
			this.Show();
			this.TopMost = true;
			this.TopMost = false;
		}
		#endregion

		#region NotifyIcon Display
		private void ShowNotifyIcon()
		{
			// The timer ticks every 200 ms, advancing one animation frame per tick.
			this.iconTimer.Start();
			this.nfi_Show.Visible = true;
		}

		private void EndNotifyIcon( Icon icon )
		{
			// Stops the animation and leaves the final icon in the tray; it stays visible until
			// HideNotifyIcon.
			this.iconTimer.Stop();
			this.nfi_Show.Icon = icon;
		}

		private void HideNotifyIcon()
		{
			this.iconTimer.Stop();
			this.nfi_Show.Visible = false;
		}
		#endregion

		#region Set and Update ProgressBar of Job
		private delegate void StatusDelegate( int MaximumValue, string Caption );
		/// <summary>
		/// Called from the install thread; Invoke blocks that thread until the UI has applied the
		/// new stage. It also enables the close button, which stays disabled from design time until
		/// the first stage starts.
		/// </summary>
		public void SetJobStatus( int MaximumValue, string Caption )
		{
			if( this.InvokeRequired )
			{
				StatusDelegate temp = new StatusDelegate( SetJobStatus );
				this.Invoke( temp, new object[] { MaximumValue, Caption } );
				return;
			}
			this.pgb_JobPercent.Value = 0;
			this.pgb_JobPercent.Maximum = MaximumValue;

			// A stage with zero steps is shown as a full bar: Maximum and Value both become 1.
			if( MaximumValue == 0 )
			{
				this.pgb_JobPercent.Maximum = 1;
				this.pgb_JobPercent.Value = 1;
			}
			this.lbl_JobStatus.Text = Caption;
			this.pbx_Hide.Enabled = true;
		}

		public void SetRollbackStatus( int StoppedPoint, string Caption )
		{
			if( this.InvokeRequired )
			{
				StatusDelegate temp = new StatusDelegate( SetRollbackStatus );
				this.Invoke( temp, new object[] { StoppedPoint, Caption } );
				return;
			}
			// Records the step where rollback began; later RollbackArrived values only lower the
			// bar below this point.
			this.rollbackStartedAt = StoppedPoint;
			this.lbl_JobStatus.Text = Caption;
		}

		private delegate void ValueDelegate( int Value );
		private void UpdateJobStatus( int Value )
		{
			if( this.InvokeRequired )
			{
				ValueDelegate temp = new ValueDelegate( UpdateJobStatus );
				this.Invoke( temp, new object[] { Value } );
				return;
			}
			this.pgb_JobPercent.Value = Value;

			// パーセンテージを更新する
			this.lbl_JobPercent.Text = this.CalculatePercentage(this.pgb_JobPercent.Maximum, Value) +　"%";
		}

		private void DecreaseJobStatus( int Value )
		{
			if( this.InvokeRequired )
			{
				ValueDelegate temp = new ValueDelegate( DecreaseJobStatus );
				this.Invoke( temp, new object[] { Value } );
				return;
			}

			// Example: with rollback started at 20, a value of 20 leaves the bar unchanged and 19
			// moves it back.
			if( Value < this.rollbackStartedAt )
			{
				this.pgb_JobPercent.Value = Value;

				// パーセンテージを更新する
				this.lbl_JobPercent.Text = this.CalculatePercentage(this.pgb_JobPercent.Maximum, Value) +　"%";
			}
		}

		
		private delegate void CaptionDelegate( string Caption );
		private void EndJobStatus( string Caption )
		{
			if( this.InvokeRequired )
			{
				CaptionDelegate temp = new CaptionDelegate( EndJobStatus );
				this.Invoke( temp, new object[] { Caption } );
				return;
			}
			// Disabling the close button keeps the result from being hidden by the user during the
			// pause below.
			this.pbx_Hide.Enabled = false;

			// 果過のプロセスを強制的に表示
			this.Show();

			this.lbl_JobStatus.Text = Caption;

			// Runs on the UI thread, so the window is blocked for one second while the install
			// thread waits in Invoke; the slide-out starts only afterwards.
			Thread.Sleep(1000);
		}
		#endregion

		#region Utils
		private int CalculatePercentage( int MaxValue, int Value )
		{
			// Divides as doubles, then truncates: 3 of 7 gives 42. SetJobStatus never leaves
			// Maximum at zero, so MaxValue is at least 1 here.
			return (int)(( (double)Value / (double)MaxValue ) * 100);
		}
		#endregion

		#region Set and Update ProgressBar of Total
		private void UpdateTotalStatus( int Value )
		{
			if( this.InvokeRequired )
			{
				ValueDelegate temp = new ValueDelegate( UpdateTotalStatus );
				this.Invoke( temp, new object[] { Value } );
				return;
			}
			// Value is used directly as a percentage; the total bar keeps the ProgressBar default
			// Maximum of 100.
			this.pgb_TotalPercent.Value = Value;
			this.lbl_TotalPercent.Text = Value + "%";
		}
		#endregion

		#region Setup Process
		/// <summary>
		/// Stages run in a fixed order; a failure stops all later stages, and the total bar moves
		/// through 10, 30, 50, 70, 80 and 100.
		/// </summary>
		private void StartInstaller()
		{
			if( this.installService.IsSuccess )
			{
				// Passes this process's id to the remote service before any stage runs.
				Remoting.ServiceFactory.GetInstance().GetRemoteService().ActivateProcess( Process.GetCurrentProcess().Id );
			}

			if( this.installService.IsSuccess )
			{
				this.SetJobStatus( this.installService.JobInstallCount, Common.Msg.Caption_InstallerInitializing );
				
				this.installService.RemoveAllTempFolder();
				
				this.installService.MoveOldVersionFiles();

				// The Windows service is stopped only for this TargetType and InstallerType pair
				// and restarted under the same condition after the registry stage.
				if( this.installService.Installer.TargetType == 1 &&
					this.installService.Installer.InstallerType == 0 )
				{
					this.installService.StopWindowsService();
				}

				if( this.productCode == "PMC" )
				{
					// StopPMCProcess reports its own failures in a message box and leaves
					// installService.IsSuccess as it is, so the install continues.
					this.StopPMCProcess();
				}

				if( this.installService.IsSuccess )
				{
					this.UpdateTotalStatus( 10 );
				}
			}

			if( this.installService.IsSuccess )
			{
				this.SetJobStatus( this.installService.JobLocalDBCount, Common.Msg.Caption_LocalDBUpdating );
				this.installService.InstallLocalDatabase();
			
				if( this.installService.IsSuccess )
				{
					this.UpdateTotalStatus( 30 );
				}
			}

			if( this.installService.IsSuccess )
			{
				this.SetJobStatus( this.installService.JobInstallCount, Common.Msg.Caption_Installing );
				this.installService.Install();
				if( this.installService.IsSuccess )
				{
					this.UpdateTotalStatus( 50 );
				}
			}

			if( this.installService.IsSuccess )
			{
				this.SetJobStatus( this.installService.JobRegistryCount, Common.Msg.Caption_RegistryUpdating );
				this.installService.InstallRegistry();
				if( this.installService.IsSuccess )
				{
					this.UpdateTotalStatus( 70 );
				}
			}

			if( this.installService.IsSuccess )
			{
				this.SetJobStatus( 1, Common.Msg.Caption_DeletingTempFolder );

				if( this.installService.Installer.TargetType == 1 &&
					this.installService.Installer.InstallerType == 0 )
				{					
					this.installService.StartWindowsService();
				}

				this.installService.RemoveTempDirectory();
				if( this.installService.IsSuccess )
				{
					this.UpdateTotalStatus( 80 );
				}
			}

			if( this.installService.IsSuccess ) 		
			{
				this.SetJobStatus( this.installService.JobAutoRunCount, Common.Msg.Caption_AutoRunning );
				this.installService.AutoRun();
				if( this.installService.IsSuccess )
				{
					this.UpdateTotalStatus( 100 );
				}
			}

			if( this.installService.IsSuccess )
			{
				// Success is logged under the installer's registry root through the remote service
				// before the done icon and caption are shown.
				Remoting.ServiceFactory.GetInstance().GetRemoteService().SetInstallerLog(this.installService.Installer.RegistryRoot, InstallErrorCode.INSTALL_SUCCESS, string.Empty, string.Empty, true );
				this.EndNotifyIcon( this.icnInstallDone );
				this.EndJobStatus( Common.Msg.Caption_UpdateComplete );
			}
			else
			{
				// This code runs on the thread-pool thread, so the total bar is reset through
				// Invoke on the UI thread.
				this.Invoke( new MethodInvoker( delegate
				{
					this.pgb_TotalPercent.Value = 0;
					this.lbl_TotalPercent.Text = "0%";
				} ) );
				this.EndNotifyIcon( this.icnInstallFailed );
				this.EndJobStatus( Common.Msg.Caption_UpdateCancelled );
			}
			// Reached on both success and failure, so the form always slides out and the
			// application exits.
			this.StartClosingForm();
		}
		#endregion

		#region Display Event Handler
		private void SetupLogicForm_FormShown(object sender, System.EventArgs e)
		{
			// Form이 다 뜨면 Update를 시작한다.
			// Form이 다 뜨기 전엔 별 차이가 없지만..한 싸이클 어긋나면서 화면 갱신을 못한다.
			this.StartInstaller();
		}

		private void SetupLogicForm_FormHidden(object sender, System.EventArgs e)
		{
			// Runs on the UI thread, posted by HideSetupLogicForm, after the slide-out has
			// finished.
			this.HideNotifyIcon();

			// The product is restarted only for the client product (TargetType UI).
			if( this.installService.Installer.TargetType == InstallTargetType.UI ) 
			{
				this.StartPMCProcess();
			}

			// Errors from TerminateProcess are ignored so that Application.Exit is still reached.
			try
			{
				Remoting.ServiceFactory.GetInstance().GetRemoteService().TerminateProcess();
			}
			catch 
			{ 
			}
			Application.Exit();
		}
		#endregion

		#region PMC Process
		private void StartPMCProcess()
		{
			if( this.productCode == "PMC" )
			{
				try
				{
					// If the service does not start, the user is told and the executable is not
					// launched.
					int iRetVal = Remoting.ServiceFactory.GetInstance().GetRemoteService().StartService( pmcWinServiceName );
					if( iRetVal != InstallErrorCode.INSTALL_SUCCESS )
					{
						MessageBox.Show( Common.Msg.Message_Install_ErrorOnPMCWinServiceStart, Common.Msg.Caption_Error, MessageBoxButtons.OK, MessageBoxIcon.Error );
						return;
					}
					string pmcExePath = Remoting.ServiceFactory.GetInstance().GetRemoteService().GetPMCProcessPath( subKeyPath );

					// The executable is launched only when a non-empty path exists on disk, with
					// its own folder as the working directory.
					if( pmcExePath != "" && File.Exists( pmcExePath ) == true )
					{
						ProcessStartInfo info = new ProcessStartInfo();
						info.FileName = pmcExePath;
						info.WorkingDirectory = Path.GetDirectoryName( pmcExePath );
						Process.Start( info );
					}
				}
				catch( Exception )
				{
					// Any exception from the remote calls or Process.Start is shown as the
					// no-remote message.
					MessageBox.Show( Common.Msg.Message_Install_NoRemote, Common.Msg.Caption_Error, MessageBoxButtons.OK, MessageBoxIcon.Error );
				}
			} 
		}

		private void StopPMCProcess()
		{
			try
			{
				int iRetVal = Remoting.ServiceFactory.GetInstance().GetRemoteService().StopService( pmcWinServiceName );
				if( iRetVal != InstallErrorCode.INSTALL_SUCCESS )
				{
					MessageBox.Show( Common.Msg.Message_Install_ErrorOnPMCWinServiceStop, Common.Msg.Caption_Error, MessageBoxButtons.OK, MessageBoxIcon.Error );
					return;
				}
			} 
			catch( Exception )
			{
				MessageBox.Show( Common.Msg.Message_Install_NoRemote, Common.Msg.Caption_Error, MessageBoxButtons.OK, MessageBoxIcon.Error );
			}
		}
		#endregion

		#region FileBackupEventHandler
		private void installService_UpdateArrived(object sender, System.EventArgs e)
		{
			// The service passes the current step as the sender, boxed as an int, rather than in
			// the event args.
			this.UpdateJobStatus( (int)sender );
		}

		private void installService_RollbackArrived(object sender, System.EventArgs e)
		{
			this.DecreaseJobStatus( (int)sender );
		}

		private void installService_RollbackStarted(object sender, System.EventArgs e)
		{
			this.SetRollbackStatus( (int)sender, Common.Msg.Caption_Rollbacking );
		}
		#endregion

		#region Animation Handler
		private void iconTimer_Tick(object sender, System.EventArgs e)
		{
			// The wrap happens before indexing, so only frames 0 to 5 are used.
			if( this.iconCounter == 6 )
			{
				this.iconCounter = 0;
			}
			this.nfi_Show.Icon = this.IconList[ this.iconCounter ];
			this.iconCounter++;
		}
		#endregion
	}
}
