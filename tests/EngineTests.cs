/*
 * The YOLO engine on the tiny ONNX model: class names from the model's metadata, best class per
 * anchor, per-class suppression and boxes mapped back through the letterbox.
 */
using BioSortAI.Services;
using SkiaSharp;

namespace BioSortAI.Tests;

public sealed class EngineTests : TempFolderTest
{
    [Fact]
    public async Task OnnxModel_ListsItsClasses_AndMapsBoxesToTheOriginalImage()
    {
        using var engine = YoloEngine.Load(ModelPath);
        Assert.Equal(new[] { "0 red", "1 green", "2 blue" }, engine.Info.Classes.Select(c => $"{c.Id} {c.Name}"));

        // 128 x 64 scales to 64 x 32 with 16 rows of padding above and below; the centre box
        // 16..48 of the input is x 32..96 and y 0..64 of the image.
        var result = await engine.PredictAsync(Image(Root, "wide.png", new SKColor(255, 160, 0), 128, 64), 0.25f, CancellationToken.None);

        Assert.Equal((128, 64), (result.ImageWidth, result.ImageHeight));
        // The shifted red anchor overlaps the first and is suppressed; green on the same box is kept.
        Assert.Equal(new[] { "red", "green" }, result.Detections.Select(hit => hit.ClassName));
        var red = result.Detections[0];
        Assert.Equal((32f, 0f, 64f, 64f), (red.X, red.Y, red.Width, red.Height));
        Assert.Equal(1f, red.Confidence, 0.01f);
        Assert.Equal(160 / 255f, result.Detections[1].Confidence, 0.01f);
        Assert.Throws<NotSupportedException>(() => YoloEngine.Load("model.tflite"));
    }
}
