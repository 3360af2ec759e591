using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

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
				bmp.Dispose();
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
				bmp.Dispose();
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
		
		private void openMovieToolStripMenuItem_Click(System.Object sender, System.EventArgs e)
		{
			OpenFileDialog dlg = null;
			
			dlg = new OpenFileDialog();
			dlg.Filter = "Movies|*.avi;*.mpg;*.mpeg;*.wmv;*.mp4;*.mov;*.mkv|All Files|*.*";
			if (DialogResult.OK == dlg.ShowDialog() && !OpenMovie(dlg.FileName))
				MessageBox.Show("Could not open the movie " + dlg.FileName, "Open movie");
			
			if (null != dlg)
				dlg.Dispose();
		}
		
		// open a movie and show its first frame; a file that cannot be opened leaves the form as it was
		internal unsafe bool OpenMovie(string FileName)
		{
			int w, h, dur;
			sbyte* name = MSConvert(FileName);
			MediaReader* mr = (MediaReader*)Module1.@new((uint)sizeof(void*));
			bool opened = Module1.OpenMediaReader(mr, name);
			
			Module1.delete(name);
			if (!opened)
			{
				Module1.CloseMediaReader(mr);
				Module1.delete(mr);
				return false;
			}
			
			CloseMovie();
			m_mr = mr;
			Module1.GetMediaInfo(m_mr, &w, &h, &dur);
			g_dur = dur;
			
			trackBar1.Minimum = 0;
			trackBar1.Maximum = g_dur;
			trackBar1.Value = 0;
			DurationLbl.Text = MakeTimeString(g_dur);
			PositionLbl.Text = MakeTimeString(0);
			
			// keep the export range inside the movie
			if (g_End > g_dur)
				g_End = g_dur;
			if (g_Start > g_End)
				g_Start = 0;
			UpdateSBar();
			
			SizeForFrame(w, h);
			HasOpenMovie = true;
			UpdateFrame(0);
			return true;
		}
		
		private unsafe void CloseMovie()
		{
			if (null != m_mr)
			{
				Module1.CloseMediaReader(m_mr);
				Module1.delete(m_mr);
				m_mr = null;
			}
		}
		
		// show the frame at ms
		private void UpdateFrame(int ms)
		{
			Bitmap frame = ReadFrame(ms);
			
			if (null == frame)
				return;
			
			if (null != pictureBox1.Image)
				pictureBox1.Image.Dispose();
			pictureBox1.Image = frame;
		}
		
		// the movie's frame at ms, or null when it cannot be read
		private unsafe Bitmap ReadFrame(int ms)
		{
			int w, h, dur;
			Bitmap bmp = null;
			BitmapData data = null;
			bool read;
			
			Module1.GetMediaInfo(m_mr, &w, &h, &dur);
			bmp = new Bitmap(w, h, PixelFormat.Format32bppRgb);
			data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
			read = Module1.ReadMediaFrame(m_mr, ms, (uint*)data.Scan0);
			bmp.UnlockBits(data);
			
			if (!read)
			{
				bmp.Dispose();
				return null;
			}
			return bmp;
		}
		
		private void ExportFrameMI_Click(System.Object sender, System.EventArgs e)
		{
			ExportGIF(ExportFrameGIF);
		}
		
		private void ExportAnimMI_Click(System.Object sender, System.EventArgs e)
		{
			ExportGIF(ExportAnimGIF);
		}
		
		// ask for a .gif file and hand its name to export, showing what went wrong
		private void ExportGIF(Func<string, string> export)
		{
			string error = null;
			
			if (!HasOpenMovie)
				return;
			
			SaveDlg.Filter = "GIF Files|*.gif";
			SaveDlg.DefaultExt = "gif";
			
			if (DialogResult.OK == SaveDlg.ShowDialog() && null != (error = export(SaveDlg.FileName)))
				MessageBox.Show(error, "Export");
		}
		
		// save the frame shown as a one-image GIF; null when written, else what went wrong
		internal unsafe string ExportFrameGIF(string FileName)
		{
			ObnozoGIFFile gif = new ObnozoGIFFile();
			sbyte* name = MSConvert(FileName);
			bool written = gif.OpenFile(name, pictureBox1.Image.Width, pictureBox1.Image.Height, false)
				&& WriteGIFImage(gif, new Bitmap(pictureBox1.Image), null);
			
			gif.CloseFile();
			Module1.delete(name);
			return written ? null : gif.errormsg;
		}
		
		// save the export range as a looping GIF, a frame every 100 ms shown for 10/100 s
		internal unsafe string ExportAnimGIF(string FileName)
		{
			int w, h, dur;
			ObnozoGIFFile gif = new ObnozoGIFFile();
			ObnozoGIFFile.GraphicControlExtension gce = new ObnozoGIFFile.GraphicControlExtension();
			sbyte* name = MSConvert(FileName);
			bool written;
			
			Module1.GetMediaInfo(m_mr, &w, &h, &dur);
			gce.Delay = 10;
			gce.SetDisposalMethod(1);
			written = gif.OpenFile(name, w, h, true);
			for (int ms = g_Start; written && ms <= g_End && !Module1.abortFlag; ms += 100)
			{
				Bitmap frame = ReadFrame(ms);
				
				if (null == frame)
					gif.errormsg = "Could not read the frame at " + MakeTimeString(ms);
				written = null != frame && WriteGIFImage(gif, frame, gce);
			}
			
			gif.CloseFile();
			Module1.delete(name);
			return written ? null : gif.errormsg;
		}
		
		// cut a frame to a palette of 256 colors and write it as an image of the file
		private unsafe bool WriteGIFImage(ObnozoGIFFile gif, Bitmap frame, ObnozoGIFFile.GraphicControlExtension gce)
		{
			int w = frame.Width, h = frame.Height;
			BitmapData data = frame.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
			byte* indices = (byte*)Module1.@new((uint)(w * h));
			uint* palette = (uint*)Module1.@new(256 * 4);
			bool written;
			
			Module1.memset(palette, 0, 256 * 4);
			Module1.QuantizeFrame((uint*)data.Scan0, w, h, indices, palette);
			frame.UnlockBits(data);
			frame.Dispose();
			
			written = gif.WriteImage(indices, palette, w, h, 8, gce);
			Module1.delete(indices);
			Module1.delete(palette);
			return written;
		}
		
		private void AboutMI_Click(System.Object sender, System.EventArgs e)
		{
			MessageBox.Show(this.Text, "About");
		}
		
		private void Form1_FormClosed(System.Object sender, FormClosedEventArgs e)
		{
			CloseMovie();
			HasOpenMovie = false;
			Module1.CoUninitialize();
		}
		
		public unsafe void Form1_Load(System.Object sender, System.EventArgs e)
		{
			// COM is initialised once on the UI thread when the form loads.
			Module1.CoInitialize(null);
		}
	}
}
