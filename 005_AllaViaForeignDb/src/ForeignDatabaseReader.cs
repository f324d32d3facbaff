using System.Collections.ObjectModel;
using System.Runtime.ExceptionServices;

namespace AllaVia.ForeignDb;

/// <summary>
/// Reads a foreign source from a private staged copy; the stage is deleted even when the copy
/// or read fails. The source is rechecked after copying and after reading, and a change forces
/// the whole read to be discarded.
/// </summary>
public sealed partial class ForeignDatabaseReader
{
    private readonly string stagingRoot;
    private readonly IForeignDatabaseReadObserver observer;

    public ForeignDatabaseReader()
        : this(Path.Combine(Path.GetTempPath(), "AllaVia.ForeignDb"), NullForeignDatabaseReadObserver.Instance)
    {
    }

    internal ForeignDatabaseReader(string stagingRoot, IForeignDatabaseReadObserver observer)
    {
        this.stagingRoot = Path.GetFullPath(stagingRoot);
        this.observer = observer;
    }

    public ForeignDatabaseRecords Read(string sourcePath) => WithStagedSource(
        sourcePath,
        path => StagedSqliteDatabase.Read(path, observer));

    public ForeignDatabaseInspection Inspect(string sourcePath) => WithStagedSource(
        sourcePath,
        path => SqliteInspection.Read(path, observer, 200_000L, 268_435_456L));

    /// <summary>
    /// Reads table definitions without reading their rows.
    /// </summary>
    public ForeignDatabaseInspection InspectSchema(string sourcePath) => WithStagedSource(
        sourcePath,
        path => SqliteInspection.Read(path, observer, 200_000L, 268_435_456L, metadataOnly: true));

    /// <summary>
    /// Reads the selected tables from one staged copy and keeps their rows.
    /// </summary>
    public ForeignTransferSnapshot ReadSelectedTables(string sourcePath, IReadOnlyList<string> tableNames)
    {
        // Rejects an empty selection, blank names, and names repeated under ordinal comparison, so
        // each selected table gets exactly one row list.
        if (tableNames.Count == 0
            || tableNames.Any(string.IsNullOrWhiteSpace)
            || tableNames.Distinct(StringComparer.Ordinal).Count() != tableNames.Count)
            throw new ArgumentException("Select distinct nonblank table names.", nameof(tableNames));

        var path = ValidateSourcePath(sourcePath);
        // This baseline is taken before staging, so the check after reading covers the whole call,
        // not only the staged copy.
        var baseline = CaptureSource(path, requireContent: true);
        var wanted = tableNames.ToDictionary(
            name => name,
            _ => new List<ForeignTransferRow>(),
            StringComparer.Ordinal);
        // Rows are collected by the row callback while the staged copy is read, keyed by table
        // name.
        var inspection = WithStagedSource(
            path,
            staged => SqliteInspection.Read(
                staged,
                observer,
                200_000L,
                268_435_456L,
                selectedTables: wanted.Keys.ToHashSet(StringComparer.Ordinal),
                onRow: (table, cells) => wanted[table.Name].Add(new ForeignTransferRow(cells))));

        foreach (var name in tableNames)
        {
            // SingleOrDefault throws if the inspection reports two tables with the same name.
            var table = inspection.Tables.SingleOrDefault(t => t.Name == name);
            if (table is null || table.SkippedReason is not null)
                throw new SchemaNotRecognisedException(
                    "A selected transfer table is missing or cannot be read safely.");
        }
        // Any change since the first baseline discards the rows already collected.
        ThrowIfChanged(baseline, CaptureSource(path, requireContent: false));
        return new ForeignTransferSnapshot(
            inspection,
            wanted.ToDictionary(pair => pair.Key, pair => pair.Value.AsReadOnly() as IReadOnlyList<ForeignTransferRow>, StringComparer.Ordinal),
            Proof(baseline));
    }

    public ForeignDatabasePairInspection CompareCopies(string leftPath, string rightPath)
    {
        var left = ValidateSourcePath(leftPath);
        var right = ValidateSourcePath(rightPath);
        // Both baselines are taken before either copy is read, so the final checks cover the time
        // spent reading the other copy.
        var leftBaseline = CaptureSource(left, requireContent: true);
        var rightBaseline = CaptureSource(right, requireContent: true);
        var leftInspection = Inspect(left);
        var rightInspection = Inspect(right);
        var comparison = ForeignDatabaseComparison.Compare(leftInspection, rightInspection);
        ThrowIfChanged(leftBaseline, CaptureSource(left, requireContent: false));
        ThrowIfChanged(rightBaseline, CaptureSource(right, requireContent: false));
        return new ForeignDatabasePairInspection(leftInspection, rightInspection, comparison, Proof(leftBaseline), Proof(rightBaseline));
    }

    /// <summary>
    /// The empty key is reported as "main"; every other key is kept as it is.
    /// </summary>
    private static IReadOnlyDictionary<string, ForeignSourceFingerprint> Proof(SourceSnapshot snapshot) =>
        new ReadOnlyDictionary<string, ForeignSourceFingerprint>(snapshot.Files.ToDictionary(
            pair => pair.Key.Length == 0 ? "main" : pair.Key,
            pair => new ForeignSourceFingerprint(pair.Value.Length, pair.Value.Sha256)));

