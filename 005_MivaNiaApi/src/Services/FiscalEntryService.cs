/*
 * Pulls documents with the CLASSIFICADO status from MixFiscal for each enabled branch, stores and
 * validates each one, and in automatic mode launches the ready ones into Gestores, logging start
 * and end as communication events. Manual XML files take one of two paths: they are posted to
 * MixFiscal's collector endpoint, or they are stored, validated and launched directly, with the
 * branch found from the recipient CNPJ. Every launch goes through BuildLaunchPlanAsync, whose
 * blockers decide whether LaunchIntoGestoresAsync runs at all. A failure marks the stored document
 * rejected. A success sends ESCRITURADA back to MixFiscal and may remove the document from the
 * queue.
 */
using System.IO.Compression;
using System.IO;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Xml.Linq;
using MivaNia.Api.Models;
using Dapper;
using Npgsql;

namespace MivaNia.Api.Services;

public sealed partial class FiscalEntryService : IFiscalEntryService
{
    private const string TaxRuleModeXml = "xml";
    private const string TaxRuleModeProductAll = "product_all";
    private const string TaxRuleModeProductSuppliers = "product_suppliers";
    private const string ClassifiedStatus = "CLASSIFICADO";
    private const string WrittenStatus = "ESCRITURADA";
    /// <summary>
    /// Workflow states for a stored document. The sync loop counts documents by these exact
    /// strings, and LaunchAsync returns either rejected or launched.
    /// </summary>
    private const string ReadyStatus = "ready";
    private const string WaitingOperationStatus = "waiting_operation_link";
    private const string WaitingProductStatus = "waiting_product_link";
    private const string WaitingTaxRuleStatus = "waiting_tax_rule";
    private const string RejectedStatus = "rejected";
    private const string AlreadyRegisteredStatus = "already_registered";
    private const string LaunchedStatus = "launched";
    private readonly ICommunicationEventService _communicationEvents;
    private readonly HttpClient _httpClient;

    /// <summary>
    /// The HttpClient is used directly only for the manual XML POST; all other remote reads go
    /// through helper methods.
    /// </summary>
    public FiscalEntryService(ICommunicationEventService communicationEvents, HttpClient httpClient)
    {
        _communicationEvents = communicationEvents;
        _httpClient = httpClient;
    }

