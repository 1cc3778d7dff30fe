namespace BioSortAI.Models;

/// <summary>Emitted once per processed image so the UI and CSV writer share a single payload.</summary>
public sealed record SortProgressInfo(
    int Completed,
    int Total,
    string CurrentFile,
    string ImagePath,
    string Status,
    IReadOnlyDictionary<string, int> FolderCounts,
    IReadOnlyList<DetectionHit> Detections,
    int ImageWidth,
    int ImageHeight);

/// <summary>Final summary of a sort run.</summary>
public sealed record SortRunResult(string CsvPath, bool Cancelled, int Processed, int Total);

/// <summary>Lightweight descriptor of a class a YOLO model was trained on (for checkbox labels).</summary>
public sealed record YoloClassInfo(int Id, string Name);

/// <summary>One detection: the class, its confidence and its box in original-image pixels.</summary>
public sealed record DetectionHit(int ClassId, string ClassName, float Confidence, float X, float Y, float Width, float Height);

/// <summary>What a backend returns for one image: its detections and the original image size.</summary>
public sealed record PredictResult(IReadOnlyList<DetectionHit> Detections, int ImageWidth, int ImageHeight);

/// <summary>What a backend reports of its loaded model.</summary>
public sealed record LoadedModelInfo(string Backend, IReadOnlyList<YoloClassInfo> Classes);
