/*
 * Tests VideoMotionDetection on small black frames with filled blocks, giving each test a detector
 * of its own created through the trial dialog. MovingObjects inserts a black frame and then the
 * given one, so its count reflects only the difference between those two. The assertions show the
 * effect of the defaults: a channel difference of 20 is no change while 21 is, 20 points are too
 * few for an object, and blocks 3 pixels apart stay separate until the minimal distance is raised
 * to 3.
 */
using System.Drawing;
using VideoMotionDetectionLibrary;
using Xunit;

namespace Tests
{
	/// <summary>
	/// VideoMotionDetection on 20 x 12 frames (rows without padding) and 21 x 12 ones (rows with a
	/// padding byte), each test past the trial dialog by its Try button.
	/// </summary>
	public class VideoMotionDetectionTests
	{
		VideoMotionDetection detection = Ui.NewDetection();

		// A black frame with the blocks in the colour.
		static Bitmap Frame(int width, Color color, params Rectangle[] blocks)
		{
			// Every frame has 12 rows, the height that AssertPixels compares.
			Bitmap bitmap = new Bitmap(width, 12);
			using (Graphics graphics = Graphics.FromImage(bitmap))
			{
				graphics.Clear(Color.Black);
				foreach (Rectangle block in blocks)
					graphics.FillRectangle(new SolidBrush(color), block);
			}
			return bitmap;
		}

		static Bitmap Frame(Color color, params Rectangle[] blocks)
		{
			return Frame(20, color, blocks);
		}

		static Bitmap Frame(params Rectangle[] blocks)
		{
			return Frame(Color.White, blocks);
		}

		// The moving objects between a black frame and this one.
		int MovingObjects(Bitmap frame)
		{
			detection.InsertNewFrame(Frame());
			detection.InsertNewFrame(frame);
			return detection.Motion.Count;
		}

		static void AssertPixels(Bitmap expected, Bitmap actual)
		{
			Assert.Equal(expected.Size, actual.Size);
			for (int y = 0; y < 12; y++)
				for (int x = 0; x < expected.Width; x++)
					Assert.Equal(expected.GetPixel(x, y).ToArgb(), actual.GetPixel(x, y).ToArgb());
		}

		[Fact]
		public void MotionListsTheObjectsThatMovedSinceThePreviousFrame()
		{
			detection.InsertNewFrame(Frame());
			Assert.Equal(0, detection.Motion.Count);
			detection.InsertNewFrame(Frame(new Rectangle(2, 3, 6, 4)));

			Motion motion = detection.Motion;
			Assert.Equal(1, motion.Count);
			MovingObject movingObject = motion.GetMovingObject(0);
			// The 6 x 4 block fills 24 points. The bounding rectangle runs from x 2 to 7 and y 3
			// to 6, so its width and height are the spans 5 and 3, not the pixel counts.
			Assert.Equal(24, movingObject.Count);
			Assert.Equal(new Point(2, 3), movingObject.GetPoint(0));
			Assert.Equal(new Rectangle(2, 3, 5, 3), movingObject.ObjectIncludingRectangle);
			// Both coordinate means are 4.5 and come out as 4.
			Assert.Equal(new Point(4, 4), movingObject.AverageObjectPoint);
			Assert.Equal(1.0, movingObject.ObjectDensity);

			detection.InsertNewFrame(Frame(new Rectangle(2, 3, 6, 4)));
			Assert.Equal(0, detection.Motion.Count);

			// rows of 21 pixels end in a padding byte, which is no pixel
			detection.InsertNewFrame(Frame(21, Color.Black));
			// At three bytes a pixel, 20 pixels fill 60 bytes, a multiple of 4, while 21 fill 63
			// and are padded to 64. The same 24 points and rectangle show that the padding byte is
			// skipped.
			detection.InsertNewFrame(Frame(21, Color.White, new Rectangle(2, 3, 6, 4)));
			Assert.Equal(24, detection.Motion.GetMovingObject(0).Count);
			Assert.Equal(new Rectangle(2, 3, 5, 3), detection.Motion.GetMovingObject(0).ObjectIncludingRectangle);
		}

