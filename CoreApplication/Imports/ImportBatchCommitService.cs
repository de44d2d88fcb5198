/*
 * BuildPlanAsync reads a products batch's stored preview rows and checks the seg_tabela sequences
 * for the chosen branch. It then asks the repository which valid barcodes already exist in the
 * catalog branch and labels each row skip, update or create. CommitAsync rebuilds that plan and
 * refuses cancelled or unconfirmed batches and missing sequences. Otherwise it saves the writable
 * rows in one repository call, then records a commit audit on the batch whether the save succeeded
 * or failed.
 */
using Core.Application.Abstractions;
using Core.Application.One;
using Core.Domain.Imports;

namespace Core.Application.Imports;

/// <summary>
/// Plans and writes a products batch into the catalog (cadastro) branch of the Gestores branch
/// chosen: rows with errors are skipped, products whose barcode the catalog already holds are
/// updated, the rest created with codes from seg_tabela.
/// </summary>
public sealed class ImportBatchCommitService(
    IImportBatchStore store,
    ICoreSettingsStore settingsStore,
    IGestoresSequenceService sequences,
    IGestoresImportRepository repository)
{
    /// <summary>
    /// Tables whose sequences ValidateSequencesAsync must find before products can be written.
    /// </summary>
    private static readonly string[] ProductTables = ["est_produto"];

    public async Task<ImportBatchCommitPlan> BuildPlanAsync(string batchId, int branch, CoreWriteUser user, CancellationToken cancellationToken)
    {
        var batch = await store.GetAsync(batchId, cancellationToken)
            ?? throw new InvalidOperationException("Lote de importacao nao encontrado.");
        var rows = ImportBatchService.ReadProductRows(batch);
        var settings = (await settingsStore.GetAsync(cancellationToken)).Gestores;
        var status = await sequences.ValidateSequencesAsync(settings, branch, ProductTables, cancellationToken);
        var barcodes = rows.Where(row => row.Valid && row.Data is not null).Select(row => row.Data!.Barcode).ToArray();
        // Looked up in the catalog branch resolved by the sequence check, which may differ from
        // the operational branch when the catalog is shared.
        var existing = await repository.FindProductIdsAsync(settings, status.CadastroBranch, barcodes, cancellationToken);

        var items = rows.Select(row =>
        {
            var item = new ImportBatchCommitPlanItem
            {
                RowNumber = row.RowNumber,
                Barcode = row.Data?.Barcode ?? string.Empty,
                Description = row.Data?.Description ?? string.Empty
            };
            if (!row.Valid || row.Data is null)
            {
                // A skipped row's reason is its preview errors joined with spaces.
                return item with { Action = "skip", Reason = string.Join(" ", row.Errors) };
            }

            // Create or update is a forecast. CommitAsync reports the counts from what the
            // repository says it actually did.
            return existing.TryGetValue(row.Data.Barcode, out var productId)
                ? item with { Action = "update", ProductId = productId, Reason = "Produto ja cadastrado com este codigo de barras." }
                : item with { Action = "create" };
        }).ToArray();

        return new ImportBatchCommitPlan
        {
            BatchId = batch.BatchId,
            Kind = batch.Kind,
            Status = batch.Status,
            OperationalBranch = status.OperationalBranch,
            CadastroBranch = status.CadastroBranch,
            SharedCadastro = status.SharedCadastro,
            SequencesReady = status.Ready,
            MissingSequences = status.MissingTables,
            CreateCount = items.Count(item => item.Action == "create"),
            UpdateCount = items.Count(item => item.Action == "update"),
            SkipCount = items.Count(item => item.Action == "skip"),
            Items = items
        };
    }

    public async Task<ImportBatchCommitResult> CommitAsync(string batchId, int branch, CoreWriteUser user, CancellationToken cancellationToken)
    {
        // Rebuilt here so the classification reflects the catalog at commit time, not when the
        // plan was last shown.
        var plan = await BuildPlanAsync(batchId, branch, user, cancellationToken);
        var result = new ImportBatchCommitResult
        {
            BatchId = plan.BatchId,
            OperationalBranch = plan.OperationalBranch,
            CadastroBranch = plan.CadastroBranch,
            Skipped = plan.SkipCount,
            Items = plan.Items
        };

        // Status is checked before sequences, so a preview_ready batch is told to confirm even
        // when sequences are also missing. Other statuses, such as waiting_confirmation, proceed
        // once sequences are ready.
        var refusal = plan.Status switch
        {
            "cancelled" => "Lote de importacao cancelado nao pode ser gravado no Gestores.",
            "preview_ready" => "Confirme a previa do lote antes de gravar no Gestores.",
            _ when !plan.SequencesReady => "Sequencias seg_tabela ausentes na filial de cadastro: " + string.Join(", ", plan.MissingSequences) + ".",
            _ => null
        };
        if (refusal is not null)
        {
            // A refusal returns before any write and leaves no commit audit on the batch.
            return result with { Status = "refused", Message = refusal };
        }

        var batch = await store.GetAsync(batchId, cancellationToken)
            ?? throw new InvalidOperationException("Lote de importacao nao encontrado.");
        // The Gestores login is recorded as author when present; otherwise the One e-mail is used.
        var auditUser = string.IsNullOrWhiteSpace(user.GestoresLogin) ? user.Email : user.GestoresLogin;
        // Plan items are matched back to stored rows by row number, so only create and update rows
        // reach the repository.
        var writable = plan.Items.Where(item => item.Action != "skip").Select(item => item.RowNumber).ToHashSet();
        var products = ImportBatchService.ReadProductRows(batch)
            .Where(row => writable.Contains(row.RowNumber))
            .Select(row => row.Data!)
            .ToArray();

        try
        {
            var saved = await repository.SaveProductsAsync(
                (await settingsStore.GetAsync(cancellationToken)).Gestores,
                new GestoresProductImport { CadastroBranch = plan.CadastroBranch, AuditUser = auditUser, Products = products },
                cancellationToken);
            // Keyed by barcode so each written plan item receives the product id the repository
            // returned, including ids of newly created products.
            var ids = saved.ToDictionary(item => item.Barcode, item => item);
            result = result with
            {
                Success = true,
                Status = "committed",
                Created = saved.Count(item => item.Action == "created"),
                Updated = saved.Count(item => item.Action == "updated"),
                Items = plan.Items
                    .Select(item => item.Action != "skip" && ids.TryGetValue(item.Barcode, out var written)
                        ? item with { ProductId = written.ProductId }
                        : item)
                    .ToArray()
            };
            // Set in a second step because the message reads the Created and Updated counts just
            // assigned.
            result = result with { Message = $"{result.Created} produto(s) criado(s), {result.Updated} atualizado(s), {result.Skipped} ignorado(s)." };
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Any failure other than cancellation becomes a failed result carrying the exception
            // text. Cancellation propagates and skips the audit below.
            result = result with { Status = "failed", Message = "Falha ao gravar o lote no Gestores: " + exception.Message };
        }

        // The batch ends as committed or commit_failed, while the audit's Status carries the
        // result status, committed or failed.
        await store.UpdateCommitAsync(batchId, new ImportBatchCommitAudit
        {
            BatchStatus = result.Success ? "committed" : "commit_failed",
            Status = result.Status,
            CommittedAt = DateTimeOffset.UtcNow,
            Message = result.Message,
            OneUserId = user.OneUserId,
            OneUserEmail = user.Email,
            GestoresUserId = user.GestoresUserId,
            GestoresLogin = user.GestoresLogin,
            AuditUser = auditUser,
            OperationalBranch = plan.OperationalBranch,
            CadastroBranch = plan.CadastroBranch
        }, cancellationToken);
        return result;
    }
}