    public async Task<FiscalEntrySyncResultDto> SyncClassifiedAsync(IntegrationSettingsDto settings, CancellationToken cancellationToken)
    {
        // The disabled check comes before any remote call or logging, so a disabled integration
        // leaves no trace in the event log.
        if (!settings.FiscalEntry.Enabled)
        {
            throw new InvalidOperationException("A integracao de Escrituracao Fiscal esta desligada nas configuracoes.");
        }

        // Branch order in settings decides the order of the remote queries; disabled branches are
        // never queried.
        var enabledBranches = settings.Branches.Where(branch => branch.Enabled).ToArray();
        if (enabledBranches.Length == 0)
        {
            throw new InvalidOperationException("Nenhuma filial esta ligada para consultar notas fiscais classificadas.");
        }

        // These are running totals across all branches and pages. Each document loaded adds to
        // exactly one of ready, waiting, alreadyRegistered, rejected or launched.
        var keysReceived = 0;
        var documentsLoaded = 0;
        var ready = 0;
        var waitingOperation = 0;
        var waitingProduct = 0;
        var waitingTaxRule = 0;
        var rejected = 0;
        var launched = 0;
        var alreadyRegistered = 0;

        await _communicationEvents.LogAsync(
            settings.Gestores,
            new CommunicationEventCreateDto(
                System: "MixFiscal Escrituracao",
                Direction: "MixFiscal -> Monitor",
                Status: "processing",
                Title: "Consulta de notas classificadas iniciada",
                Detail: "Buscando chaves com status CLASSIFICADO sem filtro de periodo."),
            cancellationToken);

        foreach (var branch in enabledBranches)
        {
            // A branch with no usable token is skipped silently, so it adds nothing to the totals
            // and raises no error.
            var token = EffectiveToken(branch);
            if (string.IsNullOrWhiteSpace(token))
            {
                continue;
            }

            var page = 1;
            while (true)
            {
                // The page size is clamped to 1..300. A configured 500 becomes 300, and 0 or a
                // negative value becomes 1.
                var limit = Math.Clamp(settings.FiscalEntry.PageSize, 1, 300);
                var keysUrl = FiscalEntryMixFiscalUris.ClassifiedKeys(settings.FiscalEntry, page, limit);
                await LogMixFiscalRequestAsync(settings.Gestores, branch, "Payload consulta chaves classificadas", HttpMethod.Get, keysUrl, null, cancellationToken);

                var keys = await ReadClassifiedKeysAsync(settings.FiscalEntry, token, page, limit, cancellationToken);
                // An empty page ends this branch's loop. It is the only exit besides the
                // short-page check below.
                if (keys.Count == 0)
                {
                    break;
                }

                keysReceived += keys.Count;
                foreach (var key in keys)
                {
                    // Keys without an access key are counted in keysReceived but never fetched, so
                    // documentsLoaded can be lower than keysReceived.
                    if (string.IsNullOrWhiteSpace(key.AccessKey))
                    {
                        continue;
                    }

                    var documentUrl = FiscalEntryMixFiscalUris.Document(settings.FiscalEntry, key.AccessKey);
                    await LogMixFiscalRequestAsync(settings.Gestores, branch, "Payload consulta detalhe da nota", HttpMethod.Get, documentUrl, null, cancellationToken);

                    var documentPayload = await ReadDocumentAsync(settings.FiscalEntry, token, key.AccessKey, cancellationToken);
                    var document = documentPayload;
                    // The order matters: the document is upserted first to get its id, and
                    // validation then works on the stored row by that id, not on the payload in
                    // memory.
                    var documentId = await UpsertDocumentAsync(settings, branch, key, document, cancellationToken);
                    var validated = await ValidateDocumentAsync(settings, documentId, cancellationToken);

                    documentsLoaded++;

                    // Automatic launch is tried only for documents validated as ready, compared
                    // without regard to case. A launched or rejected result is counted here and
                    // skips the switch; any other result falls through and is counted by its
                    // validation status.
                    if (settings.FiscalEntry.AutomaticMode && string.Equals(validated.WorkflowStatus, ReadyStatus, StringComparison.OrdinalIgnoreCase))
                    {
                        var automaticResult = await LaunchAsync(settings, documentId, cancellationToken);
                        if (string.Equals(automaticResult.Status, LaunchedStatus, StringComparison.OrdinalIgnoreCase))
                        {
                            launched++;
                            continue;
                        }

                        if (string.Equals(automaticResult.Status, RejectedStatus, StringComparison.OrdinalIgnoreCase))
                        {
                            rejected++;
                            continue;
                        }
                    }

                    // Unlike the check above, this switch compares case-sensitively. Any status
                    // not listed, including one that differs only in case, is counted as rejected.
                    switch (validated.WorkflowStatus)
                    {
                        case ReadyStatus:
                            ready++;
                            break;
                        case WaitingOperationStatus:
                            waitingOperation++;
                            break;
                        case WaitingProductStatus:
                            waitingProduct++;
                            break;
                        case WaitingTaxRuleStatus:
                            waitingTaxRule++;
                            break;
                        case AlreadyRegisteredStatus:
                            alreadyRegistered++;
                            break;
                        default:
                            rejected++;
                            break;
                    }
                }

                // A page shorter than the limit ends paging without another request. With limit
                // 300, pages of 300 and then 120 stop after page 2 with 420 keys. Three full pages
                // cost a fourth request that comes back empty.
                if (keys.Count < limit)
                {
                    break;
                }

                page++;
            }
        }

        // Pending ESCRITURADA notifications are retried once per sync, after every branch is
        // processed. This covers documents found already registered here and notifications that
        // failed in earlier runs.
        var writtenConfirmed = await NotifyPendingWrittenStatusesAsync(settings, cancellationToken);

        // Any rejected or waiting document makes the run "attention". Launched and
        // already-registered documents leave it "success".
        var status = rejected > 0 || waitingOperation > 0 || waitingProduct > 0 || waitingTaxRule > 0 ? "attention" : "success";
        var message = $"{documentsLoaded} nota(s) carregada(s): {ready} pronta(s), {waitingOperation} aguardando vinculo CFOP/operacao, {waitingProduct} aguardando vinculo de produto, {waitingTaxRule} aguardando revisao ICMS e {rejected} rejeitada(s).";
        if (launched > 0)
        {
            message += $" {launched} nota(s) lancada(s) automaticamente no Gestores.";
        }

        if (alreadyRegistered > 0)
        {
            message += $" {alreadyRegistered} nota(s) ja existia(m) no Gestores; o status ESCRITURADA sera reenviado a MixFiscal ate ser aceito.";
        }

        if (writtenConfirmed > 0)
        {
            message += $" {writtenConfirmed} nota(s) ja lancada(s) confirmada(s) como ESCRITURADA na MixFiscal.";
        }

        // The closing event is logged even when no branch had a token; in that case every count in
        // the message is zero.
        await _communicationEvents.LogAsync(
            settings.Gestores,
            new CommunicationEventCreateDto(
                System: "MixFiscal Escrituracao",
                Direction: "MixFiscal -> Monitor",
                Status: status,
                Title: "Consulta de notas classificadas finalizada",
                Detail: message),
            cancellationToken);

        return new FiscalEntrySyncResultDto(status, message, keysReceived, documentsLoaded, ready, waitingOperation, waitingProduct, rejected);
    }