		[Fact]
		public void PointsWithinTheMinimalDistanceFormOneObject()
		{
			// 6 x 4 blocks 3 pixels apart
			Rectangle left = new Rectangle(1, 1, 6, 4), right = new Rectangle(9, 1, 6, 4);
			// The blocks cover x 1 to 6 and x 9 to 14, 3 apart. The default and a distance of 2
			// keep them separate, and 3 joins them, so points join when their distance is at most
			// the setting.
			Assert.Equal(2, MovingObjects(Frame(left, right)));
			detection.MinimalDistanceBetweenTwoObjects = 2;
			Assert.Equal(2, MovingObjects(Frame(left, right)));
			detection.MinimalDistanceBetweenTwoObjects = 3;
			Assert.Equal(1, MovingObjects(Frame(left, right)));

			// a stroke that joins two groups only after one of them has joined a third is one object
			detection.MinimalDistanceBetweenTwoObjects = 1;
			detection.MinimalAmountOfPointsToBeConsideredAsObject = 1;
			// The 7 column points, two 2-point pairs and 6 diagonal points add up to 17.
			Bitmap frame = Frame(new Rectangle(0, 0, 1, 7), new Rectangle(4, 0, 2, 1), new Rectangle(7, 0, 2, 1));
			foreach (Point point in new Point[] { new Point(6, 1), new Point(5, 2), new Point(4, 3), new Point(3, 4), new Point(2, 5), new Point(1, 6) })
				frame.SetPixel(point.X, point.Y, Color.White);
			Assert.Equal(1, MovingObjects(frame));
			Assert.Equal(17, detection.Motion.GetMovingObject(0).Count);
		}

		[Fact]
		public void AnObjectNeedsMoreThanTheMinimalAmountOfPoints()
		{
			Rectangle twentyPoints = new Rectangle(1, 1, 5, 4);
			// A 5 x 4 block has 20 points. It is no object by default and becomes one once the
			// minimum is 19, since an object needs more points than the minimum.
			Assert.Equal(0, MovingObjects(Frame(twentyPoints)));
			detection.MinimalAmountOfPointsToBeConsideredAsObject = 19;
			Assert.Equal(1, MovingObjects(Frame(twentyPoints)));
		}

		[Fact]
		public void APixelChangesWhenAnyChannelDiffersByMoreThanTheTolerance()
		{
			Rectangle block = new Rectangle(1, 1, 6, 6);
			// Only the blue channel differs, by 20 and then by 21 against black.
			Assert.Equal(0, MovingObjects(Frame(Color.FromArgb(0, 0, 20), block)));
			Assert.Equal(1, MovingObjects(Frame(Color.FromArgb(0, 0, 21), block)));

			detection.Tolerance = 21;
			// With tolerance 21, a red difference of 21 is no change either, so every channel is
			// held to the same limit.
			Assert.Equal(0, MovingObjects(Frame(Color.FromArgb(21, 0, 0), block)));
		}

		[Fact]
		public void TheOriginalModeComparesWithTheOriginalFrame()
		{
			Rectangle block = new Rectangle(1, 1, 6, 6);
			detection.Mode = VideoMotionDetection.Modes.CompareCurrentFrameWithOriginalFrame;
			detection.SetOriginalFrame(Frame());
			detection.InsertNewFrame(Frame(block));
			// The second identical block frame still counts as motion, because it is compared with
			// the black original and not with the previous frame.
			detection.InsertNewFrame(Frame(block));
			Assert.Equal(1, detection.Motion.Count);
			detection.InsertNewFrame(Frame());
			Assert.Equal(0, detection.Motion.Count);
		}

