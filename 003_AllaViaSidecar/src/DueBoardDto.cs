/*
 * Carries the due-date board for one shop, date, bucket, counts, rows and currency.
 */
namespace AllaVia.Sidecar;

internal sealed record DueBoardDto(
    string Shop,
    string AsOf,
    string SelectedBucket,
    IReadOnlyList<BoardCountDto> Counts,
    IReadOnlyList<BoardRowDto> Rows,
    string CurrencySymbol,
    string CurrencyCode);
