/*
 * Main window that lists running processes with their executable name, summed heap size and main
 * window caption, and lets the user kill, activate, refresh or sort them, or open the memory
 * status and options dialogs. RefreshList builds rows from a ToolHelp process snapshot into the
 * cached m_ListViewItems only when that cache is null. It then sorts the cache with the static
 * sort column and direction and copies it into the list view. Column clicks only change the sort
 * state and re-run RefreshList, while the Refresh command drops the cache to force a new scan. The
 * left soft key's caption is loaded from and saved to an XML settings file, and miAction_Click
 * dispatches on that caption.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;
using Microsoft.WindowsCE.Forms;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Runtime.InteropServices;
using System.Text;
using OpenNETCF.ToolHelp;

namespace MobileTaskManager
{
	public class frmMobileTaskManager : System.Windows.Forms.Form
	{
        const uint IOCTL_KLIB_GETPROCMEMINFO    = 0x00000008;

        // Needed for process memory usage
        private uint GetMemUsage(uint ProcId)
        {
            // Sums the block size of every heap entry in every heap of the process from a ToolHelp
            // heap snapshot. If the snapshot cannot be created the result is 0, and a heap whose
            // first entry cannot be read adds nothing.
            uint memory = 0;
            IntPtr hSnapshot = Toolhelp32.CreateToolhelp32Snapshot((uint)Toolhelp32.TH32.HEAPLIST, ProcId);
            if (hSnapshot != INVALID_HANDLE_VALUE)
            {
                Toolhelp32.HEAPLIST32 hhl;
                hhl = new Toolhelp32.HEAPLIST32();
                // dwSize must hold the struct's marshaled size before the First/Next calls, as
                // ToolHelp expects for its entry structures; the same is done for HEAPENTRY32
                // below.
                hhl.dwSize = (uint)Marshal.SizeOf(hhl);
                if (Toolhelp32.Heap32ListFirst(hSnapshot, ref hhl))
                {
                    do
                    {
                        Toolhelp32.HEAPENTRY32 he;
                        he = new Toolhelp32.HEAPENTRY32();
                        he.dwSize = (uint)Marshal.SizeOf(he);
                        if (Toolhelp32.Heap32First(hSnapshot, ref he, hhl.th32ProcessID, hhl.th32HeapID))
                        {
                            do
                            {
                                memory += he.dwBlockSize;
                            } while (Toolhelp32.Heap32Next(hSnapshot, ref he));
                        }
                    } while (Toolhelp32.Heap32ListNext(hSnapshot, ref hhl));
                }
                // The snapshot handle is closed only on the path where it was valid.
                Toolhelp32.CloseToolhelp32Snapshot(hSnapshot);
            }
            return memory;
        }

        /// <summary>
        /// Same formatting as the memory status form: for example, 2048 becomes "2 K" and 700 stays
        /// "700 B".
        /// </summary>
        private string FormatMemoryString(uint Mem)
        {
            string Size = "B";

            if (Mem >= 1024)
            {
                Mem /= 1024;
                Size = "K";
            }
            return String.Format("{0:N0} {1}", Mem, Size);
        }

        // A "tagged" ListViewSubItem - it allows us to make sure the data
        // being displayed (memory, in this case) corresponds with the sorting
        // column (if different from the first column)
        public class TaggedListViewSubItem : ListViewItem.ListViewSubItem
        {
            /// <summary>
            /// Raw byte count kept beside the formatted Text so CompareListViewItems can sort
            /// column 1 numerically. Comparing the text instead would put "900 K" after "1,024 K".
            /// </summary>
            private uint m_Tag;
            public uint Tag
            {
                get { return m_Tag; }
                set { m_Tag = value; }
            }
            public TaggedListViewSubItem(string text, uint tag)
            {
                Text = text;
                Tag = tag;
            }
        }

        /// <summary>
        /// These are static because CompareListViewItems is static. s_SortColumn is the list view
        /// column index, and s_Ascending is 1 or -1, used as a multiplier on each comparison
        /// result.
        /// </summary>
        static int s_SortColumn = 0;
        static int s_Ascending = 1;
        
        [DllImport("coredll.dll", CharSet = CharSet.Auto)]
        static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);
        [DllImport("coredll.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);
        [DllImport("coredll.dll")]
        static extern int GetSystemMetrics(int nIndex);
        [DllImport("coredll.dll")]
        static extern bool SetForegroundWindow(IntPtr hWnd);
        const int SM_CXVSCROLL = 2;
        /// <summary>
        /// Vertical scrollbar width plus 2 pixels, measured once on load and subtracted from the
        /// client width when sizing the name columns.
        /// </summary>
        int m_ScrollbarWidth;
        /// <summary>
        /// Cache of rows for all processes. Null means the next RefreshList rescans processes; any
        /// other value means rows are reused and only re-sorted.
        /// </summary>
        private List<ListViewItem> m_ListViewItems;

        const uint WDAPI_CREATE = 0;
        const uint WDAPI_START = 2;
        const uint IOCTL_KLIB_WDOGAPI = 0x000013;
        const int KMOD_CORE = 1;

		private System.Windows.Forms.ColumnHeader chImageName;
		private System.Windows.Forms.ColumnHeader chWindowName;
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.MenuItem miAction;
		private System.Windows.Forms.MenuItem miMenu;
		private System.Windows.Forms.MenuItem miRefresh;
		private System.Windows.Forms.MenuItem miExit;
        private System.Windows.Forms.ListView lvTasks;
		private System.Windows.Forms.MenuItem miKill;
        private IntPtr INVALID_HANDLE_VALUE = (IntPtr)(-1);
        private System.Windows.Forms.MenuItem miActivate;
		private System.Windows.Forms.MenuItem miProperties;
		/// <summary>
		/// Full path of the settings XML, set in the Load handler; SaveSettings writes to it, so it
		/// has to be set before options are saved.
		/// </summary>
		private string m_AppSettingsPath = string.Empty;
        private System.Windows.Forms.ColumnHeader chRWMemUsed;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.MenuItem miMemoryStatus;

		public frmMobileTaskManager()
		{
			InitializeComponent();
			// Hibernate clears the visible list. Because the Activated handler refreshes whenever
			// the list is empty, the rows come back from the cache the next time the form is
			// activated.
			MobileDevice.Hibernate += new EventHandler(MobileDevice_Hibernate);
		}

		private void MobileDevice_Hibernate(object sender, EventArgs e)
		{
			lvTasks.Items.Clear();
		}
		private void frmMobileTaskManager_Load(object sender, System.EventArgs e)
		{
			// The settings file lives in the application data folder. A separator is appended only
			// when missing, so the joined path has exactly one.
			m_AppSettingsPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			if(!(m_AppSettingsPath.EndsWith(Path.DirectorySeparatorChar.ToString())))
			{
				m_AppSettingsPath += Path.DirectorySeparatorChar;
			}
			m_AppSettingsPath += "MobileTaskManager.xml";
			// A first run writes default settings with Kill as the left soft key, so the load
			// below finds a file.
			if(!(System.IO.File.Exists(m_AppSettingsPath)))
			{
				using(StreamWriter sw = new StreamWriter(m_AppSettingsPath))
				{
					sw.Write("<Settings><LeftSoftKey>Kill</LeftSoftKey></Settings>");
				}
			}
			XmlDocument xdoc = new XmlDocument();
			xdoc.Load(m_AppSettingsPath);
			// The stored text becomes the soft key's caption, and miAction_Click switches on that
			// caption, so it needs to be one of the strings handled there.
			this.miAction.Text = xdoc.SelectSingleNode("//LeftSoftKey").InnerText;
		
			this.Show();
			m_ScrollbarWidth = GetSystemMetrics(SM_CXVSCROLL) + 2;
			// The image name and window name columns split the width left after the scrollbar. For
			// example, a 315-pixel client and a metric of 13 give (315 - 15) / 2 = 150 each. The
			// memory column keeps its designer width.
			this.chImageName.Width = this.chWindowName.Width = (this.ClientSize.Width - m_ScrollbarWidth) / 2;
		}

    private void RefreshList()
    {
      // Items are cleared first because the cached rows are added back after sorting.
      lvTasks.Items.Clear();

      // List Processes
      ProcessEntry[] Processes = ProcessEntry.GetProcesses();

      // Rows are built only when the cache is null, so sorting by a column reuses the memory
      // values and captions from the last scan.
      if (m_ListViewItems == null)
      {
        m_ListViewItems = new List<ListViewItem>(Processes.Length);

        foreach (ProcessEntry entry in Processes)
        {
          uint Mem = GetMemUsage(entry.ProcessID);
          ListViewItem item = null;
          string caption = string.Empty;

          // Reading the caption can fail if the process has gone; any exception leaves the caption
          // empty, and the row is still added.
          try
          {
            Process proc = Process.GetProcessById((int)entry.ProcessID);
            if (proc.MainWindowHandle != IntPtr.Zero)
            {
              StringBuilder sb = new StringBuilder(255);
              GetWindowText(proc.MainWindowHandle, sb, 255);
              caption = sb.ToString();
            }
          }
          catch (Exception ex)
          {
            ex.ToString();
          }

          if (item == null)
          {
            item = new ListViewItem(Path.GetFileName(entry.ExeFile));
          }
          // Column 1 holds a TaggedListViewSubItem so the comparer can cast it and read the raw
          // byte count.
          item.SubItems.Add(new TaggedListViewSubItem(FormatMemoryString(Mem), Mem));
          item.SubItems.Add(caption);
          // The ProcessEntry in Tag is what the kill, activate and selection handlers read to find
          // the process ID.
          item.Tag = entry;
          m_ListViewItems.Add(item);

          // Lets the UI process pending messages between processes, since each row needs its own
          // heap walk.
          Application.DoEvents();
        }


      }

      // Sorts the cache in place with the static column and direction; re-adding the rows in that
      // order gives the displayed order.
      m_ListViewItems.Sort(new Comparison<ListViewItem>(CompareListViewItems));

      foreach (ListViewItem item in m_ListViewItems)
      {
        lvTasks.Items.Add(item);
      }

      if (lvTasks.Items.Count > 0)
      {
        // The first row is selected and the list focused, so selection-based commands have a row
        // to act on straight away.
        lvTasks.Items[0].Selected = true;
      }
      lvTasks.Focus();
    }  // private void RefreshList()

    /// <summary>
    /// Column 1 compares the raw tagged byte counts, and any other column compares the displayed
    /// text with String.Compare. Both results are multiplied by s_Ascending, so -1 reverses the
    /// order: with tags 2048 and 1024 the result is 1 ascending and -1 descending.
    /// </summary>
    private static int CompareListViewItems(ListViewItem lvi1, ListViewItem lvi2)
    {
      if (s_SortColumn == 1)
      {
        // Numeric Column
        uint iTag1 = ((TaggedListViewSubItem)lvi1.SubItems[s_SortColumn]).Tag;
        uint iTag2 = ((TaggedListViewSubItem)lvi2.SubItems[s_SortColumn]).Tag;

        if (iTag1 > iTag2)
        {
          return s_Ascending;
        }
        else if (iTag1 < iTag2)
        {
          return (-1 * s_Ascending);
        }
        else
        {
          return 0;
        }
      }
      else
      {
        // String Column
        return String.Compare(lvi1.SubItems[s_SortColumn].Text,
        lvi2.SubItems[s_SortColumn].Text) * s_Ascending;
      }
    }

    private void miRefresh_Click(object sender, EventArgs e)
    {
      // Dropping the cache forces RefreshList to rescan processes instead of only re-sorting.
      m_ListViewItems.Clear();
      m_ListViewItems = null;
      RefreshList();
    }

    private void miKill_Click(object sender, EventArgs e)
    {
      // Retrieve the first selected item index
      if (lvTasks.SelectedIndices.Count > 0)
      {
        // Only the first selected row is acted on.
        ListViewItem lvi = lvTasks.Items[lvTasks.SelectedIndices[0]];
        DialogResult Result = MessageBox.Show(
            string.Format("Are you sure you wish to terminate {0}?", lvi.Text),
            "Confirm Kill",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question,
            MessageBoxDefaultButton.Button1);

        if (Result == DialogResult.Yes)
        {
          ProcessEntry proc = (ProcessEntry)lvi.Tag;
          try
          {
            try
            {
              // Sending a close message may close the app gracefully.
              Process P = Process.GetProcessById((int)proc.ProcessID);
              if (P.MainWindowHandle != IntPtr.Zero)
              {
                SendMessage(P.MainWindowHandle, 0x0010, IntPtr.Zero, IntPtr.Zero);
              }

              // Wait 500ms and check if the process is still active
              System.Threading.Thread.Sleep(500);

              // Only kill process if it is still running
              if (Process.GetProcessById((int)proc.ProcessID) != null)

              proc.Kill();
            }
            catch (ArgumentException)
            {
              // Process must have terminated on its own after the SendMessage
              // Ignoring the exception allows the application to continue execution
            }
            // Removing the row from both the list view and the cache stops a later sort, which
            // re-adds rows from the cache, from bringing the killed process back.
            lvTasks.Items.Remove(lvi);
            if (m_ListViewItems != null)
            {
              m_ListViewItems.Remove(lvi);
            }
          }
          catch (Exception ex)
          {
            // Any other failure is shown to the user and leaves the row in place.
            MessageBox.Show(ex.ToString());
          }
        }
      }
    } // private void miKill_Click(object sender, EventArgs e)

    private void miExit_Click(object sender, EventArgs e)
    {
      Application.Exit();
    }

        private void frmMobileTaskManager_Activated(object sender, System.EventArgs e)
        {
          if (lvTasks.Items.Count == 0)
          {
            RefreshList();
          }
        }

        private void frmMobileTaskManager_Resize(object sender, System.EventArgs e)
        {
          // Keeps the two name columns at half the width left after the scrollbar whenever the
          // form is resized.
          this.chImageName.Width = this.chWindowName.Width = (this.ClientSize.Width - m_ScrollbarWidth) / 2;
        }

        private void lvTasks_ColumnClick(object sender, ColumnClickEventArgs e)
        {
          // Clicking the current sort column flips the direction; clicking a different column
          // makes it the sort column in ascending order. The list is re-sorted from the cache
          // without rescanning.
          if (s_SortColumn == e.Column)
          {
            s_Ascending *= -1;
          }
          else
          {
            s_SortColumn = e.Column;
            s_Ascending = 1;
          }
          RefreshList();
        }

        private void miActivate_Click(object sender, EventArgs e)
        {
          if (lvTasks.SelectedIndices.Count > 0)
          {
            ListViewItem lvi = lvTasks.Items[lvTasks.SelectedIndices[0]];
            ProcessEntry proc = (ProcessEntry)lvi.Tag;
            try
            {
              Process P = Process.GetProcessById((int)proc.ProcessID);
              if (P.MainWindowHandle != IntPtr.Zero)
              {
                // Only a process with a main window can be brought to the foreground; otherwise
                // the click does nothing.
                SetForegroundWindow(P.MainWindowHandle);
              }
            }
            catch (ArgumentException)
            {
              // Ignore the exception. If the process is gone, disregard the click.
            }
          }
        }

    private void lvTasks_SelectedIndexChanged(object sender, EventArgs e)
    {
      // Enables Activate only when the selected process has a main window. If the process is gone,
      // the menu state is left as it was.
      if (lvTasks.SelectedIndices.Count > 0)
      {
        ListViewItem lvi = lvTasks.Items[lvTasks.SelectedIndices[0]];
        ProcessEntry proc = (ProcessEntry)lvi.Tag;
        try
        {
          Process P = Process.GetProcessById((int)proc.ProcessID);
          if (P.MainWindowHandle == IntPtr.Zero)
          {
            miActivate.Enabled = false;
          }
          else
          {
            miActivate.Enabled = true;
          }
        }
        catch (ArgumentException)
        {
          // Ignore the exception. If the process is gone, disregard.
        }
      }
    }

		private void miProperties_Click(object sender, System.EventArgs e)
		{
			frmProperties frm = new frmProperties(this.miAction.Text);
			frm.ShowDialog();
			// SystemStatus is stored as "System Status" with a space because that is the caption
			// miAction_Click matches; the other enum names already equal their case labels.
			if(frm.SoftKeyAction == frmProperties.SoftKeyActions.SystemStatus)
			{
				this.miAction.Text = "System Status";
			}
			else
			{
				this.miAction.Text = frm.SoftKeyAction.ToString();
			}
			// Each close of the options dialog rewrites the settings file, even when the choice
			// did not change.
			this.SaveSettings();
		}

		private void miAction_Click(object sender, System.EventArgs e)
		{
			// Dispatches on the caption; a caption not listed here does nothing.
			switch(this.miAction.Text)
			{
				case "Activate":
					this.miActivate_Click(sender, e);
					break;
				case "Exit":
					this.miExit_Click(sender, e);
					break;
				case "Kill":
					this.miKill_Click(sender, e);
					break;
				case "Refresh":
					this.miRefresh_Click(sender, e);
					break;
				case "System Status":
					this.miMemoryStatus_Click(sender, e);
					break;
			}
		}

		private void miMemoryStatus_Click(object sender, System.EventArgs e)
		{
			frmMemoryStatus frm = new frmMemoryStatus();
			frm.ShowDialog();
		}

		private void SaveSettings()
		{
			using(StreamWriter sw = new StreamWriter(m_AppSettingsPath))
			{
				// Replaces the whole settings document with one holding the current caption.
				sw.Write(string.Format("<Settings><LeftSoftKey>{0}</LeftSoftKey></Settings>", this.miAction.Text));
			}
		}

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmMobileTaskManager));
			this.lvTasks = new System.Windows.Forms.ListView();
			this.chImageName = new System.Windows.Forms.ColumnHeader();
			this.chRWMemUsed = new System.Windows.Forms.ColumnHeader();
			this.chWindowName = new System.Windows.Forms.ColumnHeader();
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.miAction = new System.Windows.Forms.MenuItem();
			this.miMenu = new System.Windows.Forms.MenuItem();
			this.miExit = new System.Windows.Forms.MenuItem();
			this.miRefresh = new System.Windows.Forms.MenuItem();
			this.miKill = new System.Windows.Forms.MenuItem();
			this.miActivate = new System.Windows.Forms.MenuItem();
			this.miMemoryStatus = new System.Windows.Forms.MenuItem();
			this.miProperties = new System.Windows.Forms.MenuItem();
			this.SuspendLayout();
			// 
			// lvTasks
			// 
			this.lvTasks.Columns.Add(this.chImageName);
			this.lvTasks.Columns.Add(this.chRWMemUsed);
			this.lvTasks.Columns.Add(this.chWindowName);
			this.lvTasks.Dock = System.Windows.Forms.DockStyle.Fill;
			this.lvTasks.FullRowSelect = true;
			this.lvTasks.Location = new System.Drawing.Point(0, 0);
			this.lvTasks.Name = "lvTasks";
			this.lvTasks.Size = new System.Drawing.Size(315, 372);
			this.lvTasks.TabIndex = 0;
			this.lvTasks.View = System.Windows.Forms.View.Details;
			this.lvTasks.SelectedIndexChanged += new System.EventHandler(this.lvTasks_SelectedIndexChanged);
			this.lvTasks.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.lvTasks_ColumnClick);
			// 
			// chImageName
			// 
			this.chImageName.Text = "Image Name";
			this.chImageName.Width = 130;
			// 
			// chRWMemUsed
			// 
			this.chRWMemUsed.Text = "Memory";
			this.chRWMemUsed.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
			this.chRWMemUsed.Width = 55;
			// 
			// chWindowName
			// 
			this.chWindowName.Text = "Window Name";
			this.chWindowName.Width = 90;
			// 
			// mainMenu1
			// 
			this.mainMenu1.MenuItems.Add(this.miAction);
			this.mainMenu1.MenuItems.Add(this.miMenu);
			// 
			// miAction
			// 
			this.miAction.Text = "Kill";
			this.miAction.Click += new System.EventHandler(this.miAction_Click);
			// 
			// miMenu
			// 
			this.miMenu.MenuItems.Add(this.miExit);
			this.miMenu.MenuItems.Add(this.miRefresh);
			this.miMenu.MenuItems.Add(this.miKill);
			this.miMenu.MenuItems.Add(this.miActivate);
			this.miMenu.MenuItems.Add(this.miMemoryStatus);
			this.miMenu.MenuItems.Add(this.miProperties);
			this.miMenu.Text = "Menu";
			// 
			// miExit
			// 
			this.miExit.Text = "Exit";
			this.miExit.Click += new System.EventHandler(this.miExit_Click);
			// 
			// miRefresh
			// 
			this.miRefresh.Text = "Refresh";
			this.miRefresh.Click += new System.EventHandler(this.miRefresh_Click);
			// 
			// miKill
			// 
			this.miKill.Text = "Kill";
			this.miKill.Click += new System.EventHandler(this.miKill_Click);
			// 
			// miActivate
			// 
			this.miActivate.Text = "Activate";
			this.miActivate.Click += new System.EventHandler(this.miActivate_Click);
			// 
			// miMemoryStatus
			// 
			this.miMemoryStatus.Text = "System Status";
			this.miMemoryStatus.Click += new System.EventHandler(this.miMemoryStatus_Click);
			// 
			// miProperties
			// 
			this.miProperties.Text = "Options";
			this.miProperties.Click += new System.EventHandler(this.miProperties_Click);
			// 
			// frmMobileTaskManager
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.AutoScroll = true;
			this.ClientSize = new System.Drawing.Size(315, 372);
			this.Controls.Add(this.lvTasks);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Menu = this.mainMenu1;
			this.Name = "frmMobileTaskManager";
			this.Text = "Mobile Task Manager";
			this.Load += new System.EventHandler(this.frmMobileTaskManager_Load);
			this.Activated += new System.EventHandler(this.frmMobileTaskManager_Activated);
			this.Resize += new System.EventHandler(this.frmMobileTaskManager_Resize);
			this.ResumeLayout(false);

		}
		#endregion
	}
}
