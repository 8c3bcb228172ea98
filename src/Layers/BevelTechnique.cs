namespace OneImage.Layers;

public enum BevelTechnique
{
    ChiselHard,
    ChiselSoft,
    Smooth,
}
