/*
 * Applies returned product fiscal records to the product registrations, one branch-and-product
 * group at a time, and reports progress while it runs. ApplyAsync loads the records and an
 * optional portal XML cache over one shared connection. It then processes groups in parallel, and
 * each group gets its own connection and transaction. Inside a group, each pending record's
 * artifacts go to ApplyArtifactsAsync, and the group commits once at the end; any exception rolls
 * the group back and marks its pending records failed. Items from all workers collect in a
 * concurrent bag, and progress snapshots are taken under a lock. LoadProductAsync locks the
 * product row inside the group transaction.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using MivaNia.Api.Models;
using Npgsql;

namespace MivaNia.Api.Services;

public sealed partial class ProductReturnApplicationService : IProductReturnApplicationService
{
    public async Task<ProductReturnApplicationResultDto> ApplyAsync(
        ProductReturnApplicationRequestDto request,
        Action<ProductReturnApplicationProgressDto>? progress,
        CancellationToken cancellationToken)
    {
        // Configuration is initialized before anything else so that the branch and module settings
        // read below exist on a first run.
        await _appConfigurationService.InitializeIfNeededAsync(cancellationToken);

        // The validation result does not gate the group loop below; its items are only counted by
        // level and returned with the result.
        var validation = Validate(request);
        // This connection serves only index checks and record loading; each group below opens its
        // own connection so that groups can run transactions concurrently.
        await using var connection = await _connectionFactory.CreateConnectionAsync(cancellationToken);
        await _performanceIndexService.EnsureRequiredIndexesAsync(connection, cancellationToken);
        var records = await LoadRecordsAsync(connection, request, cancellationToken);
        // A blank or missing path leaves the cache null, so later lookups through portalXmlCache?.
        // yield no portal artifact and only database artifacts are used.
        var portalXmlCache = string.IsNullOrWhiteSpace(request.PortalXmlPath)
            ? null
            : await LoadXmlSourceCacheAsync(request.PortalXmlPath.Trim(), cancellationToken);
        // Records sharing a branch id and product code form one group, because one product row is
        // locked and updated per group.
        var groups = records
            .GroupBy(record => new ReturnGroupKey(record.BranchId, record.ProductCode))
            .ToArray();
        // A ConcurrentBag is used because up to four group workers add items at the same time, and
        // the final result is sorted anyway, so insertion order does not matter.
        var items = new ConcurrentBag<ProductReturnApplicationItemDto>();
        var progressLock = new object();

        // Local callback shared by every worker; it reads the bag and the groups array, so it may
        // be called at any time, including before and after the parallel loop.
        void ReportProgress(
            ReturnGroupKey? currentGroup = null,
            IReadOnlyList<ReturnRecord>? currentRecords = null)
        {
            // Picks the first non-blank product description of the current records and falls back
            // to "Produto {code}". For example, descriptions "" and "Arroz" give "Arroz", while
            // all-blank descriptions for code 10 give "Produto 10". With no group it yields an
            // empty title.
            var currentTitle = FirstNotBlank(currentRecords?.Select(record => record.ProductDescription)
                .Append(currentGroup is null ? string.Empty : $"Produto {currentGroup.ProductCode}")
                .ToArray()
                ?? Array.Empty<string>());
            var currentBranchName = FirstNotBlank(currentRecords?.Select(record => record.BranchName)
                .Append(currentGroup?.BranchId ?? string.Empty)
                .ToArray()
                ?? Array.Empty<string>());
            // Gives a 1-based position of the current group in the groups array. It is 0 when no
            // group is given, and also 0 when the key is not found, because FindIndex returns -1.
            var currentGroupIndex = currentGroup is null
                ? 0
                : Array.FindIndex(groups, group => EqualityComparer<ReturnGroupKey>.Default.Equals(group.Key, currentGroup)) + 1;
            // The lock keeps the snapshot and the callback serialized, so the caller's progress
            // delegate is never invoked by two workers at once. Counts are taken from a single
            // ToArray snapshot so that they agree with each other.
            lock (progressLock)
            {
                var itemsSnapshot = items.ToArray();
                progress?.Invoke(new ProductReturnApplicationProgressDto(
                    groups.Length,
                    itemsSnapshot.Length,
                    itemsSnapshot.Count(item => item.Status == "applied"),
                    itemsSnapshot.Count(item => item.Status == "skipped"),
                    itemsSnapshot.Count(item => item.Status == "failed"),
                    itemsSnapshot.Count(item => item.Status == "applied" && item.AppliedFields.Count > 0),
                    BuildModuleProgress(moduleTotals, itemsSnapshot),
                    Math.Max(0, currentGroupIndex),
                    currentGroup?.ProductCode ?? string.Empty,
                    currentTitle,
                    currentBranchName));
            }
        }

        // Initial report with no current group, so the caller sees the group total before any work
        // starts.
        ReportProgress();

        // Worker count follows the processor count but is clamped: 1 processor gives 2 workers, 3
        // gives 3, and 16 gives 4.
        var groupWorkerCount = Math.Clamp(Environment.ProcessorCount, 2, 4);
        await Parallel.ForEachAsync(groups, new ParallelOptions
        {
            MaxDegreeOfParallelism = groupWorkerCount,
            CancellationToken = cancellationToken
        }, async (group, groupCancellationToken) =>
        {
            // A null value here is handled further down, once the branch configuration check and
            // the source-context filter have passed.
            var cadastroBranch = TryParsePositiveInt(group.Key.BranchId);

            // Declared outside the try so the catch block can still reach the transaction for a
            // rollback.
            NpgsqlConnection? groupConnection = null;
            NpgsqlTransaction? groupTransaction = null;
            // Records already marked AppliedFiscal are skipped unless request.Force is set. If
            // every record is skipped, the loops below add nothing for this group.
            var pendingRecords = group
                .Where(record => !record.AppliedFiscal || request.Force)
                .ToArray();

            try
            {
                // Branch configurations are fetched inside each group rather than once, so every
                // worker does its own lookup.
                var branchConfigurations = await _configurationService.GetBranchIntegrationsAsync(groupCancellationToken);
                var configuredBranch = branchConfigurations.FirstOrDefault(b => b.BranchId == group.Key.BranchId);
                // An unknown branch fails every pending record with category "configuracao", and
                // no connection is opened for the group.
                if (configuredBranch is null)
                {
                    foreach (var item in pendingRecords)
                    {
                        items.Add(new ProductReturnApplicationItemDto(
                            item.EsProdutoReturnId,
                            item.BranchId,
                            item.BranchName,
                            item.ProductCode,
                            item.ProductDescription,
                            item.RetornoRowNr,
                            item.FiscalCfopCode,
                            item.FiscalCfopDescription,
                            "failed",
                            0,
                            EmptyApplications(),
                            $"Filial {group.Key.BranchId} não encontrada nas configurações locais.",
                            new[] { "configuracao" }));
                    }
                    ReportProgress(group.Key, group.ToArray());
                    return;
                }

                // Records whose source context matches the configured branch are dropped here. If
                // none remain, the group only reports progress and returns without adding any
                // item.
                pendingRecords = pendingRecords
                    .Where(r => !SourceContextMatches(r, configuredBranch))
                    .ToArray();

                if (pendingRecords.Length == 0)
                {
                    ReportProgress(group.Key, group.ToArray());
                    return;
                }

                // A branch id that TryParsePositiveInt could not turn into a value fails every
                // remaining record with category "cadastro", because the product lookup needs an
                // integer branch.
                if (cadastroBranch is null)
                {
                    foreach (var item in pendingRecords)
                    {
                        items.Add(new ProductReturnApplicationItemDto(
                            item.EsProdutoReturnId,
                            item.BranchId,
                            item.BranchName,
                            item.ProductCode,
                            item.ProductDescription,
                            item.RetornoRowNr,
                            item.FiscalCfopCode,
                            item.FiscalCfopDescription,
                            "failed",
                            0,
                            EmptyApplications(),
                            $"Filial de cadastro inválida no produto retornado: {group.Key.BranchId}.",
                            new[] { "cadastro" }));
                    }
                    ReportProgress(group.Key, group.ToArray());
                    return;
                }

                // The await using declarations dispose the connection and transaction when the try
                // block exits. That happens before the catch block runs, which is why the rollback
                // there tolerates InvalidOperationException, the base of ObjectDisposedException.
                groupConnection = await _connectionFactory.CreateConnectionAsync(groupCancellationToken);
                await using var groupConnectionHandle = groupConnection;
                groupTransaction = await groupConnection.BeginTransactionAsync(groupCancellationToken);
                await using var groupTransactionHandle = groupTransaction;

                // Throws when no active product row exists; the catch block then marks every
                // pending record failed with that message.
                var product = await LoadProductAsync(
                    groupConnection,
                    groupTransaction,
                    cadastroBranch.Value,
                    group.Key.ProductCode,
                    groupCancellationToken);
                var artifacts = await LoadArtifactsAsync(
                    groupConnection,
                    groupTransaction,
                    group.Key.BranchId,
                    product,
                    groupCancellationToken);
                var selectedArtifact = SelectXmlArtifact(artifacts);
                // Portal artifacts are keyed by the normalized product code, so this lookup has to
                // normalize the code the same way the cache did.
                var selectedPortalXmlArtifact = SelectPortalXmlArtifact(
                    portalXmlCache?.ArtifactesByGroup
                        .GetValueOrDefault(new ReturnGroupKey(
                            group.Key.BranchId,
                            NormalizeProductLookup(group.Key.ProductCode))));
                var applyPortalTax = ShouldApplyPortalXmlTax(request.Modules);
                var applyPortalIndicators = HasIndicatorModule(request.Modules);
                // A portal XML artifact takes precedence over the one selected from the database
                // artifacts. Portal overrides are then applied to whichever artifact won, with tax
                // values included only when applyPortalTax is set.
                selectedArtifact = selectedPortalXmlArtifact ?? selectedArtifact;
                selectedArtifact = ApplyPortalXmlOverrides(selectedArtifact, group.Key.ProductCode, applyPortalTax);
                // Diagnostic logging of the chosen XML sources, emitted only for this single
                // product code and only when the portal artifact was used.
                if (selectedPortalXmlArtifact is not null && group.Key.ProductCode == "15651")
                {
                    _logger?.LogInformation(
                        "Fonte XML de retorno do produto {Product}: filial {Branch}, fonte={Source}, arquivo={Path}, pis={PisRateSource}, csosn={CsosnSource}, aliqpis={AliqPisSource}",
                        group.Key.ProductCode,
                        group.Key.BranchId,
                        selectedArtifact?.Origin ?? "-",
                        selectedArtifact?.Path ?? "-",
                        selectedArtifact?.PisRateSourcePath ?? "-",
                        selectedArtifact?.CsosnSourcePath ?? "-",
                        selectedArtifact?.AliqPisSourcePath ?? "-");
                }
                // A new cache per group, shared by all records of the group across every
                // ApplyArtifactsAsync call below.
                var fiscalCache = new FiscalMatchCache();
                foreach (var record in pendingRecords)
                {
                    // Cancellation is checked per record; the resulting exception lands in the
                    // catch block, which rolls back the whole group.
                    groupCancellationToken.ThrowIfCancellationRequested();
                    var recordApplications = EmptyApplications();
                    Dictionary<string, FiscalIntegrationFailure> failures = [];
                    var warnings = new List<string>();
                    var coverageModules = new List<string>();
                    if (!SourceContextMatches(record, configuredBranch))
                    {
                        warnings.Add(BuildSourceContextWarning(record, configuredBranch));
                    }

                    // The Lei224_2025 module is queued only when the product's mix groups contain
                    // "L224" and an artifact exists. A portal-origin artifact qualifies at once,
                    // and the && short-circuit skips the ResolveAliquotasLei224Async query in that
                    // case.
                    if (product.GruposMixCompleto.Contains("L224", StringComparer.OrdinalIgnoreCase)
                        && selectedArtifact is not null)
                    {
                        var lei224 = selectedArtifact.Origin.Contains("portal", StringComparison.OrdinalIgnoreCase)
                            || (await ResolveAliquotasLei224Async(
                                    groupConnection,
                                    groupTransaction,
                                    group.Key.BranchId,
                                    selectedArtifact,
                                    product.GruposMixCompleto,
                                    groupCancellationToken)).ShouldApply;
                        if (lei224)
                        {
                            recordApplications[RetApplyModules.Lei224_2025] = selectedArtifact;
                        }
                    }

                    // Without any artifact, a record is either skipped, or only its queued modules
                    // are attempted, with SourceMissing failures recorded for them.
                    if (selectedArtifact is null)
                    {
                        if (recordApplications.Count == 0)
                        {
                            // The short "not returned in branch" text is used only for a lone
                            // pending record with a matching code and a blank description. Every
                            // other case gets the origin-missing message.
                            var message = pendingRecords.Length == 1
                                && string.Equals(record.ProductCode, group.Key.ProductCode, StringComparison.Ordinal)
                                && string.IsNullOrWhiteSpace(record.ProductDescription)
                                    ? $"Produto {group.Key.ProductCode} não retornado na filial {group.Key.BranchId}."
                                    : BuildRecordOriginMissingMessage(record);
                            items.Add(new ProductReturnApplicationItemDto(
                                record.EsProdutoReturnId,
                                record.BranchId,
                                record.BranchName,
                                record.ProductCode,
                                FirstNotBlank(record.ProductDescription, product.DescProduto),
                                record.RetornoRowNr,
                                record.FiscalCfopCode,
                                record.FiscalCfopDescription,
                                "skipped",
                                coverageModules.Count,
                                EmptyApplications(),
                                message,
                                coverageModules));
                            ReportProgress(group.Key, pendingRecords);
                            continue;
                        }

                        // Seeds one SourceMissing failure per queued module, keyed
                        // case-insensitively to match the module dictionaries.
                        failures = recordApplications.ToDictionary(
                            item => item.Key,
                            _ => new FiscalIntegrationFailure(
                                FiscalIntegrationFailureCode.SourceMissing,
                                BuildRecordOriginMissingMessage(record)),
                            StringComparer.OrdinalIgnoreCase);
                        // When existing values may be overwritten, each requested module that has
                        // no failure yet is marked SourceMissing and counted in coverage.
                        // CstPisCofins also adds its companion modules to coverage first.
                        if (!request.PreserveExistingValues)
                        {
                            foreach (var module in FromRetModules(request.Modules))
                            {
                                if (failures.ContainsKey(module))
                                {
                                    continue;
                                }

                                if (module == RetApplyModules.CstPisCofins)
                                {
                                    coverageModules.AddRange(CompanionModules(module));
                                }
                                coverageModules.Add(module);

                                failures[module] = new FiscalIntegrationFailure(
                                    FiscalIntegrationFailureCode.SourceMissing,
                                    BuildRecordOriginMissingMessage(record));
                            }
                        }
                        if (recordApplications.Count > 0)
                        {
                            await ApplyArtifactsAsync(
                            groupConnection,
                            groupTransaction,
                            product.IdProduto,
                            group.Key.BranchId,
                            request,
                            record,
                            recordApplications,
                            failures,
                            warnings,
                            fiscalCache,
                            portalXmlCache,
                            applyPortalTax,
                            applyPortalIndicators,
                            items,
                            () => ReportProgress(group.Key, pendingRecords),
                            groupCancellationToken);
                        }
                    }
                    else
                    {
                        // The level-4 special-regime step runs only when the record does not reuse
                        // level-4 XML, and either the record is level 5/6 or some level-4
                        // cfop_4d/cest_4 artifact carries mixed evidence or a verified rate. A
                        // level 5/6 record with no such artifact gets nothing from this step,
                        // because the FirstOrDefault below uses the same predicate.
                        if (!record.ReusaXmlLevel4 && (IsLevel56(record) || artifacts.Any(artifact =>
                                artifact.Level == 4
                                && artifact.Origin is "cfop_4d" or "cest_4"
                                && (artifact.IsMistaEvidence || artifact.TemAliquotaVerificada))))
                        {
                            var level4Artifact = artifacts.FirstOrDefault(artifact =>
                                artifact.Level == 4
                                && artifact.Origin is "cfop_4d" or "cest_4"
                                && (artifact.IsMistaEvidence || artifact.TemAliquotaVerificada));
                            if (level4Artifact is not null)
                            {
                                // Runs as a separate apply call with a one-entry dictionary
                                // holding only the IcmsStRegimeEspecial module. It shares the
                                // record's failures, warnings and cache with the main call that
                                // follows.
                                await ApplyArtifactsAsync(
                                    groupConnection,
                                    groupTransaction,
                                    product.IdProduto,
                                    group.Key.BranchId,
                                    request,
                                    record,
                                    new[] { FirmwareModules.IcmsStRegimeEspecial }.ToDictionary(
                                        module => module,
                                        _ => level4Artifact,
                                        StringComparer.OrdinalIgnoreCase),
                                    failures,
                                    warnings,
                                    fiscalCache,
                                    portalXmlCache,
                                    applyPortalTax,
                                    applyPortalIndicators,
                                    items,
                                    () => ReportProgress(group.Key, pendingRecords),
                                    groupCancellationToken);
                            }
                        }
                        // The main apply call for the modules queued in recordApplications; it
                        // runs after the regime step inside the same transaction.
                        await ApplyArtifactsAsync(
                            groupConnection,
                            groupTransaction,
                            product.IdProduto,
                            group.Key.BranchId,
                            request,
                            record,
                            recordApplications,
                            failures,
                            warnings,
                            fiscalCache,
                            portalXmlCache,
                            applyPortalTax,
                            applyPortalIndicators,
                            items,
                            () => ReportProgress(group.Key, pendingRecords),
                            groupCancellationToken);
                        if (!request.PreserveExistingValues)
                        {
                            // After the apply call, failures is rebuilt as one SourceMissing entry
                            // per module key still in recordApplications. The entries carry a
                            // product-level message, and CoverFailedDecisionModules then receives
                            // them.
                            failures = recordApplications.Keys.ToDictionary(
                                module => module,
                                module => new FiscalIntegrationFailure(
                                    FiscalIntegrationFailureCode.SourceMissing,
                                    $"Dados {ModuleLabel(module)} não retornados para o produto {group.Key.ProductCode}."),
                                StringComparer.OrdinalIgnoreCase);
                            RetFailureAnalysis.CoverFailedDecisionModules(
                                recordApplications,
                                failures,
                                group.Key.ProductCode,
                                ModuleLabel);
                        }

                        // If the dictionary is empty after the apply call, the record is reported
                        // as skipped with the nothing-to-apply message, and the coverage-filling
                        // step below is not reached.
                        if (recordApplications.Count == 0)
                        {
                            items.Add(new ProductReturnApplicationItemDto(
                                record.EsProdutoReturnId,
                                record.BranchId,
                                record.BranchName,
                                record.ProductCode,
                                FirstNotBlank(record.ProductDescription, product.DescProduto),
                                record.RetornoRowNr,
                                record.FiscalCfopCode,
                                record.FiscalCfopDescription,
                                "skipped",
                                coverageModules.Count,
                                EmptyApplications(),
                                BuildNothingToApplyMessage(record),
                                coverageModules));
                            ReportProgress(group.Key, pendingRecords);
                            continue;
                        }
                        // Same coverage filling as in the no-artifact branch, but with the
                        // product-level message; requested modules that already have a failure
                        // entry are left untouched.
                        if (!request.PreserveExistingValues)
                        {
                            foreach (var module in FromRetModules(request.Modules))
                            {
                                if (failures.ContainsKey(module))
                                {
                                    continue;
                                }

                                if (module == RetApplyModules.CstPisCofins)
                                {
                                    coverageModules.AddRange(CompanionModules(module));
                                }
                                coverageModules.Add(module);

                                failures[module] = new FiscalIntegrationFailure(
                                    FiscalIntegrationFailureCode.SourceMissing,
                                    $"Dados {ModuleLabel(module)} não retornados para o produto {group.Key.ProductCode}.");
                            }
                        }
                    }
                }

                // One commit per group, so every record's changes and the product row lock are
                // released together. An exception anywhere before this point discards the whole
                // group's changes.
                await groupTransaction.CommitAsync(groupCancellationToken);
                ReportProgress(group.Key, pendingRecords);
            }
            catch (Exception exception)
            {
                if (groupTransaction is not null)
                {
                    try
                    {
                        // CancellationToken.None keeps a cancelled request from also aborting its
                        // own rollback.
                        await groupTransaction.RollbackAsync(CancellationToken.None);
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }

                // Every pending record of the group is reported failed with the exception text and
                // category "processamento", including records for which items were already added
                // above.
                foreach (var item in pendingRecords)
                {
                    items.Add(new ProductReturnApplicationItemDto(
                        item.EsProdutoReturnId,
                        item.BranchId,
                        item.BranchName,
                        item.ProductCode,
                        item.ProductDescription,
                        item.RetornoRowNr,
                        item.FiscalCfopCode,
                        item.FiscalCfopDescription,
                        "failed",
                        0,
                        EmptyApplications(),
                        exception.Message,
                        new[] { "processamento" }));
                }
                ReportProgress(group.Key, pendingRecords);
            }
        });

        // Final report with no current group, after every worker has finished.
        ReportProgress();

        // Totals are counted from the bag after the parallel loop, so they include items from
        // every group.
        var appliedCount = items.Count(item => item.Status == "applied");
        var skippedCount = items.Count(item => item.Status == "skipped");
        var failedCount = items.Count(item => item.Status == "failed");

        // materialChanges and moduleTotals are members of this class shared by the group workers.
        // At most 200 changes are returned, and the flag after the list tells the caller that more
        // existed. Items are ordered by branch and then by product code.
        return new ProductReturnApplicationResultDto(
            records.Count,
            groups.Length,
            appliedCount,
            skippedCount,
            failedCount,
            validation.Items.Count(item => item.Level == "warning"),
            validation.Items.Count(item => item.Level == "error"),
            BuildModuleProgress(moduleTotals, items.ToArray()),
            materialChanges.Count,
            (materialChanges
                .Take(200)
                .Select(change => new ProductReturnMaterialChangeDto(
                    change.ProductCode,
                    change.ProductDescription,
                    change.BranchName,
                    change.Module,
                    change.ModuleLabel,
                    change.Fields,
                    change.Source,
                    change.SourceLabel,
                    change.Level,
                    change.Cfop,
                    change.NoteNumber,
                    change.NoteDate,
                    change.NoteKey,
                    change.AmbientInfo,
                    change.Summary,
                    change.Atualizacao))
                .ToArray()),
            materialChanges.Count > 200,
            items.OrderBy(item => item.BranchId).ThenBy(item => item.ProductCode).ToArray(),
            validation.Items);
    }

    /// <summary>
    /// Loads the single active product for a branch and code, or throws InvalidOperationException
    /// with a diagnostic message; it never returns null in this code path.
    /// </summary>
    private static async Task<ProductRow?> LoadProductAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        int cadastroBranch,
        string productCode,
        CancellationToken cancellationToken)
    {
        // The sit and inativo flags are read through to_jsonb, so a missing column yields null and
        // falls back to 'A' or 'N' instead of failing the query. FOR UPDATE holds the row lock
        // until the group transaction ends, which serializes concurrent writers to the same
        // product. The barcode comes from cod_barra, then cbarra, then an empty string.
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
        // A null code is sent as an empty string, which matches no cod_produto text and so leads
        // to the throw below.
        command.Parameters.AddWithValue("cod_produto", productCode ?? string.Empty);

        // The reader is disposed inside this block before the message query runs, because Npgsql
        // allows only one open reader per connection.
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

        // The message is built with another query on the same transaction, and the exception ends
        // the group in the caller's catch block.
        var message = await BuildUnavailableProductMessageAsync(
            connection,
            transaction,
            cadastroBranch,
            productCode,
            cancellationToken);
        throw new InvalidOperationException(message);
    }
}
