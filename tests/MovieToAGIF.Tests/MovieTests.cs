/*
 * Opens test movies in a shown form and drives it the way its controls do. The tests compare the
 * picture shown and the status labels against frames decoded separately by ffmpeg. They cover
 * opening, seeking, the export range and zoom, failed opens, PNG and JPEG export with the
 * still-image item, and the release of the movie on close.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using MovieToAGIF;
using Xunit;

public class MovieTests
{
	[Fact]
	public void OpeningAMovieShowsFrameZeroAndItsLengthAndSizesTheForm()
	{
		using (Form1 form = Movies.Open(Movies.TestSource))
		{
			PictureBox picture = Movies.Get<PictureBox>(form, "pictureBox1");
			Assert.Equal("0:00:03", Movies.Label(form, "DurationLbl"));
			Assert.Equal("0:00:00 - 0:00:03", Movies.Label(form, "RangeLbl"));
			Assert.Equal(3000, Movies.Get<TrackBar>(form, "trackBar1").Maximum);
			// The picture takes the movie's own 162x120 size, so the row padding must not show up
			// as extra width.
			Assert.Equal(162, picture.Width);
			Assert.Equal(120, picture.Height);
			// A mean channel difference under 1 means the shown image matches ffmpeg's frame
			// nearly exactly.
			Assert.True(Movies.Difference(picture.Image, Movies.Frame(Movies.TestSource, 0, 162, 120)) < 1);
		}
	}

	[Fact]
	public void SeekingShowsTheFrameAtThatTimeAndThePosition()
	{
		using (Form1 form = Movies.Open(Movies.TestSource))
		{
			Movies.Seek(form, 2000);
			Image shown = Movies.Get<PictureBox>(form, "pictureBox1").Image;
			Assert.Equal("0:00:02", Movies.Label(form, "PositionLbl"));
			Assert.True(Movies.Difference(shown, Movies.Frame(Movies.TestSource, 2000, 162, 120)) < 1);
			// The frames at 0 and 2 s differ by more than 20, so the match above cannot be passed
			// by a frame that never changes.
			Assert.True(Movies.Difference(shown, Movies.Frame(Movies.TestSource, 0, 162, 120)) > 20);

			// the end of the movie still shows its last frame
			Movies.Seek(form, 3000);
			// Seeking to 3000 ms, the movie's length, still replaces the image.
			Assert.NotSame(shown, Movies.Get<PictureBox>(form, "pictureBox1").Image);
		}
	}

	[Fact]
	public void TheRangeButtonsKeepTheWidthWhenTheyPassEachOtherAndTheZoomItemsSetTheSeekBar()
	{
		using (Form1 form = Movies.Open(Movies.TestSource))
		{
			Button start = Movies.Get<Button>(form, "StartPtBtn"), end = Movies.Get<Button>(form, "EndPtBtn");
			TrackBar seek = Movies.Get<TrackBar>(form, "trackBar1");
			Movies.Seek(form, 1000);
			start.PerformClick();
			Movies.Seek(form, 2000);
			end.PerformClick();
			Assert.Equal("0:00:01 - 0:00:02", Movies.Label(form, "RangeLbl"));

			// out of range: the zoom centres the thumb, then the seek bar spans the range
			Movies.Seek(form, 2500);
			Movies.Get<ToolStripMenuItem>(form, "zoomToCurrentExportRangeToolStripMenuItem").PerformClick();
			// With the range at 1000–2000 ms, the zoom makes those the seek bar's limits and puts
			// the thumb at their middle, 1500.
			Assert.Equal(new[] { 1000, 1500, 2000 }, new[] { seek.Minimum, seek.Value, seek.Maximum });
			Movies.Get<ToolStripMenuItem>(form, "zoomNormalToolStripMenuItem").PerformClick();
			Assert.Equal(new[] { 0, 3000 }, new[] { seek.Minimum, seek.Maximum });

			// a start past the end moves the range, its end clipped to the movie
			Movies.Seek(form, 2500);
			start.PerformClick();
			// The range keeps its 1000 ms width, so the end would be 3500; it is clipped to the
			// 3000 ms length.
			Assert.Equal(new[] { 2500, 3000 }, new[] { Movies.Get<int>(form, "g_Start"), Movies.Get<int>(form, "g_End") });

			// an end before the start moves it back, its start clipped at zero
			Movies.Seek(form, 400);
			end.PerformClick();
			// The width is now 500 (2500 to 3000), so the start would be −100; it is clipped to 0.
			Assert.Equal(new[] { 0, 400 }, new[] { Movies.Get<int>(form, "g_Start"), Movies.Get<int>(form, "g_End") });
		}
	}

	[Fact]
	public void AFileThatIsNoMovieLeavesTheFormAsItWas()
	{
		string text = Path.Combine(Movies.Folder, "not a movie.mp4");
		File.WriteAllText(text, "no movie here");
		using (Form1 form = new Form1())
		{
			form.Show();
			string said = Movies.Answer(text, Movies.Click(form, "openMovieToolStripMenuItem"));
			Assert.Equal("Could not open the movie " + text, said);
			Assert.False(Movies.Get<bool>(form, "HasOpenMovie"));
			// A fresh form with no movie shows a 0–5 s range, which the failed open leaves
			// unchanged.
			Assert.Equal("0:00:00 - 0:00:05", Movies.Label(form, "RangeLbl"));

			Assert.True(form.OpenMovie(Movies.TestSource));
			Image shown = Movies.Get<PictureBox>(form, "pictureBox1").Image;
			Assert.False(form.OpenMovie(text));
			// A failed open over a loaded movie keeps its picture, its 3000 ms duration and
			// working seeking.
			Assert.Same(shown, Movies.Get<PictureBox>(form, "pictureBox1").Image);
			Assert.Equal(3000, Movies.Get<int>(form, "g_dur"));
			Movies.Seek(form, 1000);
			Assert.Equal("0:00:01", Movies.Label(form, "PositionLbl"));
		}
	}

	[Fact]
	public void ExportPngAndJpegSaveTheFrameShownAndTheDebugItemShowsAStillImage()
	{
		string png = Path.Combine(Movies.Folder, "frame.png"), jpeg = Path.Combine(Movies.Folder, "frame.jpg");
		File.Delete(png);
		File.Delete(jpeg);
		using (Form1 form = Movies.Open(Movies.TestSource))
		{
			Movies.Seek(form, 1000);
			Color[,] frame = Movies.Frame(Movies.TestSource, 1000, 162, 120);
			Movies.Answer(png, Movies.Click(form, "ExportPNGMI"));
			Movies.Answer(jpeg, Movies.Click(form, "ExportJPEGMI"));
			using (Image saved = Image.FromFile(png))
				Assert.True(Movies.Difference(saved, frame) < 1);
			using (Image saved = Image.FromFile(jpeg))
				Assert.True(Movies.Difference(saved, frame) < 8);

			// Seeking to 0 first means a match afterwards can only come from loading the PNG saved
			// at 1 s.
			Movies.Seek(form, 0);
			Movies.Answer(png, Movies.Click(form, "dEBUGOpenStillImageToolStripMenuItem"));
			Assert.True(Movies.Difference(Movies.Get<PictureBox>(form, "pictureBox1").Image, frame) < 1);
		}
	}

	[Fact]
	public unsafe void ClosingTheWindowReleasesTheMovie()
	{
		Form1 form = Movies.Open(Movies.TestSource);
		form.Close();
		// Closing must leave the m_mr pointer field null.
		Assert.True(System.Reflection.Pointer.Unbox(Movies.Get<object>(form, "m_mr")) == null);
	}
}
