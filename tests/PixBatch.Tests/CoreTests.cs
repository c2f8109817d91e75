/*
 * Tests the core layer in front of the image worker. It covers command lines parsed into batch
 * plans, a session that keeps its file list between commands, and a pipe that forwards commands to
 * a serving session. It also covers the discovery URL gate, live GUI lease counts and the
 * preferences store. Each test works in its own folder from Temp.
 */
using System.Text.Json;
using ImageMagick;
using PixBatch.Contracts;
using PixBatch.Core;
using Xunit;

namespace PixBatch.Tests;

public class CoreTests
{
    static string Temp() => Directory.CreateTempSubdirectory("pixbatch-cli-").FullName;

    [Fact]
    public void ParsePlansEachConvertFromTheListAndSettingsAtThatPoint()
    {
        // Adding the folder must pick up both images, including the one in a subfolder, and leave
        // notes.txt out, as the first batch's sources show.
        string dir = Temp(), a = Path.Combine(dir, "a.png"), b = Path.Combine(dir, "sub", "b.jpg");
        Directory.CreateDirectory(Path.GetDirectoryName(b)!);
        foreach (var file in new[] { a, b, Path.Combine(dir, "notes.txt") }) File.WriteAllText(file, "");
        // Each -convert plans from the list, selection and settings in force at that point. The
        // first plans both files as JPEG at quality 40. The second plans only b, beside its
        // source, with overwrite 0 and BMP pixel format 0. The -remove of a afterwards leaves b
        // alone in the final list.
        var plan = PixillionCommandLine.Parse(["--compat-pixillion", "-add", dir, "-format=JPEG", "-jpeg_quality", "40", "-rotation", "1",
            "-outputfolder", "out", "-overwrite", "1", "-convert", "-selectnone", "-select", "sub/b.jpg", "-useinputfolder", "-overwrite", "0",
            "-bmp_pixelformat", "0", "-format", "BMP", "-convert", "-remove", a, "-dry-run"], dir);
        Assert.True(plan.DryRun);
        Assert.Equal([b], plan.ResultState.Files);
        var first = plan.Batches[0].Conversions;
        Assert.Equal([a, b], first.Select(x => x.Source));
        // Rotation code 1 maps to 90 degrees, overwrite 1 maps to Replace, and the relative out
        // folder resolves against dir.
        Assert.All(first, x => Assert.Equal(("jpeg", 40, 90, Path.Combine(dir, "out"), OverwriteMode.Replace),
            (x.FormatKey, x.ToEncoding().Quality, x.ToEffects().Rotation, x.OutputFolder, x.Overwrite)));
        var second = Assert.Single(plan.Batches[1].Conversions);
        Assert.Equal((b, "bmp", BmpPixelFormat.Indexed8, Path.GetDirectoryName(b), OverwriteMode.Skip),
            (second.Source, second.FormatKey, second.ToEncoding().Bmp.PixelFormat, second.OutputFolder, second.Overwrite));
        var json = JsonSerializer.SerializeToElement(plan, Protocol.Json);
        Assert.Equal(2, json.GetProperty("batches").GetArrayLength());
    }

    /// <summary>
    /// Arguments are split on spaces and parsed against a fresh, empty folder. Each line must throw
    /// ArgumentException or a subtype. The cases include unknown switches or formats, out-of-range
    /// numbers, an empty list or selection, and switches after -exit.
    /// </summary>
    [Theory]
    [InlineData("-add x.png")]
    [InlineData("--compat-pixillion")]
    [InlineData("--compat-pixillion -add")]
    [InlineData("--compat-pixillion -bogus")]
    [InlineData("--compat-pixillion -add x.png -format XYZ")]
    [InlineData("--compat-pixillion -add x.png -overwrite 3")]
    [InlineData("--compat-pixillion -add x.png -jpeg_quality 101")]
    [InlineData("--compat-pixillion -add x.png -textcolor red")]
    [InlineData("--compat-pixillion -convert")]
    [InlineData("--compat-pixillion -add x.png -selectnone -rotation 1")]
    [InlineData("--compat-pixillion -select x.png")]
    [InlineData("--compat-pixillion -add x.png -exit -convert")]
    [InlineData("--compat-pixillion -add x.png -overwrite 1 -useinputfolder -convert")]
    [InlineData("--compat-pixillion -add nothing*.png")]
    public void ParseRejectsBadCommands(string command)
        => Assert.ThrowsAny<ArgumentException>(() => PixillionCommandLine.Parse(command.Split(' '), Temp()));

