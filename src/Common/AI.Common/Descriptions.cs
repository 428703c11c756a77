/*
 * Each described feature is an immutable pair of an EnumDescriptionType tag and a typed value.
 * Description<T> stores the pair, and each sealed-off subclass fixes the tag in its constructor,
 * so the tag always matches the value type. Most values are enums, the stenosis rate is a float,
 * and the carotid measurements and lesion size hold image points as MeasuringLine or LesionSize. A
 * consumer reads IDescription.Type, casts to the matching subclass and takes Value. ToString
 * prints "Type: Value" and nests the value's own text.
 */
using System;

namespace AI.Common
{
    /// <summary>
    /// One described feature of a finding.
    /// </summary>
    public interface IDescription
    {
        /// <summary>
        /// The interface exposes only the tag, so reaching the value requires a cast to the
        /// concrete Description subclass named by that tag.
        /// </summary>
        EnumDescriptionType Type { get; }
    }

    /// <summary>
    /// A described feature with its value.
    /// </summary>
    public abstract class Description<T> : IDescription
    {
        /// <summary>
        /// The constructor is protected, so only a subclass can choose the tag. The value is not
        /// checked: a null LesionSize or MeasuringLine is stored as is.
        /// </summary>
        protected Description(EnumDescriptionType type, T value)
        {
            Type = type;
            Value = value;
        }

        public EnumDescriptionType Type { get; }
        public T Value { get; }

        public override string ToString()
        {
            // A null value prints as an empty string here. For an enum value with two names,
            // either name may appear, for example "Orientation: AntiParallel" for a Parallel
            // value.
            return $"{Type}: {Value}";
        }
    }

    /// <summary>
    /// Every subclass below follows the same pattern: it only passes its fixed tag and the value to
    /// the base class and adds no members.
    /// </summary>
    public class DescriptionShape : Description<EnumDesShapeValue>
    {
        public DescriptionShape(EnumDesShapeValue value) : base(EnumDescriptionType.Shape, value) { }
    }

    public class DescriptionOrientation : Description<EnumDesOrientationValue>
    {
        public DescriptionOrientation(EnumDesOrientationValue value) : base(EnumDescriptionType.Orientation, value) { }
    }

    public class DescriptionEchoPattern : Description<EnumDesEchoPatternValue>
    {
        public DescriptionEchoPattern(EnumDesEchoPatternValue value) : base(EnumDescriptionType.EchoPattern, value) { }
    }

    public class DescriptionLesionBoundary : Description<EnumDesLesionBoundaryValue>
    {
        public DescriptionLesionBoundary(EnumDesLesionBoundaryValue value) : base(EnumDescriptionType.LesionBoundary, value) { }
    }

    public class DescriptionMargin : Description<EnumDesMarginValue>
    {
        public DescriptionMargin(EnumDesMarginValue value) : base(EnumDescriptionType.Margin, value) { }
    }

    public class DescriptionCalcifications : Description<EnumCalcificationsValue>
    {
        public DescriptionCalcifications(EnumCalcificationsValue value) : base(EnumDescriptionType.Calcifications, value) { }
    }

    /// <summary>
    /// The value is a reference, so the description shares the LesionSize instance it was given.
    /// </summary>
    public class DescriptionLesionSize : Description<LesionSize>
    {
        public DescriptionLesionSize(LesionSize value) : base(EnumDescriptionType.LesionSize, value) { }
    }

    public class DescriptionLiverShape : Description<EnumDesLiverShapeValue>
    {
        public DescriptionLiverShape(EnumDesLiverShapeValue value) : base(EnumDescriptionType.LiverShape, value) { }
    }

    public class DescriptionLiverBoundary : Description<EnumDesLiverBoundaryValue>
    {
        public DescriptionLiverBoundary(EnumDesLiverBoundaryValue value) : base(EnumDescriptionType.LiverBoundary, value) { }
    }

    public class DescriptionLiverEchoTexture : Description<EnumDesLiverEchoTextureValue>
    {
        public DescriptionLiverEchoTexture(EnumDesLiverEchoTextureValue value) : base(EnumDescriptionType.LiverEchoTexture, value) { }
    }

    public class DescriptionThyroidEchoPattern : Description<EnumDesThyroidEchoPatternValue>
    {
        public DescriptionThyroidEchoPattern(EnumDesThyroidEchoPatternValue value) : base(EnumDescriptionType.ThyroidEchoPattern, value) { }
    }

    public class DescriptionThyroidShape : Description<EnumDesThyroidShapeValue>
    {
        public DescriptionThyroidShape(EnumDesThyroidShapeValue value) : base(EnumDescriptionType.ThyroidShape, value) { }
    }

