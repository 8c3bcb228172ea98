/*
 * Records one JPEG 2000 code-block segment by offset, length and pass count.
 */
using System.Buffers.Binary;

namespace OneImage.Codecs.Jpx;

internal readonly record struct JpxSegment(int Offset, int Length, int Passes);
