/*
 * Shared test helpers: a temporary folder per test class, solid-colour images written with
 * SkiaSharp, the tiny ONNX model from Data/, and a progress sink that reports synchronously.
 */
using SkiaSharp;

namespace BioSortAI.Tests;

/// <summary>Base for tests that write files: <see cref="Root"/> is new per test and deleted after it.</summary>
public abstract class TempFolderTest : IDisposable
{
    /// <summary>Three classes, red, green and blue, each scored by the mean of its channel over the centre of the 64 x 64 input.</summary>
    public static readonly string ModelPath = Path.Combine(AppContext.BaseDirectory, "Data", "tiny.onnx");

    protected readonly string Root = Directory.CreateTempSubdirectory("biosort-").FullName;

    public void Dispose() => Directory.Delete(Root, recursive: true);

    /// <summary>Writes a solid-colour image in the format its extension names.</summary>
    protected static string Image(string folder, string name, SKColor color, int width = 64, int height = 64)
    {
        Directory.CreateDirectory(folder);
        using var bitmap = new SKBitmap(width, height);
        bitmap.Erase(color);
        var format = name.EndsWith(".jpg") ? SKEncodedImageFormat.Jpeg : SKEncodedImageFormat.Png;
        string path = Path.Combine(folder, name);
        using var data = bitmap.Encode(format, 95);
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }
}

/// <summary>Reports on the calling thread, so a test sees every report before SortAsync moves on.</summary>
public sealed class InlineProgress<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}
