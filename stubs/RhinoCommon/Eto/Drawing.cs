// Part of the headless Eto platform, a stand-in for the Eto platform that the host starts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Eto.Drawing;
using SD = System.Drawing;

namespace Eto.Headless
{
  /// <summary>
  /// A bitmap held as a System.Drawing bitmap (its ControlObject), loaded and saved through GDI+.
  /// </summary>
  public class BitmapHandler : WidgetHandler<SD.Bitmap, Bitmap>, Bitmap.IHandler
  {
    public BitmapHandler() { }
    public BitmapHandler(SD.Bitmap image) { Control = image; }

    public Size Size => new Size(Control.Width, Control.Height);

    /// <summary>Reads an image; the copy lets go of the stream, which GDI+ would otherwise keep.</summary>
    public static SD.Bitmap Load(Stream stream)
    {
      using (var image = new SD.Bitmap(stream))
        return new SD.Bitmap(image);
    }

    public void Create(string fileName) { using (var stream = File.OpenRead(fileName)) Create(stream); }
    public void Create(Stream stream) => Control = Load(stream);
    public void Create(int width, int height, PixelFormat pixelFormat) =>
      Control = new SD.Bitmap(width, height, pixelFormat == PixelFormat.Format24bppRgb ? SD.Imaging.PixelFormat.Format24bppRgb
        : pixelFormat == PixelFormat.Format32bppRgb ? SD.Imaging.PixelFormat.Format32bppRgb : SD.Imaging.PixelFormat.Format32bppArgb);
    public void Create(int width, int height, Graphics graphics) => Create(width, height, PixelFormat.Format32bppRgba);

    public void Create(Image image, int width, int height, ImageInterpolation interpolation)
    {
      var source = image is Icon icon ? icon.GetFrame(1, new Size(width, height)).Bitmap : (Bitmap)image;
      Control = new SD.Bitmap(width, height);
      using (var g = SD.Graphics.FromImage(Control))
        g.DrawImage((SD.Bitmap)source.ControlObject, 0, 0, width, height);
    }

    public void Save(string fileName, ImageFormat format) => Control.Save(fileName, Format(format));
    public void Save(Stream stream, ImageFormat format) => Control.Save(stream, Format(format));

    public Bitmap Clone(Rectangle? rectangle) => new Bitmap(new BitmapHandler(rectangle is Rectangle r
      ? Control.Clone(new SD.Rectangle(r.X, r.Y, r.Width, r.Height), Control.PixelFormat) : new SD.Bitmap(Control)));

    public Color GetPixel(int x, int y) => Color.FromArgb(Control.GetPixel(x, y).ToArgb());
    public BitmapData Lock() => throw new NotSupportedException("The headless platform does not lock bitmaps.");
    public void Unlock(BitmapData bitmapData) { }

    static SD.Imaging.ImageFormat Format(ImageFormat format)
    {
      switch (format)
      {
        case ImageFormat.Jpeg: return SD.Imaging.ImageFormat.Jpeg;
        case ImageFormat.Bitmap: return SD.Imaging.ImageFormat.Bmp;
        case ImageFormat.Tiff: return SD.Imaging.ImageFormat.Tiff;
        case ImageFormat.Gif: return SD.Imaging.ImageFormat.Gif;
        default: return SD.Imaging.ImageFormat.Png;
      }
    }
  }

  /// <summary>
  /// An icon is a list of frames; an .ico file gives one frame of scale 1 per image in it, any
  /// other image file a single frame.
  /// </summary>
  public class IconHandler : WidgetHandler<Icon>, Icon.IHandler
  {
    List<IconFrame> frames = new List<IconFrame>();

    public IEnumerable<IconFrame> Frames => frames;
    public Size Size => frames.Select(frame => frame.Size).OrderByDescending(size => size.Width).FirstOrDefault(); // the largest logical size

    public void Create(IEnumerable<IconFrame> frames) => this.frames = frames.ToList();
    public void Create(string fileName) { using (var stream = File.OpenRead(fileName)) Create(stream); }

    public void Create(Stream stream)
    {
      var data = new MemoryStream();
      stream.CopyTo(data);
      var bytes = data.ToArray();
      if (bytes.Length < 6 || BitConverter.ToUInt32(bytes, 0) != 0x00010000)
      {
        frames = new List<IconFrame> { new IconFrame(1, new Bitmap(new BitmapHandler(BitmapHandler.Load(new MemoryStream(bytes))))) };
        return;
      }
      frames = Enumerable.Range(0, BitConverter.ToUInt16(bytes, 4)).Select(i =>
      {
        int entry = 6 + 16 * i, width = bytes[entry] == 0 ? 256 : bytes[entry], height = bytes[entry + 1] == 0 ? 256 : bytes[entry + 1];
        int offset = BitConverter.ToInt32(bytes, entry + 12);
        var image = bytes[offset] == 0x89 // an image stored as PNG, which System.Drawing.Icon may not read
          ? BitmapHandler.Load(new MemoryStream(bytes, offset, BitConverter.ToInt32(bytes, entry + 8)))
          : IconImage(bytes, width, height);
        return new IconFrame(1, new Bitmap(new BitmapHandler(image)));
      }).ToList();
    }

    static SD.Bitmap IconImage(byte[] bytes, int width, int height)
    {
      using (var icon = new SD.Icon(new MemoryStream(bytes), width, height))
        return icon.ToBitmap();
    }
  }

  /// <summary>
  /// The control object of an icon frame is its bitmap, loaded when first asked for.
  /// </summary>
  public class IconFrameHandler : IconFrame.IHandler
  {
    public object Create(IconFrame frame, Stream stream) => Create(frame, new Bitmap(stream));
    public object Create(IconFrame frame, Func<Stream> load) => new Lazy<Bitmap>(() => { using (var stream = load()) return new Bitmap(stream); });
    public object Create(IconFrame frame, Bitmap bitmap) => new Lazy<Bitmap>(() => bitmap);
    public Bitmap GetBitmap(IconFrame frame) => ((Lazy<Bitmap>)frame.ControlObject).Value;
    public Size GetPixelSize(IconFrame frame) => GetBitmap(frame).Size;
  }
}
