using System;

namespace AI.Common
{
    /// <summary>
    /// Pixel layouts of a RawImage. Two spellings of one layout share one value.
    /// </summary>
    public enum EnumColorType
    {
        Rgb = 0,
        RGB = Rgb,
        Bgr = 1,
        Gray16 = 2,
    }

    /// <summary>
    /// An uncompressed image: rows of interleaved pixels, tightly packed
    /// (stride = Width * BytesPerPixel). Gray16 pixels are two bytes, little endian.
    /// </summary>
    public class RawImage : IDisposable
    {
        /// <summary>
        /// An empty image of the given layout, to be filled by CopyFrom.
        /// </summary>
        public RawImage(EnumColorType colorType)
        {
            ColorType = colorType;
            DataBuffer = new byte[0];
        }

        /// <summary>
        /// An image over the caller's pixel bytes (not copied).
        /// </summary>
        public RawImage(byte[] dataBuffer, int width, int height, EnumColorType colorType)
        {
            ColorType = colorType;
            if (dataBuffer == null || width < 0 || height < 0 || dataBuffer.Length < width * height * BytesPerPixel)
            {
                throw new ArgumentException($"The buffer does not hold {width}x{height} pixels of {colorType}.", nameof(dataBuffer));
            }
            DataBuffer = dataBuffer;
            Width = width;
            Height = height;
        }

        public int Width { get; set; }
        public int Height { get; set; }
        public EnumColorType ColorType { get; }
        public byte[] DataBuffer { get; private set; }
        public int BytesPerPixel => ColorType == EnumColorType.Gray16 ? 2 : 3;
        public int ByteCount => Width * Height * BytesPerPixel;

        /// <summary>
        /// Takes width x height pixels from buffer, starting at offset, as this image's pixels.
        /// </summary>
        public void CopyFrom(byte[] buffer, int width, int height, int offset)
        {
            var data = new byte[width * height * BytesPerPixel];
            Buffer.BlockCopy(buffer, offset, data, 0, data.Length);
            DataBuffer = data;
            Width = width;
            Height = height;
        }

        /// <summary>
        /// A copy of the part of the image inside rect (clipped to the image).
        /// </summary>
        public RawImage CropRect(Rect rect)
        {
            Rect clipped = ContourHelper.Intersect(rect, new Rect(0, 0, Width, Height));
            var data = new byte[clipped.Area * BytesPerPixel];
            for (int y = 0; y < clipped.Height; y++)
            {
                Buffer.BlockCopy(DataBuffer, ((clipped.Top + y) * Width + clipped.Left) * BytesPerPixel, data, y * clipped.Width * BytesPerPixel, clipped.Width * BytesPerPixel);
            }
            return new RawImage(data, clipped.Width, clipped.Height, ColorType);
        }

        /// <summary>
        /// A copy of the image in the given layout. Gray16 keeps the high byte of each pixel
        /// when turned into colour.
        /// </summary>
        public RawImage Clone(EnumColorType colorType)
        {
            var target = new RawImage(colorType) { Width = Width, Height = Height };
            var data = new byte[Width * Height * target.BytesPerPixel];
            if (colorType == ColorType)
            {
                Buffer.BlockCopy(DataBuffer, 0, data, 0, data.Length);
            }
            for (int i = 0; i < Width * Height && colorType != ColorType; i++)
            {
                if (ColorType == EnumColorType.Gray16)
                {
                    data[i * 3] = data[i * 3 + 1] = data[i * 3 + 2] = DataBuffer[i * 2 + 1];
                }
                else if (colorType == EnumColorType.Gray16)
                {
                    data[i * 2 + 1] = (byte)((DataBuffer[i * 3] + DataBuffer[i * 3 + 1] + DataBuffer[i * 3 + 2]) / 3);
                }
                else
                {
                    data[i * 3] = DataBuffer[i * 3 + 2];
                    data[i * 3 + 1] = DataBuffer[i * 3 + 1];
                    data[i * 3 + 2] = DataBuffer[i * 3];
                }
            }
            target.DataBuffer = data;
            return target;
        }

        public void Dispose()
        {
            DataBuffer = new byte[0];
            Width = 0;
            Height = 0;
        }
    }
}
