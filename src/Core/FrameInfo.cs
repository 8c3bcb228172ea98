/*
 * Size, pixel format and display time of one frame, as a decoder reports it.
 */
namespace OneImage;

/// <summary>
/// Header information about one frame.
/// </summary>
/// <param name="Width">Width in pixels.</param>
/// <param name="Height">Height in pixels.</param>
/// <param name="Format">The pixel format the frame decodes to.</param>
/// <param name="Delay">How long an animation frame is shown; zero for still images.</param>
public readonly record struct FrameInfo(int Width, int Height, PixelFormat Format, TimeSpan Delay = default);
