/*
 * Exercises the player control on a shown host form, with a fresh test object per test as xUnit
 * creates them and the host disposed afterwards. The handlers log every size and frame report to
 * events, and recover each frame's number from the red of pixel (0, 0) into frames. Find, Click
 * and PlayToEnd pump the message loop while the control's state-driven buttons catch up.
 * OpenAnswering records the text of any message box that an open shows.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using AVIPlayer;
using Xunit;

namespace Tests
{
	/// <summary>
	/// AVIPlayerControl on a host form, playing data/test.avi: 3 x 2 pixels, 30 frames, the video
	/// stream second after an audio stream. In frame k the top row is (8k, 100 + 50x, 0) and the
	/// bottom row (8k, 0, 100 + 50x).
	/// </summary>
	public class AVIPlayerControlTests : IDisposable
	{
		static readonly string testAVI = Path.Combine(Path.GetDirectoryName(typeof(AVIPlayerControlTests).Assembly.Location), "data", "test.avi");

		Form host = new Form();
		AVIPlayerControl player = new AVIPlayerControl();
		List<string> events = new List<string>();
		List<int> frames = new List<int>();
		Bitmap lastFrame;
		string message;

		public AVIPlayerControlTests()
		{
			host.Controls.Add(player);
			player.FrameSizeChanged += (sender, e) => events.Add("size " + e.width + "x" + e.height);
			player.FrameArrived += (sender, e) =>
			{
				lastFrame = e.bitmap;
				// Frame k has red 8k, so dividing by 8 gives k back; frame 17's red of 136 yields
				// 17.
				frames.Add(e.bitmap.GetPixel(0, 0).R / 8);
				events.Add("frame " + frames.Last());
			};
			host.Show();
			// the buttons follow the state from the first 100 ms tick on
			Ui.PumpUntil(() => !Find("playButton").Enabled);
		}

		public void Dispose()
		{
			host.Dispose();
		}

		Control Find(string name)
		{
			return player.Controls.Find(name, true)[0];
		}

		void Click(string name)
		{
			// The buttons follow the state only on the control's ticks, so the click waits up to
			// the default 3 s for the button to be enabled.
			Assert.True(Ui.PumpUntil(() => Find(name).Enabled), name + " stays disabled");
			((Button)Find(name)).PerformClick();
		}

		// Frame numbers handed out after Play until none has come for 400 ms.
		List<int> PlayToEnd()
		{
			// before skips frames logged earlier; seen starts at -1 so the first check records the
			// count and starts the 400 ms quiet clock.
			int before = frames.Count, seen = -1;
			DateTime last = DateTime.Now;
			Click("playButton");
			// Thirty frames at 40 ms take about 1.2 s, well inside the 5 s limit.
			Assert.True(Ui.PumpUntil(() =>
			{
				if (frames.Count != seen)
				{
					seen = frames.Count;
					last = DateTime.Now;
				}
				return DateTime.Now - last > TimeSpan.FromMilliseconds(400);
			}, 5000));
			Assert.True(Find("playButton").Enabled);
			return frames.Skip(before).ToList();
		}

		void OpenAnswering(string fileName)
		{
			message = null;
			// Each modal form opened during the open has its text read as a message box's and is
			// closed; message stays null when none opens.
			Ui.Answering(form => { message = Ui.MessageText(form); form.Close(); }, () => player.OpenAVIFile(fileName));
		}

		[Fact]
		public void OpenRaisesTheSizeThenTheUprightFirstFrame()
		{
			player.OpenAVIFile(testAVI);

			Assert.Equal(new[] { "size 3x2", "frame 0" }, events);
			for (int x = 0; x < 3; x++)
			{
				// Green in row 0 and blue in row 1 show the frame is handed out upright; at x = 2
				// the green is 100 + 50 * 2 = 200.
				Assert.Equal(Color.FromArgb(0, 100 + 50 * x, 0).ToArgb(), lastFrame.GetPixel(x, 0).ToArgb());
				Assert.Equal(Color.FromArgb(0, 0, 100 + 50 * x).ToArgb(), lastFrame.GetPixel(x, 1).ToArgb());
			}
			Assert.True(Ui.PumpUntil(() => Find("playButton").Enabled));
			Assert.False(Find("pauseButton").Enabled);
			Assert.False(Find("stopButton").Enabled);
		}

		[Fact]
		public void OpenLeavesMissingNonAVIAndUndecodableFilesUnopened()
		{
			OpenAnswering(testAVI + ".missing");
			Assert.Equal("The file does not exist!", message);

			string text = Path.GetTempFileName();
			File.WriteAllText(text, "not an AVI file");
			OpenAnswering(text);
			// No message box appears for a file that is not AVI; the empty events at the end show
			// it was still not opened.
			Assert.Null(message);

			// the same file with its video format marked as Motion JPEG
			byte[] bytes = File.ReadAllBytes(testAVI);
			// The last strf tag belongs to the video stream, which comes second. Adding 8 skips
			// its 4-byte tag and 4-byte size, and adding 16 more passes biSize, biWidth, biHeight,
			// biPlanes and biBitCount (4 + 4 + 4 + 2 + 2) to reach biCompression.
			int format = Encoding.ASCII.GetString(bytes).LastIndexOf("strf") + 8;
			Encoding.ASCII.GetBytes("MJPG").CopyTo(bytes, format + 16);
			File.WriteAllBytes(text, bytes);
			// Process.Start of the codec link throws on Mono (no shell-open); the message comes first.
			Record.Exception(() => OpenAnswering(text));
			Assert.StartsWith("Necessary codec does not exist!", message);
			File.Delete(text);

			Ui.Pump(300);
			Assert.Empty(events);
			Assert.False(Find("playButton").Enabled);
		}

		[Fact]
		public void PlayHandsOutEachFrameEvery25thOfASecondAndRewindsAtTheEnd()
		{
			player.OpenAVIFile(testAVI);
			DateTime start = DateTime.Now;

			Assert.Equal(Enumerable.Range(0, 30), PlayToEnd());
			// Thirty frames span 29 intervals of 40 ms, so playback lasts at least 1160 ms.
			Assert.True(DateTime.Now - start >= TimeSpan.FromMilliseconds(29 * 40));
			Assert.True(Ui.PumpUntil(() => Find("currentFrameTextBox").Text == "0" && ((TrackBar)Find("positionTrackBar")).Value == 0));
		}

		[Fact]
		public void PauseKeepsThePositionAndStopRewinds()
		{
			player.OpenAVIFile(testAVI);
			Click("playButton");
			Assert.True(Ui.PumpUntil(() => frames.Count > 5));
			Click("pauseButton");
			int paused = frames.Last();
			Ui.Pump(300);
			Assert.Equal(paused, frames.Last());
			// The shown position is the next frame to hand out, one past the last frame handed
			// out.
			Assert.True(Ui.PumpUntil(() => Find("currentFrameTextBox").Text == (paused + 1).ToString()));
			Assert.Equal(paused + 1, ((TrackBar)Find("positionTrackBar")).Value);

			Click("playButton");
			Assert.True(Ui.PumpUntil(() => frames.Last() > paused + 2));
			// From the last handout of the paused frame on, the numbers rise by one each, so
			// resuming skips no frame.
			Assert.Equal(Enumerable.Range(paused, frames.Count - frames.LastIndexOf(paused)), frames.Skip(frames.LastIndexOf(paused)));
			Click("stopButton");
			int count = frames.Count;
			Ui.Pump(300);
			Assert.Equal(count, frames.Count);
			Assert.Equal("0", Find("currentFrameTextBox").Text);

			Assert.Equal(Enumerable.Range(0, 30), PlayToEnd());
		}

		[Fact]
		public void StepHandsOutOnlyEachNthFrame()
		{
			player.OpenAVIFile(testAVI);

			// Out of frames 0 to 29, a step of 10 hands out 0, 10 and 20.
			player.SetStepInFrames(10);
			Assert.Equal(new[] { 0, 10, 20 }, PlayToEnd());

			player.SetStepInFrames(0);
			Assert.Equal(1m, ((NumericUpDown)Find("nthFrameUpDown")).Value);
			// A step of 61 passes the 30-frame end at once, so only frame 0 comes out.
			player.SetStepInFrames(61);
			Assert.Equal(new[] { 0 }, PlayToEnd());
		}

		[Fact]
		public void MovingTheTrackBarPausesAndHandsOutThatFrame()
		{
			TrackBar positionTrackBar = (TrackBar)Find("positionTrackBar");
			// OnScroll is protected, so it is called through reflection; setting Value alone
			// raises ValueChanged, not Scroll.
			Action scroll = () => typeof(TrackBar).GetMethod("OnScroll", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(positionTrackBar, new object[] { EventArgs.Empty });
			// before a file is open there is no frame to hand out, nor anything to play
			scroll();
			Ui.Pump(300);
			Assert.Empty(frames);
			Assert.False(Find("playButton").Enabled);

			player.OpenAVIFile(testAVI);
			Click("playButton");
			Assert.True(Ui.PumpUntil(() => Find("pauseButton").Enabled));

			positionTrackBar.Value = 17;
			scroll();

			// Frame 17 is checked before any pumping, so the scroll call itself hands it out.
			Assert.Equal(17, frames.Last());
			Ui.Pump(300);
			Assert.Equal(17, frames.Last());
			Assert.True(Find("playButton").Enabled);
			Assert.False(Find("pauseButton").Enabled);
			Assert.Equal("17", Find("currentFrameTextBox").Text);
		}

		[Fact]
		public void DisposingStopsPlaying()
		{
			player.OpenAVIFile(testAVI);
			Click("playButton");
			Assert.True(Ui.PumpUntil(() => frames.Count > 3));

			player.Dispose();
			int count = frames.Count;
			Ui.Pump(300);
			// Once the control is disposed, no frame arrives during the next 300 ms of pumping.
			Assert.Equal(count, frames.Count);
		}
	}
}
