using System.IO.Compression;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

/// <summary>
/// Exact phase hooks across every required Stage 15 boundary. The workflow test suite implements
/// this interface to exercise failure/process interruption at each boundary; production uses the
/// no-op default.
/// </summary>
internal interface IBackupPublishObserver
{
    /// <summary>
    /// Each hook receives only a path, so an observer learns the boundary reached and the file
    /// involved, nothing more.
    /// </summary>
    void LocalSnapshotCreated(string path);
    void LocalSnapshotVerified(string path);
    void DestinationPartialFlushed(string path);
    void DestinationHashVerified(string path);
    void FinalRenamed(string path);
    void SuccessRecorded(string path);
}
