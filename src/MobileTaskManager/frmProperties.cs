/*
 * Options dialog with five radio buttons that choose the left soft key action. The constructor
 * takes the current soft key caption, removes its spaces and parses it case-insensitively into
 * SoftKeyActions to check the matching button. After ShowDialog, the caller reads SoftKeyAction,
 * which maps the checked button back to the enum.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace MobileTaskManager
{
	public class frmProperties : System.Windows.Forms.Form
	{
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.RadioButton rbActivate;
		private System.Windows.Forms.RadioButton rbKill;
		private System.Windows.Forms.RadioButton rbRefresh;
		private System.Windows.Forms.RadioButton rbExit;
		private System.Windows.Forms.RadioButton rbSystemStatus;
		private System.ComponentModel.IContainer components;

		/// <summary>
		/// Member names match the button captions with spaces removed, which lets the constructor
		/// parse a caption such as "System Status" into SystemStatus.
		/// </summary>
		public enum SoftKeyActions
		{
			Activate,
			Kill,
			Refresh,
			Exit,
			SystemStatus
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
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.label1 = new System.Windows.Forms.Label();
			this.rbActivate = new System.Windows.Forms.RadioButton();
			this.rbKill = new System.Windows.Forms.RadioButton();
			this.rbRefresh = new System.Windows.Forms.RadioButton();
			this.rbExit = new System.Windows.Forms.RadioButton();
			this.rbSystemStatus = new System.Windows.Forms.RadioButton();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.Font = new System.Drawing.Font("Tahoma", 10F, System.Drawing.FontStyle.Bold);
			this.label1.Location = new System.Drawing.Point(4, 4);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(200, 20);
			this.label1.Text = "Left Soft Key Action";
			// 
			// rbActivate
			// 
			this.rbActivate.Location = new System.Drawing.Point(4, 28);
			this.rbActivate.Name = "rbActivate";
			this.rbActivate.Size = new System.Drawing.Size(100, 20);
			this.rbActivate.TabIndex = 1;
			this.rbActivate.TabStop = false;
			this.rbActivate.Text = "Activate";
			// 
			// rbKill
			// 
			this.rbKill.Location = new System.Drawing.Point(4, 55);
			this.rbKill.Name = "rbKill";
			this.rbKill.Size = new System.Drawing.Size(100, 20);
			this.rbKill.TabIndex = 2;
			this.rbKill.TabStop = false;
			this.rbKill.Text = "Kill";
			// 
			// rbRefresh
			// 
			this.rbRefresh.Location = new System.Drawing.Point(4, 82);
			this.rbRefresh.Name = "rbRefresh";
			this.rbRefresh.Size = new System.Drawing.Size(100, 20);
			this.rbRefresh.TabIndex = 3;
			this.rbRefresh.TabStop = false;
			this.rbRefresh.Text = "Refresh";
			// 
			// rbExit
			// 
			this.rbExit.Location = new System.Drawing.Point(4, 109);
			this.rbExit.Name = "rbExit";
			this.rbExit.Size = new System.Drawing.Size(100, 20);
			this.rbExit.TabIndex = 4;
			this.rbExit.TabStop = false;
			this.rbExit.Text = "Exit";
			// 
			// rbSystemStatus
			// 
			this.rbSystemStatus.Location = new System.Drawing.Point(4, 135);
			this.rbSystemStatus.Name = "rbSystemStatus";
			this.rbSystemStatus.Size = new System.Drawing.Size(100, 20);
			this.rbSystemStatus.TabIndex = 6;
			this.rbSystemStatus.TabStop = false;
			this.rbSystemStatus.Text = "System Status";
			// 
			// frmProperties
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.AutoScroll = true;
			this.ClientSize = new System.Drawing.Size(266, 375);
			this.Controls.Add(this.rbSystemStatus);
			this.Controls.Add(this.rbExit);
			this.Controls.Add(this.rbRefresh);
			this.Controls.Add(this.rbKill);
			this.Controls.Add(this.rbActivate);
			this.Controls.Add(this.label1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Menu = this.mainMenu1;
			this.Name = "frmProperties";
			this.Text = "frmProperties";
			this.ResumeLayout(false);

		}
		#endregion
		public frmProperties(string text)
		{
			InitializeComponent();
			// Enum.Parse throws ArgumentException if the caption matches no member, so callers
			// must pass one of the five captions.
			SoftKeyActions a = (SoftKeyActions) Enum.Parse(typeof(SoftKeyActions), text.Replace(" ", ""), true);

			switch(a)
			{
				case SoftKeyActions.Activate:
					this.rbActivate.Checked = true;
					break;
				case SoftKeyActions.Exit:
					this.rbExit.Checked = true;
					break;
				case SoftKeyActions.Kill:
					this.rbKill.Checked = true;
					break;
				case SoftKeyActions.Refresh:
					this.rbRefresh.Checked = true;
					break;
				case SoftKeyActions.SystemStatus:
					this.rbSystemStatus.Checked = true;
					break;
			}
		}

		public SoftKeyActions SoftKeyAction
		{
			get
			{
				// Buttons are checked in a fixed order with SystemStatus as the fallback, so
				// SystemStatus is also returned when no button is checked.
				if(this.rbActivate.Checked)
					return SoftKeyActions.Activate;
				if(this.rbExit.Checked)
					return SoftKeyActions.Exit;
				if(this.rbKill.Checked)
					return SoftKeyActions.Kill;
				if(this.rbRefresh.Checked)
					return SoftKeyActions.Refresh;
				return SoftKeyActions.SystemStatus;
			}
		}
	}
}
