/*
 * Holds static lookup tables and three helpers that work inside the caller's Npgsql connection and
 * transaction while product tax rules are written. PreserveOmittedRuleValuesAsync locks the
 * current active rule row and copies its stored values into keys the caller left empty, unless a
 * determining code changed. VerifyProductLinksAsync rereads the product's three tax-link columns
 * afterwards, and QueueTaxAuditAsync records the result as a JSON event in an outbox table.
 * Because all three share the caller's transaction, the row lock, the readback and the outbox row
 * commit or roll back together with the rule writes.
 */
using MivaNia.Api.Models;
using System.Text.Json;

namespace MivaNia.Api.Services;

public sealed partial class ProductTaxNormalizationService : IProductTaxNormalizationService
{
    /// <summary>
    /// Matched with an ordinal comparer, so lookups are case-sensitive and a lower-case code is not
    /// found.
    /// </summary>
    private static readonly HashSet<string> CbenefStates = new(StringComparer.Ordinal)
    { "AC","AL","AP","AM","BA","CE","DF","ES","GO","MA","MT","MS","MG","PA","PB","PR","PE","PI","RJ","RN","RS","RO","RR","SC","SP","SE","TO" };
    /// <summary>
    /// An AsyncLocal value is seen only by the async flow that set it and the tasks it starts, so
    /// concurrent flows sharing this static field do not see each other's value.
    /// </summary>
    private static readonly AsyncLocal<string?> RegistrationAuditUser = new();
    private static readonly string[] RequiredIbsCbsNfeTypes = { "C", "E", "V", "S", "T", "A", "D", "L" };
    private static readonly string[] RequiredIbsCbsDocumentTypes = { "CF", "SE", "CT", "CO" };

    /// <summary>
    /// Describes one table's id column, code column, multiplier and the candidate sequence names to
    /// check.
    /// </summary>
    private sealed record SequenceAuditRule(string IdColumn, string CodeColumn, int Multiplier, IReadOnlyList<string> SequenceTableCandidates);

    /// <summary>
    /// Keyed by table name, ignoring case. Every entry uses multiplier 100000 except
    /// fis_codigo_beneficio, which uses 0. The three cal_ibs_cbs entries also list their id column
    /// name as a second sequence candidate.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, SequenceAuditRule> SequenceAuditRules =
        new Dictionary<string, SequenceAuditRule>(StringComparer.OrdinalIgnoreCase)
        { ["est_produto"] = new("id_produto", "cod_produto", 100000, new[] { "est_produto" }),
          ["est_produto_foto"] = new("id_foto", "cod_foto", 100000, new[] { "est_produto_foto" }),
          ["est_grupo"] = new("id_grupo", "cod_grupo", 100000, new[] { "est_grupo" }),
          ["est_subgrupo"] = new("id_subgrupo", "cod_subgrupo", 100000, new[] { "est_subgrupo" }),
          ["est_marca"] = new("id_marca", "cod_marca", 100000, new[] { "est_marca" }),
          ["cad_unidade"] = new("id_unidade", "cod_unidade", 100000, new[] { "cad_unidade" }),
          ["est_produto_preco"] = new("id_pr_preco", "cod_pr_preco", 100000, new[] { "est_produto_preco" }),
          ["est_estoque"] = new("id_estoque", "cod_estoque", 100000, new[] { "est_estoque" }),
          ["cal_icms"] = new("id_calc_icms", "cod_calc_icms", 100000, new[] { "cal_icms" }),
          ["cal_icms_uf"] = new("id_calc_uf", "cod_calc_uf", 100000, new[] { "cal_icms_uf" }),
          ["calc_icms_ecf"] = new("id_calc_ecf", "cod_calc_ecf", 100000, new[] { "calc_icms_ecf" }),
          ["fis_figura"] = new("id_figura", "cod_figura", 100000, new[] { "fis_figura" }),
          ["fis_codigo_beneficio"] = new("id_beneficio", "cod_beneficio", 0, new[] { "fis_codigo_beneficio" }),
          ["cal_ibs_cbs"] = new("id_calc_ibs_cbs", "cod_calc_ibs_cbs", 100000, new[] { "cal_ibs_cbs", "id_calc_ibs_cbs" }),
          ["cal_ibs_cbs_nfe"] = new("id_ibs_cbs_nfe", "cod_ibs_cbs_nfe", 100000, new[] { "cal_ibs_cbs_nfe", "id_ibs_cbs_nfe" }),
          ["cal_ibs_cbs_nfce"] = new("id_ibs_cbs_nfce", "cod_ibs_cbs_nfce", 100000, new[] { "cal_ibs_cbs_nfce", "id_ibs_cbs_nfce" }) };

