/*
 * The two places a loaded image decodes from. FileImageSource reopens the file for every decode
 * pass and raises ImageSourceChangedException when its size or write time is no longer what it
 * was at load. MemoryImageSource reads a block of memory and holds the object that owns it, so a
 * pooled copy stays alive as long as the image does.
 */
namespace OneImage;

/// <summary>A file on disk, opened again for each decode pass.</summary>
internal sealed class FileImageSource : ImageSource
{
    private readonly string _path;
    private readonly long _length;
    private readonly DateTime _written;

    public FileImageSource(string path)
    {
        var file = new FileInfo(path);
        _path = file.FullName;
        _length = file.Length;
        _written = file.LastWriteTimeUtc;
    }

    public override Stream Open()
    {
        var stream = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var file = new FileInfo(_path);
        if (stream.Length != _length || file.LastWriteTimeUtc != _written)
        {
            stream.Dispose();
            throw new ImageSourceChangedException($"The file '{_path}' changed after the image was loaded.");
        }
        return stream;
    }
}

/// <summary>Bytes in memory; <c>owner</c> is kept reachable for as long as the source is.</summary>
internal sealed class MemoryImageSource(ReadOnlyMemory<byte> data, object? owner = null) : ImageSource
{
    private readonly object? _owner = owner;

    public override Stream Open()
    {
        GC.KeepAlive(_owner);
        return new ReadOnlyMemoryStream(data);
    }
}
