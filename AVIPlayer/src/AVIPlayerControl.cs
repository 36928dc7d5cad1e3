/*
 * Plays the first video stream of an AVI file through the Video for Windows AVIFile API. Each
 * frame is decoded into a 24-bit bitmap and handed to listeners through the FrameArrived event.
 * OpenAVIFile acquires the file, stream and frame-decompression handles, raises FrameSizeChanged
 * and shows the first frame, and CloseAVIFile releases those handles in reverse order. Two Forms
 * timers drive playback on the UI thread: one reads a frame every 1000 / frameRate ms while
 * playing, and the other polls every 100 ms to bring the buttons, track bar and frame box in line
 * with currentState and currentFrameNumber. Start, Pause and Stop only toggle the frame timer and
 * set the state, so all frame reading goes through GetFrame.
 */
namespace AVIPlayer
{
	using System;
	using System.Drawing;
	using System.Drawing.Imaging;
	using System.ComponentModel;
	using System.Windows.Forms;
	using System.IO;
	using System.Runtime.InteropServices;
	using System.Diagnostics;

	public class AVIPlayerControl : System.Windows.Forms.UserControl
	{
		// control components
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.GroupBox keyPadGroupBox;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TextBox currentFrameTextBox;
		private System.Windows.Forms.NumericUpDown nthFrameUpDown;
		private System.Windows.Forms.Button stopButton;
		private System.Windows.Forms.Button pauseButton;
		private System.Windows.Forms.Button playButton;
		private System.Windows.Forms.Button openButton;
		private System.Windows.Forms.OpenFileDialog openAVIFileDialog;
		private System.Windows.Forms.TrackBar positionTrackBar;
		private System.Windows.Forms.Timer newFrameTimer;
		private System.Windows.Forms.Timer controlsUpdateTimer;
		private System.Windows.Forms.ToolTip openToolTip;
		private System.Windows.Forms.ToolTip playToolTip;
		private System.Windows.Forms.ToolTip pauseToolTip;
		private System.Windows.Forms.ToolTip stopToolTip;
		private System.Windows.Forms.ToolTip stepToolTip;
		private System.Windows.Forms.ToolTip frameNumberToolTip;
		private System.Windows.Forms.ToolTip positionToolTip;

		// event handlers
		public delegate void FrameArrivedHandler(object sender, FrameCallBackEventArgs e);
		public delegate void FrameSizeChangedHandler(object sender, FrameSizeChangedEventArgs e);