    [Fact]
    public void ParseNeedsAnAbsoluteWorkingDirectory()
        => Assert.Throws<ArgumentException>(() => PixillionCommandLine.Parse(["--compat-pixillion", "-selectall"], "relative"));

    [Fact]
    public async Task SessionConvertsAFolderAndKeepsItsListForTheNextCommand()
    {
        string dir = Temp(), input = Path.Combine(dir, "in"), output = Path.Combine(dir, "out");
        foreach (var name in new[] { "a.png", "b.png" }) BatchRunnerTests.Image(Path.Combine(input, name));
        var session = new PixillionCommandSession(BatchRunnerTests.Runner);
        var reply = await session.ProcessAsync(["--compat-pixillion", "-add", input, "-format", "JPEG", "-outputfolder", output, "-convert"], dir);
        Assert.Equal((0, 2), (reply.ExitCode, reply.Outcomes.Count(x => x.Success)));
        Assert.Equal(["a.jpeg", "b.jpeg"], Directory.GetFiles(output).Select(Path.GetFileName).Order());
        Assert.All(Directory.GetFiles(output), f => Assert.Equal(MagickFormat.Jpeg, new MagickImageInfo(f).Format));
        // This command has no -add: the session kept the first command's list, so both files
        // convert again, now to PNG, for four outputs in all.
        Assert.Equal(0, (await session.ProcessAsync(["--compat-pixillion", "-format", "PNG", "-convert"], dir)).ExitCode);
        Assert.Equal(4, Directory.GetFiles(output).Length);
        // With a.png gone the convert returns exit code 1, and an unparsable command returns 2;
        // the output count stays at four after both.
        File.Delete(Path.Combine(input, "a.png"));
        Assert.Equal(1, (await session.ProcessAsync(["--compat-pixillion", "-convert"], dir)).ExitCode);
        Assert.Equal(2, (await session.ProcessAsync(["--compat-pixillion", "-bogus"], dir)).ExitCode);
        Assert.Equal(4, Directory.GetFiles(output).Length);
    }

    [Fact]
    public async Task PipeCarriesCommandsToTheServingSessionUntilExit()
    {
        string dir = Temp(), session = "test-" + Guid.NewGuid().ToString("N")[..12];
        var ready = new TaskCompletionSource();
        // Waiting for the ready callback keeps the first SendAsync from running before the server
        // has started.
        var serving = PixillionCommandPipe.ServeAsync(session, new PixillionCommandSession(BatchRunnerTests.Runner), default, ready.SetResult);
        await ready.Task;
        // Exit codes come back over the pipe, and -exit also ends the serving task, which must
        // finish within ten seconds.
        Assert.Equal(2, (await PixillionCommandPipe.SendAsync(session, ["--compat-pixillion", "-bogus"], dir)).ExitCode);
        Assert.Equal(0, (await PixillionCommandPipe.SendAsync(session, ["--compat-pixillion", "-exit"], dir)).ExitCode);
        await serving.WaitAsync(TimeSpan.FromSeconds(10));
        // Once nothing serves the session, a send with timeout value 200 fails with the
        // unavailable exception.
        await Assert.ThrowsAsync<PixillionCliUnavailableException>(() => PixillionCommandPipe.SendAsync(session, ["--compat-pixillion", "-exit"], dir, default, 200));
    }

