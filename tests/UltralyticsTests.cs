/*
 * .pt models through the Ultralytics worker, run on the stand-in package in stubs/ultralytics: class
 * names from "<model>.names.txt" and a whole-image box per class named in the image's file name.
 */
using BioSortAI.Models;
using BioSortAI.Services;
using SkiaSharp;

namespace BioSortAI.Tests;

public sealed class UltralyticsTests : TempFolderTest
{
    private YoloEngine LoadModel()
    {
        // PYTHONPATH points at the stubs folder so the worker's ultralytics import resolves to the
        // package kept there.
        Environment.SetEnvironmentVariable("PYTHONPATH", Path.Combine(AppContext.BaseDirectory, "stubs"));
        // An interpreter already named in BIOSORTAI_PYTHON is kept; python3 is only the fallback.
        if (Environment.GetEnvironmentVariable("BIOSORTAI_PYTHON") is null)
        {
            Environment.SetEnvironmentVariable("BIOSORTAI_PYTHON", "python3");
        }
        // The .pt file may be empty; the classes come from animals.names.txt beside it, one per
        // line, in the order the first test checks.
        File.WriteAllText(Path.Combine(Root, "animals.pt"), "");
        File.WriteAllLines(Path.Combine(Root, "animals.names.txt"), new[] { "fox", "owl" });
        return YoloEngine.Load(Path.Combine(Root, "animals.pt"));
    }

    [Fact]
    public async Task PtModel_SortsThroughThePythonWorker()
    {
        string source = Path.Combine(Root, "in"), output = Path.Combine(Root, "out");
        // Each file name starts with the class it should land in; the 80 x 40 size lets the last
        // assertion show the box spans the whole non-square image.
        Image(source, "fox_1.png", SKColors.Gray, 80, 40);
        Image(source, "owl_2.jpg", SKColors.Gray);
        using var engine = LoadModel();
        Assert.Equal(new[] { "fox", "owl" }, engine.Info.Classes.Select(c => c.Name));

        // The short overload: one folder, one confidence for the selected classes.
        await new ImageSortService().SortAsync(engine, source, output, new HashSet<string> { "fox", "owl" }, 0.5f, copyFiles: true,
                                               includeUnclassified: true, sortIntoAllMatches: false, new InlineProgress<SortProgressInfo>(_ => { }),
                                               CancellationToken.None);

        // Copies go to output/<class>/<original name>, keeping each file's extension.
        Assert.True(File.Exists(Path.Combine(output, "fox", "fox_1.png")));
        Assert.True(File.Exists(Path.Combine(output, "owl", "owl_2.jpg")));
        var fox = await engine.PredictAsync(Path.Combine(source, "fox_1.png"), 0.25f, CancellationToken.None);
        Assert.Equal((80, 40, 80f, 40f), (fox.ImageWidth, fox.ImageHeight, fox.Detections[0].Width, fox.Detections[0].Height));
    }

    [Fact]
    public async Task WorkerErrorLine_IsThrown_AndTheWorkerGoesOn()
    {
        // A text file with a .png name makes the worker report an error line for that image.
        File.WriteAllText(Path.Combine(Root, "fox.png"), "not an image");
        using var engine = LoadModel();

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => engine.PredictAsync(Path.Combine(Root, "fox.png"), 0.25f, CancellationToken.None));
        Assert.Contains("cannot read image fox.png", error.Message);
        // The same engine then predicts normally, so the worker keeps running after the error.
        string owl = Image(Root, "owl.png", SKColors.Gray);
        Assert.Equal("owl", (await engine.PredictAsync(owl, 0.25f, CancellationToken.None)).Detections.Single().ClassName);
    }
}
