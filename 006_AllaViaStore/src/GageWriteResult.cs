using System;

namespace AllaVia.Store;

/// <summary>
/// RecoveredNumberClaim is false unless a caller sets it.
/// </summary>
public sealed record GageWriteResult(
    Guid GageUuid,
    string RevisionId,
    string CommandId,
    bool Created,
    bool RecoveredNumberClaim = false);
