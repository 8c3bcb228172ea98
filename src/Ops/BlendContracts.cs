/*
 * The contracts of the blend-mode structs in Kernels/BlendKernel.cs. Their members are static so a
 * mode passed as a type argument binds per type, with no instance or virtual call.
 */
namespace OneImage.Kernels;

/// <summary>A blend mode that maps each channel pair on its own.</summary>
internal interface ISeparableBlend
{
    /// <summary>True only for Normal, whose Blend returns cs.</summary>
    static abstract bool IsNormal { get; }

    static abstract float Blend(float cb, float cs);
}

/// <summary>A blend mode that maps whole RGB triples.</summary>
internal interface INonSeparableBlend
{
    static abstract void Blend(float br, float bg, float bb, float sr, float sg, float sb, out float r, out float g, out float b);
}
