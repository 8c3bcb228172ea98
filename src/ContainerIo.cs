/*
 * Gives the container parsers reads that either fill a buffer or fail with ImageFormatException, a
 * size-checked block read, pooled-buffer return and big-endian integer decoding.
 */
using System.Buffers.Binary;

namespace OneImage;

/// <summary>Small stream and byte helpers shared by the container parsers.</summary>
internal static class ContainerIo
{
    /// <summary>Fills the whole buffer, failing when the stream ends first.</summary>
    public static void ReadFully(Stream s, Span<byte> buffer)
    {
        int done = 0;
        while (done < buffer.Length)
        {
            // Stream.Read may return fewer bytes than asked for, so the loop runs until the span
            // is full.
            int n = s.Read(buffer.Slice(done));
            if (n <= 0)
            {
                throw new ImageFormatException("The file ends unexpectedly.");
            }

            done += n;
        }
    }

    /// <summary>Reads until the buffer is full or the stream ends; returns the bytes read.</summary>
    public static int ReadUpTo(Stream s, Span<byte> buffer)
    {
        int done = 0;
        while (done < buffer.Length)
        {
            int n = s.Read(buffer.Slice(done));
            if (n <= 0)
            {
                // Here end of stream is not an error; the caller sees a short count.
                break;
            }

            done += n;
        }

        return done;
    }

    /// <summary>Reads a block of the given size, which must lie within the stream.</summary>
    public static byte[] ReadArray(Stream s, long count)
    {
        // Checking against the bytes left before allocating keeps a corrupt size field from
        // requesting a huge array; this needs a stream with Length and Position.
        if (count < 0 || count > s.Length - s.Position)
        {
            throw new ImageFormatException("A size field runs past the end of the file.");
        }

        byte[] result = new byte[count];
        ReadFully(s, result);
        return result;
    }

    /// <summary>Returns a rented buffer to the pool and clears the reference.</summary>
    public static void Return(ref byte[]? buffer)
    {
        byte[]? rented = buffer;
        // The reference is cleared first, so a second call on the same field does nothing.
        buffer = null;
        if (rented != null)
        {
            Pools<byte>.Pool.Return(rented);
        }
    }

    public static ushort U16Be(ReadOnlySpan<byte> s) => BinaryPrimitives.ReadUInt16BigEndian(s);

    public static uint U32Be(ReadOnlySpan<byte> s) => BinaryPrimitives.ReadUInt32BigEndian(s);
}
