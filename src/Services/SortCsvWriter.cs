/*
 * Writes the sort log: a header row, then one RFC 4180 row per image with its source, taken date,
 * result, destinations (relative to the output folder) and every detection.
 */
using System.Globalization;
using System.IO;
using System.Text;
using BioSortAI.Models;

namespace BioSortAI.Services;

/// <summary>CSV log of a sort run; lists are joined with "; " inside one cell.</summary>
public sealed class SortCsvWriter : IDisposable
{
    private readonly StreamWriter _writer;

    public SortCsvWriter(string path)
    {
        Path = path;
        _writer = new StreamWriter(path, append: false, new UTF8Encoding(true)) { NewLine = "\r\n" };
        WriteRow("File", "Source", "Photo taken", "Result", "Folders", "Destinations", "Labeled", "Detections");
    }

    public string Path { get; }

    public void Write(string imagePath,
                      string outputDirectory,
                      string photoTakenDate,
                      string detail,
                      IReadOnlyList<string> destinationFolders,
                      IReadOnlyList<string> destinationPaths,
                      IReadOnlyList<string> labeledPaths,
                      IReadOnlyList<DetectionHit> detections)
    {
        string Relative(string path) => System.IO.Path.GetRelativePath(outputDirectory, path);
        WriteRow(System.IO.Path.GetFileName(imagePath),
                 imagePath,
                 photoTakenDate,
                 detail,
                 string.Join("; ", destinationFolders),
                 string.Join("; ", destinationPaths.Select(Relative)),
                 string.Join("; ", labeledPaths.Select(Relative)),
                 string.Join("; ", detections.Select(hit => hit.ClassName + " " + hit.Confidence.ToString("0.00", CultureInfo.InvariantCulture))));
    }

    public void Dispose() => _writer.Dispose();

    private void WriteRow(params string[] cells) => _writer.WriteLine(string.Join(",", cells.Select(Quote)));

    /// <summary>Quotes a cell holding a comma, quote or line break, doubling its quotes.</summary>
    private static string Quote(string cell)
        => cell.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? cell : "\"" + cell.Replace("\"", "\"\"") + "\"";
}
