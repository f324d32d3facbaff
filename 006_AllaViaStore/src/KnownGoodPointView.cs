namespace AllaVia.Store;

/// <summary>Derived validator proof, not an independently edited register row.</summary>
public sealed record KnownGoodPointView(
    string RevisionId, DateOnly PerformedOn, string WorkType, string CertificateNumber);