    public async Task<FiscalEntryXmlUploadResultDto> UploadManualXmlAsync(
        IntegrationSettingsDto settings,
        string fileName,
        string xml,
        CancellationToken cancellationToken)
    {
        if (!settings.FiscalEntry.Enabled)
        {
            throw new InvalidOperationException("A integracao de Escrituracao Fiscal esta desligada nas configuracoes.");
        }

        // Path.GetFileName drops any directory part of the client-supplied name, so only the bare
        // file name is checked and echoed in messages. The extension test ignores case, so ".XML"
        // passes.
        var cleanFileName = Path.GetFileName(fileName);
        if (string.IsNullOrWhiteSpace(cleanFileName) || !string.Equals(Path.GetExtension(cleanFileName), ".xml", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Selecione um arquivo XML valido.");
        }

        if (string.IsNullOrWhiteSpace(xml))
        {
            throw new InvalidOperationException("O arquivo XML selecionado esta vazio.");
        }

        // The XML is parsed and turned into the MixFiscal document shape before upload, so a
        // malformed file or a blocked CFOP fails here without any HTTP call.
        var parsedXml = FiscalEntryXmlPayloadBuilder.ParseFiscalXml(xml);
        var accessKey = FiscalEntryXmlPayloadBuilder.ExtractXmlAccessKey(parsedXml);
        var uploadPayload = FiscalEntryXmlPayloadBuilder.BuildMixFiscalDocumentFromXml(parsedXml);
        var blockedCfops = CfopsBlockedForFiscalEntry(uploadPayload.GetPropertyOrDefault("Itens"));
        if (blockedCfops.Count > 0)
        {
            throw new InvalidOperationException(BuildFiscalEntryCfopBlockedMessage(blockedCfops));
        }

        // Any enabled branch with a token can authenticate the upload, and the first one in
        // settings order is used. The branch is not matched to the XML's recipient.
        var branch = settings.Branches.FirstOrDefault(item => item.Enabled && !string.IsNullOrWhiteSpace(EffectiveToken(item)));
        if (branch is null)
        {
            throw new InvalidOperationException("Nenhuma filial habilitada possui chave MixFiscal para enviar XML manual.");
        }

        var uri = FiscalEntryMixFiscalUris.Build(settings.FiscalEntry.BaseUrl, "coletor/xml");
        using var request = new HttpRequestMessage(HttpMethod.Post, uri);
        request.Headers.TryAddWithoutValidation("X-API-Key", EffectiveToken(branch));
        // The body is a JSON array holding one object, whose key is the TaxRuleModeXml value "xml"
        // and whose value is the raw XML text.
        request.Content = JsonContent.Create(new[]
        {
            new Dictionary<string, object?>
            {
                [TaxRuleModeXml] = xml
            }
        }, options: JsonOptions);

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            // A non-success response becomes an exception whose text carries the HTTP code and at
            // most 1200 characters of the response body.
            throw new InvalidOperationException($"MixFiscal recusou o XML manual {cleanFileName}: HTTP {(int)response.StatusCode}. {Shorten(responseBody, 1200)}");
        }

        // The access key is optional here. When extraction yields nothing, the message leaves out
        // the key and the result carries null.
        var message = string.IsNullOrWhiteSpace(accessKey)
            ? $"XML {cleanFileName} enviado para processamento na MixFiscal."
            : $"XML {cleanFileName} enviado para processamento na MixFiscal. Chave {accessKey}.";

        await _communicationEvents.LogAsync(
            settings.Gestores,
            new CommunicationEventCreateDto(
                System: "MixFiscal Escrituracao",
                Direction: "Monitor -> MixFiscal",
                Status: "success",
                Title: "XML manual enviado",
                Detail: message,
                BranchId: branch.BranchId,
                BranchName: branch.BranchName),
            cancellationToken);

        return new FiscalEntryXmlUploadResultDto("success", message, cleanFileName, string.IsNullOrWhiteSpace(accessKey) ? null : accessKey);
    }

