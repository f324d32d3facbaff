namespace AllaVia.Store;

public sealed record GageNumberOffer(string SequenceRevisionId, string Number);
/// <summary>
/// Pairs a request with the sequence revision expected when ShownId was displayed.
/// </summary>
public sealed record GageNumberClaim(Guid RequestId, string ExpectedSequenceRevisionId, string ShownId);