    /// <summary>
    /// Bundles what a write transaction produced: the product, the branch used for the product
    /// record and the list of changes.
    /// </summary>
    private sealed record TransactionOutcome(ProductTaxProduct Product, int CadastroBranch, List<ProductTaxNormalizationChangeDto> Changes);
    /// <summary>
    /// Mutates values in place, and only for keys already present. It never adds keys and never
    /// overwrites a non-empty value.
    /// </summary>
    private static async Task PreserveOmittedRuleValuesAsync(Npgsql.NpgsqlConnection connection, Npgsql.NpgsqlTransaction transaction, string table, string idColumn, long? id, int branch, Dictionary<string, object?> values, CancellationToken token, bool scenario = false, bool document = false)
    {
        // Without an id there is no stored row to read, so values stays as given.
        if (!id.HasValue) return;
        // The scenario filter wins when both flags are set; the document filter applies only when
        // scenario is false.
        var scenarioPredicate = scenario ? " and upper(coalesce(uf_origem,'')) = @origin and upper(coalesce(uf_destino,'')) = @destination and upper(coalesce(tipo,'')) = @type" : document ? " and upper(coalesce(uf_origem,'')) = @origin and upper(coalesce(tipo_documento,'')) = @document" : "";
        // Reading id_sub_tipo through to_jsonb keeps the query valid on tables without that
        // column: the missing key yields null, which coalesces to 0.
        if (scenario) scenarioPredicate += " and coalesce((to_jsonb(t)->>'id_sub_tipo')::integer,0)=@subtype";
        if (scenario && values.ContainsKey("cfop")) scenarioPredicate += " and coalesce(to_jsonb(t)->>'cfop','')=@cfop";
        // The row must match id, branch, the active sit predicate and a null data_ex. "for update"
        // locks it until the caller's transaction ends, so it cannot change between this read and
        // the caller's write.
        await using var command = new Npgsql.NpgsqlCommand($"select to_jsonb(t)::text from {table} t where {idColumn}=@id and cod_filial=@branch{scenarioPredicate} and {ActiveSitPredicate("t")} and to_jsonb(t)->>'data_ex' is null order by {idColumn} limit 1 for update;", connection, transaction);
        command.Parameters.AddWithValue("id", id.Value); command.Parameters.AddWithValue("branch", branch);
        // The column side is upper-cased, but parameters are passed as given, so only upper-case
        // values can match. A missing id_sub_tipo key binds 0.
        if (scenario) { command.Parameters.AddWithValue("origin", values.GetValueOrDefault("uf_origem")?.ToString() ?? ""); command.Parameters.AddWithValue("destination", values.GetValueOrDefault("uf_destino")?.ToString() ?? ""); command.Parameters.AddWithValue("type", values.GetValueOrDefault("tipo")?.ToString() ?? ""); command.Parameters.AddWithValue("subtype", Convert.ToInt32(values.GetValueOrDefault("id_sub_tipo") ?? 0)); if(values.ContainsKey("cfop")) command.Parameters.AddWithValue("cfop", values.GetValueOrDefault("cfop")?.ToString() ?? ""); }
        if (document) { command.Parameters.AddWithValue("origin", values.GetValueOrDefault("uf_origem")?.ToString() ?? ""); command.Parameters.AddWithValue("document", values.GetValueOrDefault("tipo_documento")?.ToString() ?? ""); }
        // No matching row, or a null result, leaves values unchanged.
        if (await command.ExecuteScalarAsync(token) is not string json) return;
        using var doc = JsonDocument.Parse(json);
        // A key counts only if the requested value is non-empty, the stored row has the key, and
        // the canonical forms differ. Two values that parse as the same decimal never count, so a
        // request of "1.50" against a stored 1.5 is not a change.
        bool IsMeaningful(string key) => values.TryGetValue(key, out var requested) && !IsEmptyValue(requested) && doc.RootElement.TryGetProperty(key, out var old) && !string.Equals(CanonicalTaxValue(requested),old.ValueKind==JsonValueKind.Number?CanonicalTaxValue(old.GetDecimal()):CanonicalTaxValue(old.ToString()),StringComparison.OrdinalIgnoreCase) && (!decimal.TryParse(requested?.ToString(),out var n) || !decimal.TryParse(old.ToString(),out var o) || n!=o);
        // Only the cal_ibs_cbs tables and cal_icms_uf check determinants; every other table is
        // never treated as dirty here.
        bool dirty = table.StartsWith("cal_ibs_cbs",StringComparison.Ordinal) ? IsMeaningful("cst_ibs_cbs") || IsMeaningful("classtrib") : table=="cal_icms_uf" && (IsMeaningful("cst") || IsMeaningful("csosn"));
        // A changed determinant means the old detail values may no longer fit, so no empty field
        // is backfilled.
        if (dirty) return;
        var dependent = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Bind(string determinant,string[] fields){ if(IsMeaningful(determinant)) foreach(var f in fields) dependent.Add(f); }
        // For example, if cst_venda changes from one code to another, aliq_pis, aliq_cofins and
        // nat_rec stay empty instead of taking the old row's values.
        if(table=="fis_figura"){ Bind("cst_venda",new[]{"aliq_pis","aliq_cofins","nat_rec"}); Bind("cst_compra_j",new[]{"aliq_cred_j_pis","aliq_cred_j_cofins","tp_cred_pj"}); Bind("cst_compra_f",new[]{"aliq_cred_f_pis","aliq_cred_f_cofins","tp_cred_pf"}); Bind("cst_venda_suframa",new[]{"nat_rec_suf"}); Bind("cst_dev_fornecedor",new[]{"nat_rec_dev","tp_cred_dev"}); Bind("cst_dev_cliente",new[]{"nat_rec_dev","tp_cred_dev"}); }
        // Keys are copied to an array first because assigning into the dictionary while
        // enumerating it would throw. Stored JSON numbers come back as decimal and everything else
        // as its string form; stored nulls are not copied.
        foreach (var key in values.Keys.ToArray()) if(!dependent.Contains(key) && IsEmptyValue(values[key]) && doc.RootElement.TryGetProperty(key,out var old) && old.ValueKind!=JsonValueKind.Null) values[key]=old.ValueKind==JsonValueKind.Number?old.GetDecimal():old.ToString();
    }

