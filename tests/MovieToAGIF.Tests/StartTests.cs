/*
 * Starts the program through Module1.Main and opens the About box, checking the title, the default
 * range and the exit code.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using MovieToAGIF;
using Xunit;

public class StartTests
{
	[Fact]
	public void MainRunsTheFormWithItsTitleAndStatusBarAndClosingEndsIt()
	{
		int result = -1;
		Thread thread = new Thread(() => result = Module1.Main(new string[0]));
		// WinForms needs an STA thread, and the loop waits up to 10 s for the form to appear.
		thread.SetApartmentState(ApartmentState.STA);
		thread.Start();
		for (int i = 0; i < 200 && Application.OpenForms.Count == 0; i++)
			Thread.Sleep(50);

		Form1 form = (Form1)Application.OpenForms[0];
		string title = null, range = null;
		// The form belongs to the other thread, so it is read and closed through Invoke.
		form.Invoke(new Action(() =>
		{
			title = form.Text;
			range = Movies.Label(form, "RangeLbl");
			form.Close();
		}));

		Assert.True(thread.Join(20000));
		Assert.Equal("Movie to Animated GIF Converter", title);
		Assert.Equal("0:00:00 - 0:00:05", range);
		Assert.Equal(0, result);
	}

	[Fact]
	public void AboutShowsTheProgramsName()
	{
		using (Form1 form = new Form1())
		{
			form.Show();
			string said = Movies.Answer(null, Movies.Click(form, "AboutMI"));
			Assert.Equal("Movie to Animated GIF Converter", said);
		}
	}
}
