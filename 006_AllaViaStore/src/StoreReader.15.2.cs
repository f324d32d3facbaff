using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Encodings.Web;
using Microsoft.Data.Sqlite;
using System.Security.Cryptography.X509Certificates;

namespace AllaVia.Store;

public static partial class StoreReader
{
    /// <summary>
    /// Positional record, so two contexts are equal only when all three members match.
    /// </summary>
    internal sealed record VerificationReleaseContext(VerificationReleaseReview Review, CalibrationRevision Calibration, GageRevision Gage);
}
