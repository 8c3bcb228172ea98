/*
 * Defines the library's exception hierarchy: an abstract base and four concrete types, each
 * offering the three standard constructor shapes. ImageSourceChangedException derives from
 * ImageOperationException, so a handler for operation errors also catches it.
 */
namespace OneImage;

/// <summary>Base of the library's exceptions.</summary>
public abstract class ImageException : Exception
{
    /// <summary>
    /// Protected so that only derived types can be created; a handler for ImageException catches
    /// every exception type defined here.
    /// </summary>
    protected ImageException() { }
    protected ImageException(string message) : base(message) { }
    protected ImageException(string message, Exception innerException) : base(message, innerException) { }
}
public class ImageFormatException : ImageException
{
    public ImageFormatException() { }
    public ImageFormatException(string message) : base(message) { }
    public ImageFormatException(string message, Exception innerException) : base(message, innerException) { }
}
public class ImageLimitException : ImageException
{
    public ImageLimitException() { }
    public ImageLimitException(string message) : base(message) { }
    public ImageLimitException(string message, Exception innerException) : base(message, innerException) { }
}
public class ImageOperationException : ImageException
{
    public ImageOperationException() { }
    public ImageOperationException(string message) : base(message) { }
    public ImageOperationException(string message, Exception innerException) : base(message, innerException) { }
}
public sealed class ImageSourceChangedException : ImageOperationException
{
    public ImageSourceChangedException() { }
    public ImageSourceChangedException(string message) : base(message) { }
    public ImageSourceChangedException(string message, Exception innerException) : base(message, innerException) { }
}
