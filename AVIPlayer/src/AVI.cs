namespace AVIPlayer
{
	using System;
	using System.Runtime.InteropServices;

	/// <summary>
	/// Declarations of the Video for Windows AVIFile API (avifil32.dll) that AVIPlayerControl calls.
	/// Handles are kept in int, and AVIStreamGetFrame returns the address of the packed DIB.
	/// </summary>
	public class AVI
	{
		// AVIFileOpen mode
		public const int OF_SHARE_DENY_WRITE = 0x20;

		// success code of the AVI functions
		public const int AVIERR_OK = 0;

		// uncompressed bitmap format
		public const int BI_RGB = 0;

		// size of a 256-entry RGBQUAD palette
		public const int PALETTE_SIZE = 4 * 256;

		// 'vids' as a FOURCC
		public const int streamtypeVIDEO = 0x73646976;

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct BITMAPINFOHEADER
		{
			public int biSize;
			public int biWidth;
			public int biHeight;
			public short biPlanes;
			public short biBitCount;
			public int biCompression;
			public int biSizeImage;
			public int biXPelsPerMeter;
			public int biYPelsPerMeter;
			public int biClrUsed;
			public int biClrImportant;
		}

		[DllImport("avifil32.dll")]
		public static extern void AVIFileInit();

		[DllImport("avifil32.dll")]
		public static extern void AVIFileExit();

		[DllImport("avifil32.dll")]
		public static extern int AVIFileOpen(ref int ppfile, string szFile, int uMode, int pclsidHandler);

		[DllImport("avifil32.dll")]
		public static extern int AVIFileGetStream(int pfile, out IntPtr ppavi, int fccType, int lParam);

		[DllImport("avifil32.dll")]
		public static extern int AVIFileRelease(int pfile);

		[DllImport("avifil32.dll")]
		public static extern int AVIStreamRelease(IntPtr pavi);

		[DllImport("avifil32.dll")]
		public static extern int AVIStreamStart(int pavi);

		[DllImport("avifil32.dll")]
		public static extern int AVIStreamLength(int pavi);

		[DllImport("avifil32.dll")]
		public static extern int AVIStreamGetFrameOpen(IntPtr pavi, ref BITMAPINFOHEADER lpbiWanted);

		[DllImport("avifil32.dll")]
		public static extern int AVIStreamGetFrame(int pgf, int lPos);

		[DllImport("avifil32.dll")]
		public static extern int AVIStreamGetFrameClose(int pgf);
	}
}
