/*
 * Keeps each running copy of one chosen program pinned to its own processor core and can sit
 * minimized in the notification area. The program name comes from the ProcessesForm dialog. Keep
 * It pins the copies at once and starts a timer that pins them again at the interval picked in the
 * combo box. On closing, the name and the combo index are written to a configuration file. On the
 * next start they are read back, and pinning resumes without user action.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Management;
using System.IO;
using System.Diagnostics;

namespace KeepAffinity.NET
{
	/// <summary>
	/// Summary description for MainForm.
	/// </summary>
	public class MainForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Button btnSetProcess;
		private System.Windows.Forms.Button btnKeepIt;
		private System.Windows.Forms.ComboBox cbCheckEvery;
		private System.Windows.Forms.LinkLabel lnkMail;
		private System.Windows.Forms.LinkLabel lnkWeb;
		private System.Windows.Forms.Label labProcess;
		private System.Windows.Forms.NotifyIcon notIcon;
		private System.Windows.Forms.Timer timerMain;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;

		/// <summary>
		/// Last normal position and the first activated size, used by RestoreForm when the window
		/// comes back from minimized.
		/// </summary>
		private Point	m_DesktopLocation;
		private Size	m_Size;
		/// <summary>
		/// True until the first activation has stored position and size. Until then, MainForm_Move
		/// records nothing.
		/// </summary>
		private bool	m_b1st = true;

		public MainForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(MainForm));
			this.btnSetProcess = new System.Windows.Forms.Button();
			this.btnKeepIt = new System.Windows.Forms.Button();
			this.cbCheckEvery = new System.Windows.Forms.ComboBox();
			this.label2 = new System.Windows.Forms.Label();
			this.lnkMail = new System.Windows.Forms.LinkLabel();
			this.lnkWeb = new System.Windows.Forms.LinkLabel();
			this.labProcess = new System.Windows.Forms.Label();
			this.notIcon = new System.Windows.Forms.NotifyIcon(this.components);
			this.timerMain = new System.Windows.Forms.Timer(this.components);
			this.SuspendLayout();
			// 
			// btnSetProcess
			// 
			this.btnSetProcess.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.btnSetProcess.Location = new System.Drawing.Point(8, 8);
			this.btnSetProcess.Name = "btnSetProcess";
			this.btnSetProcess.Size = new System.Drawing.Size(152, 24);
			this.btnSetProcess.TabIndex = 0;
			this.btnSetProcess.Text = "Set Process name";
			this.btnSetProcess.Click += new System.EventHandler(this.btnSetProcess_Click);
			// 
			// btnKeepIt
			// 
			this.btnKeepIt.Enabled = false;
			this.btnKeepIt.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.btnKeepIt.Location = new System.Drawing.Point(168, 8);
			this.btnKeepIt.Name = "btnKeepIt";
			this.btnKeepIt.Size = new System.Drawing.Size(152, 24);
			this.btnKeepIt.TabIndex = 1;
			this.btnKeepIt.Text = "Keep It";
			this.btnKeepIt.Click += new System.EventHandler(this.btnKeepIt_Click);
			// 
			// cbCheckEvery
			// 
			this.cbCheckEvery.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbCheckEvery.Enabled = false;
			this.cbCheckEvery.Items.AddRange(new object[] {
															  "1 minute",
															  "2 minutes",
															  "3 minutes",
															  "4 minutes",
															  "5 minutes",
															  "10 minutes",
															  "15 minutes",
															  "20 minutes",
															  "25 minutes",
															  "30 minutes",
															  "45 minutes",
															  "1 hour",
															  "1 hour 15 minutes",
															  "1 hour 30 minutes"});
			this.cbCheckEvery.Location = new System.Drawing.Point(8, 80);
			this.cbCheckEvery.Name = "cbCheckEvery";
			this.cbCheckEvery.Size = new System.Drawing.Size(152, 21);
			this.cbCheckEvery.TabIndex = 3;
			this.cbCheckEvery.SelectedIndexChanged += new System.EventHandler(this.cbCheckEvery_SelectedIndexChanged);
			// 
			// label2
			// 
			this.label2.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.label2.Location = new System.Drawing.Point(8, 64);
			this.label2.Name = "label2";
			this.label2.RightToLeft = System.Windows.Forms.RightToLeft.No;
			this.label2.Size = new System.Drawing.Size(312, 16);
			this.label2.TabIndex = 4;
			this.label2.Text = "Check every:";
			// 
			// lnkMail
			// 
			this.lnkMail.Location = new System.Drawing.Point(168, 112);
			this.lnkMail.Name = "lnkMail";
			this.lnkMail.Size = new System.Drawing.Size(96, 16);
			this.lnkMail.TabIndex = 5;
			this.lnkMail.TabStop = true;
			this.lnkMail.Text = "keep@a.example";
			this.lnkMail.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkMail_LinkClicked);
			// 
			// lnkWeb
			// 
			this.lnkWeb.Location = new System.Drawing.Point(8, 112);
			this.lnkWeb.Name = "lnkWeb";
			this.lnkWeb.Size = new System.Drawing.Size(112, 16);
			this.lnkWeb.TabIndex = 4;
			this.lnkWeb.TabStop = true;
			this.lnkWeb.Text = "http://a.example/keep";
			this.lnkWeb.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkWeb_LinkClicked);
			// 
			// labProcess
			// 
			this.labProcess.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.labProcess.Location = new System.Drawing.Point(8, 40);
			this.labProcess.Name = "labProcess";
			this.labProcess.Size = new System.Drawing.Size(312, 16);
			this.labProcess.TabIndex = 9;
			// 
			// notIcon
			// 
			this.notIcon.Icon = ((System.Drawing.Icon)(resources.GetObject("notIcon.Icon")));
			this.notIcon.Text = "Keep Affinity .NET";
			this.notIcon.Visible = true;
			this.notIcon.DoubleClick += new System.EventHandler(this.MainForm_DoubleClick);
			this.notIcon.Click += new System.EventHandler(this.MainForm_DoubleClick);
			// 
			// timerMain
			// 
			this.timerMain.Tick += new System.EventHandler(this.timerMain_Tick);
			// 
			// MainForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(330, 136);
			this.Controls.Add(this.labProcess);
			this.Controls.Add(this.lnkWeb);
			this.Controls.Add(this.lnkMail);
			this.Controls.Add(this.cbCheckEvery);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.btnKeepIt);
			this.Controls.Add(this.btnSetProcess);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.Name = "MainForm";
			this.Text = "Keep Affinity .NET";
			this.Resize += new System.EventHandler(this.MainForm_Resize);
			this.Closing += new System.ComponentModel.CancelEventHandler(this.MainForm_Closing);
			this.Load += new System.EventHandler(this.MainForm_Load);
			this.DoubleClick += new System.EventHandler(this.MainForm_DoubleClick);
			this.Move += new System.EventHandler(this.MainForm_Move);
			this.Activated += new System.EventHandler(this.MainForm_Activated);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			Application.Run(new MainForm());
		}

		private void MainForm_Load(object sender, System.EventArgs e)
		{
			// Each link spans the label text from its start. Its LinkData is the target that the
			// click handlers hand to Process.Start.
			lnkMail.Links.Add(0, 14, "mailto:keep@a.example");
			lnkWeb.Links.Add(0, 21, "http://a.example/keep");
			this.Text += " " + Application.ProductVersion;
			// Setting the index raises SelectedIndexChanged, which sets the timer interval to 5
			// minutes before any saved value replaces it.
			cbCheckEvery.SelectedIndex = 4;
			//
			// Read configuration
			//
			try 
			{
				// The relative name is resolved against the current directory, so the file is read
				// from wherever the program is started.
				StreamReader fs = File.OpenText ("KeepAffinity.NET.cfg");
				labProcess.Text			= fs.ReadLine();
				// The second line holds the combo index as saved on closing; an unreadable number
				// lands in the catch below, after the file is closed, and the timer stays off.
				string sIndex = fs.ReadLine();
				fs.Close();
				// Reads back what MainForm_Closing wrote: the process name on the first line and
				// the combo index on the second.
				cbCheckEvery.SelectedIndex = Convert.ToInt32 (sIndex);
				// A failure here also reaches the general catch, and the timer stays off.
				SetProcAffinity (labProcess.Text);
				timerMain.Enabled = true;
			} 
			catch (FileNotFoundException)
			{
				// First start: nothing saved yet.
			}
			catch 
			{
				MessageBox.Show ("Error reading configuration file. If problem persists remove KeepAffinity.NET.cfg file.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		private void lnkWeb_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			lnkWeb.Links[lnkWeb.Links.IndexOf(e.Link)].Visited = true;
			Process.Start (e.Link.LinkData.ToString());
		}

		private void lnkMail_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			lnkMail.Links[lnkMail.Links.IndexOf(e.Link)].Visited = true;
			Process.Start (e.Link.LinkData.ToString());
		}

		private void btnSetProcess_Click(object sender, System.EventArgs e)
		{
			// Once a new process is taken, the timer stays off until Keep It is pressed again, so
			// it is never pinned with the old settings; with none taken, pinning goes on as before.
			bool bTimerWasOn = timerMain.Enabled;
			timerMain.Enabled = false;
			ProcessesForm pf = new ProcessesForm();
			// OK with no row selected also gives a null Process, which is treated like Cancel.
			if (pf.ShowDialog() == DialogResult.OK && pf.Process != null)
			{
				btnKeepIt.Enabled = true;
				cbCheckEvery.Enabled = true;
				labProcess.Text = pf.Process;
			}
			else
				timerMain.Enabled = bTimerWasOn;
			pf.Dispose();
		}

		private void btnKeepIt_Click(object sender, System.EventArgs e)
		{
			try
			{
				// The controls stay locked while pinning runs. Only a new Set Process choice
				// enables them again.
				cbCheckEvery.Enabled = false;
				btnKeepIt.Enabled = false;
				SetProcAffinity (labProcess.Text);
				// Pinning happens once right away, then again on each tick at the interval
				// GetTimeInMilliseconds gave.
				timerMain.Enabled = true;
			}
			catch
			{
				MessageBox.Show ("Error setting processor affinity", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		/// <summary>
		/// Maps the combo index to a timer interval. For example, index 12 gives 1000 * 60 * 75 =
		/// 4,500,000 ms. The largest value, 5,400,000, fits an int.
		/// </summary>
		int GetTimeInMilliseconds()
		{
			switch (cbCheckEvery.SelectedIndex)
			{
				case 0: //1 Minute
					return 1000 * 60;
				case 1: //2 Minutes
					return 1000 * 60 * 2;
				case 2: //3 Minutes
					return 1000 * 60 * 3;
				case 3: //4 Minutes
					return 1000 * 60 * 4;
				case 4: //5 Minutes
					return 1000 * 60 * 5;
				case 5: //10 Minutes
					return 1000 * 60 * 10;
				case 6: //15 Minutes
					return 1000 * 60 * 15;
				case 7: //20 Minutes
					return 1000 * 60 * 20;
				case 8: //25 Minutes
					return 1000 * 60 * 25;
				case 9: //30 Minutes
					return 1000 * 60 * 30;
				case 10: //45 Minutes
					return 1000 * 60 * 45;
				case 11: //1 Hour
					return 1000 * 60 * 60;
				case 12: //1 Hour 15 Minutes
					return 1000 * 60 * 75;
				case 13: //1 Hour 30 Minutes
					return 1000 * 60 * 90;
				// Indexes outside the list fall back to 10 minutes, e.g. a saved -1 (none selected).
				default: //10 Minutes
					return 1000 * 60 * 10;
			}
		}

		private void MainForm_Resize(object sender, System.EventArgs e)
		{
			// A minimized window leaves the taskbar. The tray icon's click and double-click then
			// call RestoreForm to bring it back.
			if( this.WindowState == FormWindowState.Minimized )
			{
				ShowInTaskbar = false;
			}
			if( this.WindowState == FormWindowState.Normal )
			{
				ShowInTaskbar = true;
			}
		}

		private void MainForm_Move(object sender, System.EventArgs e)
		{
			if (!m_b1st)
			{
				// Positions with X at or below -32000 are not kept, so RestoreForm never puts the
				// window back there.
				if (this.DesktopLocation.X > -32000)
				{
					m_DesktopLocation = this.DesktopLocation;
				}
			}
		}

		private void RestoreForm()
		{
			if (this.WindowState == System.Windows.Forms.FormWindowState.Normal)
				return;
			// Restores position and size before the state so the window reappears where it last
			// sat normally.
			if (this.WindowState == System.Windows.Forms.FormWindowState.Minimized)
			{
				ShowInTaskbar=true;
				this.DesktopLocation = m_DesktopLocation;
				this.Size = m_Size;
				this.WindowState = System.Windows.Forms.FormWindowState.Normal;
			}
		}

		private void MainForm_DoubleClick(object sender, System.EventArgs e)
		{
			RestoreForm();
		}

		private void MainForm_Activated(object sender, System.EventArgs e)
		{
			bool bFirst = m_b1st;
			if (m_b1st)
			{
				m_DesktopLocation = this.DesktopLocation;
				m_Size = this.Size;
				m_b1st = false;
			}

			string cmdLine = System.Environment.CommandLine;
			// The switch counts only after position 0, and only on the first activation. Later
			// activations never minimize the window again.
			if (cmdLine.IndexOf( "-min" ) > 0 && bFirst == true )
				this.WindowState = FormWindowState.Minimized;	//Start minimized to tray
		}

		private void MainForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			try 
			{
				// CreateText overwrites any earlier file. The line order must match what
				// MainForm_Load reads.
				StreamWriter fs = File.CreateText ("KeepAffinity.NET.cfg");
				fs.WriteLine (labProcess.Text);
				fs.WriteLine (cbCheckEvery.SelectedIndex.ToString());
				fs.Close();
			} 
			catch 
			{
				MessageBox.Show ("Error writting configuration file", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		private void SetProcAffinity (string sProcName)
		{
			int nLastDot = sProcName.LastIndexOf (".");

			// Strips the text from the last dot on, so "notepad.exe" becomes "notepad" as
			// GetProcessesByName expects. A name without a dot is taken as it is.
			if (nLastDot >= 0)
				sProcName = sProcName.Remove (nLastDot, sProcName.Length - nLastDot);
			
			// Yields an empty array when no copy is running, and then nothing is changed.
			Process[] processes = Process.GetProcessesByName (sProcName);
			int processorCounter = 0;
			// Each running copy gets its own single-core mask in enumeration order: first copy 1
			// (core 0), second 2 (core 1), third 4 (core 2); with more copies than cores, the
			// count starts again at core 0. The order is whatever the system returns, so copies
			// can swap cores between runs.
			foreach (Process process in processes)
			{
				// The affinity is written only when the current mask differs from the wanted one.
				if (process.ProcessorAffinity.ToInt32() != (int)(System.Math.Pow (2, processorCounter)))
					process.ProcessorAffinity = (IntPtr)(long)(System.Math.Pow (2, processorCounter));
				processorCounter = (processorCounter + 1) % Environment.ProcessorCount;
				// Each Process object is released after its mask is checked or set.
				process.Dispose();
			}
		}

		private void timerMain_Tick(object sender, System.EventArgs e)
		{
			try
			{
				SetProcAffinity (labProcess.Text);
			}
			catch
			{
				// A copy that exits meanwhile or can't be opened ends only this round; the next tick
				// pins again.
			}
		}

		private void cbCheckEvery_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			// Runs for the user's choice and for the index set in MainForm_Load, so the interval
			// always follows the combo.
			timerMain.Interval = GetTimeInMilliseconds();
		}
	}
}
