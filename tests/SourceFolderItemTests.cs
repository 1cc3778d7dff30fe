/*
 * A source folder's count label: images, labeled copies, or missing.
 */
using BioSortAI.ViewModels;
using SkiaSharp;

namespace BioSortAI.Tests;

public sealed class SourceFolderItemTests : TempFolderTest
{
    [Fact]
    public void CountLabel_ShowsImagesLabeledOrMissing()
    {
        // The root is passed with a trailing separator, and the counts below still come out right
        // for it.
        var item = new SourceFolderItem(Root + Path.DirectorySeparatorChar);
        Image(Root, "a.png", SKColors.Red);
        item.RefreshCounts();
        Assert.Equal("1 image", item.CountLabel);

        Image(Root, "b.png", SKColors.Red);
        item.RefreshCounts();
        Assert.Equal("2 images", item.CountLabel);

        // A copy under Fox/labeled is not counted as a root image: the total stays 2 and the label
        // gains the labeled count.
        Image(Path.Combine(Root, "Fox", "labeled"), "a.png", SKColors.Red);
        item.RefreshCounts();
        Assert.Equal("2 · 1 labeled", item.CountLabel);

        // A path that does not exist gives "missing" instead of a count.
        var missing = new SourceFolderItem(Path.Combine(Root, "gone"));
        missing.RefreshCounts();
        Assert.Equal("missing", missing.CountLabel);
    }
}
