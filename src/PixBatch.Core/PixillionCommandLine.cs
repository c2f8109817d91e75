/*
 * Turns a command line that starts with the opt-in token into a validated conversion plan, then
 * runs that plan through a BatchRunner. Parse first normalizes the tokens. It then reads them left
 * to right, changing a list of inputs, their selection and effects, and the current output and
 * encoding settings. Each -convert freezes the selected inputs into a batch of snapshots. Size
 * budgets are enforced throughout, and Replace output into a protected source directory is refused
 * both when parsing and when executing. The plan's ResultState can be passed back as initialState
 * so that a later command line continues from where this one ended.
 */
using PixBatch.Contracts;

namespace PixBatch.Core;
public static class PixillionCommandLine
{
    /// <summary>
    /// Matched case-sensitively as args[0]; NormalizeTokens copies it through unchanged.
    /// </summary>
    public const string OptIn = "--compat-pixillion";
    /// <summary>
    /// MaxArguments includes the opt-in token, so at most 1023 command tokens remain.
    /// MaxConversions caps the snapshots summed over all batches.
    /// </summary>
    public const int MaxArguments = 1024, MaxInputs = 256, MaxBatches = 32, MaxConversions = 1024;
    /// <summary>
    /// Ordinal, case-insensitive comparison, so "C:\In\A.png" and "c:\in\a.PNG" count as the same
    /// input.
    /// </summary>
    private static readonly StringComparer Paths = StringComparer.OrdinalIgnoreCase;
    /// <summary>
    /// Maps user-facing format names, looked up without regard to case, to catalog keys. Several
    /// names share a key: JPG and JPEG give jpeg, and TIF and TIFF give tiff.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Formats = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {["HTML5"]="html5",["AVIF"]="avif",["BMP"]="bmp",["DIB"]="dib",["DOCX"]="docx",["EPS"]="eps",["GIF"]="gif",["ICO"]="ico",
        ["Maya IFF"]="iff",["JPEG"]="jpeg",["JPG"]="jpeg",["JPEG 2000"]="jp2",["JPEG XR"]="jxr",["PCX"]="pcx",["PDF"]="pdf",["PGF"]="pgf",
        ["PNG"]="png",["PNM"]="pnm",["PBM"]="pbm",["PGM"]="pgm",["PPM"]="ppm",["PSD"]="psd",["RAS"]="ras",["SVG"]="svg",["TGA"]="tga",
        ["TIFF"]="tiff",["TIF"]="tiff",["WBMP"]="wbmp",["WEBP"]="webp",["WMF"]="wmf",["EMF"]="emf"};
    /// <summary>
    /// A null or empty list returns false instead of throwing.
    /// </summary>
    public static bool IsRequested(IReadOnlyList<string> args) => args is { Count: > 0 } && args[0] == OptIn;
    public static PixillionCommandPlan Parse(IReadOnlyList<string> args, string workingDirectory)
        => Parse(args, workingDirectory, null);
    public static PixillionCommandPlan Parse(IReadOnlyList<string> args, string workingDirectory, PixillionCommandState? initialState)
    {
        ArgumentNullException.ThrowIfNull(args);
        // Normalization runs before the opt-in check. NormalizeTokens returns lists without the
        // opt-in token unchanged, so the throw below is what reports them.
        args = NormalizeTokens(args);
        if (!IsRequested(args)) throw new ArgumentException("CLI mode requires " + OptIn + " as the first argument.", nameof(args));
        if (args.Count is < 2 or > MaxArguments) throw new ArgumentException("Provide 1 to " + (MaxArguments - 1) + " command tokens.", nameof(args));
        // The size budget is checked again after normalization, because splitting "flag=value" and
        // dropping a standalone "=" change the token count.
        if (args.Any(a => a is null || a.Length > 32_768) || args.Sum(a => (long)a.Length) > 128L * 1024) throw new ArgumentException("Command arguments exceed the bounded CLI input budget.", nameof(args));
        if (string.IsNullOrWhiteSpace(workingDirectory) || !Path.IsPathFullyQualified(workingDirectory))
            throw new ArgumentException("An absolute working directory is required.", nameof(workingDirectory));
        string cwd = Path.GetFullPath(workingDirectory);
        // Builds new Item objects from the initial state, so toggling selection here does not
        // change the caller's item objects.
        var items = initialState?.Items.Select(x => new Item(x.Source, x.Effects) { Selected = x.Selected }).ToList() ?? [];
        // Only ever grows. -remove does not take a path out of this set, so the MaxInputs history
        // check counts every path ever added, and watermark images added by -image count as well.
        HashSet<string> usedSources = new(initialState?.ProtectedSources ?? [], Paths);
        var batches = new List<PixillionConversionBatch>();
        string outputFolder = initialState?.OutputFolder ?? cwd;
        bool sameFolder = initialState?.SameFolder ?? false;
        var properties = initialState?.Properties.Copy() ?? new PixillionCliProperties();
        // With no initial state, output goes to the working directory as png and appends a number
        // on name clashes.
        var inheritedOutput = initialState?.Output ?? new OutputSettings { Folder = cwd };
        string format = initialState?.Format ?? "png";
        OverwriteMode overwrite = initialState?.Overwrite ?? OverwriteMode.AppendNumber;
        bool dryRun = false, exit = false;
        int snapshots = 0;
        // Moves index onto the operand and returns it. Only -text may take an operand that is
        // blank or starts with '-'. For example, "-add -x.png" throws, while "-add ./-x.png"
        // works.
        string Arg(ref int index)
        {
            string flag = args[index];
            if (++index >= args.Count || (flag != "-text" && (string.IsNullOrWhiteSpace(args[index]) || args[index].StartsWith('-'))))
                throw new ArgumentException(flag + " requires an operand; paths beginning '-' must use an absolute or './' path.", nameof(args));
            return args[index];
        }
        string Resolve(string value) => Path.GetFullPath(value, cwd);
        // Looks up the resolved full path among the current items and throws if it is absent.
        Item ItemForPath(string path) => items.FirstOrDefault(i => Paths.Equals(i.Source, path))
            ?? throw new ArgumentException("The path is not in the CLI list: " + path, nameof(args));
        Item[] SelectedItems()
        {
            var selected = items.Where(i => i.Selected).ToArray();
            if (selected.Length == 0) throw new ArgumentException("This operation requires at least one selected input.", nameof(args));
            return selected;
        }
        // Captures the encoding, format, effects and output settings in force at the moment of
        // -convert, so flags that come later do not change earlier batches. DeleteOriginal is
        // forced to false whatever the inherited output says.
        PixillionConversionSnapshot Snapshot(Item item) => new(
            item.Source,
            properties.Encoding(format),
            PixillionCliProperties.ValidateEffects(item.Effects),
            inheritedOutput with { Folder = outputFolder, SameFolder = sameFolder, Overwrite = overwrite, DeleteOriginal = false });
        for (int i = 1; i < args.Count; i++)
        {
            string flag = args[i];
            switch (flag)
            {
                case "-add":
                    foreach (string path in ExpandInputs(Resolve(Arg(ref i))))
                    {
                        // Adding a path that is already listed reselects it instead of adding a
                        // duplicate.
                        var existing = items.FirstOrDefault(item => Paths.Equals(item.Source, path));
                        if (existing is not null) { existing.Selected = true; continue; }
                        // Two caps apply: the current list size and the distinct-path history.
                        // Re-adding a removed path is still allowed at the history cap because
                        // that path is already contained in the set.
                        if (items.Count >= MaxInputs || (usedSources.Count >= MaxInputs && !usedSources.Contains(path)))
                        {
                            throw new ArgumentException("At most " + MaxInputs + " distinct input paths are allowed.", nameof(args));
                        }
                        // New items start selected, with the initial state's NewItemEffects or the
                        // defaults.
                        usedSources.Add(path); items.Add(new Item(path, initialState?.NewItemEffects));
                    }
                    break;
                case "-select": ItemForPath(Resolve(Arg(ref i))).Selected = true; break;
                case "-selectall": foreach (var item in items) item.Selected = true; break;
                case "-selectnone": foreach (var item in items) item.Selected = false; break;
                case "-remove": items.Remove(ItemForPath(Resolve(Arg(ref i)))); break;
                case "-removeall": items.Clear(); break;
                case "-outputfolder":
                    var folder = Arg(ref i);
                    // A lone "=" reaches here only when it was the final token, so NormalizeTokens
                    // had nothing after it to consume.
                    if (folder == "=") throw new ArgumentException("-outputfolder requires a path after the standalone '='.", nameof(args));
                    // The literal "[Same as source image]" switches to source folders and leaves
                    // outputFolder as it was.
                    sameFolder = folder.Equals("[Same as source image]", StringComparison.OrdinalIgnoreCase);
                    if (!sameFolder) outputFolder = Resolve(folder);
                    break;
                case "-useinputfolder": sameFolder = true; break;
                case "-format": case "-outputformat":
                    string name = Arg(ref i);
                    // The alias table and FormatCatalog must both accept the name. For example,
                    // "JPG" maps to "jpeg", which must then be known to the catalog.
                    if (!Formats.TryGetValue(name, out string? key) || !FormatCatalog.IsKnown(key))
                        throw new ArgumentException("Unsupported CLI output format: " + name + ". No fallback format is selected.", nameof(args));
                    format = key;
                    break;
                case "-overwrite":
                    // EnumValue rejects signs and spaces. A value such as "3" parses but falls
                    // through to the default arm here.
                    overwrite = EnumValue(Arg(ref i), flag) switch
                    {
                        0 => OverwriteMode.Skip, 1 => OverwriteMode.Replace, 2 => OverwriteMode.AppendNumber,
                        _ => throw new ArgumentException("-overwrite must be 0 (skip), 1 (replace), or 2 (append).", nameof(args)),
                    };
                    break;
                case "-convert":
                    var selected = SelectedItems();
                    // With 1000 snapshots already planned and 30 items selected, 1030 exceeds 1024
                    // and the command throws.
                    if (batches.Count >= MaxBatches || snapshots + selected.Length > MaxConversions)
                        throw new ArgumentException("Conversion plan exceeds the batch/snapshot budget.", nameof(args));
                    // The batch records i, the index of its -convert token in the normalized list.
                    batches.Add(new PixillionConversionBatch(i, selected.Select(Snapshot)));
                    snapshots += selected.Length;
                    break;
                case "-exit":
                    if (i != args.Count - 1) throw new ArgumentException("-exit must be the last token; following commands are not ignored.", nameof(args));
                    exit = true; break;
                case "-dry-run": case "--dry-run": dryRun = true; break;
                default:
                    // Effect flags change each selected item. Encoding flags change the shared
                    // properties that later snapshots read.
                    if (PixillionCliProperties.IsEffect(flag))
                    {
                        var targets = SelectedItems(); var value = Arg(ref i);
                        foreach (var target in targets) target.Effects = PixillionCliProperties.Apply(target.Effects, flag, value, cwd);
                        // Adds watermark images to the protected set, so Replace output cannot
                        // land in their directories either.
                        if (flag == "-image") foreach (var target in targets) usedSources.Add(target.Effects.WatermarkImage);
                        if (usedSources.Count > 512)
                            throw new ArgumentException("CLI source/watermark history exceeds the bounded protection budget.");
                    }
                    else if (PixillionCliProperties.IsEncoding(flag)) properties.Set(flag, Arg(ref i));
                    else throw new ArgumentException("Unsupported CLI flag/token: " + flag + ". No command is silently ignored.", nameof(args));
                    break;
            }
        }
        // The plan lists all items, the selected items and the protected paths. ResultState
        // carries the full mutable state forward for a later Parse.
        var plan = new PixillionCommandPlan(
            cwd, dryRun, exit, batches,
            items.Select(i => i.Source),
            items.Where(i => i.Selected).Select(i => i.Source),
            usedSources)
        {
            ResultState = new PixillionCommandState(
                items.Select(i => new PixillionCommandItem(i.Source, i.Selected, i.Effects)),
                usedSources, properties, format, outputFolder, sameFolder, overwrite, inheritedOutput, initialState?.NewItemEffects)
        };
        // Rejects Replace output into any protected directory before the plan is returned.
        ValidateSourceProtection(plan);
        return plan;
    }
    private static IReadOnlyList<string> ExpandInputs(string path)
    {
        // A directory is scanned recursively for every file. Otherwise, the last path segment is
        // used as the pattern inside its parent directory.
        string parent = Directory.Exists(path) ? path : Path.GetDirectoryName(path)!;
        string pattern = Directory.Exists(path) ? "*" : Path.GetFileName(path);
        bool glob = pattern.IndexOfAny(['*', '?']) >= 0;
        // A plain file path without wildcards is returned without an existence check; its
        // existence is verified during execution preflight.
        if (!Directory.Exists(path) && !glob) return [path];
        if (parent.IndexOfAny(['*', '?']) >= 0) throw new ArgumentException("Unsupported CLI glob: wildcards may occur only in the filename.");
        // Every existing ancestor must be free of reparse points. Entries inside the tree that are
        // reparse points or system files are skipped by the enumeration options.
        RejectReparseAncestors(parent);
        var options = new EnumerationOptions { RecurseSubdirectories = Directory.Exists(path), IgnoreInaccessible = false,
            AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint };
        var files = new List<string>(); int scanned = 0;
        foreach (string file in Directory.EnumerateFiles(parent, pattern, options))
        {
            // Counts every enumerated file, including unsupported ones, so a large folder fails
            // even if it holds few images.
            if (++scanned > 10_000) throw new ArgumentException("CLI folder scan exceeds the 10000-entry discovery budget.");
            if (FormatCatalog.InputExtensions.Contains(Path.GetExtension(file)))
            {
                if (files.Count >= MaxInputs)
                    throw new ArgumentException($"At most {MaxInputs} input files may be expanded from a folder or glob.");
                files.Add(Path.GetFullPath(file));
            }
        }
        if (files.Count == 0) throw new ArgumentException("No supported CLI input files match: " + path);
        // Sorting makes the order of additions independent of enumeration order.
        files.Sort(Paths); return files.AsReadOnly();
    }
    private static IReadOnlyList<string> NormalizeTokens(IReadOnlyList<string> args)
    {
        if (args.Count > MaxArguments || args.Any(a => a is null || a.Length > 32_768) || args.Sum(a => (long)a.Length) > 128L * 1024)
            throw new ArgumentException("Command arguments exceed the bounded CLI input budget.");
        // Only opt-in command lines are rewritten, and the first token is kept as given.
        if (!IsRequested(args)) return args; var result = new List<string> { args[0] };
        for (int i = 1; i < args.Count; i++)
        {
            string raw = args[i]; int equals = raw.IndexOf('=');
            // Known flag names are lowercased and given a leading '-', so "ADD=x.png" becomes
            // "-add" followed by "x.png". Unknown tokens, such as paths, pass through raw.
            string name = (equals >= 0 ? raw[..equals] : raw).ToLowerInvariant();
            if (!name.StartsWith('-')) name = '-' + name;
            if (!KnownFlag(name)) { result.Add(raw); continue; }
            result.Add(name);
            if (equals >= 0)
            {
                if (NoOperand(name)) throw new ArgumentException(name + " does not accept an operand.");
                string inline = raw[(equals + 1)..];
                // With "-add=" the operand is taken from the next token.
                if (inline.Length == 0 && ++i >= args.Count) throw new ArgumentException(name + " requires an operand.");
                result.Add(inline.Length == 0 ? args[i] : inline);
            }
            else if (!NoOperand(name) && i + 1 < args.Count)
            {
                string operand = args[++i];
                // Skips a standalone "=", so "-add = a.png" becomes "-add" followed by "a.png".
                if (operand == "=" && i + 1 < args.Count) operand = args[++i];
                result.Add(operand);
            }
        }
        return result;
    }
    /// <summary>
    /// Flags that never take an operand. Giving one of them "=value" throws in NormalizeTokens.
    /// </summary>
    private static bool NoOperand(string flag) => flag is "-selectall" or "-removeall" or "-selectnone" or "-useinputfolder"
        or "-convert" or "-dry-run" or "-exit" or "--dry-run";
    private static bool KnownFlag(string flag) => NoOperand(flag) || flag is "-add" or "-remove" or "-select" or "-format"
        or "-outputfolder" or "-outputformat" or "-overwrite" || PixillionCliProperties.IsEffect(flag) || PixillionCliProperties.IsEncoding(flag);
    private static int EnumValue(string value, string flag)
    { if (!int.TryParse(value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int result)) throw new ArgumentException(flag + " requires an unsigned decimal enum value."); return result; }
    private static void ValidateSourceProtection(PixillionCommandPlan plan)
    {
        // Only snapshots with Replace are checked; Skip and AppendNumber may write into a source
        // directory. For example, source C:\in\a.png with output folder C:\in\ compares equal
        // after trimming the trailing separators, so this throws.
        foreach (var snapshot in plan.Batches.SelectMany(b => b.Conversions))
        {
            if (snapshot.Overwrite == OverwriteMode.Replace && plan.ProtectedSources.Any(source =>
                Paths.Equals(Path.TrimEndingDirectorySeparator(Path.GetDirectoryName(source)!), Path.TrimEndingDirectorySeparator(snapshot.OutputFolder))))
                throw new ArgumentException("Replace output must use a directory separate from every added source directory.");
        }
    }
    private static void RejectReparseAncestors(string path)
    {
        // Walks from the full path up to the root. Nodes that do not exist are skipped, so an
        // output folder that has not been created yet passes as long as its existing ancestors are
        // plain.
        for (string? node = Path.GetFullPath(path); node is not null; node = Path.GetDirectoryName(node))
        {
            if ((File.Exists(node) || Directory.Exists(node)) && (File.GetAttributes(node) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("CLI conversion refuses symbolic-link/junction paths: " + node);
        }
    }
    public static async Task<PixillionCommandExecution> ExecuteAsync(PixillionCommandPlan plan, BatchRunner runner, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(plan); ArgumentNullException.ThrowIfNull(runner);
        var outcomes = new List<ConversionOutcome>();
        // Each result copies the outcomes gathered up to that point.
        PixillionCommandExecution Result(int code) => new(code, Array.AsReadOnly(outcomes.ToArray()));
        // Exit code 130 means cancellation. A dry run returns 0 without touching the file system.
        if (token.IsCancellationRequested) return Result(130);
        if (plan.DryRun) return Result(0);
        try
        {
            // Repeats the parse-time check against the plan as given. The next loop also rejects
            // reparse-point ancestors of each protected path.
            ValidateSourceProtection(plan);
            foreach (string protectedSource in plan.ProtectedSources) RejectReparseAncestors(protectedSource);
            // Preflight the whole plan before converting anything.
            foreach (var snapshot in plan.Batches.SelectMany(b => b.Conversions))
            {
                if (!File.Exists(snapshot.Source)) throw new IOException("Input file does not exist: " + snapshot.Source);
                RejectReparseAncestors(snapshot.OutputFolder);
                var effects = snapshot.ToEffects();
                if (effects.ImageEnabled && !string.IsNullOrWhiteSpace(effects.WatermarkImage) && !File.Exists(effects.WatermarkImage))
                    throw new IOException("Watermark image does not exist: " + effects.WatermarkImage);
            }
            foreach (var batch in plan.Batches)
            {
                ConversionOutcome outcome;
                // An all-HTML5 batch with more than one conversion becomes one gallery call. A
                // single HTML5 conversion takes the per-item path below.
                if (batch.Conversions.Count > 1 && batch.Conversions.All(x => x.FormatKey == "html5"))
                {
                    if (token.IsCancellationRequested) return Result(130);
                    var first = batch.Conversions[0];
                    if (batch.Conversions.Any(x => !Paths.Equals(x.OutputFolder, first.OutputFolder)))
                        throw new ArgumentException("One HTML gallery requires a common output folder; choose -outputfolder for inputs from different folders.");
                    // The first snapshot supplies the shared settings, frames are limited to the
                    // first, and every source is passed with its own effects.
                    outcome = await runner.ConvertAsync(first.Source, first.ToEncoding() with { Frames = FrameMode.First }, first.ToEffects(),
                        first.ToOutput() with { DeleteOriginal = false }, token, Operation.Convert,
                        items: [.. batch.Conversions.Select(x => x.Source)], itemEffects: [.. batch.Conversions.Select(x => x.ToEffects())]
                    ).ConfigureAwait(false);
                    outcome = outcome with { Warning = string.Join(" ", new[] { outcome.Warning, "HTML gallery batch retains every source file." }.Where(x => x.Length > 0)) };
                    // The same outcome is recorded once per source, so the number of outcomes
                    // matches the number of conversions.
                    outcomes.AddRange(batch.Conversions.Select(_ => outcome));
                    if (outcome.Canceled) return Result(130);
                    // A skipped conversion counts as a success and does not stop the run.
                    if (!(outcome.Success || outcome.Skipped)) return Result(1);
                    continue;
                }
                foreach (var snapshot in batch.Conversions)
                {
                    if (token.IsCancellationRequested) return Result(130);
                    // Runs sequentially and stops at the first failure with code 1, so later
                    // conversions in this and following batches do not run.
                    outcome = await runner.ConvertAsync(snapshot.Source, snapshot.ToEncoding(), snapshot.ToEffects(), snapshot.ToOutput(), token).ConfigureAwait(false);
                    outcomes.Add(outcome);
                    if (outcome.Canceled) return Result(130);
                    if (!outcome.Success && !outcome.Skipped) return Result(1);
                }
            }
            return Result(0);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // IO, access and argument errors become one failed outcome carrying the message; other
            // exception types propagate to the caller.
            outcomes.Add(new(false, false, false, [], ex.Message, ""));
            return Result(1);
        }
    }
    /// <summary>
    /// Mutable per-input state during parsing; new items start selected.
    /// </summary>
    private sealed class Item
    {
        public Item(string source, EffectSettings? effects = null)
        { Source = source; Selected = true; Effects = effects ?? PixillionCliProperties.DefaultEffects; }
        public string Source { get; }
        public bool Selected { get; set; }
        public EffectSettings Effects { get; set; }
    }
}
