using System.Globalization;
using MivaNia.Api.Models;
using Npgsql;

namespace MivaNia.Api.Services;

/// <summary>
/// The members the application loop (.cs) calls that no other piece holds: the product-row lock
/// (LoadProductAsync of ProductReturnApplicationService.ParallelApply.cs, which stays out of the build), the write of a group's returned
/// fields through the tax normalization service, and the record state written after the loop.
/// </summary>
public sealed partial class ProductReturnApplicationService
{
    /// <summary>
    /// Writes one group: NCM/CEST straight into est_produto (with audit and counters), every other
    /// module through the tax normalization service, which finds or creates the ICMS, PIS/COFINS and
    /// IBS/CBS rules of the cadastro branch and links them to the product (a changed link is counted
    /// in the tax counters). Each rule used is added to writes ("existente" when reused).
    /// </summary>
    private async Task<IReadOnlyList<ProductTaxNormalizationChangeDto>> WriteProductFieldsAsync(
        IntegrationSettingsDto settings,
        BranchMonitorDto? branch,
        int cadastroBranch,
        string productCode,
        Dictionary<string, object?> fields,
        CancellationToken cancellationToken,
        List<ProductTaxCounterWriteDto> writes,
        IReadOnlyList<ReturnRecord> records)
    {
        var first = records[0];
        var bag = FieldBag.From(records);
        var branchSettings = settings.Branches.FirstOrDefault(item => item.BranchId == first.BranchId);
        var branchInfo = ResolveBranch(settings, branch is null ? [] : [branch], first.BranchId!);
        var operationalBranch = int.Parse(first.BranchId!, CultureInfo.InvariantCulture);
        var changes = new List<ProductTaxNormalizationChangeDto>();
        var direct = fields.Keys.Any(key => key.Equals("ncm", StringComparison.OrdinalIgnoreCase) || key.Equals("cest", StringComparison.OrdinalIgnoreCase));
        var build = direct
            ? BuildDirectProductFieldsRequest(bag, operationalBranch, productCode)
            : BuildNormalizationRequest(bag, branchInfo, branchSettings?.DefaultOutputCode ?? "SNC", operationalBranch, productCode,
                settings.IcmsCfopRules, settings.IcmsCstCsosnMappings);
        // ICMS entrada has no rule to build here: its CST goes to the branch's cest_ean counter (the loop's next step).
        if (!build.CanApply && first.Module.Equals(MonitorTaxModuleNames.IcmsInput, StringComparison.OrdinalIgnoreCase)) return changes;
        if (!build.CanApply) throw new InvalidOperationException(build.Message);
        build.Request.ExpectedEan = ExpectedEan(first);
        build.Request.AuditRoundId = $"mixfiscal-return-{first.Id}";
        build.Request.ConfirmedMixFiscalReference = true;
        build.Request.ConformanceContext = branchSettings is null ? null : FiscalConformanceEvidence.Context(branchSettings);

        if (build.Request.Icms is not null || build.Request.PisCofins is not null || build.Request.IbsCbs is not null)
        {
            var result = await _productTaxNormalization.NormalizeAsync(settings.Gestores, build.Request, cancellationToken);
            foreach (var change in result.Changes)
            {
                var module = change.TaxType switch
                {
                    "PIS_COFINS" => MonitorTaxModuleNames.PisCofins,
                    "IBS_CBS" => MonitorTaxModuleNames.IbsCbs,
                    _ => first.Module.Equals(MonitorTaxModuleNames.IcmsInput, StringComparison.OrdinalIgnoreCase)
                        ? MonitorTaxModuleNames.IcmsInput : MonitorTaxModuleNames.IcmsOutput
                };
                changes.Add(change with { Module = module, Source = change.CreatedRule ? "criada" : "existente" });
                writes.Add(new ProductTaxCounterWriteDto(change.TaxType, module, MonitorTaxModuleNames.Name(module),
                    change.NewId.ToString(CultureInfo.InvariantCulture), change.Description, change.CreatedRule ? "criada" : "existente"));
            }

            // The rule links that changed count as corrections, as the NCM/CEST path counts its fields.
            await _taxCounters.RecordAsync(settings.Gestores, first.BranchId!, build.Request.AuditRoundId,
                result.Changes.Select(change => new ProductTaxCounterChange(result.CodProduto, change.FieldName,
                    change.OldId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty, change.NewId.ToString(CultureInfo.InvariantCulture))).ToArray(),
                cancellationToken);
        }

        if (!string.IsNullOrWhiteSpace(build.Ncm) || !string.IsNullOrWhiteSpace(build.Cest) || !string.IsNullOrWhiteSpace(build.Lc224Flag))
        {
            var changedFields = await ApplyDirectProductFieldsAsync(settings.Gestores, build.Request, branchInfo,
                build.Ncm ?? string.Empty, build.Cest ?? string.Empty, build.Lc224Flag ?? string.Empty, cancellationToken);
            changes.AddRange(changedFields.Select(field => new ProductTaxNormalizationChangeDto(
                field.ToUpperInvariant(), field, null, 0, false, $"{field} atualizado pelo retorno MixFiscal.", Module: "ncm_cest")));
        }

        return changes;
    }