		[Fact]
		public void OnlyTheInsideOfThePolygonsIsWatched()
		{
			Rectangle inside = new Rectangle(1, 1, 6, 6), outside = new Rectangle(12, 1, 6, 6);
			detection.Polygons = new Point[][] { new Point[] { new Point(0, 0), new Point(10, 0), new Point(10, 12), new Point(0, 12) } };
			// The polygon spans x 0 to 10, taking in the inside block and leaving out the one at x
			// 12 to 17; the current frame comes back with the outside block blacked out.
			Assert.Equal(1, MovingObjects(Frame(inside, outside)));
			Assert.Equal(new Rectangle(1, 1, 5, 5), detection.Motion.GetMovingObject(0).ObjectIncludingRectangle);
			AssertPixels(Frame(inside), detection.GetCurrentFrameBitmap());

			detection.Mode = VideoMotionDetection.Modes.CompareCurrentFrameWithOriginalFrame;
			// The polygon applies to the original frame too: its outside block is dropped, so a
			// black frame afterwards shows no motion.
			detection.SetOriginalFrame(Frame(outside));
			AssertPixels(Frame(), detection.GetOriginalFrameBitmap());
			detection.InsertNewFrame(Frame());
			Assert.Equal(0, detection.Motion.Count);
		}

		[Fact]
		public void TheFramesComeBackAsBitmaps()
		{
			Bitmap original = Frame(new Rectangle(0, 0, 3, 3)), previous = Frame(Color.Red, new Rectangle(5, 5, 4, 4)), current = Frame(Color.Blue, new Rectangle(5, 5, 4, 4));
			detection.SetOriginalFrame(original);
			AssertPixels(original, detection.GetOriginalFrameBitmap());
			detection.InsertNewFrame(previous);
			detection.InsertNewFrame(current);

			AssertPixels(original, detection.GetOriginalFrameBitmap());
			AssertPixels(previous, detection.GetPreviousFrameBitmap());
			AssertPixels(current, detection.GetCurrentFrameBitmap());
			// The difference frame is white where red and blue differ and black elsewhere.
			AssertPixels(Frame(new Rectangle(5, 5, 4, 4)), detection.GetDifferenceFrameBitmap());

			// each frame keeps its own size, and a wider row's padding is no pixel
			detection.InsertNewFrame(Frame(21, Color.Red, new Rectangle(5, 5, 4, 4)));
			// Inserting a 21-wide frame leaves the 20-wide original as it was.
			AssertPixels(original, detection.GetOriginalFrameBitmap());
			detection.InsertNewFrame(Frame(21, Color.Blue, new Rectangle(5, 5, 4, 4)));
			AssertPixels(Frame(21, Color.White, new Rectangle(5, 5, 4, 4)), detection.GetDifferenceFrameBitmap());
			detection.InsertNewFrame(current);
			// After a 20-wide frame comes in, the previous frame keeps its 21-pixel width.
			AssertPixels(Frame(21, Color.Blue, new Rectangle(5, 5, 4, 4)), detection.GetPreviousFrameBitmap());
		}

		[Fact]
		public void TheSettingsAreHeldToTheirRanges()
		{
			// Tolerance is held to 1 to 255, the minimal amount of points to at least 1, and the
			// minimal distance to 1 to 20.
			detection.Tolerance = 0;
			Assert.Equal(1, detection.Tolerance);
			detection.Tolerance = 256;
			Assert.Equal(255, detection.Tolerance);
			detection.MinimalAmountOfPointsToBeConsideredAsObject = 0;
			Assert.Equal(1, detection.MinimalAmountOfPointsToBeConsideredAsObject);
			detection.MinimalDistanceBetweenTwoObjects = 0;
			Assert.Equal(1, detection.MinimalDistanceBetweenTwoObjects);
			detection.MinimalDistanceBetweenTwoObjects = 21;
			Assert.Equal(20, detection.MinimalDistanceBetweenTwoObjects);
		}
	}
}