    /// <summary>
    /// Re-reads the product row inside the same transaction to confirm the links the caller expects
    /// to have written.
    /// </summary>
    private static async Task VerifyProductLinksAsync(Npgsql.NpgsqlConnection connection,Npgsql.NpgsqlTransaction transaction,ProductTaxProduct expected,ProductTaxNormalizationRequestDto request,CancellationToken token){
        await using var command=new Npgsql.NpgsqlCommand("select id_calc_icms,id_figura,id_calc_ibs_cbs from est_produto where id_produto=@id;",connection,transaction); command.Parameters.AddWithValue("id",expected.IdProduto);
        // Only sections present in the request are compared, so a null section's link may differ
        // without failing. A missing product row always throws.
        await using var reader=await command.ExecuteReaderAsync(token); if(!await reader.ReadAsync(token) || request.Icms!=null && GetNullableInt64(reader,0)!=expected.IdCalcIcms || request.PisCofins!=null && GetNullableInt64(reader,1)!=expected.IdFigura || request.IbsCbs!=null && GetNullableInt64(reader,2)!=expected.IdCalcIbsCbs) throw new FiscalIntegrationFailure("gestores","readback_mismatch","A conferência após a gravação não confirmou os vínculos tributários esperados. Esta transação foi desfeita; o retorno permanece pendente.",false);
    }

