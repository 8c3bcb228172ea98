/*
 * The fourteen predictors of the lossless predictor transform, in bitstream order.
 */
namespace OneImage.Codecs.WebP;

/// <summary>Lossless predictor modes; L, T, TL and TR are the left, top, top-left and top-right pixels.</summary>
internal enum VP8LPredictorMode
{
    /// <summary>0xFF000000.</summary>
    Black = 0,
    Left = 1,
    Top = 2,
    TopRight = 3,
    TopLeft = 4,
    /// <summary>Average2(Average2(L, TR), T).</summary>
    Avg3 = 5,
    /// <summary>Average2(L, TL).</summary>
    AvgLTl = 6,
    /// <summary>Average2(L, T).</summary>
    AvgLT = 7,
    /// <summary>Average2(TL, T).</summary>
    AvgTlT = 8,
    /// <summary>Average2(T, TR).</summary>
    AvgTTr = 9,
    /// <summary>Average2(Average2(L, TL), Average2(T, TR)).</summary>
    Avg4 = 10,
    Select = 11,
    /// <summary>ClampAddSubtractFull(L, T, TL).</summary>
    Gradient = 12,
    /// <summary>ClampAddSubtractHalf(Average2(L, T), TL).</summary>
    HalfGradient = 13,
}
