namespace AI.Common.InferenceNetworks
{
    // The settings of a network's input and output. Networks written at different times spell
    // one setting differently; spellings of one setting share one value.

    /// <summary>
    /// Memory order of a tensor: planar (channels first) or interleaved (channels last).
    /// </summary>
    public enum EnumAxisOrder
    {
        NCHW = 0,
        CHW = NCHW,
        Chw = NCHW,
        NHWC = 1,
        HWC = NHWC,
        Hwc = NHWC,
    }

    /// <summary>
    /// How the region of interest is brought to the network's input size.
    /// </summary>
    public enum EnumResizeMode
    {
        /// <summary>Stretched to the input size.</summary>
        Resize = 0,
        Stretch = Resize,
        Crop = Resize,
        /// <summary>Scaled by one factor to fit, at the top left; the rest is zero.</summary>
        Pad = 1,
        /// <summary>Scaled by one factor to fit, centred; the rest is zero.</summary>
        AffineMapping = 2,
        /// <summary>Shrunk by one factor only when it does not fit, at the top left; the rest is zero.</summary>
        PartialResize = 3,
        /// <summary>The square around the region's centre, side the longer side, stretched to the input size.</summary>
        SquareCutout = 4,
    }

    /// <summary>
    /// What is subtracted from each pixel value.
    /// </summary>
    public enum EnumMeanValueType
    {
        /// <summary>The network's own per-channel means.</summary>
        MeanValue = 0,
        /// <summary>Nothing: the image values only (the model may subtract its own means).</summary>
        None = 1,
        Zero = None,
        OnlyImage = None,
        ModelPremeanRGB = None,
    }

    /// <summary>
    /// What each pixel value is divided by.
    /// </summary>
    public enum EnumScaleValueType
    {
        /// <summary>Nothing.</summary>
        No = 0,
        None = No,
        Zero = No,
        DefaultScaleRGB = No,
        /// <summary>The network's own per-channel scales.</summary>
        Divide = 1,
        Custom = Divide,
        RGB = Divide,
        Single = Divide,
        MapTo01 = Divide,
        /// <summary>255.</summary>
        FixScaler = 2,
    }

    /// <summary>
    /// The last step of the value mapping.
    /// </summary>
    public enum EnumNormalizationType
    {
        /// <summary>Nothing further.</summary>
        None = 0,
        NONE = None,
        DefaultNormalization = None,
        PerChannel = None,
        /// <summary>The 8-bit range [0, 255] onto [0, 1].</summary>
        MinMax = 1,
        /// <summary>The 8-bit range [0, 255] onto [-1, 1].</summary>
        ScaleMinus1ToPlus1 = 2,
    }

    /// <summary>
    /// How a segmented region's area is judged: in image pixels, or as a share of the region of
    /// interest the network looked at.
    /// </summary>
    public enum EnumLesionAreaThresholdType
    {
        AbsolutePixels = 0,
        AbsoluteValue = AbsolutePixels,
        Unconfirmed = AbsolutePixels,
        ThresholdType_Ratio = AbsolutePixels,
        AreaPortion = 1,
        Percentage = AreaPortion,
        OutterBoundRatio = AreaPortion,
    }
}
