/*
 * Shows a modal list of running processes with their owners, read through the WMI Win32_Process
 * class. After the dialog closes, the chosen row's name and id are available through Process and
 * ProcessId. The OK button or a double-click stores the selection, and Cancel clears it. If OK is
 * pressed with no row selected, the index error is swallowed, and Process stays null.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Management;

namespace KeepAffinity.NET
{
	/// <summary>
	/// Summary description for ProcessesForm.
	/// </summary>
	public class ProcessesForm : System.Windows.Forms.Form
	{
		#region Private variables

		private System.Windows.Forms.Button btnOK;
		private System.Windows.Forms.Button btnCancel;
		private System.Windows.Forms.ColumnHeader clmHdrProcess;
		private System.Windows.Forms.ColumnHeader clmHdrOwner;
		private System.Windows.Forms.ListView lvProcesses;

		/// <summary>
		/// Null means nothing was chosen. Callers test Process for null as well as the dialog
		/// result.
		/// </summary>
		private string m_sProcess	 = null;
		private int    m_nProcessId = -1;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		#endregion

		public ProcessesForm()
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
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(ProcessesForm));
			this.btnOK = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.lvProcesses = new System.Windows.Forms.ListView();
			this.clmHdrProcess = new System.Windows.Forms.ColumnHeader();
			this.clmHdrOwner = new System.Windows.Forms.ColumnHeader();
			this.SuspendLayout();
			// 
			// btnOK
			// 
			this.btnOK.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
			this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btnOK.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.btnOK.Location = new System.Drawing.Point(8, 232);
			this.btnOK.Name = "btnOK";
			this.btnOK.Size = new System.Drawing.Size(112, 24);
			this.btnOK.TabIndex = 1;
			this.btnOK.Text = "OK";
			this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
			// 
			// btnCancel
			// 
			this.btnCancel.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.btnCancel.Location = new System.Drawing.Point(132, 232);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(112, 24);
			this.btnCancel.TabIndex = 2;
			this.btnCancel.Text = "Cancel";
			this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
			// 
			// lvProcesses
			// 
			this.lvProcesses.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
			this.lvProcesses.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																						  this.clmHdrProcess,
																						  this.clmHdrOwner});
			this.lvProcesses.FullRowSelect = true;
			this.lvProcesses.Location = new System.Drawing.Point(8, 8);
			this.lvProcesses.Name = "lvProcesses";
			this.lvProcesses.Size = new System.Drawing.Size(240, 216);
			this.lvProcesses.Sorting = System.Windows.Forms.SortOrder.Ascending;
			this.lvProcesses.TabIndex = 3;
			this.lvProcesses.View = System.Windows.Forms.View.Details;
			this.lvProcesses.DoubleClick += new System.EventHandler(this.lvProcesses_DoubleClick);
			// 
			// clmHdrProcess
			// 
			this.clmHdrProcess.Text = "Process";
			this.clmHdrProcess.Width = 108;
			// 
			// clmHdrOwner
			// 
			this.clmHdrOwner.Text = "Owner";
			this.clmHdrOwner.Width = 108;
			// 
			// ProcessesForm
			// 
			this.AcceptButton = this.btnOK;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(256, 270);
			this.Controls.Add(this.lvProcesses);
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.btnOK);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "ProcessesForm";
			this.ShowInTaskbar = false;
			this.Text = "Processes";
			this.Load += new System.EventHandler(this.ProcessesForm_Load);
			this.ResumeLayout(false);

		}
		#endregion

		private void ProcessesForm_Load(object sender, System.EventArgs e)
		{
			this.Cursor = System.Windows.Forms.Cursors.WaitCursor;
			// The list is filled between BeginUpdate and EndUpdate. Both EndUpdate and the cursor
			// reset sit after the catch, so they run even when the query fails.
			lvProcesses.BeginUpdate();
			lvProcesses.Items.Clear();
			try
			{
				ConnectionOptions options = new ConnectionOptions();
				ManagementScope scope = new ManagementScope(@"\\localhost", options);
				ObjectQuery query = new ObjectQuery("select * from Win32_Process");
				ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);
				ManagementObjectCollection collection = searcher.Get();
				searcher = new ManagementObjectSearcher(scope, query);
				collection = searcher.Get();

				foreach (ManagementObject process in collection)
				{
					ListViewItem lviProcess = new ListViewItem (process ["Name"].ToString(), 0);
					// The row keeps the WMI process id so the OK and double-click handlers can
					// read it back with Convert.ToInt32.
					lviProcess.Tag = process ["ProcessId"];
					string[] owner = new string [2];
					// GetOwner fills the array with the user name and the domain. Only the user
					// name is shown.
					process.InvokeMethod("GetOwner", owner);
					lviProcess.SubItems.Add (owner [0]);
					lvProcesses.Items.Add (lviProcess);
				}
			}
			catch
			{
				MessageBox.Show ("Error reading the list of processes", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			lvProcesses.EndUpdate();
			this.Cursor = System.Windows.Forms.Cursors.Arrow;
		}

		private void btnOK_Click(object sender, System.EventArgs e)
		{
			try
			{
				// With no selected row, indexing throws, and the empty catch leaves the fields as
				// they were. The button's DialogResult still closes the dialog with OK.
				m_sProcess   = lvProcesses.SelectedItems[0].Text;
				m_nProcessId = Convert.ToInt32(lvProcesses.SelectedItems[0].Tag);
			}
			catch
			{}
		}

		private void btnCancel_Click(object sender, System.EventArgs e)
		{
			m_sProcess   = null;
			m_nProcessId = -1;
		}

		#region Public properties

		public string Process
		{
			get { return m_sProcess; }
		}

		public int ProcessId
		{
			get { return m_nProcessId; }
		}

		#endregion

		private void lvProcesses_DoubleClick(object sender, System.EventArgs e)
		{
			try
			{
				m_sProcess   = lvProcesses.SelectedItems[0].Text;
				m_nProcessId = Convert.ToInt32(lvProcesses.SelectedItems[0].Tag);

				// Setting DialogResult makes ShowDialog in the caller return OK, as the OK button
				// does.
				this.DialogResult = DialogResult.OK;
				this.Close();
			}
			catch
			{}
		}
	}
}
