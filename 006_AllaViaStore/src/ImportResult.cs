namespace AllaVia.Store;

/// <summary>
/// Outcome of an import.
/// </summary>
public sealed record ImportResult(
    string ImportBatchId,
    bool WasNoOp,
    int InsertedRows,
    string CommandId);
