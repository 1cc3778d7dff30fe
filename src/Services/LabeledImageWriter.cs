/*
 * Draws detection boxes with "Class 0.87" labels onto a copy of an image and writes it in the
 * format that the destination's extension names. Skia writes JPEG, PNG and WebP only.
 */
using System.Globalization;
using System.IO;
using BioSortAI.Models;
using SkiaSharp;

namespace BioSortAI.Services;

/// <summary>Writes labeled copies of sorted images.</summary>
public static class LabeledImageWriter
{
    public static void Save(string sourcePath, string destinationPath, IReadOnlyList<DetectionHit> hits)
    {
        var format = Path.GetExtension(destinationPath).ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => SKEncodedImageFormat.Jpeg,
            ".png" => SKEncodedImageFormat.Png,
            ".webp" => SKEncodedImageFormat.Webp,
            var other => throw new NotSupportedException($"Labeled copies cannot be written as '{other}'."),
        };
        using var bitmap = SKBitmap.Decode(sourcePath)
            ?? throw new InvalidDataException($"Cannot decode image '{Path.GetFileName(sourcePath)}'.");

        // Stroke and text grow with the image so labels stay readable on large photos.
        float stroke = Math.Max(2f, Math.Min(bitmap.Width, bitmap.Height) / 200f);
        using var font = new SKFont(SKTypeface.Default, Math.Max(12f, stroke * 6));
        using var boxPaint = new SKPaint { Color = SKColors.Lime, Style = SKPaintStyle.Stroke, StrokeWidth = stroke, IsAntialias = true };
        using var fillPaint = new SKPaint { Color = SKColors.Lime, Style = SKPaintStyle.Fill };
        using var textPaint = new SKPaint { Color = SKColors.Black, IsAntialias = true };
        using (var canvas = new SKCanvas(bitmap))
        {
            foreach (var hit in hits)
            {
                var box = SKRect.Create(hit.X, hit.Y, hit.Width, hit.Height);
                canvas.DrawRect(box, boxPaint);
                string label = $"{hit.ClassName} {hit.Confidence.ToString("0.00", CultureInfo.InvariantCulture)}";
                // The label sits on a filled band above the box, or inside it at the top edge.
                float top = Math.Max(0, box.Top - font.Size - 4);
                canvas.DrawRect(SKRect.Create(box.Left, top, font.MeasureText(label) + 6, font.Size + 4), fillPaint);
                canvas.DrawText(label, box.Left + 3, top + font.Size, SKTextAlign.Left, font, textPaint);
            }
        }
        using var data = bitmap.Encode(format, 90);
        using var stream = File.Create(destinationPath);
        data.SaveTo(stream);
    }
}
