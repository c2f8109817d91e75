/*
 * Drives BatchRunner.ConvertAsync end to end through a WorkerClient pointed at PixBatch.Worker.dll
 * in the test output folder. Each case writes small generated images into its own temporary
 * folder. It then checks the returned outcome (success, skipped, canceled, files) against what is
 * actually on disk. The cases cover overwrite modes, free-name numbering, target folder and name
 * rules, the larger-output prompt, deleting the original, combining items, metadata stripping,
 * failure and cancellation.
 */
using ImageMagick;
using PixBatch.Contracts;
using PixBatch.Core;
using Xunit;

namespace PixBatch.Tests;

public class BatchRunnerTests
{
    /// <summary>
    /// Internal so other test classes in this assembly can reuse the same runner and worker path.
    /// </summary>
    internal static readonly BatchRunner Runner = new(new WorkerClient(Path.Combine(AppContext.BaseDirectory, "PixBatch.Worker.dll")));

    /// <summary>
    /// Writes a 48×32 solid SteelBlue image whose format follows the path's extension (so a.jpg
    /// becomes a JPEG), creating missing folders first; a non-null comment is stored in the image
    /// so metadata tests can look for it.
    /// </summary>
    internal static string Image(string path, string comment = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var image = new MagickImage(MagickColors.SteelBlue, 48, 32);
        if (comment is not null) image.Comment = comment;
        image.Write(path);
        return path;
    }

    /// <summary>
    /// A fresh folder per test keeps pre-existing targets and directory counts from leaking between
    /// cases.
    /// </summary>
    static string Temp() => Directory.CreateTempSubdirectory("pixbatch-run-").FullName;

    [Theory]
    [InlineData(OverwriteMode.AppendNumber, "a-1.jpeg")]
    [InlineData(OverwriteMode.Replace, "a.jpeg")]
    [InlineData(OverwriteMode.Skip, null)]
    public async Task AnExistingTargetFollowsTheOverwriteMode(OverwriteMode mode, string written)
    {
        string dir = Temp(), source = Image(Path.Combine(dir, "a.png")), output = Path.Combine(dir, "out");
        Directory.CreateDirectory(output);
        // A plain text file already holds the target name a.jpeg before the run.
        File.WriteAllText(Path.Combine(output, "a.jpeg"), "old");
        var outcome = await Runner.ConvertAsync(source, new() { Format = "jpeg" }, new(), new() { Folder = output, Overwrite = mode }, default);
        Assert.Equal((true, written is null), (outcome.Success, outcome.Skipped));
        Assert.Equal(written is null ? [] : [Path.Combine(output, written)], outcome.Files);
        // Expected folder entries: Skip leaves only the old file (1), Replace overwrites it (1),
        // and AppendNumber adds a-1.jpeg beside it (2).
        Assert.Equal(written is null ? 1 : mode == OverwriteMode.Replace ? 1 : 2, Directory.GetFileSystemEntries(output).Length);
        // Checking the format shows the written file is a real JPEG, which in the Replace case
        // means the text content was overwritten.
        if (written is not null) Assert.Equal(MagickFormat.Jpeg, new MagickImageInfo(outcome.Files[0]).Format);
    }

    /// <summary>
    /// Fails the test if finding a free name takes longer than 60 seconds.
    /// </summary>
    [Fact(Timeout = 60000)]
    public async Task ANumberTemplateWithoutNumberStillGivesAFreeName()
    {
        string dir = Temp(), source = Image(Path.Combine(dir, "a.png"));
        File.WriteAllText(Path.Combine(dir, "a.jpeg"), "old");
        File.WriteAllText(Path.Combine(dir, "a_copy.jpeg"), "old");
        // The template has no number placeholder, and both a.jpeg and the templated a_copy.jpeg
        // are taken, so the runner still has to find a free name; the expected result is a -1
        // suffix on the templated name.
        var outcome = await Runner.ConvertAsync(source, new() { Format = "jpeg" }, new(), new() { Folder = dir, Overwrite = OverwriteMode.AppendNumber, NumberTemplate = "%filename%_copy" }, default);
        Assert.Equal([Path.Combine(dir, "a_copy-1.jpeg")], outcome.Files);
    }

    [Theory]
    [InlineData(false, false, "", "out/a.jpeg")]
    [InlineData(true, false, "", "in/sub/a.jpeg")]
    [InlineData(false, true, "", "out/sub/a.jpeg")]
    [InlineData(false, false, "named", "out/named.jpeg")]
    public async Task TheTargetFolderAndNameFollowTheOutputSettings(bool sameFolder, bool mirror, string fileName, string expected)
    {
        // The source sits two levels down (in/sub) so the settings give distinct targets:
        // SameFolder writes next to the source, mirroring recreates sub relative to MirrorRoot
        // under out, and FileName replaces the base name a.
        string dir = Temp(), source = Image(Path.Combine(dir, "in", "sub", "a.png"));
        var output = new OutputSettings { Folder = Path.Combine(dir, "out"), SameFolder = sameFolder, MirrorFolders = mirror, MirrorRoot = Path.Combine(dir, "in"), FileName = fileName };
        var outcome = await Runner.ConvertAsync(source, new() { Format = "jpeg" }, new(), output, default);
        Assert.Equal([Path.Combine(dir, expected)], outcome.Files);
        Assert.True(File.Exists(outcome.Files[0]));
    }

