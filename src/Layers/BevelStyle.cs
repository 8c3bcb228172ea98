namespace OneImage.Layers;

public enum BevelStyle
{
    OuterBevel,
    Emboss,
    PillowEmboss,
    StrokeEmboss,
    InnerBevel,
}
