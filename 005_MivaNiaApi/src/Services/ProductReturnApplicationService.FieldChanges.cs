/*
 * Builds a case-insensitive index of the fiscal fields an API returned for one product, rejects
 * any field that arrives with conflicting values, and reports returned fields that were never
 * read. FieldBag.From flattens each ReturnRecord into keys and gathers its module names. Read
 * fetches values by alternative names and records them as consumed, so Unsupported only gives a
 * complete answer after every Read call. BuildResult holds the final NCM, CEST and flag values
 * plus whether the item may be applied.
 */
using System.Data;
using System.Globalization;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using MivaNia.Api.Models;
using Npgsql;

namespace MivaNia.Api.Services;

/// <summary>Aplica normalização fiscal de produtos retornada por API no banco MIX.</summary>
public sealed partial class ProductReturnApplicationService : IProductReturnApplicationService
{
    private sealed partial record ProductRow;

    private sealed record ProductFieldChange(
        string FieldName,
        string OldValue,
        string NewValue);

    // Resultado imutável da montagem do item: consolida os campos finais do produto
    // e a decisão de aplicação sem usar tuplas nomeadas no fluxo principal.
    private sealed record BuildResult(
        ProductTaxNormalizationRequestDto Request,
        string? Ncm,
        string? Cest,
        string? Lc224Flag,
        bool CanApply,
        string Message
    )
    {
        /// <summary>
        /// Marks the item as applicable with an empty message; the NCM is non-null on this path.
        /// </summary>
        public static BuildResult Ready(
            ProductTaxNormalizationRequestDto request,
            string ncm,
            string? cest,
            string? lc224Flag
        ) => new(request, ncm, cest, lc224Flag, true, string.Empty);

        /// <summary>
        /// Clears NCM and CEST to null but sets the flag to an empty string, with CanApply false.
        /// </summary>
        public static BuildResult Blocked(
            ProductTaxNormalizationRequestDto request,
            string message
        ) => new(request, null, null, string.Empty, false, message);
    }

    // Índice dos campos retornados por grupo. Somente os campos que a API
    // realmente retornou participam da decisão de gravação/bloqueio.
    private sealed class FieldBag
    {
        private readonly Dictionary<string, string> _values;
        private readonly HashSet<string> _modules;

        private FieldBag(Dictionary<string, string> values, HashSet<string> modules)
        {
            _values = values;
            _modules = modules;
        }

        /// <summary>
        /// Each record adds its bare field name and a "Module.Field" key. Scalar properties of its
        /// RawItem JSON object are added too. For example, module "ICMS", field "CST" and value
        /// "00" yield "CST" and "ICMS.CST", and {"ICMS00":{"CST":"00"}} adds "ICMS00.CST". A
        /// RawItem that is not valid JSON makes Parse throw.
        /// </summary>
        public static FieldBag From(IReadOnlyList<ReturnRecord> records)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var modules = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var record in records)
            {
                modules.Add(record.Module);
                Add(values, record.FieldName, record.ReturnedValue);
                Add(values, $"{record.Module}.{record.FieldName}", record.ReturnedValue);
                // A blank RawItem skips only the JSON step; the record's own field and module are
                // already indexed.
                if (string.IsNullOrWhiteSpace(record.RawItem)) continue;
                using var doc = JsonDocument.Parse(record.RawItem);
                if (doc.RootElement.ValueKind != JsonValueKind.Object) continue;
                foreach (var p in doc.RootElement.EnumerateObject())
                {
                    // Only one level of nesting is flattened; nested objects and arrays inside it
                    // are dropped.
                    if (p.Value.ValueKind == JsonValueKind.Object)
                    {
                        foreach (var nested in p.Value.EnumerateObject())
                            if (nested.Value.ValueKind is not JsonValueKind.Undefined and not JsonValueKind.Object and not JsonValueKind.Array and not JsonValueKind.Null)
                                Add(values, $"{p.Name}.{nested.Name}", nested.Value.ToString());
                    }
                    else if (p.Value.ValueKind is not JsonValueKind.Undefined and not JsonValueKind.Array and not JsonValueKind.Null)
                        Add(values, p.Name, p.Value.ToString());
                }
            }
            return new(values, modules);
        }

        /// <summary>
        /// Returns the trimmed value of the first name, in argument order, that has a non-blank
        /// value, or null if none has. With "18,00" under "aliq" and "18" under "ICMS.aliq",
        /// Read("aliq","ICMS.aliq") returns "18,00". Non-equivalent values throw instead.
        /// </summary>
        public string? Read(params string[] names)
        {
            string? first = null;
            foreach (var name in names)
                if (_values.TryGetValue(name, out var value) && !string.IsNullOrWhiteSpace(value))
                {
                    // The name counts as consumed even when the next check throws.
                    _consumed.Add(name);
                    if (first is not null && !Equivalent(first, value.Trim()))
                        throw FiscalIntegrationMessages.Incomplete($"valores consistentes para {string.Join("/", names)}");
                    first ??= value.Trim();
                }
            return first;
        }

        /// <summary>
        /// Values match if they are equal ignoring case, or if both parse as the same decimal after
        /// commas become dots. For example, "18,5" and "18.50" match.
        /// </summary>
        private static bool Equivalent(string first, string second)
        {
            if (first.Equals(second, StringComparison.OrdinalIgnoreCase)) return true;
            return decimal.TryParse(first.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var left)
                && decimal.TryParse(second.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var right)
                && left == right;
        }

        /// <summary>
        /// Unlike Read, HasAny leaves the consumed set unchanged.
        /// </summary>
        public bool HasAny(params string[] names) => names.Any(name => _values.TryGetValue(name, out var value) && !string.IsNullOrWhiteSpace(value));
        public bool HasModule(string module) => _modules.Contains(module);

        /// <summary>
        /// Filled by Read and checked only by Unsupported.
        /// </summary>
        private readonly HashSet<string> _consumed = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Records are matched against consumed names by their bare FieldName. A value read only
        /// through its "Module.Field" key is therefore still listed. Descriptive fields and
        /// legal-basis fields are never listed.
        /// </summary>
        public string[] Unsupported(IReadOnlyList<ReturnRecord> records) => records
            .Where(r => !string.IsNullOrWhiteSpace(r.ReturnedValue) && !_consumed.Contains(r.FieldName)
                && r.FieldName is not ("desc_cst" or "desc_cclass_trib" or "tipo" or "id_sub_tipo")
                && !r.FieldName.Contains("fundamento_legal", StringComparison.OrdinalIgnoreCase))
            .Select(r => r.FieldName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        private static void Add(Dictionary<string, string> values, string key, string value)
        {
            // Blank keys or values are silently ignored rather than indexed as empty.
            if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(value)) return;
            // Alguns retornos de API podem conter o mesmo campo em blocos aninhados
            // (ex.: ICMS00 e ICMS20.CST). Valores idênticos são redundância da API;
            // valores conflitantes continuam bloqueando a gravação.
            if (values.TryGetValue(key.Trim(), out var existing) && !Equivalent(existing, value.Trim()))
                throw FiscalIntegrationMessages.Incomplete("campos fiscais consistentes (foram recebidos valores conflitantes)");
            // For an equivalent duplicate, TryAdd keeps the value seen first.
            values.TryAdd(key.Trim(), value.Trim());
        }
    }

}
