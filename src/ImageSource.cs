/*
 * Declares an abstract Open that subclasses implement to return a Stream.
 */
namespace OneImage;

/// <summary>A repeatable open of immutable bytes.</summary>
internal abstract class ImageSource
{
    public abstract Stream Open();
}
