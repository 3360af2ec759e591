using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using MovieToAGIF;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Test movies made with ffmpeg, and reaching into Form1 as its handlers do.
static class Movies
{
	internal static readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "MovieToAGIF.Tests")).FullName;

	// 3 s, 162x120 (rows of 486 bytes, which DirectShow pads), a changing picture
	internal static readonly string TestSource = Make("testsrc.mp4", "testsrc=size=162x120:rate=25:duration=3");
	// 1.5 s of red, then 1.5 s of blue
	internal static readonly string RedThenBlue = Make("redblue.mp4", "color=red:size=160x120:rate=25:duration=1.5[r];color=blue:size=160x120:rate=25:duration=1.5[b];[r][b]concat");

	internal static string Make(string name, string source)
	{
		string file = Path.Combine(Folder, name);
		Run("-y -f lavfi -i \"" + source + "\" -pix_fmt yuv420p \"" + file + "\"");
		return file;
	}

	// the movie's frame at ms, as ffmpeg decodes it
	internal static Color[,] Frame(string movie, int ms, int width, int height)
	{
		byte[] bgr = Run("-ss " + (ms / 1000.0).ToString(CultureInfo.InvariantCulture) + " -i \"" + movie + "\" -frames:v 1 -f rawvideo -pix_fmt bgr24 -");
		Color[,] frame = new Color[width, height];
		for (int y = 0; y < height; y++)
			for (int x = 0; x < width; x++)
			{
				int i = (y * width + x) * 3;
				frame[x, y] = Color.FromArgb(bgr[i + 2], bgr[i + 1], bgr[i]);
			}
		return frame;
	}

	static byte[] Run(string arguments)
	{
		ProcessStartInfo start = new ProcessStartInfo("ffmpeg", "-v error " + arguments);
		start.UseShellExecute = false;
		start.RedirectStandardOutput = true;
		using (Process process = Process.Start(start))
		{
			MemoryStream output = new MemoryStream();
			process.StandardOutput.BaseStream.CopyTo(output);
			process.WaitForExit();
			Assert.Equal(0, process.ExitCode);
			return output.ToArray();
		}
	}

	// the mean difference of the channels between the image and the frame
	internal static double Difference(Image image, Color[,] frame)
	{
		long total = 0;
		using (Bitmap bmp = new Bitmap(image))
		{
			for (int y = 0; y < bmp.Height; y++)
				for (int x = 0; x < bmp.Width; x++)
				{
					Color a = bmp.GetPixel(x, y), b = frame[x, y];
					total += Math.Abs(a.R - b.R) + Math.Abs(a.G - b.G) + Math.Abs(a.B - b.B);
				}
			return total / (3.0 * bmp.Width * bmp.Height);
		}
	}

	internal static Form1 Open(string movie)
	{
		Form1 form = new Form1();
		form.Show();
		Assert.True(form.OpenMovie(movie));
		return form;
	}

	internal static T Get<T>(Form1 form, string name)
	{
		return (T)typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
	}

	internal static string Label(Form1 form, string name)
	{
		return Get<ToolStripStatusLabel>(form, name).Text;
	}

	// run action, answering its modal dialogs as a user does: a file dialog with fileName, a message box
	// with OK; gives what the last message box said
	internal static string Answer(string fileName, Action action)
	{
		string said = null;
		Form typedIn = null;
		Timer timer = new Timer();
		timer.Interval = 200;
		timer.Tick += (sender, e) =>
		{
			Form dialog = Application.OpenForms.Cast<Form>().LastOrDefault(form => form.Modal);
			ComboBox name = (null == dialog) ? null : dialog.Controls.OfType<ComboBox>().FirstOrDefault(box => box.DropDownStyle == ComboBoxStyle.DropDown);
			if (null == dialog)
				return;
			// the file name is typed one tick before the dialog is accepted
			if (null != name && typedIn != dialog)
			{
				name.Text = fileName;
				typedIn = dialog;
				return;
			}
			FieldInfo text = dialog.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
			if (null != text)
				said = (string)text.GetValue(dialog);
			dialog.AcceptButton.PerformClick();
		};
		timer.Start();
		action();
		timer.Dispose();
		return said;
	}

	internal static Action Click(Form1 form, string item)
	{
		return Get<ToolStripMenuItem>(form, item).PerformClick;
	}

	// move the seek bar as a user does
	internal static void Seek(Form1 form, int ms)
	{
		Get<TrackBar>(form, "trackBar1").Value = ms;
		typeof(Form1).GetMethod("trackBar1_Scroll", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { null, EventArgs.Empty });
	}
}
