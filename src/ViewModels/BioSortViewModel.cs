/*
 * The main window's view model: loads a model into the YOLO engine, keeps the source folders, the
 * output folder, the class choices and the sort options, and runs the sort with progress for the
 * gauge, the preview and the log. Errors are logged, never thrown to the window.
 */
using System.Collections.ObjectModel;
using System.IO;
using BioSortAI.Models;
using BioSortAI.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BioSortAI.ViewModels;

/// <summary>Joins the dialogs, the engine and <see cref="ImageSortService"/> for the main window.</summary>
public sealed partial class BioSortViewModel : ObservableObject, IDisposable
{
    private YoloEngine? _engine;
    private CancellationTokenSource? _cancellation;

    public BioSortViewModel()
    {
        SourceFolders.CollectionChanged += (_, _) => StartSortCommand.NotifyCanExecuteChanged();
    }

    /// <summary>The loaded model's classes, as checkboxes with their own thresholds.</summary>
    public ObservableCollection<ClassChoice> Classes { get; } = new();

    public ObservableCollection<SourceFolderItem> SourceFolders { get; } = new();

    public ObservableCollection<LogEntry> Log { get; } = new();

    [ObservableProperty]
    private string _modelPath = "No model loaded";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartSortCommand))]
    private string? _outputFolder;

    [ObservableProperty]
    private bool _copyFiles = true;

    [ObservableProperty]
    private bool _includeUnclassified = true;

    [ObservableProperty]
    private bool _sortIntoAllMatches;

    [ObservableProperty]
    private bool _saveLabeledImages;

    [ObservableProperty]
    private bool _writeSortCsv = true;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartSortCommand))]
    [NotifyCanExecuteChangedFor(nameof(CancelCommand))]
    private bool _isSorting;

    /// <summary>0..100 for the ring gauge.</summary>
    [ObservableProperty]
    private double _progressPercent;

    [ObservableProperty]
    private string _currentFile = "";

    [ObservableProperty]
    private string _status = "Load a model to begin.";

    [ObservableProperty]
    private IReadOnlyDictionary<string, int> _folderCounts = new Dictionary<string, int>();

    [ObservableProperty]
    private string? _previewImagePath;

    /// <summary>The preview's boxes, in the pixels of an image of <see cref="PreviewWidth"/> by <see cref="PreviewHeight"/>.</summary>
    [ObservableProperty]
    private IReadOnlyList<DetectionHit> _previewDetections = Array.Empty<DetectionHit>();

    [ObservableProperty]
    private int _previewWidth;

    [ObservableProperty]
    private int _previewHeight;

    [RelayCommand]
    private async Task LoadModelAsync()
    {
        string? path = DialogService.PickModel();
        if (path is null)
        {
            return;
        }
        try
        {
            var engine = await Task.Run(() => YoloEngine.Load(path));
            _engine?.Dispose();
            _engine = engine;
            Classes.Clear();
            foreach (var info in engine.Info.Classes)
            {
                var choice = new ClassChoice(info.Name);
                choice.PropertyChanged += (_, _) => StartSortCommand.NotifyCanExecuteChanged();
                Classes.Add(choice);
            }
            ModelPath = path;
            AddLog($"Loaded {Path.GetFileName(path)} ({engine.Info.Backend}, {engine.Info.Classes.Count} classes).");
        }
        catch (Exception ex)
        {
            AddLog($"Could not load {Path.GetFileName(path)}: {ex.Message}");
        }
        StartSortCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private void AddSourceFolders()
    {
        foreach (string path in DialogService.PickFolders("Add source folders", SourceFolders.LastOrDefault()?.Path))
        {
            if (!SourceFolders.Any(folder => string.Equals(folder.Path, path, StringComparison.OrdinalIgnoreCase)))
            {
                SourceFolders.Add(new SourceFolderItem(path));
            }
        }
        RefreshCounts();
    }

    [RelayCommand]
    private void RemoveSourceFolder(SourceFolderItem folder) => SourceFolders.Remove(folder);

    [RelayCommand]
    private void PickOutputFolder()
    {
        string? path = DialogService.PickFolder("Choose the output folder", OutputFolder);
        if (path is not null)
        {
            OutputFolder = path;
        }
    }

    private bool CanStartSort()
        => _engine is not null && !IsSorting && SourceFolders.Count > 0 && !string.IsNullOrWhiteSpace(OutputFolder)
           && Classes.Any(c => c.IsSelected);

    [RelayCommand(CanExecute = nameof(CanStartSort))]
    private async Task StartSortAsync()
    {
        IsSorting = true;
        _cancellation = new CancellationTokenSource();
        ProgressPercent = 0;
        // Progress is created here, so its reports arrive on the UI thread.
        var progress = new Progress<SortProgressInfo>(info =>
        {
            ProgressPercent = info.Total == 0 ? 0 : 100d * info.Completed / info.Total;
            CurrentFile = info.CurrentFile;
            Status = info.Status;
            FolderCounts = info.FolderCounts;
            PreviewImagePath = info.ImagePath;
            PreviewDetections = info.Detections;
            PreviewWidth = info.ImageWidth;
            PreviewHeight = info.ImageHeight;
            AddLog(info.Status);
        });
        try
        {
            var thresholds = Classes.Where(c => c.IsSelected).ToDictionary(c => c.Name, c => (float)c.Confidence);
            var result = await new ImageSortService().SortAsync(_engine!, SourceFolders.Select(f => f.Path).ToList(), OutputFolder!, thresholds,
                                                                CopyFiles, IncludeUnclassified, SortIntoAllMatches, SaveLabeledImages,
                                                                WriteSortCsv, progress, _cancellation.Token);
            Status = $"{(result.Cancelled ? "Cancelled" : "Done")}: {result.Processed} of {result.Total} images";
            AddLog(Status + (string.IsNullOrEmpty(result.CsvPath) ? "." : $", CSV {result.CsvPath}."));
        }
        catch (Exception ex)
        {
            AddLog($"Sort failed: {ex.Message}");
        }
        finally
        {
            _cancellation.Dispose();
            _cancellation = null;
            IsSorting = false;
            RefreshCounts();
        }
    }

    [RelayCommand(CanExecute = nameof(IsSorting))]
    private void Cancel() => _cancellation?.Cancel();

    public void Dispose()
    {
        _cancellation?.Cancel();
        _engine?.Dispose();
    }

    private void RefreshCounts()
    {
        foreach (var folder in SourceFolders)
        {
            try
            {
                folder.RefreshCounts();
            }
            catch (Exception ex)
            {
                AddLog($"Could not count {folder.Path}: {ex.Message}");
            }
        }
    }

    private void AddLog(string message) => Log.Add(new LogEntry(DateTime.Now.ToString("HH:mm:ss"), message));
}

/// <summary>One of the model's classes: whether it is sorted, and the confidence a hit needs.</summary>
public sealed partial class ClassChoice(string name) : ObservableObject
{
    public string Name { get; } = name;

    [ObservableProperty]
    private bool _isSelected = true;

    [ObservableProperty]
    private double _confidence = 0.25;
}
