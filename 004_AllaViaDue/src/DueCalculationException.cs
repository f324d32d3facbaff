namespace AllaVia.Due;

/// <summary>
/// Signals a contract failure while deriving a gage's next due date.
/// </summary>
public sealed class DueCalculationException : Exception
{
    /// <summary>
    /// Initializes a due-calculation failure without an inner exception.
    /// </summary>
    /// <param name="code">The stable calculation failure code.</param>
    /// <param name="message">The caller-readable failure detail.</param>
    public DueCalculationException(DueCalculationErrorCode code, string message)
        : base(message)
    {
        // Code is set once and is read-only, so callers can branch on it without parsing the
        // message text.
        Code = code;
    }

    /// <summary>
    /// Initializes a due-calculation failure with an inner exception.
    /// </summary>
    /// <param name="code">The stable calculation failure code.</param>
    /// <param name="message">The caller-readable failure detail.</param>
    /// <param name="innerException">The exception that caused this calculation failure.</param>
    public DueCalculationException(DueCalculationErrorCode code, string message, Exception innerException)
        : base(message, innerException)
    {
        // Keeps the cause, such as an ArgumentOutOfRangeException from date arithmetic, as
        // InnerException while exposing the same stable Code.
        Code = code;
    }

    /// <summary>
    /// Gets the stable failure code for programmatic recovery and localization.
    /// </summary>
    public DueCalculationErrorCode Code { get; }
}
