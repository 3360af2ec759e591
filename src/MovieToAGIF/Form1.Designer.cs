using System;

namespace MovieToAGIF
{
	public partial class Form1 : System.Windows.Forms.Form
	{
		public unsafe Form1()
			: base()
		{
			this.InitializeComponent();

			this.HasOpenMovie = false;
			this.g_Start = 0;
			this.g_End = 5000;
			this.g_dur = 0;

			Module1.abortFlag = false;
			this.CloseWhenDone = true;
			this.m_mr = null;
		}
		
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				try
				{
					if (null != this.components)
						this.components.Dispose();
				}
				finally
				{
					base.Dispose(disposing);
				}
			}
			else 
				base.Dispose(disposing);
		}
		
		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.menuStrip1 = new System.Windows.Forms.MenuStrip();
			this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.openMovieToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.dEBUGOpenStillImageToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.exportToGIFToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.ExportAnimMI = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripSeparator();
			this.ExportFrameMI = new System.Windows.Forms.ToolStripMenuItem();
			this.ExportPNGMI = new System.Windows.Forms.ToolStripMenuItem();
			this.ExportJPEGMI = new System.Windows.Forms.ToolStripMenuItem();
			this.AboutMI = new System.Windows.Forms.ToolStripMenuItem();
			this.trackBar1 = new System.Windows.Forms.TrackBar();
			this.TrackPopup = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.zoomToCurrentExportRangeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.zoomNormalToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.EndPtBtn = new System.Windows.Forms.Button();
			this.StartPtBtn = new System.Windows.Forms.Button();
			this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
			this.statusStrip1 = new System.Windows.Forms.StatusStrip();
			this.RangeLbl = new System.Windows.Forms.ToolStripStatusLabel();
			this.PositionLbl = new System.Windows.Forms.ToolStripStatusLabel();
			this.DurationLbl = new System.Windows.Forms.ToolStripStatusLabel();
			this.SaveDlg = new System.Windows.Forms.SaveFileDialog();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
			this.menuStrip1.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.trackBar1)).BeginInit();
			this.TrackPopup.SuspendLayout();
			this.statusStrip1.SuspendLayout();
			this.SuspendLayout();
			// 
			// pictureBox1
			// 
			this.pictureBox1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.pictureBox1.Location = new System.Drawing.Point(12, 40);
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new System.Drawing.Size(268, 188);
			this.pictureBox1.TabIndex = 1;
			this.pictureBox1.TabStop = false;
			// 
			// menuStrip1
			// 
			this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileToolStripMenuItem,
            this.exportToGIFToolStripMenuItem,
            this.AboutMI});
			this.menuStrip1.Location = new System.Drawing.Point(0, 0);
			this.menuStrip1.Name = "menuStrip1";
			this.menuStrip1.Size = new System.Drawing.Size(292, 24);
			this.menuStrip1.TabIndex = 0;
			this.menuStrip1.Text = "menuStrip1";
			// 
			// fileToolStripMenuItem
			// 
			this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.openMovieToolStripMenuItem,
            this.dEBUGOpenStillImageToolStripMenuItem,
            this.exitToolStripMenuItem});
			this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
			this.fileToolStripMenuItem.Size = new System.Drawing.Size(37, 20);
			this.fileToolStripMenuItem.Text = "&File";
			// 
			// openMovieToolStripMenuItem
			// 
			this.openMovieToolStripMenuItem.Name = "openMovieToolStripMenuItem";
			this.openMovieToolStripMenuItem.Size = new System.Drawing.Size(217, 22);
			this.openMovieToolStripMenuItem.Text = "Open movie...";
			this.openMovieToolStripMenuItem.Click += new System.EventHandler(this.openMovieToolStripMenuItem_Click);
			// 
			// dEBUGOpenStillImageToolStripMenuItem
			// 
			this.dEBUGOpenStillImageToolStripMenuItem.Name = "dEBUGOpenStillImageToolStripMenuItem";
			this.dEBUGOpenStillImageToolStripMenuItem.Size = new System.Drawing.Size(217, 22);
			this.dEBUGOpenStillImageToolStripMenuItem.Text = "(DEBUG) Open still image...";
			this.dEBUGOpenStillImageToolStripMenuItem.Visible = false;
			this.dEBUGOpenStillImageToolStripMenuItem.Click += new System.EventHandler(this.dEBUGOpenStillImageToolStripMenuItem_Click);
			// 
			// exitToolStripMenuItem
			// 
			this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
			this.exitToolStripMenuItem.Size = new System.Drawing.Size(217, 22);
			this.exitToolStripMenuItem.Text = "&Exit";
			this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
			// 
			// exportToGIFToolStripMenuItem
			// 
			this.exportToGIFToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.ExportAnimMI,
            this.toolStripMenuItem1,
            this.ExportFrameMI,
            this.ExportPNGMI,
            this.ExportJPEGMI});
			this.exportToGIFToolStripMenuItem.Name = "exportToGIFToolStripMenuItem";
			this.exportToGIFToolStripMenuItem.Size = new System.Drawing.Size(52, 20);
			this.exportToGIFToolStripMenuItem.Text = "&Export";
			// 
			// ExportAnimMI
			// 
			this.ExportAnimMI.Name = "ExportAnimMI";
			this.ExportAnimMI.Size = new System.Drawing.Size(282, 22);
			this.ExportAnimMI.Text = "Export to animated GIF...";
			this.ExportAnimMI.Click += new System.EventHandler(this.ExportAnimMI_Click);
			// 
			// toolStripMenuItem1
			// 
			this.toolStripMenuItem1.Name = "toolStripMenuItem1";
			this.toolStripMenuItem1.Size = new System.Drawing.Size(279, 6);
			// 
			// ExportFrameMI
			// 
			this.ExportFrameMI.Name = "ExportFrameMI";
			this.ExportFrameMI.Size = new System.Drawing.Size(282, 22);
			this.ExportFrameMI.Text = "Export current frame to still image GIF...";
			this.ExportFrameMI.Click += new System.EventHandler(this.ExportFrameMI_Click);
			// 
			// ExportPNGMI
			// 
			this.ExportPNGMI.Name = "ExportPNGMI";
			this.ExportPNGMI.Size = new System.Drawing.Size(282, 22);
			this.ExportPNGMI.Text = "Export current frame to PNG...";
			this.ExportPNGMI.Click += new System.EventHandler(this.ExportPNGMI_Click);
			// 
			// ExportJPEGMI
			// 
			this.ExportJPEGMI.Name = "ExportJPEGMI";
			this.ExportJPEGMI.Size = new System.Drawing.Size(282, 22);
			this.ExportJPEGMI.Text = "Export current frame to JPEG...";
			this.ExportJPEGMI.Click += new System.EventHandler(this.ExportJPEGMI_Click);
			// 
			// AboutMI
			// 
			this.AboutMI.Name = "AboutMI";
			this.AboutMI.Size = new System.Drawing.Size(61, 20);
			this.AboutMI.Text = "About...";
			this.AboutMI.Click += new System.EventHandler(this.AboutMI_Click);
			// 
			// trackBar1
			// 
			this.trackBar1.ContextMenuStrip = this.TrackPopup;
			this.trackBar1.Location = new System.Drawing.Point(42, 234);
			this.trackBar1.Name = "trackBar1";
			this.trackBar1.Size = new System.Drawing.Size(208, 45);
			this.trackBar1.TabIndex = 2;
			this.trackBar1.TickStyle = System.Windows.Forms.TickStyle.None;
			this.trackBar1.Scroll += new System.EventHandler(this.trackBar1_Scroll);
			// 
			// TrackPopup
			// 
			this.TrackPopup.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.zoomToCurrentExportRangeToolStripMenuItem,
            this.zoomNormalToolStripMenuItem});
			this.TrackPopup.Name = "TrackPopup";
			this.TrackPopup.Size = new System.Drawing.Size(231, 48);
			// 
			// zoomToCurrentExportRangeToolStripMenuItem
			// 
			this.zoomToCurrentExportRangeToolStripMenuItem.Name = "zoomToCurrentExportRangeToolStripMenuItem";
			this.zoomToCurrentExportRangeToolStripMenuItem.Size = new System.Drawing.Size(230, 22);
			this.zoomToCurrentExportRangeToolStripMenuItem.Text = "Zoom to current export range";
			this.zoomToCurrentExportRangeToolStripMenuItem.Click += new System.EventHandler(this.zoomToCurrentExportRangeToolStripMenuItem_Click);
			// 
			// zoomNormalToolStripMenuItem
			// 
			this.zoomNormalToolStripMenuItem.Name = "zoomNormalToolStripMenuItem";
			this.zoomNormalToolStripMenuItem.Size = new System.Drawing.Size(230, 22);
			this.zoomNormalToolStripMenuItem.Text = "Zoom normal";
			this.zoomNormalToolStripMenuItem.Click += new System.EventHandler(this.zoomNormalToolStripMenuItem_Click);
			// 
			// EndPtBtn
			// 
			this.EndPtBtn.Location = new System.Drawing.Point(256, 234);
			this.EndPtBtn.Name = "EndPtBtn";
			this.EndPtBtn.Size = new System.Drawing.Size(24, 24);
			this.EndPtBtn.TabIndex = 3;
			this.EndPtBtn.Text = "}";
			this.toolTip1.SetToolTip(this.EndPtBtn, "Set as end point");
			this.EndPtBtn.UseVisualStyleBackColor = true;
			this.EndPtBtn.Click += new System.EventHandler(this.EndPtBtn_Click);
			// 
			// StartPtBtn
			// 
			this.StartPtBtn.Location = new System.Drawing.Point(12, 234);
			this.StartPtBtn.Name = "StartPtBtn";
			this.StartPtBtn.Size = new System.Drawing.Size(24, 24);
			this.StartPtBtn.TabIndex = 1;
			this.StartPtBtn.Text = "{";
			this.toolTip1.SetToolTip(this.StartPtBtn, "Set as start point");
			this.StartPtBtn.UseVisualStyleBackColor = true;
			this.StartPtBtn.Click += new System.EventHandler(this.StartPtBtn_Click);
			// 
			// statusStrip1
			// 
			this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.RangeLbl,
            this.PositionLbl,
            this.DurationLbl});
			this.statusStrip1.Location = new System.Drawing.Point(0, 281);
			this.statusStrip1.Name = "statusStrip1";
			this.statusStrip1.ShowItemToolTips = true;
			this.statusStrip1.Size = new System.Drawing.Size(292, 24);
			this.statusStrip1.SizingGrip = false;
			this.statusStrip1.TabIndex = 4;
			this.statusStrip1.Text = "statusStrip1";
			// 
			// RangeLbl
			// 
			this.RangeLbl.BorderSides = System.Windows.Forms.ToolStripStatusLabelBorderSides.Right;
			this.RangeLbl.BorderStyle = System.Windows.Forms.Border3DStyle.RaisedOuter;
			this.RangeLbl.Name = "RangeLbl";
			this.RangeLbl.Size = new System.Drawing.Size(94, 19);
			this.RangeLbl.Text = "0:00:00 - 0:00:05";
			this.RangeLbl.ToolTipText = "Current range for export (h:mm:ss)";
			// 
			// PositionLbl
			// 
			this.PositionLbl.BorderSides = System.Windows.Forms.ToolStripStatusLabelBorderSides.Right;
			this.PositionLbl.Name = "PositionLbl";
			this.PositionLbl.Size = new System.Drawing.Size(47, 19);
			this.PositionLbl.Text = "0:00:00";
			this.PositionLbl.ToolTipText = "Current movie position (h:mm:ss)";
			// 
			// DurationLbl
			// 
			this.DurationLbl.BorderSides = System.Windows.Forms.ToolStripStatusLabelBorderSides.Right;
			this.DurationLbl.BorderStyle = System.Windows.Forms.Border3DStyle.RaisedOuter;
			this.DurationLbl.Name = "DurationLbl";
			this.DurationLbl.Size = new System.Drawing.Size(50, 19);
			this.DurationLbl.Text = "             ";
			this.DurationLbl.ToolTipText = "Total movie duration (h:mm:ss)";
			// 
			// SaveDlg
			// 
			this.SaveDlg.DefaultExt = "gif";
			this.SaveDlg.Filter = "GIF Files|*.gif";
			this.SaveDlg.Title = "Save Image";
			// 
			// Form1
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(292, 305);
			this.Controls.Add(this.statusStrip1);
			this.Controls.Add(this.StartPtBtn);
			this.Controls.Add(this.EndPtBtn);
			this.Controls.Add(this.trackBar1);
			this.Controls.Add(this.pictureBox1);
			this.Controls.Add(this.menuStrip1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.MainMenuStrip = this.menuStrip1;
			this.MaximizeBox = false;
			this.Name = "Form1";
			this.Text = "Movie to Animated GIF Converter";
			this.Load += new System.EventHandler(this.Form1_Load);
			this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.Form1_FormClosed);
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
			this.menuStrip1.ResumeLayout(false);
			this.menuStrip1.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.trackBar1)).EndInit();
			this.TrackPopup.ResumeLayout(false);
			this.statusStrip1.ResumeLayout(false);
			this.statusStrip1.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		
		private void exitToolStripMenuItem_Click(Object sender, EventArgs e)
		{
			this.Close();
		}
		
		private System.Windows.Forms.ToolStripSeparator toolStripMenuItem1;
		private System.Windows.Forms.ToolStripStatusLabel PositionLbl;
		private System.Windows.Forms.ToolStripMenuItem AboutMI;
		private System.Windows.Forms.ToolStripMenuItem ExportJPEGMI;
		private System.Windows.Forms.ContextMenuStrip TrackPopup;
		private System.Windows.Forms.ToolStripMenuItem zoomToCurrentExportRangeToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem zoomNormalToolStripMenuItem;
		private System.Windows.Forms.PictureBox pictureBox1;
		private System.Windows.Forms.MenuStrip menuStrip1;
		private System.Windows.Forms.ToolStripMenuItem fileToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem openMovieToolStripMenuItem;
		private System.Windows.Forms.TrackBar trackBar1;
		private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
		private System.Windows.Forms.Button EndPtBtn;
		private System.Windows.Forms.Button StartPtBtn;
		private System.Windows.Forms.ToolTip toolTip1;
		private System.Windows.Forms.StatusStrip statusStrip1;
		private System.Windows.Forms.ToolStripStatusLabel RangeLbl;
		private System.Windows.Forms.ToolStripStatusLabel DurationLbl;
		private System.Windows.Forms.ToolStripMenuItem exportToGIFToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem ExportAnimMI;
		private System.Windows.Forms.ToolStripMenuItem ExportFrameMI;
		private System.Windows.Forms.SaveFileDialog SaveDlg;
		private System.Windows.Forms.ToolStripMenuItem ExportPNGMI;
		private System.Windows.Forms.ToolStripMenuItem dEBUGOpenStillImageToolStripMenuItem;
		
		private System.ComponentModel.IContainer components;
		
		#endregion
		
		private int g_End;
		private int g_Start;
		private int g_dur;
		private bool CloseWhenDone;
		private bool HasOpenMovie;
		private unsafe MediaReader* m_mr;
	}
}
