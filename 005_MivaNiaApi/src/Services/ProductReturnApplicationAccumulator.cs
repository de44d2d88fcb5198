/*
 * Merges several return-application results into one, combining items that share a branch and
 * product code. Add can be called repeatedly, and its merges follow a fixed status precedence.
 * ToResult produces a sorted snapshot whose counts are computed from the merged items at the
 * moment it is called.
 */
using MivaNia.Api.Models;

namespace MivaNia.Api.Services;

internal sealed class ProductReturnApplicationAccumulator
{
    /// <summary>
    /// Keys compare case-insensitively, so "A"/"x" and "a"/"X" merge into one item.
    /// </summary>
    private readonly Dictionary<string, ProductReturnApplicationItemDto> _items =
        new Dictionary<string, ProductReturnApplicationItemDto>(StringComparer.OrdinalIgnoreCase);

    private readonly HashSet<string> _summaryLines = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    public int ProductsRead => _items.Count;
    public int ProductsApplied => _items.Values.Count(item => item.Status == "applied");
    public int ProductsSkipped => _items.Values.Count(item => item.Status == "skipped");
    public int ProductsFailed => _items.Values.Count(item => item.Status == "failed");
    /// <summary>
    /// Counts only applied items that recorded at least one applied field.
    /// </summary>
    public int ProductsChanged => _items.Values.Count(item => item.Status == "applied" && item.AppliedFields.Count > 0);

    public void Add(ProductReturnApplicationResultDto result)
    {
        foreach (string line in result.SummaryLines.Where(line => !string.IsNullOrWhiteSpace(line)))
            _summaryLines.Add(line);

        foreach (ProductReturnApplicationItemDto incoming in result.Items)
        {
            // The unit separator keeps branch "1" with product "23" distinct from branch "12" with
            // product "3".
            string key = incoming.BranchId + "\u001F" + incoming.ProductCode;
            if (!_items.TryGetValue(key, out ProductReturnApplicationItemDto? current))
            {
                _items[key] = incoming;
                continue;
            }

            // failed beats applied, and applied beats skipped. Any other pair, including unknown
            // statuses, merges to "skipped". For example, skipped plus applied gives applied.
            string status = MergeStatus(current.Status, incoming.Status);
            // Blank messages are dropped and duplicates are removed ignoring case. The current
            // message comes first, and the rest are joined with single spaces.
            string[] messages = new[] { current.Message, incoming.Message }
                .Where(message => !string.IsNullOrWhiteSpace(message))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            _items[key] = new ProductReturnApplicationItemDto(
                current.BranchId,
                current.ProductCode,
                status,
                string.Join(" ", messages),
                current.AppliedFields.Concat(incoming.AppliedFields).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
                current.Modules.Concat(incoming.Modules).Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
        }
    }

    public ProductReturnApplicationResultDto ToResult()
    {
        // Items are sorted by branch, then product, ignoring case. The timestamp is the time
        // ToResult runs, not the time of any Add.
        ProductReturnApplicationItemDto[] items = _items.Values
            .OrderBy(item => item.BranchId, StringComparer.OrdinalIgnoreCase)
            .ThenBy(item => item.ProductCode, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        return new ProductReturnApplicationResultDto(
            DateTimeOffset.UtcNow,
            ProductsRead,
            ProductsApplied,
            ProductsSkipped,
            ProductsFailed,
            ProductsChanged,
            _summaryLines.OrderBy(line => line, StringComparer.OrdinalIgnoreCase).ToArray(),
            items);
    }

    private static string MergeStatus(string current, string incoming)
    {
        if (current == "failed" || incoming == "failed")
            return "failed";
        if (current == "applied" || incoming == "applied")
            return "applied";
        return "skipped";
    }
}
