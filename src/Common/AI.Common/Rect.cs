using System;

namespace AI.Common
{
    /// <summary>
    /// An axis-aligned rectangle in integer image pixels. Right and Bottom are exclusive:
    /// Right = Left + Width, Bottom = Top + Height.
    /// </summary>
    public struct Rect
    {
        public Rect(int left, int top, int width, int height)
        {
            Left = left;
            Top = top;
            Width = width;
            Height = height;
        }

        public int Left { get; }
        public int Top { get; }
        public int Width { get; }
        public int Height { get; }
        public int Right => Left + Width;
        public int Bottom => Top + Height;
        public int Area => Width * Height;

        public override string ToString()
        {
            return $"({Left},{Top},{Width}x{Height})";
        }
    }
}
