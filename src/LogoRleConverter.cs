using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Arduino_COM_Commands
{
    /// <summary>
    /// Turns a logo image into black and white at Threshold, for the preview and for the printer as
    /// run-length encoded rows.
    /// </summary>
    public class LogoRleConverter
    {
        private byte[]? grey;
        private int width;
        private int height;

        /// <summary>
        /// A grey pixel darker than this becomes black.
        /// </summary>
        public byte Threshold { get; set; } = 128;

        public BitmapSource? BwPreview { get; private set; }

        /// <summary>
        /// Width and height as little-endian u16, then the runs row by row: bit 7 set for black,
        /// bits 0..6 the length 1..127. A run never crosses a row end.
        /// </summary>
        public byte[] PrintJob { get; private set; } = [];

        /// <summary>
        /// Throws when the file is not an image; the kept image is then unchanged.
        /// </summary>
        public void Load(string filename)
        {
            var frame = BitmapFrame.Create(new Uri(Path.GetFullPath(filename)), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            var converted = new FormatConvertedBitmap(frame, PixelFormats.Gray8, null, 0);

            var pixels = new byte[converted.PixelWidth * converted.PixelHeight];
            converted.CopyPixels(pixels, converted.PixelWidth, 0);

            width = converted.PixelWidth;
            height = converted.PixelHeight;
            grey = pixels;
            BuildImage();
        }

        /// <summary>
        /// Does nothing before the first Load.
        /// </summary>
        public void BuildImage()
        {
            if (grey == null)
                return;

            var bw = new byte[grey.Length];
            var job = new List<byte>();
            job.AddRange(Utils.UInt16ToBytes((ushort)width));
            job.AddRange(Utils.UInt16ToBytes((ushort)height));

            for (int y = 0; y < height; y++)
            {
                int x = 0;
                while (x < width)
                {
                    bool black = grey[y * width + x] < Threshold;
                    int run = 0;
                    while (x < width && run < 127 && (grey[y * width + x] < Threshold) == black)
                    {
                        bw[y * width + x] = black ? (byte)0 : (byte)255;
                        x++;
                        run++;
                    }
                    job.Add((byte)((black ? 0x80 : 0) | run));
                }
            }

            BwPreview = BitmapSource.Create(width, height, 96, 96, PixelFormats.Gray8, null, bw, width);
            PrintJob = job.ToArray();
        }
    }
}