		// perform cleanup when control is released
		protected override void Dispose( bool disposing )
		{
			// The timers are stopped before CloseAVIFile so that no Tick can reach GetFrame after
			// the decompression handle has been released.
			if(disposing && components != null)
			{
				newFrameTimer.Stop();
				controlsUpdateTimer.Stop();

				// close AVI file
				CloseAVIFile();

				components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.keyPadGroupBox = new System.Windows.Forms.GroupBox();
			this.positionTrackBar = new System.Windows.Forms.TrackBar();
			this.openButton = new System.Windows.Forms.Button();
			this.label2 = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.currentFrameTextBox = new System.Windows.Forms.TextBox();
			this.nthFrameUpDown = new System.Windows.Forms.NumericUpDown();
			this.stopButton = new System.Windows.Forms.Button();
			this.pauseButton = new System.Windows.Forms.Button();
			this.playButton = new System.Windows.Forms.Button();
			this.openAVIFileDialog = new System.Windows.Forms.OpenFileDialog();
			this.newFrameTimer = new System.Windows.Forms.Timer(this.components);
			this.controlsUpdateTimer = new System.Windows.Forms.Timer(this.components);
			this.openToolTip = new System.Windows.Forms.ToolTip(this.components);
			this.playToolTip = new System.Windows.Forms.ToolTip(this.components);
			this.pauseToolTip = new System.Windows.Forms.ToolTip(this.components);
			this.stopToolTip = new System.Windows.Forms.ToolTip(this.components);
			this.stepToolTip = new System.Windows.Forms.ToolTip(this.components);
			this.frameNumberToolTip = new System.Windows.Forms.ToolTip(this.components);
			this.positionToolTip = new System.Windows.Forms.ToolTip(this.components);
			this.keyPadGroupBox.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.positionTrackBar)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.nthFrameUpDown)).BeginInit();
			this.SuspendLayout();
			// 
			// keyPadGroupBox
			// 
			this.keyPadGroupBox.Controls.AddRange(new System.Windows.Forms.Control[] {
																																									this.positionTrackBar,
																																									this.openButton,
																																									this.label2,
																																									this.label1,
																																									this.currentFrameTextBox,
																																									this.nthFrameUpDown,
																																									this.stopButton,
																																									this.pauseButton,
																																									this.playButton});
			this.keyPadGroupBox.Location = new System.Drawing.Point(6, 2);
			this.keyPadGroupBox.Name = "keyPadGroupBox";
			this.keyPadGroupBox.Size = new System.Drawing.Size(319, 89);
			this.keyPadGroupBox.TabIndex = 36;
			this.keyPadGroupBox.TabStop = false;
			// 
			// positionTrackBar
			// 
			this.positionTrackBar.AutoSize = false;
			this.positionTrackBar.Location = new System.Drawing.Point(6, 59);
			this.positionTrackBar.Name = "positionTrackBar";
			this.positionTrackBar.Size = new System.Drawing.Size(307, 23);
			this.positionTrackBar.TabIndex = 16;
			this.positionTrackBar.TickStyle = System.Windows.Forms.TickStyle.None;
			this.positionTrackBar.Scroll += new System.EventHandler(this.positionTrackBar_Scroll);
			// 
			// openButton
			// 
			this.openButton.Image = global::AVIPlayer.Properties.Resources.open;
			this.openButton.Location = new System.Drawing.Point(9, 19);
			this.openButton.Name = "openButton";
			this.openButton.Size = new System.Drawing.Size(30, 34);
			this.openButton.TabIndex = 15;
			this.openButton.UseVisualStyleBackColor = true;
			this.openButton.Click += new System.EventHandler(this.openButton_Click);
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(231, 17);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(76, 13);
			this.label2.TabIndex = 12;
			this.label2.Text = "Frame Number";
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(150, 17);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(78, 13);
			this.label1.TabIndex = 11;
			this.label1.Text = "Step In Frames";
			// 
			// currentFrameTextBox
			// 
			this.currentFrameTextBox.Location = new System.Drawing.Point(234, 33);
			this.currentFrameTextBox.Name = "currentFrameTextBox";
			this.currentFrameTextBox.ReadOnly = true;
			this.currentFrameTextBox.Size = new System.Drawing.Size(75, 20);
			this.currentFrameTextBox.TabIndex = 10;
			// 
			// nthFrameUpDown
			// 
			this.nthFrameUpDown.Location = new System.Drawing.Point(153, 33);
			this.nthFrameUpDown.Maximum = new System.Decimal(new int[] {
																																	 60,
																																	 0,
																																	 0,
																																	 0});
			this.nthFrameUpDown.Minimum = new System.Decimal(new int[] {
																																 1,
																																 0,
																																 0,
																																 0});
			this.nthFrameUpDown.Name = "nthFrameUpDown";
			this.nthFrameUpDown.ReadOnly = true;
			this.nthFrameUpDown.Size = new System.Drawing.Size(75, 20);
			this.nthFrameUpDown.TabIndex = 9;
			this.nthFrameUpDown.Value = new System.Decimal(new int[] {
																																 1,
																																 0,
																																 0,
																																 0});
			// 
			// stopButton
			// 
			this.stopButton.Font = new System.Drawing.Font("Webdings", 18F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(2)));
			this.stopButton.Location = new System.Drawing.Point(117, 19);
			this.stopButton.Name = "stopButton";
			this.stopButton.Size = new System.Drawing.Size(30, 34);
			this.stopButton.TabIndex = 7;
			this.stopButton.Text = "<";
			this.stopButton.UseVisualStyleBackColor = true;
			this.stopButton.Click += new System.EventHandler(this.stopButton_Click);
			// 
			// pauseButton
			// 
			this.pauseButton.Font = new System.Drawing.Font("Webdings", 18F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(2)));
			this.pauseButton.Location = new System.Drawing.Point(81, 19);
			this.pauseButton.Name = "pauseButton";
			this.pauseButton.Size = new System.Drawing.Size(30, 34);
			this.pauseButton.TabIndex = 6;
			this.pauseButton.Text = ";";
			this.pauseButton.UseVisualStyleBackColor = true;
			this.pauseButton.Click += new System.EventHandler(this.pauseButton_Click);
			// 
			// playButton
			// 
			this.playButton.Font = new System.Drawing.Font("Webdings", 18F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(2)));
			this.playButton.Location = new System.Drawing.Point(45, 19);
			this.playButton.Name = "playButton";
			this.playButton.Size = new System.Drawing.Size(30, 34);
			this.playButton.TabIndex = 5;
			this.playButton.Text = "4";
			this.playButton.UseVisualStyleBackColor = true;
			this.playButton.Click += new System.EventHandler(this.playButton_Click);
			// 
			// openAVIFileDialog
			// 
			this.openAVIFileDialog.FileName = "openFileDialog1";
			// 
			// newFrameTimer
			// 
			this.newFrameTimer.Tick += new System.EventHandler(this.newFrameTimer_Tick);
			// 
			// controlsUpdateTimer
			// 
			this.controlsUpdateTimer.Tick += new System.EventHandler(this.controlsUpdateTimer_Tick);
			// 
			// AVIPlayerControl
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																																 this.keyPadGroupBox});
			this.Name = "AVIPlayerControl";
			this.Size = new System.Drawing.Size(330, 97);
			this.keyPadGroupBox.ResumeLayout(false);
			this.keyPadGroupBox.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.positionTrackBar)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.nthFrameUpDown)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion

		// user defined events that are raised when new video frame is ready and when frame size is changed
		public event FrameArrivedHandler FrameArrived;
		/// <summary>
		/// On a successful open this event is raised once, before the first FrameArrived for that
		/// file.
		/// </summary>
		public event FrameSizeChangedHandler FrameSizeChanged;

		// defined frame rate [frames/second]
		int frameRate = 25;

		// bitmap info header of decompressed frame
		AVI.BITMAPINFOHEADER	bitmapInfoHeader = new AVI.BITMAPINFOHEADER();

		// internal variables
		int						aviFileHandle;
		/// <summary>
		/// Handles returned by the AVIFile API, where zero means nothing is held; CloseAVIFile
		/// compares aviFileHandle and decompressedFrameHandle with zero to decide what to release.
		/// </summary>
		IntPtr					aviStreamHandle;
		int						decompressedFrameHandle;
		/// <summary>
		/// currentFrameNumber counts from the stream start, so GetFrame reads firstFrameNumber +
		/// currentFrameNumber, and valid positions run from 0 to numberOfFrames - 1.
		/// </summary>
		int						firstFrameNumber;
		int						numberOfFrames;
		int						currentFrameNumber;

		/// <summary>
		/// The state is read by controlsUpdateTimer_Tick to enable buttons and by
		/// positionTrackBar_Scroll; Opened, Stopped and Paused give the same button layout.
		/// </summary>
		public enum States {NotYetOpened, Opened, Started, Stopped, Paused}
		private States currentState = States.NotYetOpened;

		public AVIPlayerControl() : base()
		{
			InitializeComponent();

			// set timers
			newFrameTimer.Interval = 1000 / frameRate;
			// Calling Start and then setting Enabled = false leaves the frame timer idle until
			// Start(); with frameRate 25 the interval is 1000 / 25 = 40 ms, and integer division
			// turns 30 fps into 33 ms.
			newFrameTimer.Start();
			newFrameTimer.Enabled = false;

			// This timer runs from construction, so the designer-enabled buttons are switched off
			// within 100 ms, before any file is opened.
			controlsUpdateTimer.Interval = 100;
			controlsUpdateTimer.Start();
			controlsUpdateTimer.Enabled = true;

			// set tooltips
			openToolTip.SetToolTip(this.openButton, "Open AVI file");
			playToolTip.SetToolTip(this.playButton, "Play AVI file");
			pauseToolTip.SetToolTip(this.pauseButton, "Pause AVI file");
			stopToolTip.SetToolTip(this.stopButton, "Stop playing AVI file");
			stepToolTip.SetToolTip(this.nthFrameUpDown, "Show only each n-th frame");
			frameNumberToolTip.SetToolTip(this.currentFrameTextBox, "Number of the frame that is currently shown");
			// The tooltip text is built once, from currentFrameNumber at construction, which is 0.
			positionToolTip.SetToolTip(this.positionTrackBar, "Current frame number is: " + currentFrameNumber.ToString());
		}

		// gets executed when new frame is ready for displaying
		private void newFrameTimer_Tick(object sender, System.EventArgs e)
		{
			// get new frame
			GetFrame();

			// update frame counter
			currentFrameNumber += (int) nthFrameUpDown.Value;

			// check if the entire movie was already shown
			if (currentFrameNumber > numberOfFrames - 1)
				Stop();
		}

		// gets executed periodically to update the video controls
		private void controlsUpdateTimer_Tick(object sender, System.EventArgs e)
		{
			// Button availability is derived from the state on every tick rather than set by
			// Start, Stop or Pause, so any state change shows within 100 ms.
			switch(currentState)
			{
				case States.NotYetOpened:
					this.playButton.Enabled = false;
					this.pauseButton.Enabled = false;
					this.stopButton.Enabled = false;

					break;
				
				case States.Opened:
					this.playButton.Enabled = true;
					this.pauseButton.Enabled = false;
					this.stopButton.Enabled = false;

					break;
				
				case States.Started:
					this.playButton.Enabled = false;
					this.pauseButton.Enabled = true;
					this.stopButton.Enabled = true;

					break;
				
				case States.Stopped:
					this.playButton.Enabled = true;
					this.pauseButton.Enabled = false;
					this.stopButton.Enabled = false;

					break;

				case States.Paused:
					this.playButton.Enabled = true;
					this.pauseButton.Enabled = false;
					this.stopButton.Enabled = false;

					break;

			}

			// update position track bar
			this.positionTrackBar.Minimum = 0;
			// Clamping at 0 keeps the range valid when nothing is open (numberOfFrames 0 gives
			// 0..0); 250 frames give 0..249.
			this.positionTrackBar.Maximum = Math.Max(0, numberOfFrames - 1);
			// Value is set after Maximum and stays in range: once the frame timer passes
			// numberOfFrames - 1 it calls Stop, which resets the count to 0.
			this.positionTrackBar.Value = currentFrameNumber;

			// update current frame text box
			this.currentFrameTextBox.Text = currentFrameNumber.ToString();
		}
		
		// global play control
		private void Start()
		{
			// Playback continues from currentFrameNumber, so it resumes where Pause left off or
			// begins at 0 after Stop.
			newFrameTimer.Enabled = true;
			currentState = States.Started;
		}
		
		// global stop control
		private void Stop()
		{
			newFrameTimer.Enabled = false;
			// Only the position is reset here and no frame is read; the next Start begins at the
			// stream's first frame.
			currentFrameNumber = 0;
			currentState = States.Stopped;
		}

		// global pause control
		private void Pause()
		{
			// Unlike Stop, Pause keeps currentFrameNumber.
			newFrameTimer.Enabled = false;
			currentState = States.Paused;
		}

		// user can set different step than 1 (between 1 and 60)
		public void SetStepInFrames(int stepInFrames)
		{
			// The value is clamped to the up-down's Minimum of 1 and Maximum of 60, because a
			// NumericUpDown throws on an out-of-range Value; 0 becomes 1 and 100 becomes 60.
			if (stepInFrames < 1)
				stepInFrames = 1;

			if (stepInFrames > 60)
				stepInFrames = 60;

			nthFrameUpDown.Value = stepInFrames;
		}

		// open file
		public void OpenAVIFile(string fileName)
		{
			// internal error status
			int result;

			// first close everything, if same was previously opened
			CloseAVIFile();
			
			// stop timer
			newFrameTimer.Enabled = false;

			// reset variables
			aviFileHandle = 0;
			// Clearing the handles means CloseAVIFile's zero checks reflect only what this call
			// goes on to open.
			aviStreamHandle = IntPtr.Zero;
			decompressedFrameHandle = 0;
			firstFrameNumber = 0;
			numberOfFrames = 0;
			currentFrameNumber = 0;
			// Every early return below leaves this state, so the Play button stays disabled and
			// positionTrackBar_Scroll ignores the track bar.
			currentState = States.NotYetOpened;

			// check if file exists
			if (!File.Exists(fileName))
			{
				// This return comes before AVIFileInit, so nothing needs releasing.
				MessageBox.Show("The file does not exist!", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}

			// initialize AVI
			AVI.AVIFileInit();

			// open AVI file
			result = AVI.AVIFileOpen(ref aviFileHandle, fileName, AVI.OF_SHARE_DENY_WRITE, 0);
			// A failed open releases the AVI library again, returns without a message and leaves the
			// control in NotYetOpened.
			if (result != AVI.AVIERR_OK)
			{
				AVI.AVIFileExit();
				return;
			}

			// open AVI video stream (the first one)
			result = AVI.AVIFileGetStream(aviFileHandle, out aviStreamHandle, AVI.streamtypeVIDEO, 0);
			// A file without a video stream ends here, still in NotYetOpened.
			if (result != AVI.AVIERR_OK)
				return;

			// set desired format of decompressing
			AVI.BITMAPINFOHEADER bitmapInfoHeader = new AVI.BITMAPINFOHEADER();

			// This local hides the field of the same name, and the field is only filled later from
			// the decoded first frame. The request asks for uncompressed 24-bit RGB in one plane,
			// which GetFrame's copy into a Format24bppRgb bitmap matches.
			bitmapInfoHeader.biBitCount = 24;
			bitmapInfoHeader.biClrImportant = 0;
			bitmapInfoHeader.biClrUsed = 0;
			bitmapInfoHeader.biCompression = AVI.BI_RGB;
			bitmapInfoHeader.biPlanes = 1;
			// biSize must hold the marshaled size of the header structure.
			bitmapInfoHeader.biSize = Marshal.SizeOf(bitmapInfoHeader);
			bitmapInfoHeader.biXPelsPerMeter = 0;
			bitmapInfoHeader.biYPelsPerMeter = 0;
			bitmapInfoHeader.biHeight = 0;
			bitmapInfoHeader.biWidth = 0;

			// request specific format
			decompressedFrameHandle = AVI.AVIStreamGetFrameOpen(aviStreamHandle, ref bitmapInfoHeader);

			// check if the requested format works (show message if selected codec is not installed)
			if (decompressedFrameHandle == 0)
			{
				// A zero handle means no decompressor could deliver the requested format; the
				// method shows a message, opens a web page through the shell, and returns in
				// NotYetOpened.
				MessageBox.Show("Necessary codec does not exist! Please install K-Lite Codec Pack.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				Process.Start("http://www.free-codecs.com/K_Lite_Codec_Pack_download.htm");
				return;
			}

			// get internal AVI information
			firstFrameNumber	= AVI.AVIStreamStart(aviStreamHandle.ToInt32());
			numberOfFrames		= AVI.AVIStreamLength(aviStreamHandle.ToInt32());

			// the frame size comes from the header of the first decompressed frame
			this.bitmapInfoHeader = (AVI.BITMAPINFOHEADER) Marshal.PtrToStructure(new IntPtr(AVI.AVIStreamGetFrame(decompressedFrameHandle, firstFrameNumber)), typeof(AVI.BITMAPINFOHEADER));
			
			// raise FrameSizeChanged event
			if (FrameSizeChanged != null)
			{
				// Listeners get the size of the decoded first frame, which can differ from the
				// zero width and height passed in the request.
				FrameSizeChangedEventArgs eSize = new FrameSizeChangedEventArgs(this.bitmapInfoHeader.biWidth, this.bitmapInfoHeader.biHeight);
				FrameSizeChanged(this, eSize);
			}

			// get first frame
			GetFrame();

			// set current state
			currentState = States.Opened;
		}

		// read a frame
		private void GetFrame() 
		{
			// get handle to decompressed image
			int decompressedFrameAddress = AVI.AVIStreamGetFrame(decompressedFrameHandle, firstFrameNumber + currentFrameNumber);

			// get bitmap info header of a frame
			bitmapInfoHeader = (AVI.BITMAPINFOHEADER) Marshal.PtrToStructure(new IntPtr(decompressedFrameAddress), bitmapInfoHeader.GetType());

			// check if the requested format works and size is correct
			if (bitmapInfoHeader.biSizeImage < 1)
				return;

			// determine where the actual bitmap data begins
			int actualBitmapData = decompressedFrameAddress + Marshal.SizeOf(bitmapInfoHeader);

			// read bitmap
			byte[] frameBytes;
			
			// For formats below 16 bits per pixel the copy is enlarged by AVI.PALETTE_SIZE bytes;
			// the 24-bit format requested in OpenAVIFile takes the else branch.
			if (bitmapInfoHeader.biBitCount < 16) 
				frameBytes = new byte[bitmapInfoHeader.biSizeImage + AVI.PALETTE_SIZE];
			else
				frameBytes = new byte[bitmapInfoHeader.biSizeImage];
            
			// Pixel data is read from the byte just past the header, for the length chosen above.
			Marshal.Copy(new IntPtr(actualBitmapData), frameBytes, 0, frameBytes.Length);
            
			Bitmap frame = new Bitmap(bitmapInfoHeader.biWidth, bitmapInfoHeader.biHeight);
            
			BitmapData bitmapData = frame.LockBits(new Rectangle(0, 0, bitmapInfoHeader.biWidth, bitmapInfoHeader.biHeight),
				ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
            
			IntPtr pixelAddress = bitmapData.Scan0;
			// Stride can be negative, so its absolute value times Height gives the locked buffer
			// size, and the copy is capped at the smaller of the two; a 320x240 frame has stride
			// 960 and 230400 bytes on both sides.
			int pixelBufferLength = Math.Abs(bitmapData.Stride) * bitmapData.Height;
			int bytesToWrite = Math.Min(frameBytes.Length, pixelBufferLength);
			for (int i = 0; i < bytesToWrite; i++)
			{
				Marshal.WriteByte(pixelAddress, i, frameBytes[i]);
			}
			// The written bytes reach the bitmap only when it is unlocked, before the vertical
			// flip.
			frame.UnlockBits(bitmapData);
            
			// invert image vertically (AVI and .NET uses exact opposite direction)
			frame.RotateFlip(RotateFlipType.Rotate180FlipX);

			// raise FrameArrived event
			if (FrameArrived != null) 
			{
				// Once a handler is attached, the bitmap belongs to the handlers; with none
				// attached it is disposed here.
				FrameCallBackEventArgs e = new FrameCallBackEventArgs(frame);
				FrameArrived(this, e);
			}
			else
				frame.Dispose();
		}
		
		// close AVI file
		private void CloseAVIFile() 
		{
			// Cleanup runs only after AVIFileOpen has set the file handle. AVIFileExit is called
			// here to pair with the AVIFileInit of an open whose AVIFileOpen succeeded.
			if (aviFileHandle != 0) 
			{
				// close frame decompressing
				if (decompressedFrameHandle != 0) 
				{
					// Zeroing the handle keeps a later close from releasing it again.
					AVI.AVIStreamGetFrameClose(decompressedFrameHandle);
					decompressedFrameHandle = 0;
				}

				// release AVI stream
				AVI.AVIStreamRelease(aviStreamHandle);

				// release AVI file
				AVI.AVIFileRelease(aviFileHandle);

				// release AVI
				AVI.AVIFileExit();
			}
		}

		// open AVI file
		private void openButton_Click(object sender, System.EventArgs e)
		{
			// define open file dialog
			openAVIFileDialog.Title = "Open AVI File";
			// Only .avi files are offered, and with CheckFileExists the dialog returns OK only for
			// an existing file.
			openAVIFileDialog.Filter = "Audio Video Interleaved (*.avi)|*.avi";
			openAVIFileDialog.AddExtension = true;
			openAVIFileDialog.CheckFileExists = true;
			// The name is cleared so the dialog does not prefill the designer's placeholder.
			openAVIFileDialog.FileName = "";
			
			// show dialog
			DialogResult result = openAVIFileDialog.ShowDialog();

			// check if user selected anything
			if (result == DialogResult.OK)
				OpenAVIFile(openAVIFileDialog.FileName);
		}

		// start playing
		private void playButton_Click(object sender, System.EventArgs e)
		{
			// Play is enabled only in the Opened, Stopped and Paused states (see
			// controlsUpdateTimer_Tick).
			Start();
		}

		// pause 
		private void pauseButton_Click(object sender, System.EventArgs e)
		{
			Pause();
		}

		// stop
		private void stopButton_Click(object sender, System.EventArgs e)
		{
			Stop();
		}

		// current position in timeline changed
		private void positionTrackBar_Scroll(object sender, System.EventArgs e)
		{
			// no frame can be read before a file is opened
			if (currentState == States.NotYetOpened)
				return;

			// pause movie
			Pause();

			// update position control
			currentFrameNumber = positionTrackBar.Value;
			
			// get current frame
			GetFrame();
		}
	}

	// user defined event arguments
	public class FrameCallBackEventArgs : System.EventArgs
	{
		/// <summary>
		/// GetFrame does not dispose this bitmap when handlers are attached, so the receiver owns
		/// it.
		/// </summary>
		public readonly Bitmap bitmap;
		public FrameCallBackEventArgs(Bitmap bitmap) 
		{
			this.bitmap = bitmap;
		}
	}
	public class FrameSizeChangedEventArgs : System.EventArgs
	{
		/// <summary>
		/// Both values come from the header of the first decoded frame in OpenAVIFile.
		/// </summary>
		public readonly int width;
		public readonly int height;
		public FrameSizeChangedEventArgs(int width, int height) 
		{
			this.width = width;
			this.height = height;
		}
	}
}
