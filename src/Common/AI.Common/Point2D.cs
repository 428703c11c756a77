/*
 * Holds a mutable integer pixel position, with a zero-valued Empty point and a "(X,Y)" text form.
 */
namespace AI.Common
{
    /// <summary>
    /// A point in integer image pixels.
    /// </summary>
    public struct Point2D
    {
        /// <summary>
        /// Equal to default(Point2D), since both coordinates are zero.
        /// </summary>
        public static readonly Point2D Empty = new Point2D(0, 0);

        public Point2D(int x, int y)
        {
            X = x;
            Y = y;
        }

        public int X { get; set; }
        public int Y { get; set; }

        public override string ToString()
        {
            return $"({X},{Y})";
        }
    }
}
