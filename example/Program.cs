/*
 * Opens a window that stacks the player control above a picture box and passes each played frame
 * to the motion detector. A FrameSizeChanged report resizes the box and the window to fit the
 * frame. Each FrameArrived hands the frame's bitmap to the detector, draws the moving objects'
 * bounding rectangles in red on that same bitmap, and shows it in place of the previous image,
 * which is then disposed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using AVIPlayer;
using VideoMotionDetectionLibrary;

namespace Example
{
	/// <summary>
	/// Example host: plays an AVI file in AVIPlayerControl, hands each frame to VideoMotionDetection
	/// and shows the frame with a rectangle around each moving object.
	/// </summary>
	public class ExampleForm : Form
	{
		private AVIPlayerControl aviPlayerControl = new AVIPlayerControl();
		private PictureBox framePictureBox = new PictureBox();
		private VideoMotionDetection videoMotionDetection = new VideoMotionDetection("", "");

		public ExampleForm(string fileName)
		{
			Text = "Video Motion Detection";
			framePictureBox.Location = new Point(0, aviPlayerControl.Height);
			Controls.Add(aviPlayerControl);
			Controls.Add(framePictureBox);
			// The window starts at the player's size, so the box below stays out of view until a
			// frame size arrives.
			ClientSize = new Size(aviPlayerControl.Width, aviPlayerControl.Height);

			// Both handlers are attached before opening, because opening a file raises the size
			// and the first frame at once.
			aviPlayerControl.FrameSizeChanged += new AVIPlayerControl.FrameSizeChangedHandler(aviPlayerControl_FrameSizeChanged);
			aviPlayerControl.FrameArrived += new AVIPlayerControl.FrameArrivedHandler(aviPlayerControl_FrameArrived);

			if (fileName != null)
				aviPlayerControl.OpenAVIFile(fileName);
		}

		private void aviPlayerControl_FrameSizeChanged(object sender, FrameSizeChangedEventArgs e)
		{
			framePictureBox.Size = new Size(e.width, e.height);
			// A 320 x 240 frame under a narrower player gives a client area 320 wide and the
			// player's height plus 240 high.
			ClientSize = new Size(Math.Max(aviPlayerControl.Width, e.width), aviPlayerControl.Height + e.height);
		}

		private void aviPlayerControl_FrameArrived(object sender, FrameCallBackEventArgs e)
		{
			videoMotionDetection.InsertNewFrame(e.bitmap);
			Motion motion = videoMotionDetection.Motion;

			// Drawing comes after InsertNewFrame, so the detector gets the frame without the red
			// rectangles.
			using (Graphics graphics = Graphics.FromImage(e.bitmap))
			{
				for (int i = 0; i < motion.Count; i++)
					graphics.DrawRectangle(Pens.Red, motion.GetMovingObject(i).ObjectIncludingRectangle);
			}

			// The old image is disposed only after the box holds the new one; the first frame
			// finds no old image.
			Image previousImage = framePictureBox.Image;
			framePictureBox.Image = e.bitmap;
			if (previousImage != null)
				previousImage.Dispose();
		}

		[STAThread]
		public static void Main(string[] args)
		{
			Application.Run(new ExampleForm(args.Length > 0 ? args[0] : null));
		}
	}
}
