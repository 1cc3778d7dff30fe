/*
 * Sorts image files into class-named folders from detection results. Images are gathered as a
 * sorted, de-duplicated list of top-level files from the source folders. Each image is predicted
 * once at the lowest class threshold, and its detections are filtered per class in memory.
 * Matching classes decide where the file is copied or moved, with an _unclassified folder for
 * failures and, optionally, for images with no match. Labeled copies and CSV rows follow each
 * placement. The convenience overloads funnel into the full form, and per-bucket counts accumulate
 * in one dictionary that is snapshotted into each progress report.
 */
using System.Collections.Concurrent;
using System.IO;
using BioSortAI.Models;

namespace BioSortAI.Services;

/// <summary>
/// Drives batch classification + file sorting. For each image: run YOLO, keep detections at/above the class
/// threshold, then either move the file out of the source folder or copy it. Folders are named after the YOLO
/// class. A single "best" class sorts to <c>&lt;out&gt;/&lt;class&gt;/</c>; optional "match-all" mode places
/// images that contain more than one requested class into every matching folder.
/// Also supports multiple source folders. With <c>saveLabeledImages</c> each detected image gets a labeled copy
/// in a <c>labeled</c> subfolder under its class. An optional CSV log records every image.
/// </summary>
public sealed class ImageSortService
{
    /// <summary>
    /// Extensions are matched case-insensitively, so "IMG_01.JPG" counts as an image.
    /// </summary>
    public static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".bmp", ".webp", ".tif", ".tiff", ".gif",
    };

    /// Top-level image files (no recursion), ordered by path.
    public static IReadOnlyList<string> EnumerateImages(string directory)
    {
        // A missing folder yields an empty list instead of throwing.
        if (!Directory.Exists(directory))
        {
            return Array.Empty<string>();
        }
        return Directory
            .EnumerateFiles(directory, "*.*", SearchOption.TopDirectoryOnly)
            .Where(path => ImageExtensions.Contains(Path.GetExtension(path)))
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// All images flattened across the given roots (union; each path listed once).
    public static IReadOnlyList<string> EnumerateImages(IEnumerable<string> directories)
    {
        // Missing folders are dropped, and a folder listed twice contributes its files once. The
        // merged list is re-sorted so processing order follows path order across all roots.
        return directories
            .Where(Directory.Exists)
            .SelectMany(EnumerateImages)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// Counts images in the folder's own <c>labeled</c> subfolder and in each class folder's <c>labeled</c> subfolder.
    public static int CountLabeledImages(string directory)
    {
        // Returns 0 for a missing folder rather than throwing.
        if (!Directory.Exists(directory))
        {
            return 0;
        }
        int total = 0;
        string flatLabeled = Path.Combine(directory, "labeled");
        if (Directory.Exists(flatLabeled))
        {
            total += EnumerateImages(flatLabeled).Count;
        }
        // Example: for root R this adds R/Birds/labeled and R/Fox/labeled to the count from
        // R/labeled. The top-level labeled folder is skipped here because it was already counted
        // above.
        foreach (string classFolder in Directory.EnumerateDirectories(directory))
        {
            if (string.Equals(Path.GetFileName(classFolder), "labeled", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            string labeled = Path.Combine(classFolder, "labeled");
            if (Directory.Exists(labeled))
            {
                total += EnumerateImages(labeled).Count;
            }
        }
        return total;
    }

    /// <summary>
    /// Classifies the images in <paramref name="sourceDirectory"/> with YOLO and moves each into a subfolder of
    /// <paramref name="outputDirectory"/> named for its top-confidence class. A single uniform confidence applies
    /// to every class. Progress is reported per image.
    /// </summary>
    public Task SortAsync(YoloEngine engine,
                          string sourceDirectory,
                          string outputDirectory,
                          IReadOnlySet<string> selectedClasses,
                          float confidence,
                          bool copyFiles,
                          bool includeUnclassified,
                          bool sortIntoAllMatches,
                          IProgress<SortProgressInfo> progress,
                          CancellationToken cancellationToken)
    {
        // Every selected class gets the same threshold, e.g. {Bird, Fox} at 0.4 becomes Bird→0.4
        // and Fox→0.4, with keys compared case-insensitively.
        var thresholds = selectedClasses.ToDictionary(name => name, _ => confidence, StringComparer.OrdinalIgnoreCase);
        return SortAsync(engine, new[] { sourceDirectory }, outputDirectory, thresholds, copyFiles, includeUnclassified, sortIntoAllMatches, saveLabeledImages: false, progress, cancellationToken);
    }

    /// As above, but each class may have its own confidence threshold (classes absent from the map aren't sortable).
    public Task SortAsync(YoloEngine engine,
                          string sourceDirectory,
                          string outputDirectory,
                          IReadOnlyDictionary<string, float> classThresholds,
                          bool copyFiles,
                          bool includeUnclassified,
                          bool sortIntoAllMatches,
                          IProgress<SortProgressInfo> progress,
                          CancellationToken cancellationToken)
    {
        // Single-folder forms wrap the path in a one-element array.
        return SortAsync(engine, new[] { sourceDirectory }, outputDirectory, classThresholds, copyFiles, includeUnclassified, sortIntoAllMatches, saveLabeledImages: false, progress, cancellationToken);
    }

    /// Variant with optional labeled-image output (detected images get a labeled copy in a
    /// <c>labeled</c> subfolder under each class folder) and a per-class threshold map.
    public Task SortAsync(YoloEngine engine,
                          string sourceDirectory,
                          string outputDirectory,
                          IReadOnlyDictionary<string, float> classThresholds,
                          bool copyFiles,
                          bool includeUnclassified,
                          bool sortIntoAllMatches,
                          bool saveLabeledImages,
                          IProgress<SortProgressInfo> progress,
                          CancellationToken cancellationToken)
    {
        return SortAsync(engine, new[] { sourceDirectory }, outputDirectory, classThresholds, copyFiles, includeUnclassified, sortIntoAllMatches, saveLabeledImages, progress, cancellationToken);
    }

    /// Multiple source folders, without a CSV log.
    public Task SortAsync(YoloEngine engine,
                          IReadOnlyList<string> sourceDirectories,
                          string outputDirectory,
                          IReadOnlyDictionary<string, float> classThresholds,
                          bool copyFiles,
                          bool includeUnclassified,
                          bool sortIntoAllMatches,
                          bool saveLabeledImages,
                          IProgress<SortProgressInfo> progress,
                          CancellationToken cancellationToken)
    {
        // Overloads without a CSV flag expose only a plain Task, hiding the run result from their
        // callers.
        return SortAsync(engine, sourceDirectories, outputDirectory, classThresholds, copyFiles, includeUnclassified, sortIntoAllMatches, saveLabeledImages, writeSortCsv: false, progress, cancellationToken);
    }

    /// Full form: multiple source folders with an optional CSV log. Cancellation ends the run early and is
    /// reported in the returned result.
    public async Task<SortRunResult> SortAsync(YoloEngine engine,
                                               IReadOnlyList<string> sourceDirectories,
                                               string outputDirectory,
                                               IReadOnlyDictionary<string, float> classThresholds,
                                               bool copyFiles,
                                               bool includeUnclassified,
                                               bool sortIntoAllMatches,
                                               bool saveLabeledImages,
                                               bool writeSortCsv,
                                               IProgress<SortProgressInfo> progress,
                                               CancellationToken cancellationToken)
    {
        // The output root is created up front so the CSV file can be opened there before any image
        // is processed.
        Directory.CreateDirectory(outputDirectory);
        var images = EnumerateImages(sourceDirectories);
        // Keys are bucket names: sanitized class folders, _unclassified and the folder/labeled
        // buckets. For the threshold below, Bird 0.5 and Fox 0.3 run inference at 0.3, and a Bird
        // hit at 0.4 is later dropped. An empty map uses 0.25, yet then no class can match.
        var counts = new ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Inference runs once at the lowest threshold; per-class filtering happens in memory.
        float inferenceConfidence = classThresholds.Count == 0 ? 0.25f : classThresholds.Values.Min();

        SortCsvWriter? csv = null;
        string? csvPath = null;
        int processed = 0;
        bool cancelled = false;
        try
        {
            if (writeSortCsv)
            {
                // The log is named from the local start time to the second and created in the
                // output root.
                csv = new SortCsvWriter(Path.Combine(outputDirectory, $"BioSortAI_{DateTime.Now:yyyyMMdd_HHmmss}.csv"));
                csvPath = csv.Path;
            }

            for (int i = 0; i < images.Count; i++)
            {
                // Cancellation is checked before each image. The resulting exception is caught
                // below, so processed counts only images already finished.
                cancellationToken.ThrowIfCancellationRequested();
                string imagePath = images[i];
                string fileName = Path.GetFileName(imagePath);
                // The photo date is read only when a CSV row will need it.
                string photoTakenDate = writeSortCsv ? PhotoMetadata.ReadTakenDate(imagePath) : string.Empty;
                var destinationFolders = new List<string>();
                var destinationPaths = new List<string>();
                var labeledPaths = new List<string>();

                PredictResult result;
                try
                {
                    // Prediction uses the lowest threshold, and the token lets it stop mid-image.
                    result = await engine.PredictAsync(imagePath, inferenceConfidence, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Any prediction failure other than cancellation sends the image to
                    // _unclassified even when unclassified output is off, moved or copied per
                    // copyFiles, and logs the message. The report carries no detections and a zero
                    // image size.
                    string errPath = Place(imagePath, Path.Combine(outputDirectory, "_unclassified"), copyFiles, counts, "_unclassified");
                    destinationFolders.Add("_unclassified");
                    destinationPaths.Add(errPath);
                    csv?.Write(imagePath, outputDirectory, photoTakenDate, "Failed: " + ex.Message, destinationFolders, destinationPaths, labeledPaths, Array.Empty<DetectionHit>());
                    processed = i + 1;
                    // The preview path is the untouched original in copy mode, and otherwise the
                    // file's new location.
                    progress.Report(new SortProgressInfo(i + 1, images.Count, fileName, copyFiles ? imagePath : errPath,
                                                         "Failed " + fileName + ": " + ex.Message, Snapshot(counts), Array.Empty<DetectionHit>(), 0, 0));
                    continue;
                }

                IReadOnlyList<DetectionHit> detections = result.Detections;
                // Example: hits Fox 0.9, Bird 0.6, Fox 0.7 and Owl 0.8 with thresholds Fox 0.5 and
                // Bird 0.7 give [Fox]. Owl is absent from the map, and Bird is below its bar.
                // Sorting by confidence before Distinct keeps classes in order of their best hit.
                var matched = detections
                    .Where(hit => classThresholds.TryGetValue(hit.ClassName, out float threshold) && hit.Confidence >= threshold)
                    .OrderByDescending(hit => hit.Confidence)
                    .Select(hit => hit.ClassName)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                if (!sortIntoAllMatches && matched.Count > 1)
                {
                    // Without match-all, only the highest-confidence class is kept.
                    matched = new List<string> { matched[0] };
                }

                string detail;
                // When copying we keep the original; when moving a single match the file moves once, and
                // with several matches each folder gets a copy and the original is deleted afterwards.
                string reportedPath = imagePath;
                if (matched.Count == 0)
                {
                    // With no match, the image is either placed in _unclassified or left untouched
                    // in the source.
                    if (includeUnclassified)
                    {
                        string unclassifiedPath = Place(imagePath, Path.Combine(outputDirectory, "_unclassified"), copyFiles, counts, "_unclassified");
                        reportedPath = unclassifiedPath;
                        destinationFolders.Add("_unclassified");
                        destinationPaths.Add(unclassifiedPath);
                        if (copyFiles)
                        {
                            reportedPath = imagePath;
                        }
                        detail = fileName + " → unclassified";
                    }
                    else
                    {
                        detail = fileName + " skipped (no selected class)";
                    }
                }
                else
                {
                    // True only for a single match in move mode; every other case copies into each
                    // class folder.
                    bool moveLastCopy = !copyFiles && matched.Count == 1;
                    for (int m = 0; m < matched.Count; m++)
                    {
                        string className = matched[m];
                        string folder = SanitizeFolderName(className);
                        bool moveHere = moveLastCopy && m == 0; // single match, copy off: move exactly once.
                        // Copy is passed unless moving exactly once. With two matches in move
                        // mode, both folders receive copies, and the source stays in place until
                        // the delete after the loop.
                        string classPath = Place(imagePath, Path.Combine(outputDirectory, folder), !moveHere, counts, folder);
                        reportedPath = classPath;
                        destinationFolders.Add(folder);
                        destinationPaths.Add(classPath);

                        if (saveLabeledImages)
                        {
                            // Only this class's hits that passed their threshold are drawn, on the
                            // copy already placed in the class folder, so each labeled image shows
                            // one class.
                            var labels = detections
                                .Where(hit => string.Equals(hit.ClassName, className, StringComparison.OrdinalIgnoreCase)
                                              && classThresholds.TryGetValue(hit.ClassName, out float t) && hit.Confidence >= t)
                                .ToList();
                            if (labels.Count > 0)
                            {
                                string labeledDir = Path.Combine(outputDirectory, folder, "labeled");
                                // The labeled count goes to a separate bucket such as
                                // "Fox/labeled". A null return means the labeled write failed, and
                                // nothing is recorded.
                                string? labeledFile = SaveLabeled(classPath, labeledDir, labels, counts, $"{folder}/labeled");
                                if (labeledFile is not null)
                                {
                                    labeledPaths.Add(labeledFile);
                                }
                            }
                        }
                    }
                    if (!copyFiles && matched.Count > 1)
                    {
                        TryDelete(imagePath); // multiple class copies made; now drop the original.
                    }
                    if (copyFiles)
                    {
                        // Copy mode reports the untouched original (folders still get named copies).
                        reportedPath = imagePath;
                    }
                    detail = fileName + " → " + string.Join(", ", matched);
                }

                // One CSV row is written per image, including skipped ones, with every detection
                // the engine returned rather than only the matched ones.
                csv?.Write(imagePath, outputDirectory, photoTakenDate, detail, destinationFolders, destinationPaths, labeledPaths, detections);
                processed = i + 1;
                // Counts are copied per report so the progress consumer never shares the
                // dictionary that later images keep updating.
                progress.Report(new SortProgressInfo(i + 1, images.Count, fileName, reportedPath, detail, Snapshot(counts), detections, result.ImageWidth, result.ImageHeight));
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is not rethrown. It is returned as a flag alongside how many images
            // finished out of the total.
            cancelled = true;
        }
        finally
        {
            // The writer is disposed on success, on cancellation and on any other exception.
            csv?.Dispose();
        }
        return new SortRunResult(csvPath, cancelled, processed, images.Count);
    }

    private static string Place(string sourcePath, string destinationDirectory, bool copy, ConcurrentDictionary<string, int> counts, string bucket)
    {
        // Creates the target folder and picks a free name, then copies or moves without
        // overwriting. The bucket count rises only after the file operation succeeds, and an I/O
        // failure propagates to the caller.
        Directory.CreateDirectory(destinationDirectory);
        string destination = UniquePath(Path.Combine(destinationDirectory, Path.GetFileName(sourcePath)));
        if (copy)
        {
            // Overwrite is off as a backstop, since UniquePath has already chosen a name not
            // present on disk.
            File.Copy(sourcePath, destination, overwrite: false);
        }
        else
        {
            File.Move(sourcePath, destination, overwrite: false);
        }
        counts.AddOrUpdate(bucket, 1, (_, current) => current + 1);
        return destination;
    }

    // Writes a labeled copy of the (already placed) class image into labeledDirectory; failures are
    // swallowed so a labeling hiccup never aborts the main sort run.
    private static string? SaveLabeled(string sourcePath, string destinationDirectory, IReadOnlyList<DetectionHit> hits, ConcurrentDictionary<string, int> counts, string bucket)
    {
        try
        {
            Directory.CreateDirectory(destinationDirectory);
            // The labeled file takes its name from the placed copy, so a renamed photo_2.jpg keeps
            // that stem.
            string destination = UniquePath(Path.Combine(destinationDirectory, Path.GetFileName(sourcePath)));
            LabeledImageWriter.Save(sourcePath, destination, hits);
            counts.AddOrUpdate(bucket, 1, (_, current) => current + 1);
            return destination;
        }
        catch
        {
            return null;
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            // Called only after a multi-match move has copied the file to every class folder.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Best-effort: a stubborn file (locked, read-only) just stays where it was.
        }
    }

    private static string UniquePath(string destination)
    {
        // Example: if photo.jpg exists, photo_2.jpg is tried, then photo_3.jpg, up to
        // photo_9999.jpg. Past that, a random GUID suffix is used.
        if (!File.Exists(destination))
        {
            return destination;
        }
        string directory = Path.GetDirectoryName(destination) ?? ".";
        string stem = Path.GetFileNameWithoutExtension(destination);
        string extension = Path.GetExtension(destination);
        for (int n = 2; n < 10000; n++)
        {
            string candidate = Path.Combine(directory, $"{stem}_{n}{extension}");
            if (!File.Exists(candidate))
            {
                return candidate;
            }
        }
        return Path.Combine(directory, $"{stem}_{Guid.NewGuid():N}{extension}");
    }

    public static string SanitizeFolderName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Each invalid file-name character becomes an underscore and the result is trimmed, so
        // "a/b " becomes "a_b". A name left blank falls back to "class".
        var cleaned = new string(name.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray()).Trim();
        return string.IsNullOrWhiteSpace(cleaned) ? "class" : cleaned;
    }

    private static IReadOnlyDictionary<string, int> Snapshot(ConcurrentDictionary<string, int> counts)
    {
        // A case-insensitive copy taken at the moment of the report.
        return new Dictionary<string, int>(counts, StringComparer.OrdinalIgnoreCase);
    }
}
