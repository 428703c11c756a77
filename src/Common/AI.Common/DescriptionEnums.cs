/*
 * Each enum below names the values of one described feature, and EnumDescriptionType names which
 * feature a description carries. The value enums mostly number from 1 with explicit values. Where
 * a member is set equal to another, the two are one value and compare equal. A switch can list
 * only one of them, because both would be the same case label. When such a value is printed, the
 * runtime may choose either name.
 */
namespace AI.Common
{
    // The description values. TaskLesionDescription writes them in one vocabulary and
    // TaskFrameSimilarityBasedCorrect reads and corrects them in another; a value spelled in both
    // is one member with two names, so that what one writes is what the other reads.

    public enum EnumDescriptionType
    {
        /// <summary>
        /// These members have no explicit values, so they count from 0 in declaration order: Shape
        /// is 0 and CarotidIntimaMediaThickness is 18. Inserting or reordering a member shifts the
        /// number of every member after it.
        /// </summary>
        Shape,
        Orientation,
        EchoPattern,
        LesionBoundary,
        Margin,
        Calcifications,
        LesionSize,
        LiverShape,
        LiverBoundary,
        LiverEchoTexture,
        ThyroidEchoPattern,
        ThyroidShape,
        ThyroidMargin,
        ThyroidEchogenicFoci,
        QlaqueLocation,
        QlaqueEchoPattern,
        CarotidRateOfStenosis,
        CarotidInnerDiameter,
        CarotidIntimaMediaThickness,
    }

    /// <summary>
    /// No member is 0, so default(EnumDesShapeValue) or an unset field has no name and prints as
    /// "0".
    /// </summary>
    public enum EnumDesShapeValue
    {
        Oval = 1,
        Round = 2,
        Irregular = 3,
    }

    /// <summary>
    /// Each alias takes the value of the member just above it: Parallel is 1 and NotParallel is 2.
    /// </summary>
    public enum EnumDesOrientationValue
    {
        AntiParallel = 1,
        Parallel = AntiParallel,
        NotAntiParallel = 2,
        NotParallel = NotAntiParallel,
    }

    /// <summary>
    /// NotApplicable is 0 and therefore also the default value. Values 4 to 6 have a single name
    /// each.
    /// </summary>
    public enum EnumDesEchoPatternValue
    {
        NotApplicable = 0,
        Anechoic = 1,
        AnechoicPartial = 2,
        IsoechoicOrHyperechoic = AnechoicPartial,
        Heterogeneous = 3,
        Hypoechoic = Heterogeneous,
        Homogeneous = 4,
        HomogeneousMarkedHypoecho = 5,
        HomogeneousMildlyHypoecho = 6,
    }

    public enum EnumDesLesionBoundaryValue
    {
        Clear = 1,
        Angle = 2,
        Irregular = Angle,
    }

    public enum EnumDesMarginValue
    {
        Smooth = 1,
        Circumscribed = Smooth,
        Blur = 2,
        Not_circumscribed = Blur,
    }

    /// <summary>
    /// Values 2 and 3 each carry two names that differ only in letter case, so both spellings parse
    /// and compare as the same value.
    /// </summary>
    public enum EnumCalcificationsValue
    {
        Absent = 1,
        NoneOrScatters = Absent,
        Microcalcification = 2,
        MicroCalcification = Microcalcification,
        Macrocalcification = 3,
        MacroCalcification = Macrocalcification,
    }

    public enum EnumDesLiverShapeValue
    {
        RegularSurface = 1,
        Overflow = 2,
    }

    public enum EnumDesLiverBoundaryValue
    {
        Clear = 1,
        Angle = 2,
    }

    public enum EnumDesLiverEchoTextureValue
    {
        Clean = 1,
        Coarse = 2,
    }

    /// <summary>
    /// Value 0 is both Anechoic and NotApplicable, so a default-initialised thyroid echo pattern
    /// equals Anechoic.
    /// </summary>
    public enum EnumDesThyroidEchoPatternValue
    {
        Anechoic = 0,
        NotApplicable = Anechoic,
        HomogeneousHigh = 1,
        HomogeneousIso = 2,
        HomogeneousLow = 3,
        AnechoicOrHypermixture = HomogeneousLow,
        Heterogeneous = 4,
        Cystic = Heterogeneous,
    }

    public enum EnumDesThyroidShapeValue
    {
        ParallelOfBodyAxis = 0,
        NotApplicable = ParallelOfBodyAxis,
        NotParallelOfBodyAxis = 1,
    }

    /// <summary>
    /// Values 0 and 1 each have two names, while 2, 3 and 4 have one name each.
    /// </summary>
    public enum EnumDesThyroidMarginValue
    {
        SmoothRegularContour = 0,
        NotApplicable = SmoothRegularContour,
        Ill_Defined = 1,
        Unclear = Ill_Defined,
        IrregularAngulation = 2,
        ExtrathyroidalHypervascularity = 3,
        TaiLikeProjectionAbroad = 4,
    }

    public enum EnumDesThyroidEchogenicFociValue
    {
        None = 0,
        NotApplicable = None,
        Macro_Calcification = 1,
        Calcification = 2,
    }

    /// <summary>
    /// Like Shape, the location enum has no 0 member, so its default value is unnamed.
    /// </summary>
    public enum EnumDesQlaqueLocationValue
    {
        Single = 1,
        Double = 2,
        Multiple = 3,
    }

    public enum EnumDesQlaqueEchoPatternValue
    {
        HomogeneousIso = 1,
        Hypo = 2,
        Strong = 3,
    }
}
