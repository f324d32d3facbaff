namespace AllaVia.ForeignDb;

public sealed partial class ForeignDatabaseReader
{
    /// <summary>
    /// Fingerprints the source and its sidecars. A missing source is not found while content is
    /// still required, and a change once a baseline exists.
    /// </summary>
    private static SourceSnapshot CaptureSource(string path, bool requireContent)
    {
        try { return SourceSnapshot.Capture(path); }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            if (requireContent) throw new SourceNotFoundException("The source path does not name an existing file.", exception);
            throw new SourceChangedException("The source changed while it was being read.", exception);
        }
        catch (IOException exception) when (IsSharingViolation(exception))
        {
            throw new SourceInUseException("The source is locked by another process.", exception);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new UnreadableOrEncryptedDatabaseException("The source could not be read.", exception);
        }
    }
}
