/*
 * Applies MixFiscal return records to the Gestores product catalog and reports one result item per
 * product group. Incoming records are persisted first, and those not awaiting a user or a review
 * are grouped by branch, product and scenario. A catalog check then marks groups that must stay
 * pending, and the remaining groups run up to four at a time. Each group takes one path chosen by
 * its first record's module or field: NCM/CEST confirmation, a direct NCM/CEST field, or a
 * tax-situation code with an IBS/CBS gate. Monitor states gathered during the parallel loop are
 * written together once it finishes, and the item statuses are counted into the returned summary.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json;
using MivaNia.Api.Models;
using Npgsql;
using NpgsqlTypes;

namespace MivaNia.Api.Services;

public sealed partial class ProductReturnApplicationService : IProductReturnApplicationService
{
    private const string IntegrationUser = "MonitorFiscal";
    private const int ConnectionTimeoutSeconds = 15;
    private const int PendingReadCommandTimeoutSeconds = 60;
    private const int PendingReadProbeRows = 1200;
    private const int PendingProductGroupsPerRun = 150;
    private const int PendingDescriptionChunkSize = 150;
    private const int MonitorWriteMaxAttempts = 3;
    /// <summary>
    /// Caps how many product groups ApplyRecordsAsync processes at the same time.
    /// </summary>
    private const int ApplicationParallelism = 4;

    private readonly IGestoresBootstrapService _gestoresBootstrap;
    private readonly IProductTaxNormalizationService _productTaxNormalization;
    private readonly IProductTaxCounterService _taxCounters;
    /// <summary>
    /// The ordinal comparer makes keys case-sensitive, so the same name in two casings takes two
    /// entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, HashSet<string>> _columnCache = new(StringComparer.Ordinal);
    /// <summary>
    /// A single slot, so at most one caller holds this lock at a time.
    /// </summary>
    private readonly SemaphoreSlim _columnLoadLock = new(1, 1);
    private readonly ILogger<ProductReturnApplicationService> _logger;
    /// <summary>
    /// Optional because the constructor defaults it to null, so code using it has to handle its
    /// absence.
    /// </summary>
    private readonly IMonitorDataService? _monitorData;

    /// <summary>
    /// Returns a message for each group that must stay pending; groups not in the result go on to
    /// be applied. All branch lookups share one connection and one transaction, which is committed
    /// at the end. An empty group list returns before any connection is opened.
    /// </summary>
    private async Task<IReadOnlyDictionary<ReturnGroupKey, string>> FindCatalogExclusionsAsync(
        GestoresConnectionSettingsDto settings,
        IReadOnlyList<IGrouping<ReturnGroupKey, ReturnRecord>> groups,
        bool catalogIdentityValidated,
        CancellationToken cancellationToken)
    {
        var exclusions = new Dictionary<ReturnGroupKey, string>();
        if (groups.Count == 0)
        {
            return exclusions;
        }

        // When the caller has already validated catalog identity, an empty set treats every branch
        // as trusted and skips the support-database query.
        var untrustedBranches = catalogIdentityValidated
            ? new HashSet<string>(StringComparer.Ordinal)
            : await ReadUntrustedCatalogBranchesAsync(settings, groups, cancellationToken);

        await using var connection = new NpgsqlConnection(BuildConnectionString(settings, settings.Database));
        await connection.OpenAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);

        foreach (var branchGroups in groups.GroupBy(group => group.Key.BranchId))
        {
            // Branch ids that are not positive integers, such as "0", "-3" or "abc", exclude every
            // group of that branch without any catalog query.
            if (!int.TryParse(branchGroups.Key, out var monitorBranchId) || monitorBranchId <= 0)
            {
                foreach (var group in branchGroups)
                {
                    exclusions[group.Key] = $"Retorno MixFiscal com filial invalida ({branchGroups.Key}); produto mantido pendente.";
                }
                continue;
            }

            // Shortcut: if the branch is untrusted and every group carries a scenario code, all of
            // them would be excluded below anyway, so the cadastro branch and product reads are
            // skipped.
            if (untrustedBranches.Contains(branchGroups.Key) &&
                branchGroups.All(group => !string.IsNullOrWhiteSpace(group.Key.ScenarioCode)))
            {
                foreach (var group in branchGroups)
                {
                    exclusions[group.Key] = "Produto mantido pendente: a identidade codigo/EAN ainda nao foi conciliada no catalogo remoto.";
                }
                continue;
            }

            var cadastroBranch = await ResolveCadastroBranchAsync(connection, transaction, monitorBranchId, cancellationToken);
            var knownProductCodes = await ReadKnownProductCodesAsync(connection, transaction, cadastroBranch, cancellationToken);
            // In an untrusted branch that mixes groups, those without a scenario code are still
            // checked against the catalog rather than excluded outright.
            foreach (var group in branchGroups)
            {
                if (untrustedBranches.Contains(branchGroups.Key) && !string.IsNullOrWhiteSpace(group.Key.ScenarioCode))
                    exclusions[group.Key] = "A identidade do catálogo precisa ser conciliada novamente antes da aplicação.";
                else if (!knownProductCodes.Contains(group.Key.ProductCode.Trim()))
                    exclusions[group.Key] = $"Produto {group.Key.ProductCode} mantido pendente: nao existe na filial de cadastro {cadastroBranch} do Gestores.";
            }
        }

        // Nothing is written in this transaction; committing simply ends it before the connection
        // is disposed.
        await transaction.CommitAsync(cancellationToken);
        return exclusions;
    }

    /// <summary>
    /// Runs one query per distinct branch against the support database and reads the status of the
    /// newest generation that is not superseded. A branch counts as untrusted unless that status is
    /// "trusted" in any casing, so a branch with no generation row (null status) is untrusted too.
    /// </summary>
    private async Task<HashSet<string>> ReadUntrustedCatalogBranchesAsync(
        GestoresConnectionSettingsDto settings,
        IReadOnlyList<IGrouping<ReturnGroupKey, ReturnRecord>> groups,
        CancellationToken cancellationToken)
    {
        await using var connection = new NpgsqlConnection(DatabaseConnectionStrings.Support(
            settings, _gestoresBootstrap.SupportDatabaseName, 120));
        await connection.OpenAsync(cancellationToken);

        var untrustedBranches = new HashSet<string>(StringComparer.Ordinal);
        foreach (var branchId in groups.Select(group => group.Key.BranchId).Distinct(StringComparer.Ordinal))
        {
            const string sql = """
    select status
    from monitor_catalog_generations
    where branch_id = @branch_id
      and status <> 'superseded'
    order by id desc
    limit 1;
    """;
            await using var command = new NpgsqlCommand(sql, connection);
            command.Parameters.Add("branch_id", NpgsqlDbType.Text).Value = branchId;
            var status = (await command.ExecuteScalarAsync(cancellationToken))?.ToString();
            if (!string.Equals(status, "trusted", StringComparison.OrdinalIgnoreCase))
            {
                untrustedBranches.Add(branchId);
            }
        }

        return untrustedBranches;
    }

    /// <summary>
    /// Loads every product code of the cadastro branch into memory, so the cost grows with the size
    /// of that branch's catalog. Codes are trimmed and blank ones dropped, which keeps them in step
    /// with the trimmed lookup in FindCatalogExclusionsAsync.
    /// </summary>
    private static async Task<HashSet<string>> ReadKnownProductCodesAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        int cadastroBranch,
        CancellationToken cancellationToken)
    {
        const string sql = """
select cod_produto::text
from est_produto
where cod_filial = @cod_filial;
""";
        await using var command = new NpgsqlCommand(sql, connection, transaction);
        command.Parameters.Add("cod_filial", NpgsqlDbType.Integer).Value = cadastroBranch;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var codes = new HashSet<string>(StringComparer.Ordinal);
        while (await reader.ReadAsync(cancellationToken))
        {
            var code = reader.GetString(0).Trim();
            if (!string.IsNullOrWhiteSpace(code))
            {
                codes.Add(code);
            }
        }

        return codes;
    }

    public ProductReturnApplicationService(
        IGestoresBootstrapService gestoresBootstrap,
        IProductTaxNormalizationService productTaxNormalization,
        IProductTaxCounterService taxCounters,
        ILogger<ProductReturnApplicationService> logger,
        IMonitorDataService? monitorData = null)
    {
        _gestoresBootstrap = gestoresBootstrap;
        _productTaxNormalization = productTaxNormalization;
        _taxCounters = taxCounters;
        _logger = logger;
        _monitorData = monitorData;
    }

    /// <summary>
    /// Every incoming record is persisted, including those marked needs_user or needs_review, but
    /// only the rest are applied in this call. Comparing statuses case-insensitively means
    /// "NEEDS_REVIEW" is held back as well.
    /// </summary>
    public async Task<ProductReturnApplicationResultDto> ApplyAsync(
        IntegrationSettingsDto settings,
        IReadOnlyList<BranchMonitorDto> branches,
        IReadOnlyList<MixFiscalNormalizedReturnRecord> records,
        CancellationToken cancellationToken,
        bool catalogIdentityValidated = false,
        Action<ProductReturnApplicationProgressDto>? progress = null,
        bool preserveLc224Flag = false)
    {
        var persistedRecords = await PersistIncomingRecordsAsync(settings, records, cancellationToken);
        var actionable = persistedRecords.Where(record =>
                !string.Equals(record.Status, "needs_user", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(record.Status, "needs_review", StringComparison.OrdinalIgnoreCase))
            .Select(ToReturnRecord).ToArray();
        return await ApplyRecordsAsync(settings, branches, actionable, cancellationToken, catalogIdentityValidated, progress, preserveLc224Flag);
    }

    /// <summary>
    /// Re-applies stored pending records. Catalog identity is always treated as unvalidated here,
    /// so branch trust is read from the generation table on every run.
    /// </summary>
    public async Task<ProductReturnApplicationResultDto> ApplyPendingAsync(
        IntegrationSettingsDto settings,
        IReadOnlyList<BranchMonitorDto> branches,
        string? branchId,
        CancellationToken cancellationToken,
        Action<ProductReturnApplicationProgressDto>? progress = null)
    {
        var records = await ReadPendingRecordsAsync(settings.Gestores, branchId, cancellationToken);
        return await ApplyRecordsAsync(settings, branches, records, cancellationToken, false, progress);
    }

    /// <summary>
    /// Groups the records, removes excluded groups, then processes each group in parallel into
    /// exactly one item with status applied, skipped or failed. Shared outputs are concurrent bags
    /// because up to ApplicationParallelism group bodies add to them at once.
    /// </summary>
    private async Task<ProductReturnApplicationResultDto> ApplyRecordsAsync(
        IntegrationSettingsDto settings,
        IReadOnlyList<BranchMonitorDto> branches,
        IReadOnlyList<ReturnRecord> records,
        CancellationToken cancellationToken,
        bool catalogIdentityValidated,
        Action<ProductReturnApplicationProgressDto>? progress,
        bool preserveLc224Flag = false)
    {
        var items = new ConcurrentBag<ProductReturnApplicationItemDto>();
        var summaryLines = new ConcurrentBag<string>();
        // Records of one branch, product and scenario form one group, even when their modules
        // differ. In that case only the first record's module decides which path the whole group
        // takes.
        var groups = records
            .GroupBy(record => new ReturnGroupKey(record.BranchId, record.ProductCode, record.ScenarioCode))
            .ToArray();
        var catalogExclusions = await FindCatalogExclusionsAsync(settings.Gestores, groups, catalogIdentityValidated, cancellationToken);
        // Counts, per canonical module, how many groups include it. A group holding both
        // icms_entrada and icms_saida records counts once for "icms" because ModulesFromRecords
        // removes duplicates.
        var moduleTotals = groups
            .SelectMany(group => ModulesFromRecords(group)
                .Select(module => new { Group = group.Key, Module = module }))
            .GroupBy(item => item.Module, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);
        _ = progress;

        var progressLock = new object();
        // Each group's item is kept with the group; their record states are written after the loop.
        var recordStates = new ConcurrentBag<(IGrouping<ReturnGroupKey, ReturnRecord> Group, ProductReturnApplicationItemDto Item)>();
        // Adds the item to the results and pairs it with its group for the later monitor write.
        // Paths that call items.Add directly (invalid branch, catalog exclusion, empty fields)
        // produce a result item but are not passed to WriteMonitorRecordStatesAsync.
        void WriteMonitorRecordState(IGrouping<ReturnGroupKey, ReturnRecord> group, ProductReturnApplicationItemDto item)
        {
            items.Add(item);
            recordStates.Add((group, item));
        }

        // Once the token is cancelled, no new groups start. The resulting exception also stops
        // execution before the monitor states are written.
        await Parallel.ForEachAsync(groups, new ParallelOptions
        {
            MaxDegreeOfParallelism = ApplicationParallelism,
            CancellationToken = cancellationToken
        }, async (group, groupToken) =>
        {
            var first = group.First();
            // This check runs before the exclusion lookup, so an unparseable branch is reported as
            // failed even when FindCatalogExclusionsAsync also excluded it.
            if (!TryParseBranchId(group.Key.BranchId, out var monitorBranchId))
            {
                items.Add(Item(group.Key.BranchId, group.Key.ProductCode, "failed", $"Retorno MixFiscal com filial invalida: {group.Key.BranchId}.", [], ModulesFromRecords(group)));
                return;
            }

            if (catalogExclusions.TryGetValue(group.Key, out var exclusionMessage))
            {
                items.Add(Item(group.Key.BranchId, group.Key.ProductCode, "skipped", exclusionMessage, [], ModulesFromRecords(group)));
                return;
            }

            var parsedProductCode = ParseProductCode(group.Key.ProductCode);

            // FirstOrDefault yields null when the branch list lacks this id. ResolveCadastroBranch
            // then receives that null together with the first record.
            var branch = branches.FirstOrDefault(item => item.Id == monitorBranchId);
            var cadastroBranch = ResolveCadastroBranch(branch, first);

            Dictionary<string, object?> fields;
            if (first.Module.Equals("ncm_cest", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    fields = await _productTaxNormalization.ConfirmAsync(
                        settings,
                        first.BranchId,
                        group.Key.ProductCode,
                        cancellationToken);
                }
                catch (Exception exception)
                {
                    // Errors recognised as "product not available for automatic update" become
                    // skipped items logged at information level. Every other error becomes a
                    // failed item logged as a warning. Either way the group stops here.
                    if (IsProductUnavailableForAutomaticReturn(exception))
                    {
                        WriteMonitorRecordState(group, Item(first.BranchId, group.Key.ProductCode, "skipped", exception.Message, [], ModulesFromRecords(group)));
                        _logger.LogInformation(
                            "Retorno MixFiscal ignorado para produto {Product} na filial {Branch} porque o cadastro nao esta em condicao de atualizacao automatica: {Message}",
                            group.Key.ProductCode,
                            first.BranchId,
                            exception.Message);
                    }
                    else
                    {
                        _logger.LogWarning(
                            exception,
                            "Falha ao normalizar produto {Product} do retorno MixFiscal para branch {Branch}",
                            group.Key.ProductCode,
                            first.BranchId);
                        WriteMonitorRecordState(group, Item(first.BranchId, group.Key.ProductCode, "failed", exception.Message, [], ModulesFromRecords(group)));
                    }

                    return;
                }
            }
            else if (IsDirectProductReturnRecord(first))
            {
                try
                {
                    fields = await _productTaxNormalization.ConfirmDirectFieldAsync(
                        settings,
                        first.BranchId,
                        group.Key.ProductCode,
                        first.Module,
                        first.FieldName,
                        first.ReturnedValue,
                        cancellationToken);
                }
                catch (Exception exception)
                {
                    if (IsProductUnavailableForAutomaticReturn(exception))
                    {
                        WriteMonitorRecordState(group, Item(first.BranchId, group.Key.ProductCode, "skipped", exception.Message, [], ModulesFromRecords(group)));
                        _logger.LogInformation(
                            "Retorno MixFiscal ignorado para produto {Product} na filial {Branch} porque o cadastro nao esta em condicao de atualizacao automatica: {Message}",
                            group.Key.ProductCode,
                            first.BranchId,
                            exception.Message);
                    }
                    else
                    {
                        _logger.LogWarning(
                            exception,
                            "Falha ao aplicar campo direto {Field} do produto {Product} do retorno MixFiscal para branch {Branch}",
                            first.FieldName,
                            group.Key.ProductCode,
                            first.BranchId);
                        WriteMonitorRecordState(group, Item(first.BranchId, group.Key.ProductCode, "failed", exception.Message, [], ModulesFromRecords(group)));
                    }

                    return;
                }
            }
            else
            {
                // Maps the lowercase module keys to the shared module-name constants; any other
                // module is used as received. The returned value is seeded under both
                // situacao_tributaria and cod_st.
                var module = first.Module.Equals("ibs_cbs", StringComparison.OrdinalIgnoreCase)
                    ? MonitorTaxModuleNames.IbsCbs
                    : first.Module.Equals("pis_cofins", StringComparison.OrdinalIgnoreCase) ? MonitorTaxModuleNames.PisCofins : first.Module;
                fields = new Dictionary<string, object?>
                {
                    ["situacao_tributaria"] = first.ReturnedValue,
                    ["cod_st"] = first.ReturnedValue
                };

                if (module.Equals(MonitorTaxModuleNames.IbsCbs, StringComparison.OrdinalIgnoreCase))
                {
                    var change = await _productTaxNormalization.IbsCbsAsync(
                        settings,
                        first.BranchId,
                        group.Key.ProductCode,
                        Options.ProductTaxAiDecisionConfidence.MINIMUM_ALLOWED,
                        cancellationToken);
                    // A null change from IbsCbsAsync means there is nothing to fill, so the group
                    // is skipped and the existing cadastro is kept.
                    if (change is null)
                    {
                        var missingResult = $"O campo {MonitorTaxModuleNames.Name(module)} ja veio parametrizado no cadastro do Gestores; pacote MixFiscal manteve o cadastro original.";
                        WriteMonitorRecordState(group, Item(first.BranchId, group.Key.ProductCode, "skipped", missingResult, [], ModulesFromRecords(group)));
                        _logger.LogInformation("Retorno MixFiscal manteve IBS/CBS do produto {Product}: {Message}", group.Key.ProductCode, missingResult);
                        return;
                    }

                    // Adds the IBS/CBS id and description from the normalization change to the
                    // seeded fields. The policy check below then decides whether this combination
                    // may be applied automatically.
                    fields = ProductTaxAutomaticDecisionPolicy.MergeMissingOrZero(
                        fields,
                        new Dictionary<string, object?>
                        {
                            ["cod_st"] = change.NewId,
                            ["situacao_tributaria"] = change.Description
                        });
                    if (!ProductTaxAutomaticDecisionPolicy.AllowsAutomaticIbsCbs(fields, change.Verification))
                    {
                        const string blocked = "Classificação IBS/CBS da Mix exigiu prova (3 campos) + IA 90%; produto mantido pendente.";
                        WriteMonitorRecordState(group, Item(first.BranchId, group.Key.ProductCode, "skipped", blocked, [], ModulesFromRecords(group)));
                        _logger.LogWarning("Retorno MixFiscal não IBS/CBS automático para {Product}.", group.Key.ProductCode);
                        return;
                    }
                }
            }

            // Only the ncm_cest or direct-field paths can produce an empty dictionary here, since
            // the tax-situation path always seeds two keys.
            if (fields.Count == 0)
            {
                items.Add(Item(first.BranchId, group.Key.ProductCode, "skipped", "Retorno MixFiscal sem campo tributario editavel.", [], ModulesFromRecords(group)));
                return;
            }

            // Merging into an empty dictionary keeps only the fields the policy accepts. If none
            // survive, the group is skipped with the "already parametrized code only" message.
            var governedFields = ProductTaxAutomaticDecisionPolicy.MergeMissingOrZero(new Dictionary<string, object?>(), fields);
            if (governedFields.Count == 0)
            {
                WriteMonitorRecordState(group, Item(first.BranchId, group.Key.ProductCode, "skipped",
                    "Retorno MixFiscal mantido: somente código tributário já parametrizado na filial pode ser gravado (API/IA não preenchem).",
                    [], ModulesFromRecords(group)));
                return;
            }

            try
            {
                // The write list is passed into WriteProductFieldsAsync, and its contents
                // afterwards drive the summary and the item message. Counter upserts are appended
                // to it as well.
                var writes = new List<ProductTaxCounterWriteDto>();
                var primaryChanges = await WriteProductFieldsAsync(settings, branch, cadastroBranch, group.Key.ProductCode, governedFields, cancellationToken, writes, group.ToArray());
                var changes = primaryChanges.ToList();
                IReadOnlyList<ProductTaxCounterWriteDto> counterWrites = [];
                // ICMS input records whose returned value parses as an integer also upsert the CST
                // counter. For example, ReturnedValue "60" gives cstEan 60, and each counter write
                // then adds a change whose new value text is "60" and whose old value is "Sem
                // valor" when the entry was not found in the remote catalog.
                if (first.Module.Equals(MonitorTaxModuleNames.IcmsInput, StringComparison.OrdinalIgnoreCase) &&
                    TryParseInt(first.ReturnedValue, out var cstEan))
                {
                    counterWrites = await _taxCounters.UpsertAsync(
                        settings,
                        first.BranchId,
                        new ProductTaxCounterRequestDto(cstEan, null, null),
                        cancellationToken);
                    writes.AddRange(counterWrites);
                    foreach (var counterWrite in counterWrites)
                    {
                        changes.Add(new ProductTaxNormalizationChangeDto(
                            "ICMS_ENTRADA",
                            "cst_ean",
                            null,
                            cstEan,
                            !counterWrite.FoundInRemoteCatalog,
                            counterWrite.FoundInRemoteCatalog
                                ? "cest_ean atualizado por CST = nomenclatura."
                                : "cest_ean criado por CST = nomenclatura.",
                            counterWrite.FoundInRemoteCatalog ? counterWrite.OldValue : "Sem valor",
                            cstEan.ToString(CultureInfo.InvariantCulture),
                            Source: "local atualizado",
                            Module: MonitorTaxModuleNames.IcmsInput));
                    }
                }
                // Applied fields take the form "normalized module:tax type", with duplicates
                // removed and sorted case-insensitively, so the order is stable across runs.
                var appliedFields = changes
                    .Select(change => ProductTaxParameterScopeDto.NormalizeModule(change.Module) + ":" + change.TaxType)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(field => field, StringComparer.OrdinalIgnoreCase)
                    .ToArray();

                // Requested fields are the keys of the pre-policy dictionary, for example cod_st
                // and situacao_tributaria. They only feed the skip message when nothing was
                // applied.
                var requestedFields = fields.Keys
                    .Select(key => key)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(field => field, StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                // No change recorded means the stored values already matched, so the group is
                // reported as skipped rather than applied.
                if (appliedFields.Length == 0)
                {
                    var counterSkippedResult = requestedFields.Length == 0
                        ? "Retorno MixFiscal mantido: nenhum tipo tributario retornado precisava ser gravado."
                        : $"Retorno MixFiscal mantido: os campos {string.Join(", ", requestedFields)} ja estavam iguais ao codigo parametrizado na filial; nenhuma completacao automatica foi aplicada.";
                    WriteMonitorRecordState(group, Item(first.BranchId, group.Key.ProductCode, "skipped", counterSkippedResult, [], ModulesFromRecords(group)));
                    _logger.LogInformation("Retorno MixFiscal sem alteracao para produto {Product} na filial {Branch}: {Message}", group.Key.ProductCode, first.BranchId, counterSkippedResult);
                    return;
                }

                IReadOnlyList<string> appliedModules;
                string resultMessage;
                // For each change, picks the first of "cest", "cest_ean" or the change's own tax
                // type that is a visible parameter kind for its module. Changes with no visible
                // kind drop out.
                var writtenTaxKinds = changes
                    .Select(change => new List<string> { "cest", "cest_ean", change.TaxType }
                        .FirstOrDefault(kind => MonitorTaxCodes.VisibleParameterKindsForModule(change.Module).Contains(kind, StringComparer.OrdinalIgnoreCase)))
                    .Where(kind => !string.IsNullOrWhiteSpace(kind))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                appliedModules = ModuleNamesForTaxKinds(writtenTaxKinds, cadastroBranch, parsedProductCode, settings.Gestores);
                // Counts writes that reused an existing entry (the source text contains
                // "existente"). The normalized tax key is checked against the input code kinds
                // when the module is ENTRADA, and against the output kinds otherwise.
                var localCount = writes.Count(write => {
                    var key = NormalizeTaxKey(write.TaxType);
                    return write.Source.Contains("existente", StringComparison.OrdinalIgnoreCase) &&
                        (write.Module.Equals("ENTRADA", StringComparison.OrdinalIgnoreCase)
                            ? MonitorTaxCodes.VisibleInputCodeKinds.Contains(key, StringComparer.OrdinalIgnoreCase)
                            : MonitorTaxCodes.VisibleOutputCodeKinds.Contains(key, StringComparer.OrdinalIgnoreCase));
                });
                // Per tax type, emits a header line with that type's write count followed by one
                // line per write. For example, two writes of one type yield "menor codigo
                // encontrado em 97,98,99: 2" plus two "cadastrada localmente" lines. The sequence
                // is deferred and is enumerated again by each Join below; writes is not changed in
                // between, so both texts agree.
                var partDescriptions = writes
                    .GroupBy(write => write.TaxType, StringComparer.OrdinalIgnoreCase)
                    .Select(group => new[] { $"menor codigo encontrado em 97,98,99: {group.Count()}" }.Concat(group.Select(write => write.Value is null ? $"cadastrada localmente {write.ModuleName}: {write.Description}" : $"cadastrada localmente {write.ModuleName}: {write.Value} - {write.Description}")))
                    .SelectMany(lines => lines);
                if (localCount > 0)
                {
                    partDescriptions = partDescriptions.Append($"reutilizadas: {localCount}");
                }
                // The summary line goes into the result's deduplicated summary list, while
                // resultMessage is stored on the item. Both fall back to a generic text when
                // nothing was written to the write list.
                var summaryDescription = writes.Count > 0
                    ? $"Retorno MixFiscal aplicado na filial {first.BranchId}: {string.Join(" | ", partDescriptions)}"
                    : $"Retorno MixFiscal aplicado na filial {first.BranchId}: codigos atualizados.";

                resultMessage = writes.Count > 0
                    ? $"Criadas no padrao Gestores: {string.Join(" | ", partDescriptions)}."
                    : $"Campos atualizados: {string.Join(", ", appliedFields)}.";
                WriteMonitorRecordState(group, Item(first.BranchId, group.Key.ProductCode, "applied", resultMessage, appliedFields, appliedModules));
                summaryLines.Add(summaryDescription);
                // Only summaries that contain "mantido" in any casing are logged at this point.
                if (summaryDescription.Contains("mantido", StringComparison.OrdinalIgnoreCase))
                    _logger.LogInformation("Retorno MixFiscal detalhado: {Message}", summaryDescription);
            }
            catch (Exception exception)
            {
                _logger.LogWarning(
                    exception,
                    "Falha ao aplicar retorno MixFiscal em produto {Product} na branch {Branch}",
                    group.Key.ProductCode,
                    first.BranchId);
                WriteMonitorRecordState(group, Item(first.BranchId, group.Key.ProductCode, "failed", exception.Message, [], ModulesFromRecords(group)));
            }
        });
        // Runs once, after every group body has finished, with all collected group and item pairs.
        await WriteMonitorRecordStatesAsync(settings.Gestores, recordStates, cancellationToken);

        // Statuses are matched case-sensitively against the exact literals set above. Every
        // applied item reaching this point carries at least one applied field.
        return new ProductReturnApplicationResultDto(
            DateTimeOffset.UtcNow,
            items.Count,
            items.Count(item => item.Status == "applied"),
            items.Count(item => item.Status == "skipped"),
            items.Count(item => item.Status == "failed"),
            items.Count(item => item.Status == "applied" && item.AppliedFields.Count > 0),
            summaryLines.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(line => line, StringComparer.OrdinalIgnoreCase).ToArray(),
            items.ToArray());
    }

    /// <summary>
    /// Falls back to "codigo {NewId}" when the description is blank; for example, TaxType "ICMS"
    /// with NewId 7 gives "Cadastrada tributacao codigo 7 no ICMS.". The switch is case-sensitive,
    /// so "icms" falls to the generic text.
    /// </summary>
    private static string BuildCreatedTaxSummary(ProductTaxNormalizationChangeDto change)
    {
        var label = string.IsNullOrWhiteSpace(change.Description) ? $"codigo {change.NewId}" : change.Description.Trim();
        return change.TaxType switch
        {
            "CBENEF" => $"Cadastrado {label} no cadastro auxiliar de beneficios do Gestores.",
            "ICMS" => $"Cadastrada tributacao {label} no ICMS.",
            "PIS_COFINS" => $"Cadastrada figura de PIS/COFINS {label}.",
            "IBS_CBS" => $"Cadastrada tributacao {label} no IBS/CBS.",
            _ => $"Cadastrada tributacao {label}."
        };
    }

    private static ProductReturnApplicationItemDto Item(
        string branchId,
        string productCode,
        string status,
        string message,
        IReadOnlyList<string> fields,
        IReadOnlyList<string> modules)
    {
        return new ProductReturnApplicationItemDto(
            branchId,
            productCode,
            status,
            message,
            fields,
            modules);
    }

    /// <summary>
    /// Builds a product description of the form "Produto {code}" and keeps the raw JSON item as
    /// text via GetRawText. The last argument is always the literal "pending".
    /// </summary>
    private static ReturnRecord ToReturnRecord(MixFiscalNormalizedReturnRecord record)
    {
        return new ReturnRecord(
            record.PersistedId,
            record.BranchId,
            record.BranchName,
            record.ScenarioCode,
            record.Module,
            record.EndpointName,
            record.ProductCode,
            $"Produto {record.ProductCode}",
            record.FieldName,
            record.ReturnedValue,
            record.Status,
            record.RawItem.GetRawText(),
            "pending");
    }

    /// <summary>
    /// Trimmed and lowercased before matching, so " NCM " and "Cod_Ncm" both count as direct
    /// product fields.
    /// </summary>
    private static bool IsDirectProductReturnRecord(ReturnRecord record)
    {
        var fieldName = record.FieldName.Trim().ToLowerInvariant();
        return fieldName is "ncm" or "cod_ncm" or "cest";
    }

    /// <summary>
    /// Recognition rests on message fragments, so these texts must stay in step with whatever
    /// raises the exceptions. Types derived from InvalidOperationException match too.
    /// </summary>
    private static bool IsProductUnavailableForAutomaticReturn(Exception exception)
    {
        return exception is InvalidOperationException &&
            (exception.Message.Contains("nao localizado no Gestores", StringComparison.OrdinalIgnoreCase) ||
             exception.Message.Contains("inativo no Gestores", StringComparison.OrdinalIgnoreCase) ||
             exception.Message.Contains("excluido no Gestores", StringComparison.OrdinalIgnoreCase) ||
             exception.Message.Contains("fora dos retornos automaticos", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Builds one progress entry per module total, ordered by ModuleOrder and then by label. Items
    /// are matched through ModulesForMessage on their first module, and the processed count is
    /// capped at the module's total with Math.Min. The NCM and CEST entries are then replaced or
    /// appended based purely on message text.
    /// </summary>
    private static IReadOnlyList<ProductReturnApplicationModuleProgressDto> BuildModuleProgress(
        IReadOnlyDictionary<string, int> moduleTotals,
        IReadOnlyList<ProductReturnApplicationItemDto> items)
    {
        var progress = moduleTotals
            .OrderBy(item => ModuleOrder(item.Key))
            .ThenBy(item => ModuleLabel(item.Key), StringComparer.OrdinalIgnoreCase)
            .Select(item =>
            {
                var moduleItems = items
                    .Where(result => ModulesForMessage(result.Modules.FirstOrDefault() ?? string.Empty, result.Status, result.Message)
                        .Contains(item.Key, StringComparer.OrdinalIgnoreCase))
                    .ToArray();

                return new ProductReturnApplicationModuleProgressDto(
                    item.Key,
                    ModuleLabel(item.Key),
                    item.Value,
                    Math.Min(item.Value, moduleItems.Length),
                    moduleItems.Count(result => result.Status == "applied"),
                    moduleItems.Count(result => result.Status == "skipped"),
                    moduleItems.Count(result => result.Status == "failed"));
            })
            .ToList();

        AddModuleProgress("ncm", "NCM", "ncm", "cod_ncm");
        AddModuleProgress("cest", "CEST", "cest");
        return progress;

        // Matches item messages case-insensitively against the fragments. If no message matches,
        // the progress list is left untouched. Otherwise an entry is built whose total and
        // processed counts both equal the match count.
        void AddModuleProgress(string moduleKey, string label, params string[] messageFragments)
        {
            var matching = items
                .Where(result => messageFragments.Any(fragment => result.Message.Contains(fragment, StringComparison.OrdinalIgnoreCase)))
                .ToArray();
            if (matching.Length == 0)
            {
                return;
            }

            var updated = new ProductReturnApplicationModuleProgressDto(
                moduleKey,
                label,
                matching.Length,
                matching.Length,
                matching.Count(result => result.Status == "applied"),
                matching.Count(result => result.Status == "skipped"),
                matching.Count(result => result.Status == "failed"));
            var index = progress.FindIndex(item => item.Module.Equals(moduleKey, StringComparison.OrdinalIgnoreCase));
            if (index >= 0) progress[index] = updated; else progress.Add(updated);
        }
    }

    /// <summary>
    /// Canonicalizes, drops blanks, removes duplicates and sorts. For example, ICMS_SAIDA,
    /// pis_cofins and icms_entrada become ["icms", "pis_cofins"].
    /// </summary>
    private static IReadOnlyList<string> ModulesFromRecords(IEnumerable<ReturnRecord> records)
    {
        return records
            .Select(record => CanonicalModule(record.Module))
            .Where(module => !string.IsNullOrWhiteSpace(module))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(ModuleOrder)
            .ThenBy(ModuleLabel, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// A non-blank module wins outright. Otherwise modules are inferred from the message: "NCM" or
    /// "CEST" adds "ncm", and "CEST" also adds "ncm_cest". Because "ncm" has order 10 and
    /// "ncm_cest" has 3, a CEST message yields ["ncm_cest", "ncm"]. With no match at all the result
    /// defaults to ["ncm"].
    /// </summary>
    private static IReadOnlyList<string> ModulesForMessage(
        string rawModule,
        string status,
        string message)
    {
        var module = CanonicalModule(rawModule);
        if (!string.IsNullOrWhiteSpace(module))
        {
            return [module];
        }

        var modules = new List<string>();
        var productFields = new[] { "NCM", "CEST" };
        if (productFields.Any(field => message.Contains(field, StringComparison.OrdinalIgnoreCase)))
        {
            modules.Add("ncm");
            if (message.Contains("CEST", StringComparison.OrdinalIgnoreCase))
            {
                modules.Add("ncm_cest");
            }
        }

        var distinctModules = modules
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(ModuleOrder)
            .ThenBy(ModuleLabel, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        return distinctModules.Length > 0 ? distinctModules : ["ncm"];
    }

    /// <summary>
    /// Trims and lowercases first, so " ICMS_Entrada " becomes "icms". Only the two ICMS variants
    /// are renamed; every other value passes through in lowercase.
    /// </summary>
    private static string CanonicalModule(string module)
    {
        var value = module.Trim().ToLowerInvariant();
        return value switch
        {
            "icms_entrada" or "icms_saida" => "icms",
            "pis_cofins" => "pis_cofins",
            "ibs_cbs" => "ibs_cbs",
            "ncm_cest" => "ncm_cest",
            _ => value
        };
    }

    /// <summary>
    /// Expects canonical lowercase keys; any other key is simply uppercased, so "ncm" becomes
    /// "NCM".
    /// </summary>
    internal static string ModuleLabel(string module)
    {
        return module switch
        {
            "icms" => "ICMS",
            "pis_cofins" => "PIS/COFINS",
            "ibs_cbs" => "IBS/CBS",
            "ncm_cest" => "NCM/CEST",
            _ => module.ToUpperInvariant()
        };
    }

    /// <summary>
    /// Unknown modules share order 10 and so sort after the four known ones, with ties broken by
    /// label in callers.
    /// </summary>
    internal static int ModuleOrder(string module)
    {
        return module switch
        {
            "icms" => 0,
            "pis_cofins" => 1,
            "ibs_cbs" => 2,
            "ncm_cest" => 3,
            _ => 10
        };
    }
}
