using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// The forms share the working folder and the one UI thread: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KeepAffinity.NET.Tests
{
	// Each test runs in a temporary working folder, where the main form reads and writes its
	// KeepAffinity.NET.cfg.
	public class MainFormTests : IDisposable
	{
		private readonly string m_OldDirectory = Environment.CurrentDirectory;
		private readonly string m_Folder = Path.Combine(Path.GetTempPath(), "keepaffinity-" + Guid.NewGuid().ToString("N"));
		private MainForm m_Form;
		private Process m_Spin;
		private ListViewItem[] m_Listed;

		public MainFormTests()
		{
			Directory.CreateDirectory(m_Folder);
			Environment.CurrentDirectory = m_Folder;
		}

		public void Dispose()
		{
			if (m_Form != null && !m_Form.IsDisposed)
				m_Form.Close();
			if (m_Spin != null)
				m_Spin.Kill();
			Environment.CurrentDirectory = m_OldDirectory;
			Directory.Delete(m_Folder, true);
		}

		private void ShowWithConfig(string config)
		{
			File.WriteAllText("KeepAffinity.NET.cfg", config);
			m_Form = new MainForm();
			m_Form.Show();
		}

		// A running process named spin.exe: a copy of /bin/sleep.
		private Process StartSpin()
		{
			string spin = Path.Combine(m_Folder, "spin.exe");
			File.Copy("/bin/sleep", spin);
			m_Spin = Process.Start(new ProcessStartInfo(spin, "60") { UseShellExecute = false });
			return m_Spin;
		}

		private Control Get(string name)
		{
			return m_Form.Controls[name];
		}

		private Timer TimerMain
		{
			get { return (Timer)typeof(MainForm).GetField("timerMain", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(m_Form); }
		}

		[Fact]
		public void Settings_AreReadOnStartAndWrittenBackOnClose()
		{
			ShowWithConfig("no.such.app.exe\n11\n");

			Assert.Equal("no.such.app.exe", Get("labProcess").Text);
			Assert.Equal("1 hour", ((ComboBox)Get("cbCheckEvery")).SelectedItem);
			Assert.True(TimerMain.Enabled);
			Assert.Equal(60 * 60 * 1000, TimerMain.Interval);

			Get("labProcess").Text = "other.exe";
			m_Form.Close();
			Assert.Equal("other.exe\n11\n", File.ReadAllText("KeepAffinity.NET.cfg"));
		}

		// Opens the Processes dialog through "Set Process name"; while it is up, a timer selects
		// the item that fits (if any), keeps the listed items in m_Listed and presses the named
		// button. Returns the dialog.
		private ProcessesForm ChooseInDialog(Func<ListViewItem, bool> select, string button)
		{
			ProcessesForm dialog = null;
			Timer helper = new Timer { Interval = 100 };
			helper.Tick += (sender, e) =>
			{
				dialog = Application.OpenForms.OfType<ProcessesForm>().FirstOrDefault(f => f.Visible);
				if (dialog == null)
					return;
				helper.Stop();
				try
				{
					m_Listed = ((ListView)dialog.Controls["lvProcesses"]).Items.Cast<ListViewItem>().ToArray();
					foreach (ListViewItem item in m_Listed)
						item.Selected = select(item);
				}
				finally
				{
					((Button)dialog.Controls[button]).PerformClick();
				}
			};
			helper.Start();
			((Button)Get("btnSetProcess")).PerformClick();
			helper.Dispose();
			return dialog;
		}

		[Fact]
		public void SetProcessName_ListsRunningProcessesWithOwners_OkTakesOne_CancelTakesNone()
		{
			Process spin = StartSpin();
			ShowWithConfig("old.exe\n0\n");
			Func<ListViewItem, bool> isSpin = item => item.Text == "spin.exe" && Convert.ToInt32(item.Tag) == spin.Id;

			ChooseInDialog(item => false, "btnOK");
			Assert.Equal("old.exe", Get("labProcess").Text);
			Assert.False(Get("btnKeepIt").Enabled);

			ProcessesForm dialog = ChooseInDialog(isSpin, "btnOK");
			ListViewItem listed = m_Listed.Single(isSpin);
			Assert.Equal(Environment.UserName, listed.SubItems[1].Text);
			Assert.Equal("spin.exe", dialog.Process);
			Assert.Equal(spin.Id, dialog.ProcessId);
			Assert.Equal("spin.exe", Get("labProcess").Text);
			Assert.True(Get("btnKeepIt").Enabled);
			Assert.True(Get("cbCheckEvery").Enabled);

			// Cancelled while pinning runs: the pinning goes on.
			Get("labProcess").Text = "kept.exe";
			((Button)Get("btnKeepIt")).PerformClick();
			dialog = ChooseInDialog(isSpin, "btnCancel");
			Assert.Null(dialog.Process);
			Assert.Equal("kept.exe", Get("labProcess").Text);
			Assert.True(TimerMain.Enabled);
		}

		[Fact]
		public void KeepIt_PinsTheRunningCopiesAndStartsTheTimer()
		{
			StartSpin();
			ShowWithConfig("spin.exe\n0\n");

			// With its extension, as listed, and without a dot at all: an error here would show
			// a MessageBox and hang the test until the hang timeout fails it.
			foreach (string name in new[] { "spin.exe", "spin" })
			{
				TimerMain.Enabled = false;
				Get("labProcess").Text = name;
				Get("btnKeepIt").Enabled = true;
				Get("cbCheckEvery").Enabled = true;

				((Button)Get("btnKeepIt")).PerformClick();

				Assert.True(TimerMain.Enabled);
				Assert.False(Get("btnKeepIt").Enabled);
				Assert.False(Get("cbCheckEvery").Enabled);
			}
		}

		[Fact]
		public void CheckEvery_SetsTheTimerInterval()
		{
			ShowWithConfig("no.such.app.exe\n0\n");

			((ComboBox)Get("cbCheckEvery")).SelectedItem = "1 hour 15 minutes";

			Assert.Equal(4500000, TimerMain.Interval);
		}

		private static void Raise(object target, Type type, string method)
		{
			type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, new object[] { EventArgs.Empty });
		}

		[Fact]
		public void TrayIcon_DoubleClickRestoresTheMinimizedForm()
		{
			ShowWithConfig("no.such.app.exe\n0\n");
			// Without a window manager Mono raises neither Activated on showing nor Resize on
			// minimizing and restoring; Windows does, so the test raises them.
			Raise(m_Form, typeof(Form), "OnActivated");
			m_Form.WindowState = FormWindowState.Minimized;
			Raise(m_Form, typeof(Control), "OnResize");
			Assert.False(m_Form.ShowInTaskbar);

			NotifyIcon tray = (NotifyIcon)typeof(MainForm).GetField("notIcon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(m_Form);
			Raise(tray, typeof(NotifyIcon), "OnDoubleClick");
			Raise(m_Form, typeof(Control), "OnResize");

			Assert.Equal(FormWindowState.Normal, m_Form.WindowState);
			Assert.True(m_Form.ShowInTaskbar);
		}
	}
}
