/*
 * Represents one source folder in a bindable list. The path and display name are fixed at
 * construction, while the image and labeled counts are observable and refreshed on demand through
 * the sorting service's folder scans. The count label is recomputed from those counts and from a
 * live directory check, so any change to either count raises a change notice for it.
 */
using System.IO;
using BioSortAI.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BioSortAI.ViewModels;

/// <summary>
/// A folder entered in the Source list, with its image counts. <see cref="DisplayName"/> is the folder's leaf
/// name, falling back to the full <see cref="Path"/> when there is none.
/// </summary>
public sealed partial class SourceFolderItem : ObservableObject
{
    public SourceFolderItem(string path)
    {
        Path = path;
        // Trailing separators are trimmed first, so "D:\Photos\Birds\" yields "Birds". A path with
        // no leaf, such as a drive root, falls back to the full path.
        string leaf = System.IO.Path.GetFileName(path.TrimEnd(System.IO.Path.DirectorySeparatorChar,
                                                              System.IO.Path.AltDirectorySeparatorChar));
        DisplayName = string.IsNullOrWhiteSpace(leaf) ? path : leaf;
    }

    public string Path { get; }

    public string DisplayName { get; }

    public bool Exists => Directory.Exists(Path);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CountLabel))]
    [NotifyPropertyChangedFor(nameof(Exists))]
    private int _imageCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CountLabel))]
    private int _labeledCount;

    public string CountLabel
    {
        get
        {
            if (!Exists)
            {
                return "missing";
            }
            if (LabeledCount > 0)
            {
                return $"{ImageCount} · {LabeledCount} labeled";
            }
            return ImageCount == 1 ? "1 image" : $"{ImageCount} images";
        }
    }

    /// Re-reads top-level image count + labeled count for this folder.
    public void RefreshCounts()
    {
        // Exists and CountLabel are raised by hand because the generated setters stay silent when
        // a count is already zero.
        if (!Directory.Exists(Path))
        {
            ImageCount = 0;
            LabeledCount = 0;
            OnPropertyChanged(nameof(Exists));
            OnPropertyChanged(nameof(CountLabel));
            return;
        }
        ImageCount = ImageSortService.EnumerateImages(Path).Count;
        LabeledCount = ImageSortService.CountLabeledImages(Path);
        OnPropertyChanged(nameof(Exists));
        OnPropertyChanged(nameof(CountLabel));
    }
}
