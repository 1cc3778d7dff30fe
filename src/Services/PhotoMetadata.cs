/*
 * Reads when a photo was taken from its EXIF data: DateTimeOriginal, else DateTime.
 */
using System.Globalization;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;

namespace BioSortAI.Services;

/// <summary>EXIF look-ups for the sort log.</summary>
public static class PhotoMetadata
{
    /// <summary>The date taken as <c>yyyy-MM-dd HH:mm:ss</c>, or an empty string when there is none or the file can't be read.</summary>
    public static string ReadTakenDate(string imagePath)
    {
        try
        {
            var directories = ImageMetadataReader.ReadMetadata(imagePath);
            if (directories.OfType<ExifSubIfdDirectory>().FirstOrDefault() is { } subIfd
                && subIfd.TryGetDateTime(ExifDirectoryBase.TagDateTimeOriginal, out DateTime taken))
            {
                return taken.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            if (directories.OfType<ExifIfd0Directory>().FirstOrDefault() is { } ifd0
                && ifd0.TryGetDateTime(ExifDirectoryBase.TagDateTime, out taken))
            {
                return taken.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
        }
        catch (Exception)
        {
            // Unreadable or unsupported files have no date.
        }
        return string.Empty;
    }
}
