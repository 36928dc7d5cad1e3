/*
 * Detects motion between frames that are copied into packed 24-bit RGB byte arrays. Each frame is
 * compared pixel by pixel with the previous frame or a stored original frame, and the result is
 * kept as a boolean mask. Optional polygons blacken everything outside them in the caller's bitmap
 * before copying. Motion groups nearby mask pixels into regions and keeps those with enough
 * points. The constructor blocks until registration passes. Original-frame mode needs
 * SetOriginalFrame first; previous-frame mode yields a mask from the second same-sized frame.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Drawing.Imaging;
using System.Reflection;

namespace VideoMotionDetectionLibrary
{
	/// <summary>
	/// This class implements Video Motion Detection methods.
	/// </summary>
	public class VideoMotionDetection
	{
		public enum Modes { CompareCurrentFrameWithPreviousFrame, CompareCurrentFrameWithOriginalFrame };

		/// <summary>
		/// Size of currentFrame; the previous pair below holds the size of previousFrame.
		/// </summary>
		private int						width;
		private int						height;
		private int						originalWidth;
		private int						originalHeight;
		private int						previousWidth;
		private int						previousHeight;
		/// <summary>
		/// Three bytes per pixel in Format24bppRgb memory order, with no row padding; pixel (x, y)
		/// starts at (y * width + x) * 3.
		/// </summary>
		private byte[]					originalFrame;
		private byte[]					previousFrame;
		private byte[]					currentFrame;
		/// <summary>
		/// Indexed [x, y]; true where any channel differs by more than tolerance. It keeps its last
		/// value when a new frame cannot be compared.
		/// </summary>
		private bool[,]					differenceFrame;
		/// <summary>
		/// The test is strict: with 20, a difference of 21 counts and 20 does not.
		/// </summary>
		private int						tolerance = 20;
		private int						minimalAmountOfPointsToBeConsideredAsObject = 20;
		private int						minimalDistanceBetweenTwoObjects = 1;
		/// <summary>
		/// Pixels outside every polygon are painted black in the bitmap passed in, so callers'
		/// bitmaps are changed.
		/// </summary>
		private Point[][]				polygons;
		private Modes					mode;

		public int Tolerance
		{
			get
			{
				return tolerance;
			}
			set
			{
				// Clamped to 1..255, the range of a byte difference that can still exceed it.
				if (value < 1) value = 1;
				if (value > 255) value = 255;
				tolerance = value;
			}
		}

		public int MinimalAmountOfPointsToBeConsideredAsObject
		{
			get
			{
				return minimalAmountOfPointsToBeConsideredAsObject;
			}
			set
			{
				if (value < 1) value = 1;
				minimalAmountOfPointsToBeConsideredAsObject = value;
			}
		}

		public int MinimalDistanceBetweenTwoObjects
		{
			get
			{
				return minimalDistanceBetweenTwoObjects;
			}
			set
			{
				// Clamped to 1..20. Each mask pixel scans up to 2d+1 columns over d+1 rows for
				// earlier neighbours.
				if (value < 1) value = 1;
				if (value > 20) value = 20;
				minimalDistanceBetweenTwoObjects = value;
			}
		}

		public Point[][] Polygons
		{
			get
			{
				return polygons;
			}
			set
			{
				polygons = value;
			}
		}

		public Modes Mode
		{
			get
			{
				return mode;
			}
			set
			{
				mode = value;
			}
		}

		/// <summary>
		/// Recomputed on every read by a full scan of the mask, so callers should keep the result.
		/// </summary>
		public Motion Motion
		{
			get
			{
				return EnumerateMovingObjects();
			}
		}

		/// <summary>
		/// The title comes from this assembly's AssemblyTitleAttribute and throws if the attribute
		/// is absent. Each Exit builds a new RegistrationCore and shows the dialog again, so the
		/// constructor returns only after Pass.
		/// </summary>
		public VideoMotionDetection(string userName, string regCode)
		{
			object[] objectAttributes = System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
			AssemblyTitleAttribute assemblyTitleAttribute = (AssemblyTitleAttribute)objectAttributes[0];
			Registration.RegistrationCore registrationCore;
			do
			{
				registrationCore = new Registration.RegistrationCore(assemblyTitleAttribute.Title, userName, regCode, 14, "http://www.vendor.example/video_motion_detection_library_for_net.xml");
			}
			while(registrationCore.PassOrExit() != Registration.RegistrationCore.SelectorStates.Pass);
		}

		public void SetOriginalFrame(Bitmap bitmap)
		{
			if(bitmap != null)
			{
				if(polygons != null)
				{
					System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath();
					// Winding fill makes overlapping polygons a union rather than cancelling each
					// other.
					path.FillMode = System.Drawing.Drawing2D.FillMode.Winding;
					foreach(Point[] element in polygons)
					{
						path.AddPolygon(element);
						path.CloseFigure();
					}
					Graphics graphics = Graphics.FromImage(bitmap);
					// the clip starts as the bitmap, not infinite, which libgdiplus cannot combine with a path
					graphics.SetClip(new Rectangle(0, 0, bitmap.Width, bitmap.Height));
					// XOR of the whole-bitmap clip with the path leaves only the area outside the
					// polygons, so the fill blackens that area and the inside keeps its pixels.
					graphics.SetClip(path, System.Drawing.Drawing2D.CombineMode.Xor);
					graphics.FillRectangle(Brushes.Black, 0, 0, bitmap.Width, bitmap.Height);
					graphics.Dispose();
					path.Dispose();
				}

				originalFrame = new byte[bitmap.Width * bitmap.Height * 3];
				originalWidth = bitmap.Width;
				originalHeight = bitmap.Height;

				BitmapData bitmapData = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
				IntPtr bitmapPointer = bitmapData.Scan0;

				// Example: width 10 gives 30 bytes per row and a stride of 32; i = 35 is row 1,
				// offset 5, so byte 37 is read.
				for (int i=0; i < originalFrame.Length; i ++)
				{
					// each row of the locked bitmap takes Stride bytes, its padding included
					originalFrame[i] = Marshal.ReadByte(bitmapPointer, i / (originalWidth * 3) * bitmapData.Stride + i % (originalWidth * 3));
				}

				bitmap.UnlockBits(bitmapData);
			}
		}

		public void InsertNewFrame(Bitmap bitmap)
		{
			if (bitmap != null)
			{
				// These locals hide the fields, which take the new size only after the old size is
				// moved to the previous pair.
				int width = bitmap.Width;
				int height = bitmap.Height;
				int frameLength = width * height * 3;

				if(polygons != null)
				{
					System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath();
					path.FillMode = System.Drawing.Drawing2D.FillMode.Winding;
					foreach(Point[] element in polygons)
					{
						path.AddPolygon(element);
						path.CloseFigure();
					}
					Graphics graphics = Graphics.FromImage(bitmap);
					// the clip starts as the bitmap, not infinite, which libgdiplus cannot combine with a path
					graphics.SetClip(new Rectangle(0, 0, bitmap.Width, bitmap.Height));
					graphics.SetClip(path, System.Drawing.Drawing2D.CombineMode.Xor);
					graphics.FillRectangle(Brushes.Black, 0, 0, width, height);
					graphics.Dispose();
					path.Dispose();
				}

				previousWidth = this.width;
				previousHeight = this.height;
				this.width = width;
				this.height = height;

				// A fresh array is made each call, so previousFrame keeps the last frame's array
				// unchanged.
				previousFrame = currentFrame;
				currentFrame = new byte[frameLength];

				BitmapData bitmapData = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
				IntPtr bitmapPointer = bitmapData.Scan0;

				for (int i=0; i < frameLength; i ++)
				{
					// each row of the locked bitmap takes Stride bytes, its padding included
					currentFrame[i] = Marshal.ReadByte(bitmapPointer, i / (width * 3) * bitmapData.Stride + i % (width * 3));
				}

				bitmap.UnlockBits(bitmapData);

				switch(mode)
				{
					case Modes.CompareCurrentFrameWithPreviousFrame:
					{
						// The first frame, or one of a different byte length, leaves
						// differenceFrame as it was.
						if(previousFrame != null && previousFrame.Length == frameLength)
						{
							differenceFrame = new bool[width, height];

							for (int i=0; i < frameLength; i += 3)
							{
								bool rDifference = (Math.Abs(currentFrame[i] - previousFrame[i]) > tolerance);
								bool gDifference = (Math.Abs(currentFrame[i + 1] - previousFrame[i + 1]) > tolerance);
								bool bDifference = (Math.Abs(currentFrame[i + 2] - previousFrame[i + 2]) > tolerance);

								// Example: width 4, i = 18 is pixel 6, stored at x = 2, y = 1.
								differenceFrame[(i/3) % width, (i/3) / width] = (rDifference || gDifference || bDifference);
							}
						}
						break;
					}
					case Modes.CompareCurrentFrameWithOriginalFrame:
					{
						// Needs SetOriginalFrame with a bitmap of the same byte length; otherwise
						// no mask is produced.
						if(originalFrame != null && originalFrame.Length == frameLength)
						{
							differenceFrame = new bool[width, height];

							for (int i=0; i < frameLength; i += 3)
							{
								bool rDifference = (Math.Abs(currentFrame[i] - originalFrame[i]) > tolerance);
								bool gDifference = (Math.Abs(currentFrame[i + 1] - originalFrame[i + 1]) > tolerance);
								bool bDifference = (Math.Abs(currentFrame[i + 2] - originalFrame[i + 2]) > tolerance);

								differenceFrame[(i/3) % width, (i/3) / width] = (rDifference || gDifference || bDifference);
							}
						}
						break;
					}
				}
			}
		}

		public Bitmap GetOriginalFrameBitmap()
		{
			Bitmap bitmap = null;
			if(originalFrame != null)
			{
				// Each call builds a new bitmap from the stored bytes, or returns null if no frame
				// is stored.
				bitmap = new Bitmap(originalWidth, originalHeight);
				BitmapData bitmapData = bitmap.LockBits(new Rectangle(0, 0, originalWidth, originalHeight), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
				IntPtr bitmapPointer = bitmapData.Scan0;
				for (int i = 0; i < originalFrame.Length; i++)
				{
					Marshal.WriteByte(bitmapPointer, i / (originalWidth * 3) * bitmapData.Stride + i % (originalWidth * 3), originalFrame[i]);
				}
				bitmap.UnlockBits(bitmapData);
			}
			return bitmap;
		}

		public Bitmap GetPreviousFrameBitmap()
		{
			Bitmap bitmap = null;
			if(previousFrame != null)
			{
				bitmap = new Bitmap(previousWidth, previousHeight);
				BitmapData bitmapData = bitmap.LockBits(new Rectangle(0, 0, previousWidth, previousHeight), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
				IntPtr bitmapPointer = bitmapData.Scan0;
				for (int i = 0; i < previousFrame.Length; i++)
				{
					Marshal.WriteByte(bitmapPointer, i / (previousWidth * 3) * bitmapData.Stride + i % (previousWidth * 3), previousFrame[i]);
				}
				bitmap.UnlockBits(bitmapData);
			}
			return bitmap;
		}

		public Bitmap GetCurrentFrameBitmap()
		{
			Bitmap bitmap = null;
			if(currentFrame != null)
			{
				bitmap = new Bitmap(width, height);
				BitmapData bitmapData = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
				IntPtr bitmapPointer = bitmapData.Scan0;
				for (int i = 0; i < currentFrame.Length; i++)
				{
					Marshal.WriteByte(bitmapPointer, i / (width * 3) * bitmapData.Stride + i % (width * 3), currentFrame[i]);
				}
				bitmap.UnlockBits(bitmapData);
			}
			return bitmap;
		}

		/// <summary>
		/// Gets the bitmap of the motion mask.  Masked area white, other area black.
		/// </summary>
		/// <returns>bitmap</returns>
		public Bitmap GetDifferenceFrameBitmap()
		{
			// Each true cell becomes white by writing 255 to all three bytes; false cells become
			// black.
			Bitmap bitmap = null;
			if(differenceFrame != null)
			{
				int width = differenceFrame.GetLength(0);
				int height = differenceFrame.GetLength(1);
				bitmap = new Bitmap(width, height);
				BitmapData bitmapData = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
				IntPtr bitmapPointer = bitmapData.Scan0;
				for (int i = 0; i < height; i++)
				{
					for (int j = 0; j < width; j++)
					{
						Byte b = (differenceFrame[j, i] ? (Byte) 255 : (Byte) 0);
						Marshal.WriteByte(bitmapPointer, (i * bitmapData.Stride) + j * 3, b);
						Marshal.WriteByte(bitmapPointer, (i * bitmapData.Stride) + j * 3 + 1, b);
						Marshal.WriteByte(bitmapPointer, (i * bitmapData.Stride) + j * 3 + 2, b);
					}
				}
				bitmap.UnlockBits(bitmapData);
			}
			return bitmap;
		}

		/// <summary>
		/// Pixels of one region share GroupID objects, so renumbering an object relabels every
		/// pixel holding it.
		/// </summary>
		private class GroupID
		{
			public int GroupIDNumber;
		}

		/// <summary>
		/// Enumerates all moving objects
		/// </summary>
		/// <returns>array of moving objects</returns>
		private Motion EnumerateMovingObjects()
		{
			// Returns an empty Motion when no mask exists yet.
			Motion motion = new Motion();
			if (differenceFrame != null)
			{
				int numberOfGroups = 0;
				int width = differenceFrame.GetLength(0);
				int height = differenceFrame.GetLength(1);
				GroupID[,] groupIDMatrix = new GroupID[width, height];
				System.Collections.Generic.List<GroupID> groupIDs = new System.Collections.Generic.List<GroupID>();
				int i, j;
				//Set the separate GroupID for each point
				for (j = 0; j < height; j++)
				{
					for (i = 0; i < width; i++)
					{
						if(differenceFrame[i, j])
						{
							// Each set pixel starts with its own object; number 0 is provisional.
							groupIDMatrix[i, j] = new GroupID();
						}
					}
				}

				//Compare neighbors and assign the same groupID value
				for (j = 0; j < height; j++)
				{
					for (i = 0; i < width; i++)
					{
						if(groupIDMatrix[i, j] != null)
						{
							// The window covers already-visited pixels only. Example: d = 1 at (5,
							// 3) scans row 2 columns 4..6 and row 3 column 4.
							int previousGroupIDMatrixIndexI = Math.Max(0, i - minimalDistanceBetweenTwoObjects);
							int nextGroupIDMatrixIndexI = Math.Min(width - 1, i + minimalDistanceBetweenTwoObjects);
							int previousGroupIDMatrixIndexJ = Math.Max(0, j - minimalDistanceBetweenTwoObjects);

							bool isSeparate = true;

							for (int jj = previousGroupIDMatrixIndexJ; jj <= j; jj++)
							{
								for (int ii = previousGroupIDMatrixIndexI; (((jj < j) && (ii <= nextGroupIDMatrixIndexI)) || ((jj == j) && (ii < i))); ii++)
								{
									if(groupIDMatrix[ii, jj] != null)
									{
										isSeparate = false;
										break;
									}
								}
							}

							
							// No earlier neighbour means a new group, numbered in creation order
							// and listed in groupIDs.
							if(isSeparate == true)
							{
								groupIDMatrix[i, j].GroupIDNumber = numberOfGroups;
								groupIDs.Add(groupIDMatrix[i, j]);
								numberOfGroups ++;
							}
							else
							{
								// Takes the last neighbour object found; the pixel's own object is
								// dropped and was never listed.
								for (int jj = previousGroupIDMatrixIndexJ; jj <= j; jj++)
								{
									for (int ii = previousGroupIDMatrixIndexI; (((jj < j) && (ii <= nextGroupIDMatrixIndexI)) || ((jj == j) && (ii < i))); ii++)
									{
										if(groupIDMatrix[ii, jj] != null)
										{
											groupIDMatrix[i, j] = groupIDMatrix[ii, jj];
										}
									}
								}

								// Ends as the leftmost neighbour's number in the last scanned row
								// that has one.
								int previousGroupIDNumber = 0;

								for (int jj = previousGroupIDMatrixIndexJ; jj <= j; jj++)
								{
									for (int ii = previousGroupIDMatrixIndexI; (((jj < j) && (ii <= nextGroupIDMatrixIndexI)) || ((jj == j) && (ii < i))); ii++)
									{
										if(groupIDMatrix[ii, jj] != null)
										{
											previousGroupIDNumber = groupIDMatrix[ii, jj].GroupIDNumber;
											break;
										}
									}
								}

								for (int jj = previousGroupIDMatrixIndexJ; jj <= j; jj++)
								{
									for (int ii = previousGroupIDMatrixIndexI; (((jj < j) && (ii <= nextGroupIDMatrixIndexI)) || ((jj == j) && (ii < i))); ii++)
									{
										//A joined group takes the number along with every group that already carries its number
										if(groupIDMatrix[ii, jj] != null && groupIDMatrix[ii, jj].GroupIDNumber != previousGroupIDNumber)
										{
											int joinedGroupIDNumber = groupIDMatrix[ii, jj].GroupIDNumber;
											foreach (GroupID groupID in groupIDs)
											{
												if (groupID.GroupIDNumber == joinedGroupIDNumber)
												{
													groupID.GroupIDNumber = previousGroupIDNumber;
												}
											}
										}
									}
								}

							}
						}
					}
				}
				// Merges leave gaps in the numbers. The convertor maps a number to a 1-based
				// object index, with 0 meaning no object yet; objects are ordered by their first
				// pixel in row-major order.
				int[] groupIDConvertor = new int[numberOfGroups];
				Motion movingObjects = new Motion();
				for (int jj = 0; jj < height; jj++)
				{
					for (int ii = 0; ii < width; ii++)
					{
						if (groupIDMatrix[ii, jj] != null)
						{
							if (groupIDConvertor[groupIDMatrix[ii, jj].GroupIDNumber] == 0)
							{
								MovingObject movingObject = new MovingObject();
								movingObjects.AddMovingObject(movingObject);
								groupIDConvertor[groupIDMatrix[ii, jj].GroupIDNumber] = movingObjects.Count;
							}
							movingObjects.GetMovingObject(groupIDConvertor[groupIDMatrix[ii, jj].GroupIDNumber] - 1).AddPoint(new Point(ii, jj));
						}
					}
				}

				for (int k = 0; k < movingObjects.Count; k++)
				{
					// Strictly greater: the default 20 needs at least 21 points.
					if (movingObjects.GetMovingObject(k).Count > minimalAmountOfPointsToBeConsideredAsObject)
					{
						motion.AddMovingObject(movingObjects.GetMovingObject(k));
					}
				}
			}
			return motion;
		}
	}
}
