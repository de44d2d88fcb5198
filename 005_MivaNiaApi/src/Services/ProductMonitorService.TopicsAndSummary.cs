/*
 * Sorts fiscal return rows and their application messages into tax topics (icms, pis_cofins,
 * ibs_cbs, lc224, ncm, cest) and writes the Portuguese guidance shown to users. TopicKey assigns a
 * topic from a field or module name. The message filters run in a fixed order: internal noise is
 * dropped first, then messages about another topic, and only messages with action keywords are
 * kept. The rest of the file turns the latest send event and return state into a product
 * condition, a user-action text, per-topic statuses and summary counts. Static caches, TTLs and
 * topic lists are shared by every instance of the service.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Text.Json;
using System.Text.Json.Serialization;
using MivaNia.Api.Models;
using MivaNia.Api.Options;
using Microsoft.Extensions.Options;
using Npgsql;

namespace MivaNia.Api.Services;

public sealed partial class ProductMonitorService : IProductMonitorService
{
    /// <summary>
    /// Builds the guidance lines for a missing ICMS CFOP. Only CST-named fields give codes, and
    /// CSOSN fields are excluded. For example, rows cst_icms="60" and csosn="102" give codes
    /// ["060"]. That code is ST, so the first line reads "Tipo de CST Substituicao Tributaria,
    /// cobrindo CST 060".
    /// </summary>
    private static IReadOnlyList<string> MissingIcmsCfopTopicDetails(IReadOnlyList<ProductReturnRow> rows)
    {
        var icmsCodes = rows
            .Where(row => row.FieldName.Contains("cst", StringComparison.OrdinalIgnoreCase) &&
                          !row.FieldName.Contains("csosn", StringComparison.OrdinalIgnoreCase))
            .Select(row => NormalizeTaxCode(row.ReturnedValue))
            .Where(code => !string.IsNullOrWhiteSpace(code))
            .Select(code => code!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(code => code, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // One ST code among the returned codes is enough to treat the whole operation as
        // Substituicao Tributaria and pick the ST CFOP hint.
        var operationType = icmsCodes.Any(IsIcmsStCode) ? "Substituicao Tributaria" : "Normal";
        // With no usable CST value, a generic "CST retornado" replaces the code list so the
        // sentence still reads correctly.
        var cstText = icmsCodes.Length == 0 ? "CST retornado" : "CST " + string.Join(", ", icmsCodes);
        var cfopHint = operationType == "Substituicao Tributaria"
            ? "Exemplo comum para venda ST: 5405 dentro do estado e 6405 fora do estado; confirme o CFOP correto da operacao fiscal."
            : "Informe os CFOPs corretos para a movimentacao normal dentro e fora do estado.";
        var details = new List<string>
        {
            $"O que fazer: em Configuracao > Regras fiscais > ICMS, crie/ajuste uma regra com Operacao Venda, Tipo de CST {operationType}, cobrindo {cstText}.",
            "Campo que faltou no Gestores: cal_icms_uf.cfop (CFOP do detalhe ICMS). " + cfopHint
        };

        // Distinct runs before Take, so duplicate formatted fields do not use up the limit of 8.
        // Rows with a blank field name are skipped.
        var receivedFields = rows
            .Where(row => !string.IsNullOrWhiteSpace(row.FieldName))
            .Select(row => FormatTopicDetail("icms", row))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(8)
            .ToArray();
        // The "Campos recebidos" line is left out entirely when no named fields exist.
        if (receivedFields.Length > 0)
        {
            details.Add("Campos recebidos: " + string.Join("; ", receivedFields) + ".");
        }

        return details;
    }

    /// <summary>
    /// Keeps only the digits and left-pads them to three. "CST 60" gives "060", "5" gives "005",
    /// and "1234" stays "1234". Null, blank or digit-free input gives null.
    /// </summary>
    private static string? NormalizeTaxCode(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var digits = new string(value.Where(char.IsDigit).ToArray());
        return digits.Length == 0 ? null : digits.PadLeft(3, '0');
    }

    /// <summary>
    /// Compares against padded three-digit codes, so raw values such as "60" must pass through
    /// NormalizeTaxCode first.
    /// </summary>
    private static bool IsIcmsStCode(string code) => code is "010" or "030" or "060" or "070";

    /// <summary>
    /// Only rows whose status is failed or skipped, in any letter case, can count as a problem.
    /// Even then, the message must pass the user-action filter.
    /// </summary>
    private static bool IsTopicApplicationProblem(string topicKey, ProductReturnRow row)
    {
        if (!row.ApplicationStatus.Equals("failed", StringComparison.OrdinalIgnoreCase) &&
            !row.ApplicationStatus.Equals("skipped", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return IsUserActionApplicationMessage(topicKey, row.ApplicationMessage);
    }

    /// <summary>
    /// Returns an empty string when the message should be hidden. The internal-message check runs
    /// first, so a stack trace that mentions CFOP is still suppressed.
    /// </summary>
    private static string FormatTopicApplicationMessage(
        string topicKey,
        ProductReturnRow row)
    {
        if (IsInternalApplicationMessage(row.ApplicationMessage))
        {
            return string.Empty;
        }

        if (!IsApplicationMessageRelevantToTopic(topicKey, row.ApplicationMessage))
        {
            return string.Empty;
        }

        // A missing-CFOP message is replaced with fixed guidance and is not shown verbatim.
        if (topicKey == "icms" && IsMissingIcmsCfopMessage(row.ApplicationMessage))
        {
            var context = new List<string>();
            // Context is added only when the row itself is a CST or CSOSN field. Any other field
            // gives the guidance with no "Contexto" part.
            if (row.FieldName.Contains("cst", StringComparison.OrdinalIgnoreCase) ||
                row.FieldName.Contains("csosn", StringComparison.OrdinalIgnoreCase))
            {
                context.Add($"{row.FieldName}={EmptyDash(row.ReturnedValue)}");
            }

            var contextText = context.Count == 0 ? string.Empty : $" Contexto: {string.Join(", ", context)}.";
            return
                $"Campo faltante no Gestores: cal_icms_uf.cfop (CFOP do detalhe ICMS).{contextText} " +
                "Ajuste a regra fiscal de CFOP para a operacao e CST correspondente; CSOSN recebido nao substitui CST.";
        }

        // Messages that are relevant to the topic but lack an action keyword are also hidden.
        if (!IsUserActionApplicationMessage(topicKey, row.ApplicationMessage))
        {
            return string.Empty;
        }

        return row.ApplicationMessage;
    }

    /// <summary>
    /// Acts as a whitelist. A message counts only if it is non-blank, not internal, relevant to the
    /// topic, and either a missing-CFOP message on icms or contains one of the action keywords in
    /// any letter case.
    /// </summary>
    private static bool IsUserActionApplicationMessage(string topicKey, string? message)
    {
        if (string.IsNullOrWhiteSpace(message) ||
            IsInternalApplicationMessage(message) ||
            !IsApplicationMessageRelevantToTopic(topicKey, message))
        {
            return false;
        }

        if (topicKey == "icms" && IsMissingIcmsCfopMessage(message))
        {
            return true;
        }

        return message.Contains("acao do usuario", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("informe", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("configure", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("cadastre", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("campo faltante", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("regra fiscal", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Acts as a blacklist of technical markers. Matches are substrings, so "Exception" also
    /// catches "NullReferenceException", and "select " needs the trailing space. Blank input
    /// returns false.
    /// </summary>
    private static bool IsInternalApplicationMessage(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return false;
        }

        return message.Contains("A command is already in progress", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("Exception", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("stack trace", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("select ", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("from est_produto", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("retorno ignorado", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("inativo no Gestores", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Both markers are needed. A message naming CFOP without cal_icms_uf does not qualify.
    /// </summary>
    private static bool IsMissingIcmsCfopMessage(string message) =>
        message.Contains("cal_icms_uf", StringComparison.OrdinalIgnoreCase) &&
        message.Contains("CFOP", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Checks topic families in a fixed order, and the first family found decides the answer. "CFOP
    /// ausente para PIS" contains cfop, so it counts only for icms and not for pis_cofins.
    /// </summary>
    private static bool IsApplicationMessageRelevantToTopic(string topicKey, string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return false;
        }

        var lower = message.ToLowerInvariant();
        var icmsSpecific = lower.Contains("cfop") ||
                           lower.Contains("cal_icms") ||
                           lower.Contains("icms") ||
                           lower.Contains("csosn");
        if (icmsSpecific)
        {
            return topicKey == "icms";
        }

        var pisCofinsSpecific = lower.Contains("pis") || lower.Contains("cofins");
        if (pisCofinsSpecific)
        {
            return topicKey == "pis_cofins";
        }

        var ibsCbsSpecific = lower.Contains("ibs") ||
                             lower.Contains("cbs") ||
                             lower.Contains("classtrib") ||
                             lower.Contains("cclass");
        if (ibsCbsSpecific)
        {
            // IBS/CBS wording belongs to both the ibs_cbs and lc224 topics.
            return topicKey == "ibs_cbs" || topicKey == "lc224";
        }

        var ncmCestSpecific = lower.Contains("ncm") || lower.Contains("cest");
        // A message with no family keyword is relevant to every topic. An NCM or CEST message is
        // relevant to both ncm and cest.
        return !ncmCestSpecific || topicKey is "ncm" or "cest";
    }

    private static string TopicKey(ProductReturnRow row) => TopicKey(row.Module, row.FieldName);

    /// <summary>
    /// The field name takes precedence, and the module is used only when the field name maps to
    /// unknown. Module "icms_saida" with field "participa_lei_224" therefore gives lc224.
    /// </summary>
    private static string TopicKey(string module, string fieldName)
    {
        var fromField = TopicKey(fieldName);
        return fromField == "unknown" ? TopicKey(module) : fromField;
    }

    /// <summary>
    /// Null becomes empty and then unknown. Switch arms are tried top to bottom, so their order
    /// decides overlaps. "aliq_ibs" hits the ibs_cbs arm before the icms "aliq" arm, "cst_pis"
    /// becomes pis_cofins, and "cst_icms" falls through to icms.
    /// </summary>
    private static string TopicKey(string? value)
    {
        var normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
        var key = normalized switch
        {
            "ncm" or "cod_ncm" => "ncm",
            "cest" => "cest",
            _ when normalized.Contains("participa_lei_224", StringComparison.Ordinal) ||
                   normalized.Contains("fundamento", StringComparison.Ordinal) ||
                   normalized is "lei" or "lc224" => "lc224",
            _ when normalized.Contains("ibs", StringComparison.Ordinal) ||
                   normalized.Contains("cbs", StringComparison.Ordinal) ||
                   normalized.Contains("classtrib", StringComparison.Ordinal) => "ibs_cbs",
            _ when normalized.Contains("id_figura", StringComparison.Ordinal) => "pis_cofins",
            _ when normalized.Contains("pis", StringComparison.Ordinal) ||
                   normalized.Contains("cofins", StringComparison.Ordinal) ||
                   normalized.Contains("nat_rec", StringComparison.Ordinal) ||
                   normalized.Contains("natureza", StringComparison.Ordinal) ||
                   normalized.Contains("tp_cred", StringComparison.Ordinal) ||
                   normalized.Contains("tipo_credito", StringComparison.Ordinal) ||
                   normalized.StartsWith("cst_compra", StringComparison.Ordinal) ||
                   normalized.StartsWith("cst_venda", StringComparison.Ordinal) => "pis_cofins",
            _ when normalized.Contains("icms", StringComparison.Ordinal) ||
                   normalized.Contains("csosn", StringComparison.Ordinal) ||
                   normalized.Contains("cfop", StringComparison.Ordinal) ||
                   normalized.Contains("aliq", StringComparison.Ordinal) ||
                   normalized.Contains("red_base", StringComparison.Ordinal) ||
                   normalized.Contains("cbenef", StringComparison.Ordinal) ||
                   normalized is "cst" or "cst_icms" or "snc_cst" => "icms",
            "pis_cofins" => "pis_cofins",
            "icms_saida" or "icms_entrada" or "icms" => "icms",
            "ibs_cbs" => "ibs_cbs",
            _ => "unknown"
        };

        return key;
    }

    /// <summary>
    /// Corrected merges "corrected" and "return_received", and WaitingUser is always 0.
    /// ApplicationIssues counts the flag, so a product may also appear in a condition bucket.
    /// ChangedFields totals changed fields, not products, so two products with 3 changes each give 6.
    /// </summary>
    private static ProductSummaryDto BuildSummary(IReadOnlyList<ProductMonitorDto> products) =>
        new(
            Total: products.Count,
            LoadedFromGestores: products.Count(product => product.Condition == "loaded_from_gestores"),
            Correct: products.Count(product => product.Condition == "correct"),
            Corrected: products.Count(product =>
                product.Condition is "corrected" or "return_received"),
            NeedsReview: products.Count(product => product.Condition == "needs_review"),
            ApplicationIssues: products.Count(product => product.HasApplicationIssue),
            WaitingUser: 0,
            WaitingMixFiscal: products.Count(product => product.Condition == "waiting_mixfiscal"),
            Failed: products.Count(product => product.Condition == "failed"),
            ChangedFields: products.Sum(product => product.Changes.Count));
    
    /// <summary>
    /// An inactive product is "failed" whatever its history. A return state, when one exists,
    /// outranks the send event. For example, an active product with event "waiting_mixfiscal" and
    /// return status "corrected_candidate" resolves to "return_received".
    /// </summary>
    private static string ResolveCondition(
        bool active,
        ProductSendEvent? latestEvent,
        ProductReturnState? latestReturn)
    {
        if (!active)
        {
            return "failed";
        }

        if (latestReturn is not null)
        {
            // Unrecognised return statuses fall back to "return_received" because a return did
            // arrive.
            return latestReturn.Status switch
            {
                "needs_review" => "needs_review",
                "application_issue" or "needs_user" => "application_issue",
                "corrected_candidate" => "return_received",
                "corrected" => "corrected",
                _ => "return_received"
            };
        }

        // A null event gives a null status, which falls through to "loaded_from_gestores".
        return latestEvent?.Status switch
        {
            "waiting_mixfiscal" => "waiting_mixfiscal",
            "application_issue" or "needs_user" => "application_issue",
            "corrected_candidate" => "return_received",
            "return_received" => "return_received",
            "corrected" => "corrected",
            "correct" => "correct",
            _ => "loaded_from_gestores"
        };
    }

    /// <summary>
    /// The inactive text overrides any condition. A condition not listed here, including "failed",
    /// gets the "carregado do Gestores" text.
    /// </summary>
    private static string ResolveUserAction(bool active, string condition, int changedFields) =>
        !active
            ? "Produto inativo no Gestores, fora dos envios."
            : condition switch
            {
                "waiting_mixfiscal" => "Produto enviado para a MixFiscal. Aguardando resposta.",
                "return_received" => "Resposta recebida da MixFiscal. Sem divergencia acionavel no momento.",
                "needs_review" => "Reveja a descrição no painel MixFiscal e complete a solicitação recebida.",
                "application_issue" or "waiting_user" or "needs_user" =>
                    "O retorno nao foi aplicado automaticamente. Veja a falha para investigar.",
                "corrected" => "Retorno tratado no Gestores. Confira os tributos que ainda precisam de comparacao.",
                "correct" => "Produto conferido. Nao houve mudanca indicada pela MixFiscal.",
                _ => "Produto carregado do Gestores. Ainda nao foi enviado para a MixFiscal."
            };

    /// <summary>
    /// Gives "no_return" when there is no return at all, when the topic key is absent from
    /// TopicStatuses, or when its stored status is blank.
    /// </summary>
    private static string ResolveTopicStatus(ProductReturnState? latestReturn, string topicKey)
    {
        if (latestReturn is null)
        {
            return "no_return";
        }

        return latestReturn.TopicStatuses.TryGetValue(topicKey, out var status) && !string.IsNullOrWhiteSpace(status)
            ? status
            : "no_return";
    }

    /// <summary>
    /// These TTLs are 30 s for product summaries and 60 s for the tax dashboard. They pair with the
    /// CapturedAt values in the cache entries.
    /// </summary>
    private static readonly TimeSpan ProductSummaryCacheTtl = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan TaxDashboardCacheTtl = TimeSpan.FromSeconds(60);
    /// <summary>
    /// The caches are static, so every service instance shares them. ConcurrentDictionary lets
    /// concurrent requests read and write them without extra locking.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ProductSummaryCacheEntry> ProductSummaryCache = new();
    private static readonly ConcurrentDictionary<string, TaxDashboardCacheEntry> TaxDashboardCache = new();
    /// <summary>
    /// The dashboard covers only the three tax topics. The cumulative list adds ncm and cest.
    /// </summary>
    private static readonly TopicDefinition[] TaxDashboardTopics =
    [
        new TopicDefinition("icms", "ICMS"),
        new TopicDefinition("pis_cofins", "PIS/COFINS"),
        new TopicDefinition("ibs_cbs", "IBS/CBS")
    ];
    private static readonly TopicDefinition[] CumulativeTaxChangeTopics =
    [
        new TopicDefinition("icms", "ICMS"),
        new TopicDefinition("pis_cofins", "PIS/COFINS"),
        new TopicDefinition("ibs_cbs", "IBS/CBS"),
        new TopicDefinition("ncm", "NCM"),
        new TopicDefinition("cest", "CEST")
    ];
    /// <summary>
    /// Filter options are cached for five minutes, longer than the summaries.
    /// </summary>
    private static readonly TimeSpan FilterOptionsCacheTtl = TimeSpan.FromMinutes(5);
    private static readonly ConcurrentDictionary<string, ProductFilterOptionsCacheEntry> FilterOptionsCache = new();
    /// <summary>
    /// Fixes report formatting to pt-BR, so number and date output does not depend on the server
    /// culture.
    /// </summary>
    private static readonly System.Globalization.CultureInfo ReportCulture = new("pt-BR");

    /// <summary>
    /// Holds one flattened line of an application-issue report, identifying the product by branch,
    /// internal code and barcode.
    /// </summary>
    private sealed record ApplicationIssueReportRow(
        string Branch,
        string InternalCode,
        string Barcode,
        string Description,
        string Issue);

    /// <summary>
    /// Pairs a computed summary with the moment it was captured, so the entry's age can be compared
    /// against ProductSummaryCacheTtl.
    /// </summary>
    private sealed record ProductSummaryCacheEntry(
        DateTimeOffset CapturedAt,
        ProductSummaryDto Summary);

    private sealed partial record ProductFilterOptionsCacheEntry(
        DateTimeOffset CapturedAt,
        ProductFilterOptionsResponseDto Options);
}
