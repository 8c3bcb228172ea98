namespace OneImage.Layers;

public enum EffectGradientStyle
{
    Linear,
    Radial,
    Reflected,
    Diamond,
    Angle,
}