    /// <summary>
    /// Throws when the source's files, sizes or hashes differ from the expected fingerprints.
    /// </summary>
    public static void VerifySourceUnchanged(string sourcePath, IReadOnlyDictionary<string, ForeignSourceFingerprint> expected)
    {
        var current = Proof(CaptureSource(ValidateSourcePath(sourcePath), requireContent: false));
        // Equal counts plus a match for every expected key also rule out any extra file in the
        // current state.
        if (expected.Count != current.Count || expected.Any(pair =>
            !current.TryGetValue(pair.Key, out var actual) || pair.Value != actual))
        {
            throw new SourceChangedException("The source changed after it was read. No trial was published.");
        }
    }

    /// <summary>
    /// Order matters: baseline, copy, recheck, read, recheck. A source change is reported ahead of
    /// a read failure, because the failure is held until the final check has passed.
    /// </summary>
    private T WithStagedSource<T>(string sourcePath, Func<StagedDatabasePath, T> read) where T : class
    {
        var path = ValidateSourcePath(sourcePath);
        var baseline = CaptureSource(path, requireContent: true);
        StagingArea? stage = null;
        try
        {
            stage = CreateStage();
            CopyToStage(stage, path, baseline);
            observer.AfterStagedCopy(path);
            var afterCopy = CaptureSource(path, requireContent: false);
            ThrowIfChanged(baseline, afterCopy);

            T? result = null;
            ForeignDatabaseException? readFailure = null;
            // Only ForeignDatabaseException is deferred; any other exception skips the final check
            // but still removes the stage.
            try { result = read(stage.DatabasePath); }
            catch (ForeignDatabaseException exception) { readFailure = exception; }

            observer.BeforeFinalSourceCheck(path);
            var afterRead = CaptureSource(path, requireContent: false);
            ThrowIfChanged(baseline, afterRead);
            if (readFailure is not null)
                ExceptionDispatchInfo.Capture(readFailure).Throw();
            return result!;
        }
        finally
        {
            // The stage is null when CreateStage failed, so there is nothing to delete.
            stage?.Dispose();
        }
    }

    private StagingArea CreateStage()
    {
        try
        {
            var stage = StagingArea.Create(stagingRoot);
            observer.StageCreated(stage.DirectoryPath);
            return stage;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new UnreadableOrEncryptedDatabaseException("A private staging directory could not be created.", exception);
        }
    }

    private static void CopyToStage(StagingArea stage, string sourcePath, SourceSnapshot baseline)
    {
        // Catch order matters: the sharing-violation filter must come before the general
        // IOException catch, or locked sources would be reported as unreadable.
        try { stage.CopyFrom(sourcePath, baseline); }
        catch (SourceChangedException) { throw; }
        catch (FileNotFoundException exception)
        {
            // A file or directory that vanished after the baseline counts as a source change, not
            // a missing source.
            throw new SourceChangedException("The source changed while it was being copied.", exception);
        }
        catch (DirectoryNotFoundException exception)
        {
            throw new SourceChangedException("The source changed while it was being copied.", exception);
        }
        catch (IOException exception) when (IsSharingViolation(exception))
        {
            throw new SourceInUseException("The source is locked by another process.", exception);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new UnreadableOrEncryptedDatabaseException("The source could not be copied.", exception);
        }
    }

    private static string ValidateSourcePath(string sourcePath)
    {
        if (string.IsNullOrWhiteSpace(sourcePath)) throw new SourceNotFoundException("The source path is empty.");
        string path;
        try { path = Path.GetFullPath(sourcePath); }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            throw new SourceNotFoundException("The source path is invalid.", exception);
        }
        FileAttributes attributes;
        try { attributes = File.GetAttributes(path); }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            throw new SourceNotFoundException("The source path does not name an existing file.", exception);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new UnreadableOrEncryptedDatabaseException("The source path cannot be inspected.", exception);
        }
        // A path that names a directory is reported as not found rather than as unreadable.
        if ((attributes & FileAttributes.Directory) != 0)
            throw new SourceNotFoundException("The source path does not name a file.");
        return path;
    }

    private static void ThrowIfChanged(SourceSnapshot baseline, SourceSnapshot later)
    {
        if (!baseline.HasSameSourceState(later))
            throw new SourceChangedException("The source bytes, sidecars, or directory listing changed during the read.");
    }

    private static bool IsSharingViolation(IOException exception)
    {
        const int ERROR_SHARING_VIOLATION = 32;
        const int ERROR_LOCK_VIOLATION = 33;
        // The low 16 bits of HResult carry the Win32 error code, so 32 and 33 mean a sharing or
        // lock violation.
        var win32 = exception.HResult & 0xFFFF;
        return win32 == ERROR_SHARING_VIOLATION || win32 == ERROR_LOCK_VIOLATION;
    }
}

internal sealed class NullForeignDatabaseReadObserver : IForeignDatabaseReadObserver
{
    /// <summary>
    /// Shared no-op observer used when the caller supplies none.
    /// </summary>
    internal static readonly NullForeignDatabaseReadObserver Instance = new();
    private NullForeignDatabaseReadObserver() { }
    public void StageCreated(string stageDirectory) { }
    public void AfterStagedCopy(string sourcePath) { }
    public void SqliteOpening(string sqliteUri) { }
    public void BeforeFinalSourceCheck(string sourcePath) { }
}
