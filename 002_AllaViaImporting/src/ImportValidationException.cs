namespace AllaVia.Importing;

/// <summary>
/// An argument error whose message is written for the shop user, so the Sidecar shows Guidance as
/// it stands instead of the generic argument text.
/// </summary>
public sealed class ImportValidationException : ArgumentException
{
    public ImportValidationException(string guidance, string? paramName = null, Exception? innerException = null)
        : base(guidance, paramName, innerException) => Guidance = guidance;

    public string Guidance { get; }
}
