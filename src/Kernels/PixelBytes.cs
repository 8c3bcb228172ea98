/*
 * Unmanaged value types of the pixel widths that have no built-in type, so GeometryKernel.Gather
 * moves a 3-, 6- or 12-byte pixel as one unaligned load and store.
 */
using System.Runtime.CompilerServices;

namespace OneImage.Kernels;

/// <summary>Three bytes: one 8-bit RGB pixel.</summary>
[InlineArray(3)]
internal struct Bytes3
{
    private byte _element;
}

/// <summary>Six bytes: one 16-bit RGB pixel.</summary>
[InlineArray(6)]
internal struct Bytes6
{
    private byte _element;
}

/// <summary>Twelve bytes: one 32-bit float RGB pixel.</summary>
[InlineArray(12)]
internal struct Bytes12
{
    private byte _element;
}
