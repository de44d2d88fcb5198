/*
 * Turns the progress of applying returned product data into a monitor activity update, combining
 * counters from pages already finished with those of the page in progress. Report sums each
 * counter and builds the status text with BuildMessage. It then passes both, with the current
 * product and branch details, to the activity service under the "applying" stage.
 */
using MivaNia.Api.Models;

namespace MivaNia.Api.Services;

internal static class MixFiscalReturnActivityProgress
{
    public static void Report(
        IMonitorActivityStateService monitorActivities,
        string activityKey,
        string endpointName,
        int returnedItems,
        ProductReturnApplicationResultDto completedPages,
        ProductReturnApplicationProgressDto currentPage)
    {
        // Finished pages add their read count to both the total and the analyzed figure, so their
        // products count as fully analyzed. For example, 200 read earlier plus a page at 30 of 100
        // gives 230/300.
        var total = completedPages.ProductsRead + currentPage.ProductsTotal;
        var analyzed = completedPages.ProductsRead + currentPage.ProductsAnalyzed;
        var applied = completedPages.ProductsApplied + currentPage.ProductsApplied;
        var skipped = completedPages.ProductsSkipped + currentPage.ProductsSkipped;
        var failed = completedPages.ProductsFailed + currentPage.ProductsFailed;
        var changed = completedPages.ProductsChanged + currentPage.ProductsChanged;

        monitorActivities.Update(
            activityKey,
            "applying",
            $"Conferindo {endpointName} no Gestores",
            BuildMessage(returnedItems, total, analyzed, applied, skipped, failed, changed),
            returnedItems,
            total,
            analyzed,
            applied,
            skipped,
            failed,
            changed,
            currentPage.CurrentProductIndex,
            currentPage.CurrentProductCode,
            currentPage.CurrentProductDescription,
            currentPage.CurrentBranchName,
            currentPage.Modules);
    }

    public static string BuildMessage(
        int returnedItems,
        int total,
        int analyzed,
        int applied,
        int skipped,
        int failed,
        int changed)
    {
        var parts = new List<string>
        {
            $"{returnedItems} retorno(s) recebidos da MixFiscal.",
            $"{analyzed}/{total} produto(s) conferido(s)."
        };

        // Each optional part appears only for a positive count, so zero counters add no text.
        if (changed > 0)
        {
            parts.Add($"{changed} atualizado(s) no Gestores.");
        }

        // Applied products that were not changed count as already correct. With applied 10 and
        // changed 4, the text reports 4 updated and 6 already correct, and the floor at zero keeps
        // a larger changed count from yielding a negative.
        var alreadyCorrect = Math.Max(0, applied - changed);
        if (alreadyCorrect > 0)
        {
            parts.Add($"{alreadyCorrect} ja estava(m) correto(s).");
        }

        if (skipped > 0)
        {
            parts.Add($"{skipped} nao foi(ram) alterado(s) nesta etapa.");
        }

        if (failed > 0)
        {
            parts.Add($"{failed} exigem conferência porque não foram aplicados automaticamente no Gestores. O motivo pode ser uma informação pendente da MixFiscal ou uma pendência no Gestores.");
        }

        return string.Join(' ', parts);
    }
}
