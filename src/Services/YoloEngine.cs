/*
 * Opens a YOLO model from its path and hands every call on to the backend that its file extension
 * names: ONNX models run in process, .pt and .engine models in an Ultralytics Python worker, other
 * formats are refused.
 */
using System.IO;
using BioSortAI.Models;

namespace BioSortAI.Services;

/// <summary>
/// The engine the sorting service takes. <see cref="Load"/> picks the backend by file extension.
/// </summary>
public sealed class YoloEngine : IYoloBackend
{
    private readonly IYoloBackend _backend;

    private YoloEngine(IYoloBackend backend) => _backend = backend;

    /// <summary>Opens <paramref name="modelPath"/> with the backend for its extension.</summary>
    public static YoloEngine Load(string modelPath)
    {
        string extension = Path.GetExtension(modelPath).ToLowerInvariant();
        return extension switch
        {
            ".onnx" => new YoloEngine(new OnnxYoloBackend(modelPath)),
            ".pt" or ".engine" => new YoloEngine(new UltralyticsYoloBackend(modelPath)),
            _ => throw new NotSupportedException($"Models of type '{extension}' are not supported."),
        };
    }

    public LoadedModelInfo Info => _backend.Info;

    public Task<PredictResult> PredictAsync(string imagePath, float confidence, CancellationToken cancellationToken)
        => _backend.PredictAsync(imagePath, confidence, cancellationToken);

    public void Dispose() => _backend.Dispose();
}
