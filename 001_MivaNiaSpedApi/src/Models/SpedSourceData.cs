/*
 * Pairs header values with rows per record code. RowsFor turns a code that has no rows into an
 * empty list, so callers need no null check.
 */
namespace MivaNia.Sped.Api.Models;

// Source values for a consolidation: header fields (per "field" or "RECORD.field") and rows per record code.
public sealed record SpedSourceData(
    IReadOnlyDictionary<string, string> HeaderFields,
    IReadOnlyDictionary<string, IReadOnlyList<IReadOnlyDictionary<string, string>>> Rows)
{
    /// <summary>
    /// Both of Empty's dictionaries ignore case in their keys.
    /// </summary>
    public static SpedSourceData Empty { get; } = FromHeaderFields(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Only the rows dictionary is created here. The header dictionary is kept as passed, with
    /// whatever comparer it already has.
    /// </summary>
    public static SpedSourceData FromHeaderFields(IReadOnlyDictionary<string, string> headerFields) =>
        new(headerFields, new Dictionary<string, IReadOnlyList<IReadOnlyDictionary<string, string>>>(StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// The lookup uses Rows' own comparer, so it ignores case only when Rows was built that way.
    /// </summary>
    public IReadOnlyList<IReadOnlyDictionary<string, string>> RowsFor(string recordCode) =>
        Rows.TryGetValue(recordCode, out var rows) ? rows : Array.Empty<IReadOnlyDictionary<string, string>>();
}
