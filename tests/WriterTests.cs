/*
 * The CSV log's quoting and the EXIF taken date.
 */
using System.Text;
using BioSortAI.Models;
using BioSortAI.Services;
using SkiaSharp;

namespace BioSortAI.Tests;

public sealed class WriterTests : TempFolderTest
{
    [Fact]
    public void Csv_QuotesCommasQuotesAndLineBreaks()
    {
        string csvPath = Path.Combine(Root, "log.csv");
        // The using block disposes the writer so the row is on disk before the file is read back.
        using (var csv = new SortCsvWriter(csvPath))
        {
            csv.Write("/in/a,b.jpg", Root, "", "say \"hi\"\nthere", new[] { "Fox" }, new[] { Path.Combine(Root, "Fox", "a,b.jpg") },
                      Array.Empty<string>(), new[] { new DetectionHit(0, "Fox", 0.912f, 0, 0, 1, 1) });
        }

        // Rows end in CRLF, so the bare \n inside the quoted note stays within its row; rows[1]
        // skips the first line.
        string[] rows = File.ReadAllText(csvPath).Split("\r\n");
        // Fields holding a comma, quote or line break are quoted with inner quotes doubled, the
        // destination is written relative to Root, and the 0.912 score prints as 0.91.
        Assert.Equal("\"a,b.jpg\",\"/in/a,b.jpg\",,\"say \"\"hi\"\"\nthere\",Fox,\"Fox/a,b.jpg\",,Fox 0.91", rows[1]);
    }

    [Fact]
    public void TakenDate_PrefersDateTimeOriginal_AndIsEmptyWithoutExif()
    {
        string plain = Image(Root, "plain.jpg", SKColors.Gray);
        byte[] jpeg = File.ReadAllBytes(plain);
        // Both dates are set, so the expected value shows DateTimeOriginal wins over DateTime.
        byte[] tiff = ExifTiff(original: "2024:05:06 07:08:09", modified: "2025:01:02 03:04:05");
        string withExif = Path.Combine(Root, "exif.jpg");
        using (var writer = new BinaryWriter(File.Create(withExif)))
        {
            // SOI, then an APP1 "Exif" segment, then the rest of the plain JPEG.
            writer.Write(new byte[] { 0xFF, 0xD8, 0xFF, 0xE1, (byte)((tiff.Length + 8) >> 8), (byte)(tiff.Length + 8) });
            writer.Write("Exif\0\0"u8);
            writer.Write(tiff);
            // Index 2 skips the plain JPEG's own SOI, already written above.
            writer.Write(jpeg, 2, jpeg.Length - 2);
        }

        Assert.Equal("2024-05-06 07:08:09", PhotoMetadata.ReadTakenDate(withExif));
        Assert.Equal("", PhotoMetadata.ReadTakenDate(plain));
        Assert.Equal("", PhotoMetadata.ReadTakenDate(Path.Combine(Root, "missing.jpg")));
    }

    /// <summary>A little-endian TIFF block: IFD0 with DateTime and a pointer to an Exif IFD holding DateTimeOriginal.</summary>
    private static byte[] ExifTiff(string original, string modified)
    {
        var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write("II*\0"u8);
        writer.Write(8u);
        writer.Write((ushort)2);
        // IFD0 entry: tag 0x0132 DateTime, ASCII type 2, 20 bytes, value at offset 38 = 8 header +
        // 2 count + 2 x 12 entries + 4 next-IFD.
        writer.Write((ushort)0x0132); writer.Write((ushort)2); writer.Write(20u); writer.Write(38u);
        // Tag 0x8769 is a LONG pointer to the Exif IFD at 58 = 38 + 20 bytes of the DateTime
        // string.
        writer.Write((ushort)0x8769); writer.Write((ushort)4); writer.Write(1u); writer.Write(58u);
        writer.Write(0u);
        writer.Write(Encoding.ASCII.GetBytes(modified + "\0"));
        writer.Write((ushort)1);
        // DateTimeOriginal's string starts at 76 = 58 + 2 count + 12 entry + 4 next-IFD.
        writer.Write((ushort)0x9003); writer.Write((ushort)2); writer.Write(20u); writer.Write(76u);
        writer.Write(0u);
        writer.Write(Encoding.ASCII.GetBytes(original + "\0"));
        return stream.ToArray();
    }
}