    /// <summary>The monitor modules (icms, pis_cofins, ibs_cbs, ncm_cest) of the tax kinds written.</summary>
    private static IReadOnlyList<string> ModuleNamesForTaxKinds(
        IReadOnlyList<string> kinds, int cadastroBranch, int productCode, GestoresConnectionSettingsDto settings) =>
        kinds.Select(kind => NormalizeTaxKey(kind) switch
            {
                "icms" or "cest_ean" or "cbenef" => "icms",
                "ncm" or "cest" => "ncm_cest",
                var other => other
            })
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(ModuleOrder)
            .ToArray();

    private static string NormalizeTaxKey(string? taxType) => (taxType ?? string.Empty).Trim().ToLowerInvariant();

    private static bool TryParseInt(string? value, out int number) =>
        int.TryParse(value?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out number);

    /// <summary>A positive integer branch id, given back trimmed as the monitor's branch id.</summary>
    private static bool TryParseBranchId(string? value, out string branchId)
    {
        branchId = value?.Trim() ?? string.Empty;
        return TryParseInt(branchId, out var number) && number > 0;
    }

    private static int ParseProductCode(string productCode) => TryParseInt(productCode, out var code) ? code : 0;

    private static int ResolveCadastroBranch(BranchMonitorDto? branch, ReturnRecord first) =>
        TryParseInt(branch?.Id ?? first.BranchId, out var number) ? number : 0;

    /// <summary>
    /// Marks each group's stored records with its own item's outcome (applied, skipped, or retry with
    /// backoff for a failure) and refreshes the product's monitor event.
    /// </summary>
    private async Task WriteMonitorRecordStatesAsync(
        GestoresConnectionSettingsDto settings,
        IEnumerable<(IGrouping<ReturnGroupKey, ReturnRecord> Group, ProductReturnApplicationItemDto Item)> groups,
        CancellationToken cancellationToken)
    {
        foreach (var (group, item) in groups)
        {
            var status = item.Status == "failed" ? "retry" : item.Status;
            await TryMarkAsync(settings, group.ToArray(), status, item.Message, cancellationToken);
            await TryInsertProductEventAsync(settings, group.Key.BranchId, group.First().BranchName ?? string.Empty,
                group.Key.ProductCode, status, group.Key.ScenarioCode, item.Message, cancellationToken);
        }
    }

    /// <summary>
    /// Returns the lowest id_produto among active rows for the branch and code, locking that row
    /// until the transaction ends. It never returns null: when no active row exists it throws with
    /// the reason (deleted, inactive, other branch, not found).
    /// </summary>
    private static async Task<ProductRow> LoadProductForUpdateAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        int cadastroBranch,
        string productCode,
        CancellationToken cancellationToken)
    {
        // The sit and inativo columns are read through to_jsonb, so a missing column yields null
        // instead of a query error. Null or blank counts as active ('A' and 'N'). The code is
        // compared as text, so "015" does not match 15.
        await using var command = new NpgsqlCommand(
            """
            select
                id_produto,
                cod_produto::text,
                coalesce(desc_produto, ''),
                coalesce(cod_barra, cbarra, ''),
                coalesce(ncm, ''),
                coalesce(cest, ''),
                coalesce(participa_lei_224_2025, 'N')
            from est_produto
            where cod_filial = @cod_filial
              and cod_produto::text = @cod_produto
              and data_ex is null
              and coalesce(upper(nullif(trim(to_jsonb(est_produto)->>'sit'), '')), 'A') = 'A'
              and coalesce(upper(nullif(trim(to_jsonb(est_produto)->>'inativo'), '')), 'N') not in ('S', '1', 'T')
            order by id_produto
            limit 1
            for update;
            """,
            connection,
            transaction);
        command.Parameters.AddWithValue("cod_filial", cadastroBranch);
        command.Parameters.AddWithValue("cod_produto", productCode ?? string.Empty);

        // The reader must be closed before the fallback query below, because Npgsql runs only one
        // command at a time per connection.
        await using (var reader = await command.ExecuteReaderAsync(cancellationToken))
        {
            if (await reader.ReadAsync(cancellationToken))
            {
                return new ProductRow(
                    reader.GetInt64(0),
                    reader.GetString(1),
                    reader.GetString(2),
                    reader.GetString(3),
                    reader.GetString(4),
                    reader.GetString(5),
                    reader.GetString(6));
            }
        }

        var message = await BuildUnavailableProductMessageAsync(
            connection,
            transaction,
            cadastroBranch,
            productCode ?? string.Empty,
            cancellationToken);
        throw new InvalidOperationException(message);
    }
}
