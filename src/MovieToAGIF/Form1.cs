using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using MovieToAGIF;

namespace MovieToAGIF
{
	public partial class Form1
	{		
		
		// format milliseconds as h:mm:ss
		private string MakeTimeString(int MS)
		{
			int hours, minutes, seconds;
			string minStr, secStr;
			
			// Hours are not wrapped, while minutes and seconds are taken modulo 60, so 3725000 ms
			// gives "1:02:05".
			hours = MS / 3600000;
			minutes = MS / 60000 % 60;
			seconds = MS / 1000 % 60;
			
			if (seconds < 10)
				secStr = "0" + Convert.ToString(seconds);
			else
				secStr = Convert.ToString(seconds);
			
			if (minutes < 10)
				minStr = "0" + Convert.ToString(minutes);
			else
				minStr = Convert.ToString(minutes);
			
			return Convert.ToString(hours) + ":" + minStr + ":" + secStr;
		}
		
		// copy a managed string into a null-terminated native char buffer
		private unsafe sbyte* MSConvert(string ManagedString)
		{
			int len = ManagedString.Length;
			char[] chars = ManagedString.ToCharArray();
			// The buffer gets one extra byte so the terminating zero can sit at index len; each
			// char is narrowed to its low 8 bits.
			sbyte* buf = (sbyte*)Module1.AllocateMemory((uint)(len + 1));
			
			buf[len] = 0;
			for (int i = 0; i < len; i++)
				buf[i] = (sbyte)chars[i];
			
			return buf;
		}
		
		private void trackBar1_Scroll(System.Object sender, System.EventArgs e)
		{
			if (!HasOpenMovie)
				return;
			
			UpdateFrame(trackBar1.Value);
			PositionLbl.Text = MakeTimeString(trackBar1.Value);
		}
		
		private void ExportPNGMI_Click(System.Object sender, System.EventArgs e)
		{
			Bitmap bmp = null;
			
			if (!HasOpenMovie)
				return;
			
			SaveDlg.Filter = "PNG Files|*.png";
			SaveDlg.DefaultExt = "png";
			
			if (DialogResult.OK == SaveDlg.ShowDialog())
			{
				bmp = new Bitmap(pictureBox1.Image);
				
				bmp.Save(SaveDlg.FileName, System.Drawing.Imaging.ImageFormat.Png);
			}
		}
		
		private void dEBUGOpenStillImageToolStripMenuItem_Click(System.Object sender, System.EventArgs e)
		{
			OpenFileDialog dlg = null;
			
			dlg = new OpenFileDialog();
			dlg.Filter = "Images|*.jpg;*jpeg;*.bmp;*.png";
			if (DialogResult.OK == dlg.ShowDialog())
			{
				pictureBox1.Load(dlg.FileName);
				SizeForFrame(pictureBox1.Image.Width, pictureBox1.Image.Height);
			}
			
			if (null != dlg)
				dlg.Dispose();
		}
		
		// knowing size we want for movie viewing area, fix the positions of all the items on the form to work with that
		private void SizeForFrame(int w, int h)
		{
			int dw, dh;
			System.Drawing.Size sz;
			Point loc;
			
			// how different are we (current) from where we are supposed to be?
			dw = this.Width - pictureBox1.Width;
			dh = this.Height - pictureBox1.Height;
			
			// set the new size
			pictureBox1.Width = w;
			pictureBox1.Height = h;
			
			// set the size of the main form now
			this.Width = w + dw;
			this.Height = h + dh;
			
			// -----now position the controls based on new size-----
			// first position the tracker bar
			loc = pictureBox1.Location;
			loc = new Point(trackBar1.Location.X, loc.Y + pictureBox1.Height + 6);
			trackBar1.Location = loc;
			// position the start button
			loc = new Point(StartPtBtn.Location.X, trackBar1.Location.Y);
			StartPtBtn.Location = loc;
			// position the end button
			loc = new Point(pictureBox1.Left + pictureBox1.Width - EndPtBtn.Width, trackBar1.Location.Y);
			EndPtBtn.Location = loc;
			// now size the seek bar
			sz = trackBar1.Size;
			// The 12 covers the two 6-pixel gaps between the seek bar and the start and end
			// buttons.
			sz.Width = pictureBox1.Width - EndPtBtn.Width - StartPtBtn.Width - 12;
			trackBar1.Size = sz;
		}
		
		private void StartPtBtn_Click(System.Object sender, System.EventArgs e)
		{
			if (!HasOpenMovie)
				return;
			
			// A start point past the current end shifts the whole range and keeps its width. For
			// example, 1000-3000 with the thumb at 4000 becomes 4000-6000, and the end is then
			// clipped to the duration.
			if (this.trackBar1.Value > g_End)
			{
				// preserve width
				int wid = g_End - g_Start;
				
				// move start marker
				g_Start = this.trackBar1.Value;
				g_End = g_Start + wid;
				
				if (g_End > g_dur)
				{
					g_End = g_dur;
				}
			}
			else
				this.g_Start = this.trackBar1.Value;
			
			UpdateSBar();
		}
		
		private void EndPtBtn_Click(System.Object sender, System.EventArgs e)
		{
			if (!HasOpenMovie)
				return;
			
			// This mirrors the start button: the range shifts back with its width kept, and the
			// start is clipped at zero.
			if (this.trackBar1.Value < g_Start)
			{
				// preserve width
				int wid = g_End - g_Start;
				
				// move end marker
				g_End = this.trackBar1.Value;
				g_Start = g_End - wid;
				
				if (g_Start < 0)
					g_Start = 0;
			}
			else
				this.g_End = this.trackBar1.Value;
			
			UpdateSBar();
		}
		
		private void UpdateSBar()
		{
			this.RangeLbl.Text = MakeTimeString(g_Start) + " - " + MakeTimeString(g_End);
		}
		
		private void ExportJPEGMI_Click(System.Object sender, System.EventArgs e)
		{
			Bitmap bmp = null;
			
			if (!HasOpenMovie)
				return;
			
			SaveDlg.Filter = "JPEG Files|*.jpg;*.jpeg";
			SaveDlg.DefaultExt = "jpg";
			
			if (DialogResult.OK == SaveDlg.ShowDialog())
			{
				bmp = new Bitmap(pictureBox1.Image);
				
				bmp.Save(SaveDlg.FileName, System.Drawing.Imaging.ImageFormat.Jpeg);
			}
		}
		
		private void zoomToCurrentExportRangeToolStripMenuItem_Click(System.Object sender, System.EventArgs e)
		{
			// make sure we are in the middle of the range
			if (trackBar1.Value < g_Start || trackBar1.Value > g_End)
				trackBar1.Value = g_Start + (g_End - g_Start) / 2;
			
			trackBar1.Minimum = g_Start;
			trackBar1.Maximum = g_End;
		}
		
		private void zoomNormalToolStripMenuItem_Click(System.Object sender, System.EventArgs e)
		{
			trackBar1.Minimum = 0;
			trackBar1.Maximum = g_dur;
		}
		
		public unsafe void Form1_Load(System.Object sender, System.EventArgs e)
		{
			// COM is initialised once on the UI thread when the form loads.
			Module1.CoInitialize(0);
		}
	}
}
