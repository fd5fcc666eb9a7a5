// Stand-in for QuestPDF (see README): hands images to PDFsharp, whose PNG reader takes palette
// images but not plain grayscale ones. A grayscale PNG (colour type 0, depth 1–8) is therefore
// re-labelled as a palette PNG with the matching gray ramp; the pixel data stays as it is.
using System.Buffers.Binary;

namespace QuestPDF.Infrastructure;

internal static class Graustufen
{
    private static readonly byte[] Signatur = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    internal static byte[] AlsPalette(byte[] png)
    {
        // IHDR steht immer zuerst: Länge (4), Typ (4), Breite, Höhe, Tiefe (Byte 24), Farbtyp (Byte 25), CRC (29–32).
        if (png.Length < 33 || !png.AsSpan(0, 8).SequenceEqual(Signatur) || png[25] != 0 || png[24] > 8)
            return png;
        var stufen = 1 << png[24];
        var plte = new byte[stufen * 3];
        for (var i = 0; i < stufen; i++)
            plte[3 * i] = plte[3 * i + 1] = plte[3 * i + 2] = (byte)(i * 255 / (stufen - 1));
        var kopf = png[..33];
        kopf[25] = 3;
        BinaryPrimitives.WriteUInt32BigEndian(kopf.AsSpan(29), Crc(kopf.AsSpan(12, 17)));
        var palette = new byte[12 + plte.Length];
        BinaryPrimitives.WriteInt32BigEndian(palette, plte.Length);
        "PLTE"u8.CopyTo(palette.AsSpan(4));
        plte.CopyTo(palette, 8);
        BinaryPrimitives.WriteUInt32BigEndian(palette.AsSpan(8 + plte.Length), Crc(palette.AsSpan(4, 4 + plte.Length)));
        return [.. kopf, .. palette, .. png[33..]];
    }

    // CRC-32 wie im PNG-Standard (Polynom 0xEDB88320).
    private static uint Crc(ReadOnlySpan<byte> daten)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var b in daten)
        {
            crc ^= b;
            for (var k = 0; k < 8; k++)
                crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
        }
        return ~crc;
    }
}
