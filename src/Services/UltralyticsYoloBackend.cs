/*
 * Runs .pt and .engine models through Ultralytics' Python package. One worker process per model runs
 * yolo_worker.py from beside the app: it prints the class names once, then answers one JSON line per
 * image with its size and boxes, or with an error that is thrown here.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using BioSortAI.Models;

namespace BioSortAI.Services;

/// <summary>Ultralytics backend; the interpreter is <c>BIOSORTAI_PYTHON</c>, else <c>python</c>.</summary>
public sealed class UltralyticsYoloBackend : IYoloBackend
{
    private readonly Process _worker;
    private readonly StringBuilder _errorOutput = new();

    public UltralyticsYoloBackend(string modelPath)
    {
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("BIOSORTAI_PYTHON") ?? "python")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true,
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "yolo_worker.py"));
        start.ArgumentList.Add(modelPath);
        _worker = Process.Start(start)!;
        _worker.ErrorDataReceived += (_, e) =>
        {
            lock (_errorOutput) _errorOutput.AppendLine(e.Data);
        };
        _worker.BeginErrorReadLine();
        try
        {
            using var reply = ReadReply();
            var classes = reply.RootElement.GetProperty("names").EnumerateObject()
                .Select(name => new YoloClassInfo(int.Parse(name.Name), name.Value.GetString()!))
                .OrderBy(c => c.Id)
                .ToList();
            Info = new LoadedModelInfo("Ultralytics", classes);
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    public LoadedModelInfo Info { get; }

    public Task<PredictResult> PredictAsync(string imagePath, float confidence, CancellationToken cancellationToken)
        => Task.Run(() =>
        {
            _worker.StandardInput.WriteLine(JsonSerializer.Serialize(new { path = imagePath, conf = confidence }));
            _worker.StandardInput.Flush();
            using var reply = ReadReply();
            var root = reply.RootElement;
            // Each box is [class id, name, confidence, x1, y1, x2, y2] in original-image pixels.
            var hits = root.GetProperty("boxes").EnumerateArray()
                .Select(b => new DetectionHit(b[0].GetInt32(), b[1].GetString()!, b[2].GetSingle(), b[3].GetSingle(), b[4].GetSingle(),
                                              b[5].GetSingle() - b[3].GetSingle(), b[6].GetSingle() - b[4].GetSingle()))
                .ToList();
            return new PredictResult(hits, root.GetProperty("width").GetInt32(), root.GetProperty("height").GetInt32());
        }, cancellationToken);

    /// <summary>Ends the worker.</summary>
    public void Dispose()
    {
        _worker.Kill();
        _worker.Dispose();
    }

    /// <summary>Reads the worker's next line; an error line, or the worker's end, is thrown.</summary>
    private JsonDocument ReadReply()
    {
        string? line = _worker.StandardOutput.ReadLine();
        if (line is null)
        {
            _worker.WaitForExit();
            lock (_errorOutput) throw new InvalidOperationException($"The Python worker ended: {_errorOutput.ToString().Trim()}");
        }
        var reply = JsonDocument.Parse(line);
        if (reply.RootElement.TryGetProperty("error", out var error))
        {
            string message = error.GetString() ?? "unknown error";
            reply.Dispose();
            throw new InvalidOperationException($"Ultralytics: {message}");
        }
        return reply;
    }
}
