/*
 * Drives the main form the way the running program does, but by invoking its private event
 * handlers and reading its private fields by name through reflection. Each test gets its own
 * temporary folder as XDG_CONFIG_HOME, so MobileTaskManager.xml starts absent and the defaults are
 * written again. A WinForms timer answers modal dialogs from inside their own message loop.
 * Started sleep processes give a known pid to find, kill and refresh.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using OpenNETCF.ToolHelp;
using Xunit;

namespace MobileTaskManager.Tests
{
	// Each job run through the program's own forms and handlers, as its menus and clicks reach them
	public class JobTests : IDisposable
	{
		/// <summary>
		/// Includes NonPublic so the designer's private controls and handlers are found; static
		/// members are not searched.
		/// </summary>
		const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
		/// <summary>
		/// xUnit builds a new instance per test, so every test gets a fresh, empty folder.
		/// </summary>
		readonly string m_Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

		public JobTests()
		{
			Directory.CreateDirectory(m_Folder);
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", m_Folder);
		}

		public void Dispose()
		{
			// Copied with ToList because disposing a form removes it from OpenForms while it is
			// being enumerated.
			foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
				form.Dispose();
			Directory.Delete(m_Folder, true);
		}

		// The main window as Program.Main starts it: shown (which loads it), then activated.
		// The tests run on an X display without a window manager, which would activate it too
		static frmMobileTaskManager Start()
		{
			frmMobileTaskManager form = new frmMobileTaskManager();
			form.Show();
			Call(form, "frmMobileTaskManager_Activated");
			return form;
		}

		static void Call(object target, string handler, object arg = null)
		{
			// Passes the target as sender; EventArgs.Empty stands in when no argument is given. A
			// misspelt name makes GetMethod return null and the call throw.
			target.GetType().GetMethod(handler, Members).Invoke(target, new object[] { target, arg ?? EventArgs.Empty });
		}

		static T Field<T>(object target, string name)
		{
			return (T)target.GetType().GetField(name, Members).GetValue(target);
		}

		static ListViewItem[] Rows(frmMobileTaskManager form)
		{
			return Field<ListView>(form, "lvTasks").Items.Cast<ListViewItem>().ToArray();
		}

		static ListViewItem RowOf(frmMobileTaskManager form, int pid)
		{
			// Null when the pid has no row; throws if two rows share one.
			return Rows(form).SingleOrDefault(row => ((ProcessEntry)row.Tag).ProcessID == pid);
		}

		// The number behind the Memory column
		static uint Memory(ListViewItem row)
		{
			return ((frmMobileTaskManager.TaggedListViewSubItem)row.SubItems[1]).Tag;
		}

		// Runs a handler; the modal window it opens, if any, is handed to answer and returned
		static Form Answer(Action open, Action<Form> answer)
		{
			Form dialog = null;
			Timer timer = new Timer();
			timer.Interval = 300;
			timer.Tick += delegate
			{
				dialog = Application.OpenForms.Cast<Form>().LastOrDefault(form => form.Modal);
				if (dialog != null)
				{
					// Stopped before answering, so a dialog is answered only once.
					timer.Stop();
					answer(dialog);
				}
			};
			timer.Start();
			open();
			timer.Dispose();
			return dialog;
		}

		// A process started for the test, once it has become sleep (before that it is a fork of this host)
		static Process Sleep()
		{
			Process sleep = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false });
			// Until exec, the child's comm still names this host; the loop waits for "sleep\n".
			while (File.ReadAllText("/proc/" + sleep.Id + "/comm") != "sleep\n")
				System.Threading.Thread.Sleep(10);
			return sleep;
		}

		[Fact]
		public void StartCreatesSettingsAndListsProcesses()
		{
			frmMobileTaskManager form = Start();

			Assert.Equal("<Settings><LeftSoftKey>Kill</LeftSoftKey></Settings>", File.ReadAllText(Path.Combine(m_Folder, "MobileTaskManager.xml")));
			Assert.Equal("Kill", Field<MenuItem>(form, "miAction").Text);
			ListViewItem own = RowOf(form, Process.GetCurrentProcess().Id);
			Assert.NotNull(own);
			Assert.True(Memory(own) > 0);
		}

		[Fact]
		public void ProcessListShowsFileNameMemoryAndWindowName()
		{
			ListViewItem[] rows = Rows(Start());

			Assert.True(rows[0].Selected);
			Assert.Equal(rows.Length, rows.Select(row => ((ProcessEntry)row.Tag).ProcessID).Distinct().Count());
			foreach (ListViewItem row in rows)
			{
				uint memory = Memory(row);
				Assert.Equal(Path.GetFileName(((ProcessEntry)row.Tag).ExeFile), row.Text);
				// For example, 5000 bytes gives 5000/1024 = "4 K", and 900 gives "900 B".
				Assert.Equal(memory >= 1024 ? string.Format("{0:N0} K", memory / 1024) : string.Format("{0:N0} B", memory), row.SubItems[1].Text);
				Assert.Equal("", row.SubItems[2].Text);
			}
		}

		[Fact]
		public void RefreshListsNewProcessesAndDropsEndedOnes()
		{
			frmMobileTaskManager form = Start();
			Process sleep = Sleep();
			try
			{
				// The list is a snapshot: a process started later appears only after a refresh.
				Assert.Null(RowOf(form, sleep.Id));
				Call(form, "miRefresh_Click");
				Assert.Equal("sleep", RowOf(form, sleep.Id).Text);
			}
			finally
			{
				sleep.Kill();
				sleep.WaitForExit();
			}
			Call(form, "miRefresh_Click");
			Assert.Null(RowOf(form, sleep.Id));

			// A process that ends while the list is read (the list lets events run after each row)
			sleep = Sleep();
			// The kill is queued on the form's message queue. HasExited afterwards shows it ran
			// during the refresh, and the own row shows the refresh still finished.
			form.BeginInvoke((MethodInvoker)delegate { sleep.Kill(); sleep.WaitForExit(); });
			Call(form, "miRefresh_Click");
			Assert.True(sleep.HasExited);
			Assert.NotNull(RowOf(form, Process.GetCurrentProcess().Id));
		}

		[Fact]
		public void ColumnClickSortsAndASecondClickReverses()
		{
			frmMobileTaskManager form = Start();

			// Clicking column 2 first makes the next click on 0 a first click, which sorts
			// ascending whatever the earlier state was.
			Call(form, "lvTasks_ColumnClick", new ColumnClickEventArgs(2));
			Call(form, "lvTasks_ColumnClick", new ColumnClickEventArgs(0));
			string[] names = Rows(form).Select(row => row.Text).ToArray();
			// Zip pairs neighbouring names; a compare result of at most zero means the names never
			// decrease.
			Assert.All(names.Zip(names.Skip(1), String.Compare), order => Assert.True(order <= 0));

			Call(form, "lvTasks_ColumnClick", new ColumnClickEventArgs(0));
			names = Rows(form).Select(row => row.Text).ToArray();
			Assert.All(names.Zip(names.Skip(1), String.Compare), order => Assert.True(order >= 0));

			// The Memory column sorts by the raw Tag number, not by text such as "4 K" and "900
			// B".
			Call(form, "lvTasks_ColumnClick", new ColumnClickEventArgs(1));
			uint[] memory = Rows(form).Select(row => Memory(row)).ToArray();
			Assert.Equal(memory.OrderBy(m => m), memory);
		}

		[Fact]
		public void KillAsksThenEndsTheSelectedProcess()
		{
			frmMobileTaskManager form = Start();
			ListView list = Field<ListView>(form, "lvTasks");
			Process sleep = Sleep();
			try
			{
				Call(form, "miRefresh_Click");
				list.SelectedItems.Clear();
				// With nothing selected, no confirmation opens, so Answer returns null.
				Assert.Null(Answer(() => Call(form, "miKill_Click"), dialog => dialog.DialogResult = DialogResult.No));

				RowOf(form, sleep.Id).Selected = true;
				Form asked = Answer(() => Call(form, "miKill_Click"), dialog => dialog.DialogResult = DialogResult.No);
				Assert.Equal("Confirm Kill", asked.Text);
				Assert.False(sleep.HasExited);
				Assert.NotNull(RowOf(form, sleep.Id));

				Answer(() => Call(form, "miKill_Click"), dialog => dialog.DialogResult = DialogResult.Yes);
				// WaitForExit returns false if five seconds pass without the process ending.
				Assert.True(sleep.WaitForExit(5000));
				Assert.Null(RowOf(form, sleep.Id));
			}
			finally
			{
				if (!sleep.HasExited)
					sleep.Kill();
			}
		}

		[Fact]
		public void ActivateIsDisabledForAProcessWithoutAWindow()
		{
			frmMobileTaskManager form = Start();
			MenuItem activate = Field<MenuItem>(form, "miActivate");

			// Enabled is set first, so the assert shows that selecting the row turned it off.
			activate.Enabled = true;
			RowOf(form, Process.GetCurrentProcess().Id).Selected = true;
			Assert.False(activate.Enabled);
		}

		[Fact]
		public void SystemStatusListsSevenMemoryFiguresOfThisMachine()
		{
			frmMobileTaskManager form = Start();
			ListViewItem[] first = null, again = null;

			Answer(() => Call(form, "miMemoryStatus_Click"), dialog =>
			{
				ListView list = Field<ListView>(dialog, "lvMemory");
				first = list.Items.Cast<ListViewItem>().ToArray();
				Call(dialog, "menuItem2_Click");
				again = list.Items.Cast<ListViewItem>().ToArray();
				dialog.Close();
			});

			Assert.Equal(new[] { "Memory Load", "Total Physical", "Avail Physical", "Total Page File", "Avail Page File", "Total Virtual", "Avail Virtual" }, again.Select(row => row.Text));
			// The load is a percentage, shown with a " B" suffix.
			Assert.True(int.Parse(Regex.Match(again[0].SubItems[1].Text, @"^(\d+) B$").Groups[1].Value) < 100);
			ulong total = ulong.Parse(Regex.Match(File.ReadAllText("/proc/meminfo"), @"MemTotal:\s+(\d+) kB").Groups[1].Value) * 1024;
			// The meminfo total in kB times 1024 is capped at the largest 32-bit value before
			// being divided by 1024 for display.
			Assert.Equal(string.Format("{0:N0} K", Math.Min(total, 0xFFFFFFFF) / 1024), again[1].SubItems[1].Text);
			Assert.NotSame(first[0], again[0]);
		}

		[Fact]
		public void OptionsRelabelsAndSavesTheLeftSoftKey()
		{
			frmMobileTaskManager form = Start();
			Assert.Equal("rbKill", Choose(form, "rbSystemStatus"));
			Assert.Equal("System Status", Field<MenuItem>(form, "miAction").Text);
			Assert.Contains("<LeftSoftKey>System Status</LeftSoftKey>", File.ReadAllText(Path.Combine(m_Folder, "MobileTaskManager.xml")));

			// A second form reads the file the first one saved.
			form = Start();
			Assert.Equal("System Status", Field<MenuItem>(form, "miAction").Text);
			Assert.Equal("rbSystemStatus", Choose(form, "rbRefresh"));
			Assert.Equal("Refresh", Field<MenuItem>(form, "miAction").Text);
		}

		// Opens Options, picks a choice and closes it; returns the choice it opened with
		static string Choose(frmMobileTaskManager form, string choice)
		{
			string preset = null;
			Answer(() => Call(form, "miProperties_Click"), dialog =>
			{
				preset = dialog.Controls.OfType<RadioButton>().Single(button => button.Checked).Name;
				// Checking a button and closing is enough for the form to relabel the key and
				// save.
				Field<RadioButton>(dialog, choice).Checked = true;
				dialog.Close();
			});
			return preset;
		}

		[Fact]
		public void LeftSoftKeyRunsTheActionItsLabelNames()
		{
			frmMobileTaskManager form = Start();
			MenuItem action = Field<MenuItem>(form, "miAction");
			Process sleep = Sleep();
			try
			{
				// The handler chooses its action from the label's text.
				action.Text = "Refresh";
				Call(form, "miAction_Click");
				Assert.NotNull(RowOf(form, sleep.Id));
			}
			finally
			{
				sleep.Kill();
			}

			action.Text = "System Status";
			Form opened = Answer(() => Call(form, "miAction_Click"), dialog => dialog.Close());
			Assert.IsType<frmMemoryStatus>(opened);
		}

		[Fact]
		public void ExitClosesTheProgram()
		{
			frmMobileTaskManager form = Start();
			Call(form, "miExit_Click");
			Assert.Empty(Application.OpenForms);
		}
	}
}
