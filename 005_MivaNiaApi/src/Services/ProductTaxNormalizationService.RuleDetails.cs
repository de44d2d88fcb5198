/*
 * Writes tax rule detail rows for the IBS/CBS NF-e and NFC-e tables and for the ICMS tables,
 * always inside a transaction the caller supplies. Updates find an active row by its natural key
 * and set the non-empty columns that exist in the table schema, plus alteration audit columns.
 * Inserts take a sequence number per table and branch, compose an id from branch and number, and
 * stamp creation audit values with sit 'A'. ICMS resolution either reuses an equivalent rule whose
 * ECF details already match, or builds a new header with its UF and ECF details and then clones
 * the old rule's remaining details. Completing an existing ICMS rule repairs operation types,
 * syncs rows whose key already exists and inserts missing ones, while the shared
 * _refreshedIcmsDescriptions dictionary limits description rewrites across calls.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Text.Json;
using Dapper;
using MivaNia.Api.Models;
using Npgsql;
using NpgsqlTypes;

namespace MivaNia.Api.Services;

public sealed partial class ProductTaxNormalizationService : IProductTaxNormalizationService
{
    /// <summary>
    /// Sets columns on the active cal_ibs_cbs_nfe rows of one calc rule and branch whose tipo,
    /// uf_origem, uf_destino and id_sub_tipo match detailValues, and returns the affected row
    /// count; it returns 0 without querying when there is nothing to assign.
    /// </summary>
    private static async Task<int> UpdateIbsCbsNfeDetailByKeyAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        TableSchema detailSchema,
        long calcId,
        int cadastroBranch,
        Dictionary<string, object?> detailValues,
        CancellationToken cancellationToken)
    {
        // Key, identity and creation-audit columns are never assigned, so the row keeps the key it
        // was matched by and its original creation stamp; the comparer also skips keys such as
        // "TIPO", and no assigned column can reuse a parameter name added below for the WHERE
        // clause.
        var skipUpdateColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "id_ibs_cbs_nfe",
            "cod_ibs_cbs_nfe",
            "id_calc_ibs_cbs",
            "cod_filial",
            "tipo",
            "uf_origem",
            "uf_destino",
            "id_sub_tipo",
            "sit",
            "data_in",
            "hora_in",
            "use_in"
        };
        var assignments = IbsCbsUpdateAssignments(detailSchema, detailValues, skipUpdateColumns);
        // Alteration audit columns count as assignments when the schema has them, so 0 here means
        // no usable value and no audit column; with audit columns only, the update still runs and
        // stamps just those.
        if (assignments.Count == 0)
        {
            return 0;
        }

        // Column names are interpolated as identifiers but only after the schema check, and values
        // travel as parameters; sit is read through to_jsonb, which yields null when the table has
        // no sit column, so a missing or blank sit counts as 'A', and a null id_sub_tipo on either
        // side compares as 0.
        var sql = $"""
update cal_ibs_cbs_nfe
set {string.Join(", ", assignments.Select(column => $"{column} = @{column}"))}
where id_calc_ibs_cbs = @id_calc_ibs_cbs
  and cod_filial = @cod_filial
  and coalesce(upper(nullif(trim(to_jsonb(cal_ibs_cbs_nfe)->>'sit'), '')), 'A') = 'A'
  and {IcmsOperationTypeSql("tipo")} = @tipo
  and coalesce(trim(upper(uf_origem::text)), '') = @uf_origem
  and coalesce(trim(upper(uf_destino::text)), '') = @uf_destino
  and coalesce(id_sub_tipo, 0) = coalesce(@id_sub_tipo::bigint, 0);
""";

        await using var command = new NpgsqlCommand(sql, connection, transaction);
        command.Parameters.Add("id_calc_ibs_cbs", NpgsqlDbType.Bigint).Value = calcId;
        command.Parameters.Add("cod_filial", NpgsqlDbType.Integer).Value = cadastroBranch;
        // The tipo parameter is normalized in C# and compared with the SQL form
        // IcmsOperationTypeSql builds for the column; a missing tipo becomes an empty string and
        // then matches only rows whose converted tipo is empty.
        command.Parameters.Add("tipo", NpgsqlDbType.Text).Value = NormalizeIcmsOperationType(detailValues.GetValueOrDefault("tipo")?.ToString()) ?? string.Empty;
        // States are passed normalized and the column side is trimmed and upper-cased, with null
        // becoming ''; for example a stored ' sp ' matches a detail value that NormalizeUpper
        // turns into 'SP'.
        command.Parameters.Add("uf_origem", NpgsqlDbType.Text).Value = NormalizeUpper(detailValues.GetValueOrDefault("uf_origem")?.ToString()) ?? string.Empty;
        command.Parameters.Add("uf_destino", NpgsqlDbType.Text).Value = NormalizeUpper(detailValues.GetValueOrDefault("uf_destino")?.ToString()) ?? string.Empty;
        // A missing id_sub_tipo is sent as DBNull, which the ::bigint cast and coalesce turn into
        // 0, so it matches rows whose id_sub_tipo is null or 0.
        command.Parameters.Add("id_sub_tipo", NpgsqlDbType.Bigint).Value = detailValues.GetValueOrDefault("id_sub_tipo") ?? DBNull.Value;
        AddIbsCbsUpdateParameters(command, assignments, detailValues);

        return await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// NFC-e counterpart of the NF-e update: the active row is matched by rule, branch, uf_origem
    /// and tipo_documento only, with no destination state or subtype in the key.
    /// </summary>
    private static async Task<int> UpdateIbsCbsNfceDetailByKeyAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        TableSchema detailSchema,
        long calcId,
        int cadastroBranch,
        Dictionary<string, object?> detailValues,
        CancellationToken cancellationToken)
    {
        var skipUpdateColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "id_ibs_cbs_nfce",
            "cod_ibs_cbs_nfce",
            "id_calc_ibs_cbs",
            "cod_filial",
            "uf_origem",
            "tipo_documento",
            "sit",
            "data_in",
            "hora_in",
            "use_in"
        };
        var assignments = IbsCbsUpdateAssignments(detailSchema, detailValues, skipUpdateColumns);
        if (assignments.Count == 0)
        {
            return 0;
        }

        var sql = $"""
update cal_ibs_cbs_nfce
set {string.Join(", ", assignments.Select(column => $"{column} = @{column}"))}
where id_calc_ibs_cbs = @id_calc_ibs_cbs
  and cod_filial = @cod_filial
  and coalesce(upper(nullif(trim(to_jsonb(cal_ibs_cbs_nfce)->>'sit'), '')), 'A') = 'A'
  and coalesce(trim(upper(uf_origem::text)), '') = @uf_origem
  and coalesce(trim(upper(tipo_documento::text)), '') = @tipo_documento;
""";

        await using var command = new NpgsqlCommand(sql, connection, transaction);
        command.Parameters.Add("id_calc_ibs_cbs", NpgsqlDbType.Bigint).Value = calcId;
        command.Parameters.Add("cod_filial", NpgsqlDbType.Integer).Value = cadastroBranch;
        command.Parameters.Add("uf_origem", NpgsqlDbType.Text).Value = NormalizeUpper(detailValues.GetValueOrDefault("uf_origem")?.ToString()) ?? string.Empty;
        // Document type goes through NormalizeIbsCbsDocumentType before comparison with the
        // trimmed upper-cased column; absent means empty string.
        command.Parameters.Add("tipo_documento", NpgsqlDbType.Text).Value = NormalizeIbsCbsDocumentType(detailValues.GetValueOrDefault("tipo_documento")?.ToString()) ?? string.Empty;
        AddIbsCbsUpdateParameters(command, assignments, detailValues);

        return await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Builds the SET column list: keys from detailValues that are not skipped, exist in the schema
    /// and hold a value IsEmptyValue rejects as empty, deduplicated case-insensitively, then the
    /// alteration audit columns the schema has. For example, with a non-empty cst, a tipo and a key
    /// the schema lacks, and data_al and use_al in the schema, the result is [cst, data_al,
    /// use_al].
    /// </summary>
    private static List<string> IbsCbsUpdateAssignments(
        TableSchema detailSchema,
        Dictionary<string, object?> detailValues,
        HashSet<string> skipUpdateColumns)
    {
        // Distinct keeps the first spelling when the dictionary holds keys that differ only by
        // case, and that spelling is the one later used to look up the parameter value.
        var assignments = detailValues
            .Where(item => !skipUpdateColumns.Contains(item.Key)
                && detailSchema.HasColumn(item.Key)
                && !IsEmptyValue(item.Value))
            .Select(item => item.Key)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Audit columns are added after the filter so any update also records when and by whom the
        // row was changed; their values are filled in by AddIbsCbsUpdateParameters, not taken from
        // detailValues.
        if (detailSchema.HasColumn("data_al"))
        {
            assignments.Add("data_al");
        }

        if (detailSchema.HasColumn("hora_al"))
        {
            assignments.Add("hora_al");
        }

        if (detailSchema.HasColumn("use_al"))
        {
            assignments.Add("use_al");
        }

        return assignments;
    }

    private static void AddIbsCbsUpdateParameters(
        NpgsqlCommand command,
        IEnumerable<string> assignments,
        Dictionary<string, object?> detailValues)
    {
        foreach (var column in assignments)
        {
            // The three audit names take today's date, GestoresCurrentTime and IntegrationUser;
            // every other column reads its value from detailValues under the exact name kept in
            // assignments.
            var value = column switch
            {
                "data_al" => (object?)DateTime.Today,
                "hora_al" => (object?)GestoresCurrentTime(),
                "use_al" => (object?)IntegrationUser,
                _ => detailValues.GetValueOrDefault(column)
            };
            // A null value is replaced by DBNull.Value so the column is written as SQL NULL; the
            // parameter type is inferred from the value.
            command.Parameters.AddWithValue(column, value ?? DBNull.Value);
        }
    }

    /// <summary>
    /// Inserts a new active NF-e detail under calcId; the sequence number is drawn inside the same
    /// transaction, and the id is composed from branch and number, so the key pair differs per
    /// branch.
    /// </summary>
    private static async Task InsertIbsCbsNfeDetailAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        TableSchemas schemas,
        long calcId,
        int cadastroBranch,
        Dictionary<string, object?> detailValues,
        CancellationToken cancellationToken)
    {
        var id = await NextSequenceAsync(connection, transaction, "cal_ibs_cbs_nfe", cadastroBranch, cancellationToken);
        // The values are written into a copy, so the caller's detailValues is not changed; the
        // fixed entries override any entry under the same key and set sit 'A', so the row passes
        // the active filter used by the update methods.
        var values = new Dictionary<string, object?>(detailValues)
        {
            ["id_ibs_cbs_nfe"] = ComposeId(cadastroBranch, id),
            ["cod_ibs_cbs_nfe"] = id,
            ["id_calc_ibs_cbs"] = calcId,
            ["cod_filial"] = cadastroBranch,
            ["sit"] = "A",
            ["data_in"] = DateTime.Today,
            ["hora_in"] = GestoresCurrentTime(),
            ["use_in"] = IntegrationUser
        };

        await InsertDynamicAsync(connection, transaction, schemas["cal_ibs_cbs_nfe"], "cal_ibs_cbs_nfe", values, cancellationToken);
    }

    /// <summary>
    /// NFC-e counterpart of the NF-e insert, drawing its own sequence for cal_ibs_cbs_nfce and
    /// stamping the same identity and audit values.
    /// </summary>
    private static async Task InsertIbsCbsNfceDetailAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        TableSchemas schemas,
        long calcId,
        int cadastroBranch,
        Dictionary<string, object?> detailValues,
        CancellationToken cancellationToken)
    {
        var id = await NextSequenceAsync(connection, transaction, "cal_ibs_cbs_nfce", cadastroBranch, cancellationToken);
        var values = new Dictionary<string, object?>(detailValues)
        {
            ["id_ibs_cbs_nfce"] = ComposeId(cadastroBranch, id),
            ["cod_ibs_cbs_nfce"] = id,
            ["id_calc_ibs_cbs"] = calcId,
            ["cod_filial"] = cadastroBranch,
            ["sit"] = "A",
            ["data_in"] = DateTime.Today,
            ["hora_in"] = GestoresCurrentTime(),
            ["use_in"] = IntegrationUser
        };

        await InsertDynamicAsync(connection, transaction, schemas["cal_ibs_cbs_nfce"], "cal_ibs_cbs_nfce", values, cancellationToken);
    }

    /// <summary>
    /// Keeps the current ICMS rule (created flag false) and fills in its missing CFOP conditions:
    /// the preferred active UF row is used as a template, normalized, its cbenef recorded in
    /// changes, configured CFOPs applied, detail sources built for each shared branch UF, and those
    /// compared against the stored rows.
    /// </summary>
    private static async Task<ResolvedTaxRule> CompleteCurrentIcmsDetailsAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        TableSchemas schemas,
        int cadastroBranch,
        long currentIcmsId,
        IReadOnlyList<string> sharedBranchUfs,
        IReadOnlyList<IcmsCfopRuleDto>? cfopRules,
        List<ProductTaxNormalizationChangeDto> changes,
        CancellationToken cancellationToken)
    {
        // From here on every step uses the rules returned by EffectiveIcmsCfopRules, not the raw
        // argument.
        cfopRules = EffectiveIcmsCfopRules(cfopRules);
        var currentDetail = await ReadCurrentIcmsTemplateAsync(connection, transaction, cadastroBranch, currentIcmsId, cancellationToken);
        if (currentDetail is null)
        {
            // Without an active template row nothing is written and the rule is still returned as
            // kept, with a message saying no detail could be completed.
            return new ResolvedTaxRule(currentIcmsId, false, "Regra ICMS atual mantida, mas nao possui detalhe ativo para completar por UF.");
        }

        var normalized = NormalizeIcms(currentDetail, cadastroBranch);
        await EnsureCbenefAndRecordAsync(connection, transaction, cadastroBranch, currentDetail.Cbenef, changes, cancellationToken);
        ApplyConfiguredCfopToPrimary(normalized, cfopRules);
        var normalizedDetails = BuildIcmsDetailSources(normalized, sharedBranchUfs, cfopRules);
        var inserted = await CompleteMissingIcmsDetailsAsync(
            connection,
            transaction,
            schemas,
            currentIcmsId,
            cadastroBranch,
            normalized,
            normalizedDetails,
            cfopRules,
            cancellationToken);
        // The count includes repaired, synced and inserted rows, as summed by
        // CompleteMissingIcmsDetailsAsync; for example 2 repaired and 3 inserted give "5
        // condicao(oes) de CFOP completadas."
        var message = inserted == 0
            ? "Regra ICMS atual mantida."
            : $"Regra ICMS atual mantida. {inserted} condicao(oes) de CFOP completadas.";
        return new ResolvedTaxRule(currentIcmsId, false, message, inserted);
    }

    /// <summary>
    /// Reads one active UF row of an active rule of this branch and maps it to a DTO, returning
    /// null when there is none; rows whose origin equals destination come first, then the lowest
    /// id_calc_uf, so rows (SP→RJ, id 10) and (SP→SP, id 12) yield id 12.
    /// </summary>
    private static async Task<ProductIcmsTaxDto?> ReadCurrentIcmsTemplateAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        int cadastroBranch,
        long currentIcmsId,
        CancellationToken cancellationToken)
    {
        var sql = """
select to_jsonb(uf)::text
from cal_icms_uf uf
join cal_icms ic on ic.id_calc_icms = uf.id_calc_icms
where uf.id_calc_icms = @id_calc_icms
  and uf.cod_filial = @cod_filial
  and ic.cod_filial = @cod_filial
  and coalesce(upper(nullif(trim(to_jsonb(ic)->>'sit'), '')), 'A') = 'A'
  and coalesce(upper(nullif(trim(to_jsonb(uf)->>'sit'), '')), 'A') = 'A'
order by
  case
    when coalesce(trim(upper(to_jsonb(uf)->>'uf_origem')), '') =
         coalesce(trim(upper(to_jsonb(uf)->>'uf_destino')), '')
    then 0
    else 1
  end,
  uf.id_calc_uf
limit 1;
""";
        await using var command = new NpgsqlCommand(sql, connection, transaction);
        command.Parameters.Add("id_calc_icms", NpgsqlDbType.Bigint).Value = currentIcmsId;
        command.Parameters.Add("cod_filial", NpgsqlDbType.Integer).Value = cadastroBranch;
        // ExecuteScalarAsync gives null when no row matches, which turns into a null template
        // below; to_jsonb lets columns absent from the table read as missing JSON properties
        // instead of failing the query.
        var json = (await command.ExecuteScalarAsync(cancellationToken))?.ToString();
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        // All fields are copied into the DTO as strings and numbers before the JsonDocument is
        // disposed at the end of the method.
        using var document = JsonDocument.Parse(json);
        var element = document.RootElement;
        return new ProductIcmsTaxDto
        {
            UfOrigem = JsonText(element, "uf_origem"),
            UfDestino = JsonText(element, "uf_destino"),
            Cfop = JsonText(element, "cfop"),
            Tipo = JsonText(element, "tipo"),
            IdSubTipo = JsonInt(element, "id_sub_tipo"),
            Cst = JsonText(element, "cst"),
            Csosn = JsonText(element, "csosn"),
            AliqIcms = JsonDecimal(element, "aliq_icms"),
            AliqReducao = JsonDecimal(element, "aliq_reducao", "reducao"),
            Pfcp = JsonDecimal(element, "pfcp"),
            Mva = JsonDecimal(element, "mva"),
            AliqIcmsSt = JsonDecimal(element, "aliq_icms_st"),
            StReducao = JsonDecimal(element, "st_reducao"),
            Modbc = JsonText(element, "modbc"),
            Cbenef = JsonText(element, "cbenef"),
            AliqIcmsDiferido = JsonDecimal(element, "aliq_icms_diferido"),
            AliqIcmsMonofasico = JsonDecimal(element, "aliq_icms_monofasico"),
            Ccredpresumido = JsonText(element, "ccredpresumido"),
            Pcredpresumido = JsonDecimal(element, "pcredpresumido"),
            CalcularIcmsDesonerado = JsonText(element, "calcular_icms_desonerado")
        };
    }

    /// <summary>
    /// Returns an ICMS rule for the normalized context: the lock is taken first so concurrent
    /// resolutions of the same context wait on each other, then an equivalent rule is reused only
    /// when there is no current rule or it is the current one and every desired ECF detail matches;
    /// otherwise a new rule is created (flag true).
    /// </summary>
    private async Task<ResolvedTaxRule> ResolveIcmsAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        TableSchemas schemas,
        int cadastroBranch,
        long? currentIcmsId,
        bool isPrincipalBranch,
        Dictionary<string, object?> normalized,
        IReadOnlyList<Dictionary<string, object?>> normalizedDetails,
        IReadOnlyList<IcmsCfopRuleDto>? cfopRules,
        CancellationToken cancellationToken)
    {
        await LockTaxRuleResolutionAsync(connection, transaction, "ICMS", cadastroBranch, normalized, normalizedDetails, cancellationToken);
        var existing = await FindIcmsEquivalentAsync(connection, transaction, schemas, currentIcmsId, isPrincipalBranch, normalized, cancellationToken);
        if (existing.HasValue)
        {
            if (!currentIcmsId.HasValue || existing.Value == currentIcmsId.Value)
            {
                var matchesDesiredEcf = true;
                foreach (var ecfDetail in BuildDesiredIcmsEcfDetails(normalizedDetails, cfopRules))
                {
                    // The non-short-circuit & still awaits every comparison after a mismatch; with
                    // no desired ECF details the flag stays true and the equivalent rule is
                    // reused.
                    matchesDesiredEcf = matchesDesiredEcf & await RuleValuesMatchAsync(
                        connection,
                        transaction,
                        schemas["calc_icms_ecf"],
                        "id_calc_icms",
                        existing.Value,
                        ecfDetail,
                        cancellationToken);
                }

                if (matchesDesiredEcf)
                {
                    return new ResolvedTaxRule(existing.Value, false, "Regra ICMS já corresponde ao contexto consultado.");
                }
            }
        }

        // An equivalent rule that differs from the current one is not reused; execution falls
        // through here and creates a new rule tagged with cenario_mix "MonitorFiscal".
        var number = await NextSequenceAsync(connection, transaction, "cal_icms", cadastroBranch, cancellationToken);
        var calcId = ComposeId(cadastroBranch, number);
        var description = BuildIcmsDescription(normalized);
        await InsertDynamicAsync(connection, transaction, schemas["cal_icms"], "cal_icms", new Dictionary<string, object?>
        {
            ["id_calc_icms"] = calcId,
            ["cod_calc_icms"] = number,
            ["cod_filial"] = cadastroBranch,
            ["desc_calc_icms"] = description,
            ["cenario_mix"] = "MonitorFiscal",
            ["sit"] = "A",
            ["data_in"] = DateTime.Today,
            ["hora_in"] = GestoresCurrentTime(),
            ["use_in"] = IntegrationUser
        }, cancellationToken);

        // UF details are inserted before ECF details, and the cloning of the old rule's remaining
        // rows runs last, once the new rows exist; currentIcmsId may be null here.
        foreach (var detail in BuildDesiredIcmsDetails(normalizedDetails, cfopRules))
        {
            await InsertIcmsDetailAsync(connection, transaction, schemas["cal_icms_uf"], calcId, cadastroBranch, detail, cancellationToken);
        }

        foreach (var detail in BuildDesiredIcmsEcfDetails(normalizedDetails, cfopRules))
        {
            await InsertIcmsEcfDetailAsync(connection, transaction, schemas["calc_icms_ecf"], calcId, cadastroBranch, detail, cancellationToken);
        }

        await CloneUntouchedDetailsAsync(connection, transaction, schemas["cal_icms_uf"], "cal_icms_uf", currentIcmsId, calcId, cadastroBranch, normalizedDetails, cancellationToken);
        await CloneUntouchedDetailsAsync(
            connection,
            transaction,
            schemas["calc_icms_ecf"],
            "calc_icms_ecf",
            currentIcmsId,
            calcId,
            cadastroBranch,
            BuildDesiredIcmsEcfDetails(normalizedDetails, cfopRules),
            cancellationToken);
        return new ResolvedTaxRule(calcId, true, description);
    }

    /// <summary>
    /// Rewrites the description of one ICMS rule when it differs from the text built from
    /// normalized, using _refreshedIcmsDescriptions with keys such as
    /// "3:30000012:&lt;description&gt;" to skip the database once a branch, rule and text have been
    /// seen as already stored.
    /// </summary>
    private async Task RefreshIcmsDescriptionOnceAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long calcId,
        int cadastroBranch,
        Dictionary<string, object?> normalized,
        CancellationToken cancellationToken)
    {
        var description = BuildIcmsDescription(normalized);
        var cacheKey = $"{cadastroBranch}:{calcId}:{description}";
        // TryAdd is atomic, so among concurrent callers with the same key only one reaches the
        // update; the rest return immediately.
        if (!_refreshedIcmsDescriptions.TryAdd(cacheKey, 0))
        {
            return;
        }

        try
        {
            // "is distinct from" also treats a null stored description as different, so a null
            // gets filled while an equal one produces zero updated rows.
            await using var command = new NpgsqlCommand(
                """
update cal_icms
   set desc_calc_icms = @description,
       data_al = current_date,
       hora_al = localtime(0),
       use_al = @integration_user
 where id_calc_icms = @id_calc_icms
   and cod_filial = @cod_filial
   and desc_calc_icms is distinct from @description;
""",
                connection,
                transaction);
            command.Parameters.Add("description", NpgsqlDbType.Varchar, IcmsDescriptionMaxLength).Value = description;
            command.Parameters.Add("integration_user", NpgsqlDbType.Varchar).Value = IntegrationUser;
            command.Parameters.Add("id_calc_icms", NpgsqlDbType.Bigint).Value = calcId;
            command.Parameters.Add("cod_filial", NpgsqlDbType.Integer).Value = cadastroBranch;
            var updated = await command.ExecuteNonQueryAsync(cancellationToken);
            if (updated > 0)
            {
                // The claim is kept only when the stored description already matched, because a
                // change written here is not final until the caller's transaction commits.
                _refreshedIcmsDescriptions.TryRemove(cacheKey, out _);
            }
        }
        catch
        {
            // On any failure the claim is released before rethrowing, so a later call tries the
            // update again.
            _refreshedIcmsDescriptions.TryRemove(cacheKey, out _);
            throw;
        }
    }

    /// <summary>
    /// Brings the stored UF and ECF details of an existing rule up to the desired set and returns
    /// repaired plus synced plus inserted rows; the rule's detail rows are locked first, so the
    /// keys read below stay valid until the transaction ends.
    /// </summary>
    private static async Task<int> CompleteMissingIcmsDetailsAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        TableSchemas schemas,
        long calcId,
        int cadastroBranch,
        Dictionary<string, object?> normalized,
        IReadOnlyList<Dictionary<string, object?>> normalizedDetails,
        IReadOnlyList<IcmsCfopRuleDto>? cfopRules,
        CancellationToken cancellationToken)
    {
        await LockIcmsDetailsAsync(connection, transaction, calcId, cancellationToken);
        var desiredDetails = BuildDesiredIcmsDetails(normalizedDetails, cfopRules);
        // The primary state is the origin, falling back to the destination;
        // ShouldUpdateExistingIcmsDetail uses it to decide whether a row that already exists gets
        // synced.
        var primaryUf = NormalizeUpper(normalized.GetValueOrDefault("uf_origem")?.ToString())
            ?? NormalizeUpper(normalized.GetValueOrDefault("uf_destino")?.ToString());
        // Operation types are repaired before the keys are read, so rows whose key changes through
        // the repair are then counted as existing and not inserted again.
        var repaired = await RepairIcmsDetailOperationTypesAsync(
            connection,
            transaction,
            schemas["cal_icms_uf"],
            calcId,
            cadastroBranch,
            desiredDetails,
            cancellationToken);
        var existingKeys = await ReadExistingIcmsDetailKeysAsync(connection, transaction, calcId, cadastroBranch, cancellationToken);
        var inserted = repaired;
        foreach (var detail in desiredDetails)
        {
            var key = IcmsDetailKey(detail);
            // HashSet.Add returns false for a key already stored or already seen in this loop, so
            // duplicate desired details are inserted once and later copies are only synced.
            if (!existingKeys.Add(key))
            {
                if (ShouldUpdateExistingIcmsDetail(detail, primaryUf))
                {
                    inserted += await SyncIcmsDetailRowAsync(
                        connection,
                        transaction,
                        calcId,
                        cadastroBranch,
                        detail,
                        schemas["cal_icms_uf"],
                        cancellationToken);
                }
            }
            else
            {
                await InsertIcmsDetailAsync(
                    connection,
                    transaction,
                    schemas["cal_icms_uf"],
                    calcId,
                    cadastroBranch,
                    detail,
                    cancellationToken);
                inserted++;
            }
        }

        var desiredEcfDetails = BuildDesiredIcmsEcfDetails(normalizedDetails, cfopRules);
        // ECF keys are read only when there are ECF details to place, which avoids a query for
        // rules without them.
        if (desiredEcfDetails.Count > 0)
        {
            var existingEcfKeys = await ReadExistingIcmsEcfDetailKeysAsync(connection, transaction, calcId, cadastroBranch, cancellationToken);
            foreach (var detail in desiredEcfDetails)
            {
                var key = IcmsEcfDetailKey(detail);
                if (!existingEcfKeys.Add(key))
                {
                    if (ShouldUpdateExistingIcmsDetail(detail, primaryUf))
                    {
                        inserted += await SyncIcmsStDetailRowAsync(
                            connection,
                            transaction,
                            calcId,
                            cadastroBranch,
                            detail,
                            schemas["calc_icms_ecf"],
                            cancellationToken);
                    }
                }
                else
                {
                    await InsertIcmsEcfDetailAsync(
                        connection,
                        transaction,
                        schemas["calc_icms_ecf"],
                        calcId,
                        cadastroBranch,
                        detail,
                        cancellationToken);
                    inserted++;
                }
            }
        }

        return inserted;
    }

}
