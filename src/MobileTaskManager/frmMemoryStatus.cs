/*
 * Shows the device's memory figures as label/value rows in a two-column list view. RefreshList
 * reads the native memory status through CoreDll, formats each field with FormatMemoryString and
 * rebuilds the list. It runs once when the form loads and again each time the Refresh menu item is
 * clicked.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace MobileTaskManager
{
	public class frmMemoryStatus : System.Windows.Forms.Form
	{
		/// <summary>
		/// Sequential layout keeps the fields in declaration order, so the struct matches the
		/// native layout that GlobalMemoryStatus fills in through the ref parameter.
		/// </summary>
		[StructLayoutAttribute(LayoutKind.Sequential)]
		public struct MEMORYSTATUS {
			public uint dwLength;
			public uint dwMemoryLoad;
			public uint dwTotalPhys;
			public uint dwAvailPhys;
			public uint dwTotalPageFile;
			public uint dwAvailPageFile;
			public uint dwTotalVirtual;
			public uint dwAvailVirtual;
		}
		[DllImport("CoreDll.dll")]
		public static extern void GlobalMemoryStatus(ref MEMORYSTATUS  lpBuffer);

		[DllImport("CoreDll.dll")]
		public static extern int GetSystemMemoryDivision(ref uint lpdwStorePages, ref uint lpdwRamPages, ref uint lpdwPageSize);

		/// <summary>
		/// Reads fresh figures on every call and then replaces all rows. The seven rows are added
		/// in a fixed order, each with its label as the item text and the formatted value as the
		/// second column.
		/// </summary>
		public  void RefreshList()
		{
			uint dwStorePages = 0;
			uint dwRamPages = 0;
			uint dwPageSize = 0;
			
			GetSystemMemoryDivision(ref dwStorePages, ref dwRamPages, ref dwPageSize);

			MEMORYSTATUS ms = new MEMORYSTATUS();
			GlobalMemoryStatus(ref ms);

			// Clearing first keeps repeated refreshes from stacking duplicate rows.
			lvMemory.Items.Clear();

			ListViewItem lvi = new ListViewItem("Memory Load");
			lvi.SubItems.Add(FormatMemoryString(ms.dwMemoryLoad));
			lvMemory.Items.Add(lvi);

			lvi = new ListViewItem("Total Physical");
			lvi.SubItems.Add(FormatMemoryString(ms.dwTotalPhys));
			lvMemory.Items.Add(lvi);

			lvi = new ListViewItem("Avail Physical");
			lvi.SubItems.Add(FormatMemoryString(ms.dwAvailPhys));
			lvMemory.Items.Add(lvi);

			lvi = new ListViewItem("Total Page File");
			lvi.SubItems.Add(FormatMemoryString(ms.dwTotalPageFile));
			lvMemory.Items.Add(lvi);

			lvi = new ListViewItem("Avail Page File");
			lvi.SubItems.Add(FormatMemoryString(ms.dwAvailPageFile));
			lvMemory.Items.Add(lvi);

			lvi = new ListViewItem("Total Virtual");
			lvi.SubItems.Add(FormatMemoryString(ms.dwTotalVirtual));
			lvMemory.Items.Add(lvi);

			lvi = new ListViewItem("Avail Virtual");
			lvi.SubItems.Add(FormatMemoryString(ms.dwAvailVirtual));
			lvMemory.Items.Add(lvi);
		}

        /// <summary>
        /// The Load handler and the Refresh menu handler below both just call RefreshList, so the
        /// list is filled on first show and on demand.
        /// </summary>
        private void frmMemoryStatus_Load(object sender, System.EventArgs e)
        {
          RefreshList();
        }

        private void menuItem2_Click(object sender, System.EventArgs e)
        {
          RefreshList();
        }

		public frmMemoryStatus()
		{
      InitializeComponent();
		}
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.ListView lvMemory;
		private System.Windows.Forms.ColumnHeader chType;
		private System.Windows.Forms.ColumnHeader chValue;
        private MenuItem menuItem1;
        private MenuItem menuItem2;
      private System.ComponentModel.IContainer components;
      /// <summary>
      /// Values of 1024 or more are divided once by 1024 with integer division and tagged K;
      /// smaller ones are tagged B. N0 adds digit grouping with no decimals: 512 gives "512 B",
      /// 1536 gives "1 K", and 5,242,880 gives "5,120 K".
      /// </summary>
      private string FormatMemoryString(uint Mem)
		{
			string Size = "B";

			if(Mem >= 1024)
			{
				Mem /= 1024;
				Size = "K";
			}
			return String.Format("{0:N0} {1}", Mem, Size);
		}
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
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
            this.mainMenu1 = new System.Windows.Forms.MainMenu();
            this.lvMemory = new System.Windows.Forms.ListView();
            this.chType = new System.Windows.Forms.ColumnHeader();
            this.chValue = new System.Windows.Forms.ColumnHeader();
            this.menuItem1 = new System.Windows.Forms.MenuItem();
            this.menuItem2 = new System.Windows.Forms.MenuItem();
            this.SuspendLayout();
            // 
            // mainMenu1
            // 
            this.mainMenu1.MenuItems.Add(this.menuItem1);
            this.mainMenu1.MenuItems.Add(this.menuItem2);
            // 
            // lvMemory
            // 
            this.lvMemory.Columns.Add(this.chType);
            this.lvMemory.Columns.Add(this.chValue);
            this.lvMemory.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lvMemory.FullRowSelect = true;
            this.lvMemory.Location = new System.Drawing.Point(0, 0);
            this.lvMemory.Name = "lvMemory";
            this.lvMemory.Size = new System.Drawing.Size(286, 302);
            this.lvMemory.TabIndex = 1;
            this.lvMemory.View = System.Windows.Forms.View.Details;
            // 
            // chType
            // 
            this.chType.Text = "Memory Type";
            this.chType.Width = 130;
            // 
            // chValue
            // 
            this.chValue.Text = "Value";
            this.chValue.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.chValue.Width = 65;
            // 
            // menuItem1
            // 
            this.menuItem1.Text = " ";
            // 
            // menuItem2
            // 
            this.menuItem2.Text = "Refresh";
            this.menuItem2.Click += new System.EventHandler(this.menuItem2_Click);
            // 
            // frmMemoryStatus
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(286, 302);
            this.Controls.Add(this.lvMemory);
            this.Menu = this.mainMenu1;
            this.Name = "frmMemoryStatus";
            this.Text = "Memory Status";
            this.Load += new System.EventHandler(this.frmMemoryStatus_Load);
            this.ResumeLayout(false);

		}
		#endregion
    }
}