    [Theory]
    [InlineData(null, false)]
    [InlineData(false, false)]
    [InlineData(true, true)]
    public async Task PreventLargerAsksBeforeKeepingALargerOutput(bool? answer, bool kept)
    {
        string dir = Temp(), source = Image(Path.Combine(dir, "a.png"));
        (long Source, long Output) asked = default;
        // A null callback means nobody can be asked, and the expected outcome is the same as
        // answering no: the larger output is skipped.
        Func<long, long, Task<bool>> confirm = answer is null ? null : (s, o) => { asked = (s, o); return Task.FromResult(answer.Value); };
        var outcome = await Runner.ConvertAsync(source, new() { Format = "bmp" }, new(), new() { Folder = dir, PreventLarger = true }, default, confirmLarger: confirm);
        // The 48×32 solid-colour BMP is asserted larger than its PNG source, which is what makes
        // PreventLarger consult the callback at all; the file is kept only when the callback
        // answers yes.
        Assert.Equal((true, !kept, kept), (outcome.Success, outcome.Skipped, File.Exists(Path.Combine(dir, "a.bmp"))));
        if (answer is not null) Assert.True(asked.Source == new FileInfo(source).Length && asked.Output > asked.Source);
    }

    [Fact]
    public async Task DeleteOriginalRemovesTheSourceAfterPromotion()
    {
        string dir = Temp(), source = Image(Path.Combine(dir, "a.png"));
        var outcome = await Runner.ConvertAsync(source, new() { Format = "jpeg" }, new(), new() { Folder = dir, DeleteOriginal = true }, default);
        Assert.Equal([Path.Combine(dir, "a.jpeg")], outcome.Files);
        // The source must be gone after the run while the outcome lists the new a.jpeg in the same
        // folder.
        Assert.False(File.Exists(source));
    }

    [Fact]
    public async Task SeveralItemsCombineIntoOneFile()
    {
        string dir = Temp(), a = Image(Path.Combine(dir, "a.png")), b = Image(Path.Combine(dir, "b.png"));
        // With Operation.Combine the items list supplies the frames, and a is passed both as the
        // source and as the first item; FileName names the single output, and FrameMode.Preserve
        // keeps both inputs as separate GIF frames.
        var outcome = await Runner.ConvertAsync(a, new() { Format = "gif", Frames = FrameMode.Preserve }, new(), new() { Folder = dir, FileName = "album" }, default,
            Operation.Combine, items: [a, b]);
        Assert.Equal([Path.Combine(dir, "album.gif")], outcome.Files);
        using var frames = new MagickImageCollection(outcome.Files[0]);
        Assert.Equal(2, frames.Count);
    }

    [Fact]
    public async Task MetadataStripKeepsTheFormatAndDropsMetadata()
    {
        string dir = Temp(), source = Image(Path.Combine(dir, "a.jpg"), "private note");
        // The requested png format is not used: MetadataStrip writes the file under its original
        // name, keeps it a JPEG and drops the comment.
        var outcome = await Runner.ConvertAsync(source, new() { Format = "png" }, new(), new() { Folder = Path.Combine(dir, "out") }, default, Operation.MetadataStrip);
        Assert.Equal([Path.Combine(dir, "out", "a.jpg")], outcome.Files);
        using var image = new MagickImage(outcome.Files[0]);
        Assert.Equal((MagickFormat.Jpeg, null), (image.Format, image.Comment));
    }

    [Fact]
    public async Task FailureAndCancellationGiveTheirOutcomes()
    {
        string dir = Temp();
        // A missing input fails with a message but is not reported as canceled.
        var failed = await Runner.ConvertAsync(Path.Combine(dir, "missing.png"), new() { Format = "jpeg" }, new(), new() { Folder = dir }, default);
        Assert.Equal((false, false), (failed.Success, failed.Canceled));
        Assert.NotEmpty(failed.Error);
        // An already canceled token must yield Canceled and leave nothing in the folder besides
        // the source a.png.
        var canceled = await Runner.ConvertAsync(Image(Path.Combine(dir, "a.png")), new() { Format = "jpeg" }, new(), new() { Folder = dir }, new CancellationToken(true));
        Assert.True(canceled.Canceled);
        Assert.Single(Directory.GetFileSystemEntries(dir));
    }
}