    public class DescriptionThyroidMargin : Description<EnumDesThyroidMarginValue>
    {
        public DescriptionThyroidMargin(EnumDesThyroidMarginValue value) : base(EnumDescriptionType.ThyroidMargin, value) { }
    }

    public class DescriptionThyroidEchogenicFoci : Description<EnumDesThyroidEchogenicFociValue>
    {
        public DescriptionThyroidEchogenicFoci(EnumDesThyroidEchogenicFociValue value) : base(EnumDescriptionType.ThyroidEchogenicFoci, value) { }
    }

    public class DescriptionQlaqueLocation : Description<EnumDesQlaqueLocationValue>
    {
        public DescriptionQlaqueLocation(EnumDesQlaqueLocationValue value) : base(EnumDescriptionType.QlaqueLocation, value) { }
    }

    public class DescriptionQlaqueEchoPattern : Description<EnumDesQlaqueEchoPatternValue>
    {
        public DescriptionQlaqueEchoPattern(EnumDesQlaqueEchoPatternValue value) : base(EnumDescriptionType.QlaqueEchoPattern, value) { }
    }

    /// <summary>
    /// The stenosis rate is a bare float with no range check and no unit attached.
    /// </summary>
    public class DescriptionCarotidRateOfStenosis : Description<float>
    {
        public DescriptionCarotidRateOfStenosis(float value) : base(EnumDescriptionType.CarotidRateOfStenosis, value) { }
    }

    /// <summary>
    /// This description and the intima-media thickness description below both carry a
    /// MeasuringLine, so only the tag tells them apart.
    /// </summary>
    public class DescriptionCarotidInnerDiameter : Description<MeasuringLine>
    {
        public DescriptionCarotidInnerDiameter(MeasuringLine value) : base(EnumDescriptionType.CarotidInnerDiameter, value) { }
    }

    public class DescriptionCarotidIntimaMediaThickness : Description<MeasuringLine>
    {
        public DescriptionCarotidIntimaMediaThickness(MeasuringLine value) : base(EnumDescriptionType.CarotidIntimaMediaThickness, value) { }
    }

    /// <summary>
    /// A measuring line between two image points.
    /// </summary>
    public class MeasuringLine
    {
        /// <summary>
        /// Neither point is checked, and the order of start and end is kept as given.
        /// </summary>
        public MeasuringLine(Point2D startPoint, Point2D endPoint)
        {
            StartPoint = startPoint;
            EndPoint = endPoint;
        }

        public Point2D StartPoint { get; }
        public Point2D EndPoint { get; }

        public override string ToString()
        {
            return $"{StartPoint}-{EndPoint}";
        }
    }

    /// <summary>
    /// The two calipers of a lesion: a horizontal and a vertical measuring line, with their
    /// lengths in pixels.
    /// </summary>
    public class LesionSize
    {
        /// <summary>
        /// The constructor does not check that the first pair lies horizontally or the second
        /// vertically. The names only record which pair was passed where.
        /// </summary>
        public LesionSize(Point2D horizontalPoint1, Point2D horizontalPoint2, Point2D verticalPoint1, Point2D verticalPoint2)
        {
            HorizontalPoint1 = horizontalPoint1;
            HorizontalPoint2 = horizontalPoint2;
            VerticalPoint1 = verticalPoint1;
            VerticalPoint2 = verticalPoint2;
        }

        public Point2D HorizontalPoint1 { get; }
        public Point2D HorizontalPoint2 { get; }
        public Point2D VerticalPoint1 { get; }
        public Point2D VerticalPoint2 { get; }
        /// <summary>
        /// Both lengths are recomputed on every read rather than stored, so they always follow the
        /// four points.
        /// </summary>
        public int HorizontalLengthInPixel => Length(HorizontalPoint1, HorizontalPoint2);
        public int VerticalLengthInPixel => Length(VerticalPoint1, VerticalPoint2);

        private static int Length(Point2D p1, Point2D p2)
        {
            // Casting to double before squaring keeps large coordinate differences from
            // overflowing. For example, points (0,0) and (3,4) give sqrt(9+16) = 5, while (0,0)
            // and (1,1) give sqrt(2) ≈ 1.41, which rounds to 1.
            return (int)Math.Round(Math.Sqrt((double)(p1.X - p2.X) * (p1.X - p2.X) + (double)(p1.Y - p2.Y) * (p1.Y - p2.Y)));
        }

        public override string ToString()
        {
            // For example, calipers (0,0)-(3,4) and (0,0)-(1,1) print their points followed by "(5
            // px)" and "(1 px)".
            return $"horizontal {HorizontalPoint1}-{HorizontalPoint2} ({HorizontalLengthInPixel} px), vertical {VerticalPoint1}-{VerticalPoint2} ({VerticalLengthInPixel} px)";
        }
    }
}
