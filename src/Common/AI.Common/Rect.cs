using System;
using System.Runtime.Serialization;

namespace AI.Common
{
    /// <summary>
    /// An axis-aligned rectangle in integer image pixels. Right and Bottom are exclusive:
    /// Right = Left + Width, Bottom = Top + Height.
    /// </summary>
    [DataContract]
    public struct Rect
    {
        public Rect(int left, int top, int width, int height)
        {
            Left = left;
            Top = top;
            Width = width;
            Height = height;
        }

        [DataMember]
        public int Left { get; private set; }
        [DataMember]
        public int Top { get; private set; }
        [DataMember]
        public int Width { get; private set; }
        [DataMember]
        public int Height { get; private set; }
        public int Right => Left + Width;
        public int Bottom => Top + Height;
        public int Area => Width * Height;

        public override string ToString()
        {
            return $"({Left},{Top},{Width}x{Height})";
        }
    }
}