    private static async Task QueueTaxAuditAsync(
        Npgsql.NpgsqlConnection connection, Npgsql.NpgsqlTransaction transaction,
        ProductTaxNormalizationRequestDto request, ProductTaxProduct product,
        int cadastroBranch, ProductTaxSnapshot before,
        IReadOnlyList<ProductTaxNormalizationChangeDto> changes, CancellationToken token)
    {
        // With no changes, nothing is created or inserted.
        if (changes.Count == 0) return;
        // The table is created inside the caller's transaction, so a rollback also undoes the
        // creation if it happened in this call.
        await using var ensure = new Npgsql.NpgsqlCommand(
            "create table if not exists mivania_fiscal_outbox (\r\n" +
            "  event_id uuid primary key, product_id bigint not null, branch_id integer not null,\r\n" +
            "  payload jsonb not null, created_at timestamptz not null default now(), delivered_at timestamptz null);",
            connection, transaction);
        await ensure.ExecuteNonQueryAsync(token);
        await using var insert = new Npgsql.NpgsqlCommand("insert into mivania_fiscal_outbox(event_id,product_id,branch_id,payload) values(@event,@product,@branch,@payload);", connection, transaction);
        // A fresh GUID per call, so each call that has changes adds a new row and never replaces
        // an existing one.
        insert.Parameters.AddWithValue("event", Guid.NewGuid());
        insert.Parameters.AddWithValue("product", product.IdProduto);
        // branch_id stores the operational branch, while the payload's product field carries
        // cadastroBranch.
        insert.Parameters.AddWithValue("branch", request.CodFilialOperacional);
        // The parameter is typed as Jsonb explicitly because the serialized payload is a .NET
        // string.
        insert.Parameters.Add("payload", NpgsqlTypes.NpgsqlDbType.Jsonb).Value = JsonSerializer.Serialize(new
        {
            origin = GestoresWriteOrigin,
            productCode = product.CodProduto,
            operationalBranchId = request.CodFilialOperacional,
            product = cadastroBranch,
            expectedEan = request.ExpectedEan,
            before,
            links = new { icmsId = product.IdCalcIcms, pisCofinsId = product.IdFigura, ibsCbsId = product.IdCalcIbsCbs },
            changes,
            requested = new { request.Icms, request.PisCofins, request.IbsCbs },
            roundId = request.AuditRoundId
        });
        await insert.ExecuteNonQueryAsync(token);
    }

    /// <summary>
    /// Nine column names; each also appears in IbsCbsSharedBranchComparisonSkip, so the two lists
    /// must be changed together.
    /// </summary>
    private static readonly string[] IbsCbsPercentColumns =
    {
        "aliq_ibs_estadual","reducao_ibs_estadual","aliq_ibs_municipal","reducao_ibs_municipal",
        "aliq_cbs","reducao_cbs","paliqefetregibsuf","paliqefetregibsmun","paliqefetregcbs"
    };

    /// <summary>
    /// Case-insensitive. It holds cod_filial plus exactly the columns
    /// PreserveOmittedRuleValuesAsync uses to select a scenario row: uf_origem, uf_destino, tipo,
    /// id_sub_tipo and cfop.
    /// </summary>
    private static readonly HashSet<string> IcmsSharedBranchComparisonSkip = new(StringComparer.OrdinalIgnoreCase)
    {
        "cod_filial",
        "uf_origem",
        "uf_destino",
        "cfop",
        "tipo",
        "id_sub_tipo"
    };

    /// <summary>
    /// Case-insensitive. It holds the scenario key columns, tipo_documento from the document
    /// filter, and every name in IbsCbsPercentColumns.
    /// </summary>
    private static readonly HashSet<string> IbsCbsSharedBranchComparisonSkip = new(StringComparer.OrdinalIgnoreCase)
    {
        "cod_filial",
        "uf_origem",
        "uf_destino",
        "tipo",
        "id_sub_tipo",
        "tipo_documento",
        "aliq_ibs_estadual",
        "reducao_ibs_estadual",
        "aliq_ibs_municipal",
        "reducao_ibs_municipal",
        "aliq_cbs",
        "reducao_cbs",
        "paliqefetregibsuf",
        "paliqefetregibsmun",
        "paliqefetregcbs"
    };

    /// <summary>
    /// Case-insensitive. id_calc_uf and cod_calc_uf are the id and code columns that
    /// SequenceAuditRules lists for cal_icms_uf.
    /// </summary>
    private static readonly HashSet<string> IcmsDetailColumnsFilledByIntegrator = new(StringComparer.OrdinalIgnoreCase)
    {
        "id_calc_uf",
        "cod_calc_uf",
        "id_calc_icms",
        "cod_filial",
        "sit",
        "data_in",
        "hora_in",
        "use_in",
        "data_al",
        "hora_al",
        "use_al"
    };
}
