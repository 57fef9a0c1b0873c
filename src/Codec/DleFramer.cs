namespace BriteRio.Codec;

/// <summary>DLE framing of the display's binary commands: DLE STX (0x10 0x02) ... DLE ETX (0x10 0x03).</summary>
public static class DleFramer
{
    /// <summary>
    /// True when the first <paramref name="length"/> bytes hold a DLE STX and, after it, a DLE ETX.
    /// Inside a frame DLE DLE stands for one data byte 0x10, so its second DLE starts nothing.
    /// </summary>
    public static bool IsFrameComplete(ReadOnlySpan<byte> buffer, int length)
    {
        var data = buffer[..Math.Min(length, buffer.Length)];
        var start = data.IndexOf([(byte)0x10, (byte)0x02]);
        if (start < 0)
        {
            return false;
        }

        for (var i = start + 2; i < data.Length - 1; i++)
        {
            if (data[i] != 0x10)
            {
                continue;
            }
            if (data[i + 1] == 0x03)
            {
                return true;
            }
            i++;
        }
        return false;
    }
}
