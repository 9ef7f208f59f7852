/*
 * Runs the LostikPreview program from the test output folder with --capture and a target folder,
 * then checks its exit code, its output and the PNG files it writes. One test expects four
 * "Captured " lines and the chat and menu shots at two scales with matching pixel sizes. The other
 * test gives a path under an existing file, so the folder cannot be made.
 */
using System.Diagnostics;
using SkiaSharp;

namespace BelvaRen.Tests;

public class CaptureTests
{
    static (int Code, string Output) RunCapture(string folder)
    {
        var program = Path.Combine(AppContext.BaseDirectory, "LostikPreview.dll");
        using var process = Process.Start(new ProcessStartInfo("dotnet", [program, "--capture", folder])
        {
            RedirectStandardOutput = true, RedirectStandardError = true,
        })!;
        // Both streams are read asynchronously before the wait, so a full pipe cannot block the
        // child while WaitForExit runs.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        Assert.True(process.WaitForExit(90_000), "capture timed out");
        return (process.ExitCode, output.Result + error.Result);
    }

    [Fact]
    public void CaptureWritesFourShotsAtBothScales()
    {
        var folder = Path.Combine(Path.GetTempPath(), "capture-" + Guid.NewGuid().ToString("N"));
        var (code, output) = RunCapture(folder);
        Assert.True(code == 0, output);
        Assert.Equal(4, output.Split('\n').Count(line => line.StartsWith("Captured ")));
        // The 150 sizes are the 100 sizes times 1.5: 577 gives 865.5, written as 866, and 492
        // gives 738.
        foreach (var (name, width, height) in new[] { ("chat-100", 577, 492), ("menu-100", 577, 492), ("chat-150", 866, 738), ("menu-150", 866, 738) })
        {
            using var shot = SKBitmap.Decode(Path.Combine(folder, name + ".png"));
            Assert.Equal((width, height), (shot.Width, shot.Height));
        }
        // The menu is drawn inside the view, so the menu shot differs from the chat shot.
        Assert.NotEqual(File.ReadAllBytes(Path.Combine(folder, "chat-100.png")), File.ReadAllBytes(Path.Combine(folder, "menu-100.png")));
    }

    [Fact]
    public void CaptureIntoAFolderThatCannotBeMadeExitsWithOne()
    {
        // GetTempFileName creates a real file, so a folder beneath it cannot be created, and the
        // program must print an exception and exit with 1.
        var file = Path.GetTempFileName();
        var (code, output) = RunCapture(Path.Combine(file, "shots"));
        Assert.Equal(1, code);
        Assert.Contains("Exception", output);
    }
}
