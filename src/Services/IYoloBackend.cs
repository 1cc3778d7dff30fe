/*
 * Defines the inference contract: a disposable backend that exposes information about its loaded
 * model and runs an async prediction per image path with a confidence threshold and cancellation.
 */
using BioSortAI.Models;

namespace BioSortAI.Services;

/// <summary>
/// Abstraction over the YOLO inference engine. Implementations return a unified
/// <see cref="PredictResult"/> so the rest of the pipeline can stay agnostic.
/// </summary>
public interface IYoloBackend : IDisposable
{
    LoadedModelInfo Info { get; }

    Task<PredictResult> PredictAsync(
        string imagePath,
        float confidence,
        CancellationToken cancellationToken);
}
