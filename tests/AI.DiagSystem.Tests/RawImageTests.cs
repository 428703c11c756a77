/*
 * Checks RawImage pixel handling: Clone reorders BGR and expands 16-bit gray into RGB, and
 * CropRect clips a rectangle to the image before copying.
 */
using AI.Common;
using Xunit;

namespace AI.DiagSystem.Tests
{
    /// <summary>
    /// Colour conversion and cropping of the library's image type.
    /// </summary>
    public class RawImageTests
    {
        [Fact]
        public void CloneConvertsBgrAndGray16ToRgb()
        {
            // Each three-byte pixel is reversed, so 1,2,3 becomes 3,2,1.
            var bgr = new RawImage(new byte[] { 1, 2, 3, 4, 5, 6 }, 2, 1, EnumColorType.Bgr);
            Assert.Equal(new byte[] { 3, 2, 1, 6, 5, 4 }, bgr.Clone(EnumColorType.RGB).DataBuffer);

            // The little-endian samples 0x1234 and 0x80FF keep only their high byte, repeated in
            // all three channels.
            var gray16 = new RawImage(new byte[] { 0x34, 0x12, 0xFF, 0x80 }, 2, 1, EnumColorType.Gray16);
            var rgb = gray16.Clone(EnumColorType.Rgb);
            Assert.Equal(new byte[] { 0x12, 0x12, 0x12, 0x80, 0x80, 0x80 }, rgb.DataBuffer);
            Assert.Equal(EnumColorType.RGB, rgb.ColorType);
        }

        [Fact]
        public void CropRectCopiesTheRectangleClippedToTheImage()
        {
            var data = new byte[4 * 3 * 3];
            for (int i = 0; i < data.Length; i++)
            {
                // Each byte holds its pixel index, so pixel (x, y) reads 4y+x.
                data[i] = (byte)(i / 3);
            }
            var image = new RawImage(data, 4, 3, EnumColorType.Rgb);
            // The rectangle overruns the 4x3 image and is clipped to 2x2, which leaves pixels 6,
            // 7, 10 and 11.
            var crop = image.CropRect(new Rect(2, 1, 5, 5));
            Assert.Equal(2, crop.Width);
            Assert.Equal(2, crop.Height);
            Assert.Equal(new byte[] { 6, 6, 6, 7, 7, 7, 10, 10, 10, 11, 11, 11 }, crop.DataBuffer);
        }
    }
}
