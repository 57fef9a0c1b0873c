/*
 * Inspects a JPEG byte buffer to report the chroma subsampling of its first frame, so callers can
 * accept only 4:2:0 (YUVJ420) MJPEG. Inspect walks the marker segments from the start-of-image
 * marker to the first start-of-frame segment and reads the first component's sampling byte.
 * DescribeSubsampling turns that byte into a readable ratio for messages.
 */
using System;

namespace BriteRio.Dcv2
{
    public static class Dcv2MjpegCheck
    {
        /// <summary>
        /// Indeterminate means the buffer could not be parsed far enough to decide, which differs
        /// from a known but rejected layout.
        /// </summary>
        public enum Chroma
        {
            Yuvj420Ok,
            Unsupported,
            Indeterminate
        }
        /// <summary>
        /// samplingFactor is set only when a frame header is reached; otherwise it stays 0.
        /// </summary>
        public static Chroma Inspect(ReadOnlySpan<byte> data, out int samplingFactor)
        {
            samplingFactor = 0;
            // A JPEG must begin with the SOI marker FF D8.
            if (data.Length < 2 || data[0] != 0xFF || data[1] != 0xD8)
            {
                return Chroma.Indeterminate;
            }

            int offset = 2;
            // At least a marker and a two-byte length must remain before a segment is examined.
            while (offset + 4 <= data.Length)
            {
                // Bytes outside a marker are skipped one at a time until the next 0xFF.
                if (data[offset] != 0xFF)
                {
                    offset++;
                    continue;
                }

                byte marker = data[offset + 1];
                // An FF FF pair is fill padding; advancing by one lets the next 0xFF be read as
                // the marker prefix.
                if (marker == 0xFF)
                {
                    offset++;
                    continue;
                }

                // RST0–RST7, SOI, EOI and TEM stand alone without a length field, so only the two
                // marker bytes are skipped.
                if ((marker >= 0xD0 && marker <= 0xD9) || marker == 0x01)
                {
                    offset += 2;
                    continue;
                }

                // The big-endian segment length includes its own two bytes, so anything below 2 is
                // malformed.
                int segLen = (data[offset + 2] << 8) | data[offset + 3];
                if (segLen < 2)
                {
                    return Chroma.Indeterminate;
                }

                // C0–CF are frame headers except C4 (Huffman tables), C8 (reserved) and CC
                // (arithmetic conditioning).
                bool isSOF = marker >= 0xC0 && marker <= 0xCF
                    && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;

                if (isSOF)
                {
                    // After the length come precision (1 byte), height (2) and width (2), so the
                    // component count sits five bytes past the length field.
                    int compCountIndex = offset + 4 + 5;
                    if (compCountIndex >= data.Length)
                    {
                        return Chroma.Indeterminate;
                    }

                    byte nComp = data[compCountIndex];
                    if (nComp < 1)
                    {
                        return Chroma.Indeterminate;
                    }

                    // The first component's entry is its id byte followed by its packed H/V
                    // sampling byte.
                    int hvIndex = compCountIndex + 1 + 1;
                    if (hvIndex >= data.Length)
                    {
                        return Chroma.Indeterminate;
                    }

                    samplingFactor = data[hvIndex];

                    // 0x22 means horizontal 2 and vertical 2, i.e. 4:2:0; every other value,
                    // including 0x21, is Unsupported.
                    return (samplingFactor == 0x22) ? Chroma.Yuvj420Ok : Chroma.Unsupported;
                }

                // Skips the marker bytes plus the whole segment, whose length already counts the
                // length field.
                offset += 2 + segLen;
            }

            return Chroma.Indeterminate;
        }
        /// <summary>
        /// Unknown values are shown as two-digit hex, e.g. 0x31 gives "0x31".
        /// </summary>
        public static string DescribeSubsampling(int samplingFactor) => samplingFactor switch
        {
            0x22 => "4:2:0",
            0x21 => "4:2:2",
            0x12 => "4:4:0",
            0x11 => "4:4:4",
            _ => $"0x{samplingFactor:X2}",
        };
    }
}
