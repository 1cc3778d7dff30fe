/*
 * The sort job through ImageSortService.SortAsync with the tiny ONNX model, then the rules it rests
 * on: copy or move, best class or match-all, thresholds, the _unclassified bucket, failures,
 * cancellation, name clashes and the folder scans.
 */
using BioSortAI.Models;
using BioSortAI.Services;
using SkiaSharp;

namespace BioSortAI.Tests;

public sealed class SortTests : TempFolderTest
{
    private static readonly SKColor Red = new(255, 0, 0);
    private static readonly SKColor Orange = new(255, 160, 0); // red 1.0, green 0.63
    private static readonly SKColor Dark = new(30, 30, 30);   // every class 0.12

    private string Source => Path.Combine(Root, "in");
    private string Output => Path.Combine(Root, "out");

    private async Task<SortRunResult> Sort(IReadOnlyDictionary<string, float> thresholds, bool copy, bool unclassified, bool allMatches,
                                           bool labeled = false, bool csv = false, IProgress<SortProgressInfo>? progress = null,
                                           CancellationToken token = default)
    {
        using var engine = YoloEngine.Load(ModelPath);
        return await new ImageSortService().SortAsync(engine, new[] { Source }, Output, thresholds, copy, unclassified, allMatches,
                                                      labeled, csv, progress ?? new InlineProgress<SortProgressInfo>(_ => { }), token);
    }

    private static Dictionary<string, float> Thresholds(float red, float green) => new() { ["red"] = red, ["green"] = green };

    private bool InOutput(string relative) => File.Exists(Path.Combine(Output, relative));

    [Fact]
    public async Task SortJob_CopiesIntoClassFolders_WithLabeledCopiesAndCsv()
    {
        Image(Source, "red.png", Red);
        Image(Source, "orange.jpg", Orange);
        Image(Source, "dark.png", Dark);
        File.WriteAllText(Path.Combine(Source, "broken.jpg"), "not an image");
        var reports = new List<SortProgressInfo>();

        var result = await Sort(Thresholds(0.5f, 0.5f), copy: true, unclassified: true, allMatches: true, labeled: true, csv: true,
                                new InlineProgress<SortProgressInfo>(reports.Add));

        Assert.Equal((false, 4, 4), (result.Cancelled, result.Processed, result.Total));
        Assert.All(new[] { "red/red.png", "red/orange.jpg", "green/orange.jpg", "_unclassified/dark.png", "_unclassified/broken.jpg",
                           "red/labeled/red.png", "red/labeled/orange.jpg", "green/labeled/orange.jpg" },
                   file => Assert.True(InOutput(file), file));
        Assert.Equal(4, Directory.GetFiles(Source).Length);
        // The box's left edge (x 16) is drawn in lime on the red image.
        using (var labeledRed = SKBitmap.Decode(Path.Combine(Output, "red/labeled/red.png")))
        {
            Assert.True(labeledRed.GetPixel(16, 40).Green > 200);
        }
        var last = reports[^1];
        Assert.Equal((4, 2, 1, 2, 2), (last.Completed, last.FolderCounts["red"], last.FolderCounts["green"],
                                       last.FolderCounts["_unclassified"], last.FolderCounts["red/labeled"]));
        string[] rows = File.ReadAllLines(result.CsvPath);
        Assert.Equal(5, rows.Length);
        Assert.Contains(rows, row => row.StartsWith("orange.jpg,") && row.Contains("red; green") && row.Contains("red 1.00; green 0.6"));
        Assert.Contains(rows, row => row.StartsWith("broken.jpg,") && row.Contains("Failed: "));
    }

    [Theory]
    [InlineData(false, 0.5f, false)] // best class only
    [InlineData(true, 0.5f, true)]   // every match
    [InlineData(true, 0.7f, false)]  // green below its own threshold
    public async Task Move_PlacesEachMatch_AndRemovesTheSource(bool allMatches, float greenThreshold, bool expectGreen)
    {
        Image(Source, "red.png", Red);
        Image(Source, "orange.png", Orange);

        await Sort(Thresholds(0.5f, greenThreshold), copy: false, unclassified: true, allMatches);

        Assert.Empty(Directory.GetFiles(Source));
        Assert.True(InOutput("red/red.png") && InOutput("red/orange.png"));
        Assert.Equal(expectGreen, InOutput("green/orange.png"));
        Assert.False(InOutput("green/red.png"));
    }

    [Fact]
    public async Task NoMatch_StaysWithoutUnclassified_ButFailuresAlwaysGoThere()
    {
        Image(Source, "dark.png", Dark);
        File.WriteAllText(Path.Combine(Source, "broken.png"), "not an image");

        var result = await Sort(Thresholds(0.5f, 0.5f), copy: false, unclassified: false, allMatches: false);

        Assert.Equal(2, result.Processed);
        Assert.True(File.Exists(Path.Combine(Source, "dark.png")));
        Assert.True(InOutput("_unclassified/broken.png"));
        Assert.False(InOutput("_unclassified/dark.png"));
    }

    [Fact]
    public async Task Cancel_StopsAfterTheCurrentImage_AndSaysHowFarItGot()
    {
        Image(Source, "a.png", Red);
        Image(Source, "b.png", Red);
        Image(Source, "c.png", Red);
        using var cts = new CancellationTokenSource();

        var result = await Sort(Thresholds(0.5f, 0.5f), copy: true, unclassified: true, allMatches: false,
                                progress: new InlineProgress<SortProgressInfo>(_ => cts.Cancel()), token: cts.Token);

        Assert.Equal((true, 1, 3), (result.Cancelled, result.Processed, result.Total));
        Assert.Single(Directory.GetFiles(Path.Combine(Output, "red")));
    }

    [Fact]
    public async Task NameClash_GetsANumberedName_AndTheLabeledCopyFollowsIt()
    {
        Image(Source, "red.png", Red);
        Image(Path.Combine(Output, "red"), "red.png", Red);

        await Sort(Thresholds(0.5f, 0.5f), copy: true, unclassified: true, allMatches: false, labeled: true);

        Assert.True(InOutput("red/red_2.png") && InOutput("red/labeled/red_2.png"));
    }

    [Fact]
    public void FolderScans_AndFolderNames()
    {
        Image(Source, "b.JPG", Red);
        Image(Source, "a.png", Red);
        File.WriteAllText(Path.Combine(Source, "notes.txt"), "");
        Image(Path.Combine(Source, "sub"), "c.png", Red);
        Image(Path.Combine(Output, "labeled"), "x.png", Red);
        Image(Path.Combine(Output, "Fox", "labeled"), "y.png", Red);
        Image(Path.Combine(Output, "Fox"), "z.png", Red);

        var images = ImageSortService.EnumerateImages(new[] { Source, Source, Path.Combine(Root, "missing") });
        Assert.Equal(new[] { "a.png", "b.JPG" }, images.Select(Path.GetFileName));
        Assert.Equal(2, ImageSortService.CountLabeledImages(Output));
        Assert.Equal(0, ImageSortService.CountLabeledImages(Path.Combine(Root, "missing")));
        Assert.Equal("a_b", ImageSortService.SanitizeFolderName("a/b "));
        Assert.Equal("class", ImageSortService.SanitizeFolderName("  "));
    }
}