    /// <summary>
    /// Only https to the home host passes, whatever the letter case and with or without an explicit
    /// port 443. Plain http, user info, another port, a longer host name, a missing scheme and
    /// blank input are all refused.
    /// </summary>
    [Theory]
    [InlineData("https://welvoria.cc/pixbatch", true)]
    [InlineData("https://WELVORIA.cc:443/", true)]
    [InlineData("http://welvoria.cc/", false)]
    [InlineData("https://user@welvoria.cc/", false)]
    [InlineData("https://welvoria.cc:8443/", false)]
    [InlineData("https://welvoria.cc.example.org/", false)]
    [InlineData("welvoria.cc/pixbatch", false)]
    [InlineData(" ", false)]
    public void DiscoveryUrlGateAllowsOnlyTheHomeSiteOverHttps(string url, bool allowed) => Assert.Equal(allowed, Core.Discovery.WelvoriaUrlGate.IsAllowed(url));

    [Fact]
    public void GuiLeaseCountsLiveOwners()
    {
        string session = "test-" + Guid.NewGuid().ToString("N")[..12];
        Assert.Equal(0, PixillionGuiLease.ActiveOwners(session));
        // Two undisposed leases count as two owners, and the count returns to zero after both
        // using blocks end.
        using (new PixillionGuiLease(session, "settings-v2.json"))
        using (new PixillionGuiLease(session, "settings-v2.json"))
            Assert.Equal(2, PixillionGuiLease.ActiveOwners(session));
        Assert.Equal(0, PixillionGuiLease.ActiveOwners(session));
    }

    [Fact]
    public void PreferencesSaveAndLoadKeepUnknownKeys()
    {
        var store = new PreferencesStore(Path.Combine(Temp(), "settings-v2.json"));
        // The future key is not part of the model; it must survive Save and Load with its value 7.
        store.Save(new AppPreferences { UiTheme = "clearlab", Encoding = new() { Format = "webp", Quality = 70 },
            AdditionalSettings = new() { ["future"] = JsonSerializer.SerializeToElement(7) } });
        var loaded = store.Load();
        Assert.Equal(("clearlab", "webp", 70, 7), (loaded.UiTheme, loaded.Encoding.Format, loaded.Encoding.Quality, loaded.AdditionalSettings["future"].GetInt32()));
    }

    [Fact]
    public void PreferencesMigrateTheLegacyFile()
    {
        string dir = Temp(), legacy = Path.Combine(dir, "settings.json"), path = Path.Combine(dir, "settings-v2.json");
        File.WriteAllText(legacy, """{"schemaVersion":1,"encoding":{"format":"JPG","quality":500},"output":{"folder":"","numberTemplate":""},"old":true}""");
        var store = new PreferencesStore(path, legacy);
        // With no new file present, Load upgrades the legacy one: schema 2, JPG normalised to
        // jpeg, quality 500 clamped to 100, and the empty number template replaced by a default.
        var loaded = store.Load();
        Assert.Equal((2, "jpeg", 100, "%filename%-%number%"), (loaded.SchemaVersion, loaded.Encoding.Format, loaded.Encoding.Quality, loaded.Output.NumberTemplate));
        // Save writes to the new path and keeps the unknown old key; a store given no legacy path
        // then reads the migrated file.
        store.Save(loaded);
        Assert.Contains("\"old\": true", File.ReadAllText(path));
        Assert.Equal("jpeg", new PreferencesStore(path).Load().Encoding.Format);
    }

    [Fact]
    public void PreferencesKeepAnUnreadableFileAndRefuseOtherSchemas()
    {
        string dir = Temp(), path = Path.Combine(dir, "settings-v2.json");
        File.WriteAllText(path, "{ broken");
        var store = new PreferencesStore(path);
        Assert.Equal(new AppPreferences().UiTheme, store.Load().UiTheme);
        // Invalid JSON loads as defaults, and saving over it keeps the broken file as one .bak
        // copy beside it; schema 3 is refused.
        store.Save(new AppPreferences());
        Assert.Single(Directory.GetFiles(dir, "*.bak"));
        Assert.Throws<NotSupportedException>(() => store.Save(new AppPreferences { SchemaVersion = 3 }));
    }
}
