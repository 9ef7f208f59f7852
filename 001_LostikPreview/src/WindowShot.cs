/*
 * Saves a window's client area as a PNG file. On Windows, PrintWindow draws into a 32-bit DIB
 * section; elsewhere, XGetImage reads the window from the X server. Both paths fill one BGRA byte
 * buffer sized from the client size times render scaling. Alpha is then forced opaque, and
 * SkiaSharp encodes the buffer.
 */
using System.Runtime.InteropServices;
using Avalonia.Controls;
using SkiaSharp;

namespace LostikPreview;

internal static class WindowShot
{
	[DllImport("user32")]
	static extern nint GetDC(nint h);
	[DllImport("user32")]
	static extern int ReleaseDC(nint h, nint dc);
	[DllImport("user32")]
	static extern bool PrintWindow(nint h, nint dc, uint flags);
	[DllImport("gdi32")]
	static extern nint CreateCompatibleDC(nint dc);
	[DllImport("gdi32")]
	static extern nint CreateDIBSection(nint dc, ref Info info, uint usage, out nint bits, nint section, uint offset);
	[DllImport("gdi32")]
	static extern nint SelectObject(nint dc, nint obj);
	[DllImport("gdi32")]
	static extern bool DeleteObject(nint obj);
	[DllImport("gdi32")]
	static extern bool DeleteDC(nint dc);
	[DllImport("gdi32")]
	static extern bool GdiFlush();

	[DllImport("libX11.so.6")]
	static extern nint XOpenDisplay(nint name);
	[DllImport("libX11.so.6")]
	static extern nint XGetImage(nint display, nuint win, int x, int y, uint w, uint h, nuint mask, int format);
	[DllImport("libX11.so.6")]
	static extern int XDestroyImage(nint image);
	[DllImport("libX11.so.6")]
	static extern int XCloseDisplay(nint display);

	/// <summary>
	/// Field order mirrors BITMAPINFOHEADER for marshalling; Compression left zero means
	/// uncompressed RGB.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	struct Info
	{
		public uint Size;
		public int Width, Height;
		public ushort Planes, Bpp;
		public uint Compression, SizeImage;
		public int Xppm, Yppm;
		public uint ClrUsed, Important;
	}

	/// <summary>
	/// Mirrors only the leading fields of Xlib's XImage, up to the colour masks, enough for
	/// PtrToStructure to read them.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	struct XImage
	{
		public int Width, Height, Offset, Format;
		public nint Data;
		public int Order, Unit, BitOrder, Pad, Depth, Stride, Bits;
		public nuint Red, Green, Blue;
	}

	public static void Save(Window win, string path)
	{
		var handle = win.TryGetPlatformHandle()!.Handle;
		// Physical pixels, e.g. 800 logical wide at scaling 1.25 gives 1000.
		int width  = (int)Math.Round(win.ClientSize.Width  * win.RenderScaling);
		int height = (int)Math.Round(win.ClientSize.Height * win.RenderScaling);
		// checked makes an overflowing size throw instead of allocating a short buffer.
		var pixels = new byte[checked(width * height * 4)];

		if (OperatingSystem.IsWindows())
		{
			var target = GetDC(handle);
			var dc = CreateCompatibleDC(target);
			// Negative height makes the DIB top-down, so its rows land in the same order and
			// 4-byte stride as pixels.
			var info = new Info { Size = (uint)Marshal.SizeOf<Info>(), Width = width, Height = -height, Planes = 1, Bpp = 32 };
			var dib = CreateDIBSection(dc, ref info, 0, out var bits, 0, 0);
			var old = SelectObject(dc, dib);
			try
			{
				// PW_CLIENTONLY | PW_RENDERFULLCONTENT
				if (!PrintWindow(handle, dc, 3)) throw new Exception("PrintWindow failed");
				// Makes GDI finish drawing before the bits are read.
				GdiFlush();
				Marshal.Copy(bits, pixels, 0, pixels.Length);
			}
			finally
			{
				// The DIB is deselected first because a bitmap still selected into a DC cannot be
				// deleted.
				SelectObject(dc, old);
				DeleteObject(dib);
				DeleteDC(dc);
				ReleaseDC(handle, target);
			}
		}
		else
		{
			var display = XOpenDisplay(0);
			if (display == 0) throw new Exception("XOpenDisplay");
			var image = XGetImage(display, (nuint)handle, 0, 0, (uint)width, (uint)height, nuint.MaxValue, 2); // ZPixmap
			if (image == 0)
			{
				XCloseDisplay(display);
				throw new Exception("XGetImage");
			}
			try
			{
				var ximage = Marshal.PtrToStructure<XImage>(image);
				// Only 32-bit LSBFirst images with red mask 0x00ff0000 are accepted, whose bytes
				// read blue, green, red, pad as Bgra8888 expects.
				if (ximage.Bits != 32 || ximage.Order != 0 || ximage.Red != 0x00ff0000 || ximage.Width != width || ximage.Height != height) throw new Exception("Unexpected X image format");
				// Copies row by row because Stride may exceed width times four.
				for (int y = 0; y < height; y++)
					Marshal.Copy(ximage.Data + y * ximage.Stride, pixels, y * width * 4, width * 4);
			}
			finally
			{
				XDestroyImage(image);
				XCloseDisplay(display);
			}
		}
		// preview pixels use alpha 0 in some cases
		for (int i = 3; i < pixels.Length; i += 4) pixels[i] = 255;

		using var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Opaque));
		Marshal.Copy(pixels, 0, bitmap.GetPixels(), pixels.Length);
		using var image2 = SKImage.FromBitmap(bitmap);
		using var data = image2.Encode(SKEncodedImageFormat.Png, 100);
		using var file = File.Create(path);
		data.SaveTo(file);
	}
}