    public async Task<FiscalEntryLaunchResultDto> LaunchManualXmlAsync(
        IntegrationSettingsDto settings,
        string fileName,
        string xml,
        CancellationToken cancellationToken)
    {
        if (!settings.FiscalEntry.Enabled)
        {
            throw new InvalidOperationException("A integracao de Escrituracao Fiscal esta desligada nas configuracoes.");
        }

        var cleanFileName = Path.GetFileName(fileName);
        if (string.IsNullOrWhiteSpace(cleanFileName) || !string.Equals(Path.GetExtension(cleanFileName), ".xml", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Selecione um arquivo XML valido.");
        }

        if (string.IsNullOrWhiteSpace(xml))
        {
            throw new InvalidOperationException("O arquivo XML selecionado esta vazio.");
        }

        var parsedXml = FiscalEntryXmlPayloadBuilder.ParseFiscalXml(xml);
        var payload = FiscalEntryXmlPayloadBuilder.BuildMixFiscalDocumentFromXml(parsedXml);
        // DocumentoFiscal, Destinatario and Itens are sections of the payload built from the XML.
        // The CFOP gate runs before any branch lookup or database write.
        var operation = payload.GetPropertyOrDefault("DocumentoFiscal");
        var destinatario = payload.GetPropertyOrDefault("Destinatario");
        var blockedCfops = CfopsBlockedForFiscalEntry(payload.GetPropertyOrDefault("Itens"));
        if (blockedCfops.Count > 0)
        {
            throw new InvalidOperationException(BuildFiscalEntryCfopBlockedMessage(blockedCfops));
        }
        // The CHV_NFE field of DocumentoFiscal wins. The key extracted straight from the XML is
        // used only as the default when that field is absent.
        var accessKey = operation.GetStringOrDefault("CHV_NFE", FiscalEntryXmlPayloadBuilder.ExtractXmlAccessKey(parsedXml));
        // Only digits are kept, so a formatted CNPJ such as "12.345.678/0001-90" compares equal to
        // the bare digits stored on a branch.
        var companyCnpj = OnlyDigits(destinatario.GetStringOrDefault("CNPJ_CPF", ""));
        if (string.IsNullOrWhiteSpace(companyCnpj))
        {
            throw new InvalidOperationException("O XML nao trouxe CNPJ do destinatario para resolver a filial do Gestores.");
        }

        // Unlike the upload path, the launch branch must match the recipient CNPJ, because the
        // entry is recorded under that Gestores branch.
        var branch = settings.Branches.FirstOrDefault(item =>
            item.Enabled &&
            string.Equals(OnlyDigits(item.Cnpj), companyCnpj, StringComparison.OrdinalIgnoreCase));
        if (branch is null)
        {
            throw new InvalidOperationException($"Nenhuma filial habilitada no monitor possui o CNPJ destinatario {companyCnpj} do XML.");
        }

        // The key DTO uses the recipient CNPJ and the origin "MANUAL_XML", so a manual document
        // goes through the same upsert as synced ones.
        var documentId = await UpsertDocumentAsync(
            settings,
            branch,
            new FiscalEntryKeyDto(companyCnpj, accessKey, "MANUAL_XML"),
            payload,
            cancellationToken);

        // Marking the document as manually released happens between upsert and validation, so
        // validation runs against the marked row.
        await MarkManualReleasedAsync(settings.Gestores, documentId, cancellationToken);
        var validated = await ValidateDocumentAsync(settings, documentId, cancellationToken);
        // A document that is not ready is kept in the queue with its validation status. The caller
        // gets the reason, and no launch is tried.
        if (validated.WorkflowStatus != ReadyStatus)
        {
            var waitingMessage = $"XML {cleanFileName} incluido na Escrituracao, mas ainda nao pode ser lancado: {validated.Reason}";
            await LogManualLaunchAsync(settings, branch, "attention", "XML manual aguardando ajustes", waitingMessage, cancellationToken);
            return new FiscalEntryLaunchResultDto(documentId, validated.WorkflowStatus, waitingMessage);
        }

        var result = await LaunchAsync(settings, documentId, cancellationToken);
        // Launch statuses are mapped to log levels: launched becomes success, ready_to_launch
        // becomes attention, and any other status is logged under its own name.
        var logStatus = result.Status == LaunchedStatus ? "success" : result.Status == "ready_to_launch" ? "attention" : result.Status;
        await LogManualLaunchAsync(settings, branch, logStatus, "XML manual validado para lancamento", result.Message, cancellationToken);
        return result;
    }

    public async Task<FiscalEntryLaunchPlanDto> BuildLaunchPlanAsync(IntegrationSettingsDto settings, long documentId, CancellationToken cancellationToken)
    {
        // The plan is rebuilt from the stored row on every call, using its raw JSON, its branch
        // and its operation rule, so it always reflects the latest upsert and validation.
        var stored = await ReadStoredDocumentAsync(settings.Gestores, documentId, cancellationToken);
        var payload = BuildGestoresEntryPayload(stored.RawJson, stored.BranchId, stored.OperationRule);
        // This fixed checklist goes back to the caller as the list of obligations; it does not
        // drive any check in this method.
        var obligations = new[]
        {
            "Validar filial operacional e filial de cadastro compartilhada.",
            "Validar regra CFOP recebido -> CFOP de entrada e operacao fiscal ativa.",
            "Validar fornecedor, duplicidade, produtos, vinculos e local de estoque.",
            "Reservar codigos em seg_tabela dentro da transacao.",
            "Gravar cabecalho, itens, estoque, faturamento, contas a pagar e rateios quando aplicavel.",
            "Auditar rastros em mv_nota_entrada, mv_nota_entrada_itens, est_movimentacao, financeiro e views fiscais."
        };
        // Blockers alone decide the plan status. An empty list gives ready, and any entry gives
        // rejected while the payload is still returned.
        var blockers = await FindLaunchBlockersAsync(settings, documentId, cancellationToken);

        return new FiscalEntryLaunchPlanDto(
            documentId,
            blockers.Count == 0 ? ReadyStatus : RejectedStatus,
            blockers.Count == 0 ? "Payload de lancamento preparado conforme contrato de entrada de nota fiscal." : "A nota ainda possui bloqueios antes do lancamento.",
            payload,
            obligations,
            blockers);
    }

    public async Task<FiscalEntryLaunchResultDto> LaunchAsync(IntegrationSettingsDto settings, long documentId, CancellationToken cancellationToken)
    {
        // LaunchAsync depends on BuildLaunchPlanAsync for its blocker check, so a blocked document
        // never reaches LaunchIntoGestoresAsync.
        var plan = await BuildLaunchPlanAsync(settings, documentId, cancellationToken);
        if (plan.Blockers.Count > 0)
        {
            // The blocker texts are joined with spaces into one detail string. That string is
            // stored on the document, logged, and returned.
            var detail = string.Join(" ", plan.Blockers);
            var stored = await ReadStoredDocumentAsync(settings.Gestores, documentId, cancellationToken);
            // A rejected document keeps its first item's CFOP and its operation rule id, so the
            // rejection can be traced to the rule that was applied.
            await UpdateDocumentStatusAsync(
                settings.Gestores,
                documentId,
                RejectedStatus,
                detail,
                FirstItemText(stored.RawJson.GetPropertyOrDefault("Itens"), "CFOP"),
                cancellationToken,
                operationRuleId: stored.OperationRule?.Id);
            await _communicationEvents.LogAsync(
                settings.Gestores,
                new CommunicationEventCreateDto(
                    System: "Gestores",
                    Direction: "Monitor -> Gestores",
                    Status: "failed",
                    Title: "Lancamento fiscal bloqueado",
                    Detail: detail,
                    BranchId: stored.BranchId),
                cancellationToken);
            return new FiscalEntryLaunchResultDto(documentId, RejectedStatus, detail);
        }

        long gestoresEntryId;
        try
        {
            // Only InvalidOperationException is turned into a rejection. Any other exception from
            // the launch reaches the caller with the document status unchanged.
            gestoresEntryId = await LaunchIntoGestoresAsync(settings, documentId, cancellationToken);
        }
        catch (InvalidOperationException ex)
        {
            var stored = await ReadStoredDocumentAsync(settings.Gestores, documentId, cancellationToken);
            var detail = ex.Message;
            await UpdateDocumentStatusAsync(
                settings.Gestores,
                documentId,
                RejectedStatus,
                detail,
                FirstItemText(stored.RawJson.GetPropertyOrDefault("Itens"), "CFOP"),
                cancellationToken,
                operationRuleId: stored.OperationRule?.Id);
            await _communicationEvents.LogAsync(
                settings.Gestores,
                new CommunicationEventCreateDto(
                    System: "Gestores",
                    Direction: "Monitor -> Gestores",
                    Status: "failed",
                    Title: "Lancamento fiscal no Gestores falhou",
                    Detail: detail,
                    BranchId: stored.BranchId),
                cancellationToken);
            return new FiscalEntryLaunchResultDto(documentId, RejectedStatus, detail);
        }

        // The document is read again after the launch, so the written-status notification sees the
        // state the launch left behind.
        var launchedSnapshot = await ReadStoredDocumentAsync(settings.Gestores, documentId, cancellationToken);
        var writtenStatusResult = await NotifyFiscalEntryWrittenAsync(settings, launchedSnapshot, cancellationToken);
        // Whether the document is removed depends only on the notification result. A document that
        // stays in the queue keeps its ESCRITURADA notification pending for the retry at the end
        // of each sync.
        if (ShouldRemoveFiscalEntryAfterWrittenStatus(writtenStatusResult))
        {
            await DeleteDocumentFromQueueAsync(settings.Gestores, documentId, cancellationToken);
        }

        // The entry was already created in Gestores in both cases. Only the wording says whether
        // ESCRITURADA reached MixFiscal or is still waiting to be resent.
        var message = writtenStatusResult == FiscalEntryWrittenStatusNotificationResult.Sent
            ? $"Nota fiscal lancada no Gestores. ID da entrada: {gestoresEntryId}. Status ESCRITURADA enviado para a MixFiscal."
            : $"Nota fiscal lancada no Gestores. ID da entrada: {gestoresEntryId}. Status ESCRITURADA ficou pendente para reenvio.";

        return new FiscalEntryLaunchResultDto(documentId, LaunchedStatus, message, gestoresEntryId);
    }
}
