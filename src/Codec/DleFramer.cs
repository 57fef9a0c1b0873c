namespace BriteRio.Codec;

/// <summary>DLE framing of the display's binary commands: DLE STX (0x10 0x02) ... DLE ETX (0x10 0x03).</summary>
public static class DleFramer
{
    private const byte Dle = 0x10;
    private const byte Stx = 0x02;
    private const byte Etx = 0x03;

    /// <summary>
    /// True when the first <paramref name="length"/> bytes hold a DLE STX and, after it, a DLE ETX.
    /// Inside a frame DLE DLE stands for one data byte 0x10, so its second DLE starts nothing.
    /// </summary>
    public static bool IsFrameComplete(ReadOnlySpan<byte> buffer, int length)
    {
        var data = buffer[..Math.Min(length, buffer.Length)];
        var start = data.IndexOf([Dle, Stx]);
        if (start < 0)
        {
            return false;
        }

        for (var i = start + 2; i < data.Length - 1; i++)
        {
            if (data[i] != Dle)
            {
                continue;
            }
            if (data[i + 1] == Etx)
            {
                return true;
            }
            i++;
        }
        return false;
    }
}
