/*
 * Turns a bag of tax fields from the fiscal source into an IBS/CBS tax DTO for one product, and
 * holds the helpers and record types that the product-return service shares. BuildIbsCbs first
 * checks HasIbsCbsSignal, then takes the origin UF from the branch, reads the CST through
 * ReadIbsCbsCst and the classification through many alias names, and fills each rate from its own
 * alias list. Problems are never thrown; they are appended as Portuguese text to a messages list
 * that the caller owns. A null result with a new message means the block was rejected, while a
 * null without one means no IBS/CBS data was present. ReadSharedCst follows the same message
 * convention for CST codes that PIS and COFINS share.
 */
using MivaNia.Api.Models;
using System.Security.Cryptography;
using System.Text.Json;

namespace MivaNia.Api.Services;

public sealed partial class ProductReturnApplicationService : IProductReturnApplicationService
{
    /// <summary>
    /// Returns null in three cases: no IBS/CBS keys, a missing UF, or a missing CST or
    /// classification. It also returns null whenever the shared messages list is non-empty by the
    /// time the DTO would be built.
    /// </summary>
    private static ProductIbsCbsTaxDto? BuildIbsCbs(FieldBag fields, BranchInfo? branch, List<string> messages)
    {
        // This early return adds no message, so callers can tell "nothing to apply" apart from
        // "data present but rejected".
        if (!HasIbsCbsSignal(fields))
        {
            return null;
        }

        // The branch UF is used both as the origin here and as UfDestino in the NF-e part below. A
        // null branch passes null into NormalizeUpper and should then be caught by the blank
        // check.
        var ufOrigem = NormalizeUpper(branch?.Uf);

        if (string.IsNullOrWhiteSpace(ufOrigem))
        {
            messages.Add("A MixFiscal trouxe IBS/CBS, mas a UF da filial nao esta preenchida.");
            return null;
        }

        // The CST is normalized to 3 digits and the classification to 6. Each call gets a label
        // and the messages list, so a bad value can be reported under a readable name.
        var cstIbsCbs = NormalizeDigits(ReadIbsCbsCst(fields), 3, "CST IBS/CBS", messages);
        var classtrib = NormalizeDigits(
            fields.Read(
                "ibs_cbs.classtrib",
                "ibs_cbs.class_trib",
                "ibs_cbs.cclass_trib",
                "ibs_cbs.cclassTrib",
                "ibs_cbs.cclasstrib",
                "ibsCbs.classtrib",
                "ibsCbs.cclass_trib",
                "ibsCbs.cclassTrib",
                "classtrib",
                "class_trib",
                "cclass_trib",
                "cclassTrib",
                "cclasstrib",
                "codigo_classificacao_tributaria",
                "codigo_classificacao"),
            6,
            "Classificacao tributaria IBS/CBS",
            messages);

        // Both codes are mandatory. A block that has rates but no CST or classification is
        // rejected as a whole rather than filled in part.
        if (string.IsNullOrWhiteSpace(cstIbsCbs) || string.IsNullOrWhiteSpace(classtrib))
        {
            messages.Add("A MixFiscal trouxe IBS/CBS sem CST ou classificacao tributaria.");
            return null;
        }

        // The regular-regime CST and classification get no blank check like the codes above, so a
        // missing value does not by itself stop the DTO from being built.
        var cstreg = NormalizeDigits(
            fields.Read("ibs_cbs.cstreg", "ibs_cbs.cst_reg", "ibsCbs.cstreg", "cstreg", "cst_reg"),
            3,
            "CST regular IBS/CBS",
            messages);
        var cclasstribreg = NormalizeDigits(
            fields.Read("ibs_cbs.cclasstribreg", "ibs_cbs.cclass_trib_reg", "ibsCbs.cclasstribreg", "cclasstribreg", "cclass_trib_reg"),
            6,
            "Classificacao tributaria regular IBS/CBS",
            messages);

        // The count covers every message in the list. That includes ones the normalizations above
        // added and ones already there before this call, so any earlier problem on the same list
        // also suppresses the IBS/CBS DTO.
        if (messages.Count > 0)
        {
            return null;
        }

        // Each rate is read from dotted module paths such as ibs_cbs.x and ibsCbs.x and from flat
        // names, so payloads of different shapes fill the same DTO. When no value is read, the
        // NF-e Tipo defaults to "V" and the NFC-e TipoDocumento defaults to "CF".
        return new ProductIbsCbsTaxDto
        {
            UfOrigem = ufOrigem,
            CstIbsCbs = cstIbsCbs,
            Classtrib = classtrib,
            AliqIbsEstadual = ReadDecimal(
                fields,
                "ibs_cbs.aliq_ibs_estadual",
                "ibs_cbs.aliquota_ibs_estadual",
                "ibs_cbs.aliquota_ibs",
                "ibsCbs.aliquota_ibs",
                "ibsCbs.aliquotaIbs",
                "aliq_ibs_estadual",
                "aliquota_ibs_estadual",
                "aliq_ibs_uf",
                "aliquota_ibs_uf",
                "aliquota_ibs",
                "aliq_ibs",
                "alq_ibs",
                "pibsuf"),
            ReducaoIbsEstadual = ReadDecimal(
                fields,
                "ibs_cbs.reducao_ibs_estadual",
                "ibs_cbs.reducao_ibs_uf",
                "ibs_cbs.rbc_ibs",
                "ibs_cbs.predibsuf",
                "ibsCbs.rbc_ibs",
                "ibsCbs.predibsuf",
                "reducao_ibs_estadual",
                "red_ibs_estadual",
                "reducao_ibs_uf",
                "rbc_ibs",
                "predibsuf"),
            AliqIbsMunicipal = ReadDecimal(
                fields,
                "ibs_cbs.aliq_ibs_municipal",
                "ibs_cbs.aliquota_ibs_municipal",
                "ibs_cbs.aliquota_ibs_mun",
                "ibs_cbs.pibsmun",
                "ibsCbs.pibsmun",
                "aliq_ibs_municipal",
                "aliquota_ibs_municipal",
                "aliq_ibs_mun",
                "aliquota_ibs_mun",
                "alq_ibs_mun",
                "pibsmun"),
            ReducaoIbsMunicipal = ReadDecimal(
                fields,
                "ibs_cbs.reducao_ibs_municipal",
                "ibs_cbs.reducao_ibs_mun",
                "ibs_cbs.rbc_ibs_mun",
                "ibs_cbs.predibsmun",
                "ibsCbs.rbc_ibs_mun",
                "ibsCbs.predibsmun",
                "reducao_ibs_municipal",
                "red_ibs_municipal",
                "reducao_ibs_mun",
                "rbc_ibs_mun",
                "predibsmun"),
            AliqCbs = ReadDecimal(
                fields,
                "ibs_cbs.aliq_cbs",
                "ibs_cbs.alq_cbs",
                "ibs_cbs.aliquota_cbs",
                "ibs_cbs.pcbs",
                "ibsCbs.pcbs",
                "aliq_cbs",
                "alq_cbs",
                "aliquota_cbs",
                "pcbs"),
            ReducaoCbs = ReadDecimal(
                fields,
                "ibs_cbs.reducao_cbs",
                "ibs_cbs.rbc_cbs",
                "ibs_cbs.predcbs",
                "ibsCbs.rbc_cbs",
                "ibsCbs.predcbs",
                "reducao_cbs",
                "red_cbs",
                "rbc_cbs",
                "predcbs"),
            Cstreg = cstreg,
            Cclasstribreg = cclasstribreg,
            Paliqefetregibsuf = ReadDecimal(
                fields,
                "ibs_cbs.paliqefetregibsuf",
                "ibs_cbs.paliq_efet_reg_ibs_uf",
                "ibsCbs.paliqefetregibsuf",
                "paliqefetregibsuf",
                "paliq_efet_reg_ibs_uf",
                "aliq_efetiva_ibs_uf"),
            Paliqefetregibsmun = ReadDecimal(
                fields,
                "ibs_cbs.paliqefetregibsmun",
                "ibs_cbs.paliq_efet_reg_ibs_mun",
                "ibsCbs.paliqefetregibsmun",
                "paliqefetregibsmun",
                "paliq_efet_reg_ibs_mun",
                "aliq_efetiva_ibs_mun"),
            Paliqefetregcbs = ReadDecimal(
                fields,
                "ibs_cbs.paliqefetregcbs",
                "ibs_cbs.paliq_efet_reg_cbs",
                "ibsCbs.paliqefetregcbs",
                "paliqefetregcbs",
                "paliq_efet_reg_cbs",
                "aliq_efetiva_cbs"),
            FundamentoLegal = fields.Read(
                "ibs_cbs.fundamento_legal",
                "ibs_cbs.lei",
                "ibsCbs.lei",
                "cbs_fundamento_legal",
                "ibs_fundamento_legal",
                "ibs_mun_fundamento_legal"),
            Nfe = new ProductIbsCbsNfeTaxDto
            {
                UfDestino = ufOrigem,
                Tipo = NormalizeUpper(fields.Read("tipo")) ?? "V",
                IdSubTipo = ReadOptionalInteger(fields, "id_sub_tipo")
            },
            Nfce = new ProductIbsCbsNfceTaxDto
            {
                TipoDocumento = fields.Read("tipo_documento", "modelo_documento") ?? "CF"
            }
        };
    }

    /// <summary>
    /// True if the payload has an ibs_cbs module or any of these flat keys. The same test gates
    /// both BuildIbsCbs and the generic "cst" fallback in ReadIbsCbsCst.
    /// </summary>
    private static bool HasIbsCbsSignal(FieldBag fields)
        => fields.HasModule("ibs_cbs") || fields.HasAny(
            "cst_ibs_cbs",
            "cst_ibscbs",
            "cst_ibs",
            "cst_cbs",
            "cst_cbs_ibs",
            "cst_reforma",
            "cst_iva",
            "classtrib",
            "class_trib",
            "cclass_trib",
            "cclassTrib",
            "cclasstrib",
            "aliq_ibs_estadual",
            "aliquota_ibs_estadual",
            "aliq_ibs_uf",
            "aliquota_ibs_uf",
            "aliquota_ibs",
            "aliq_ibs",
            "alq_ibs",
            "pibsuf",
            "aliq_ibs_municipal",
            "aliquota_ibs_municipal",
            "aliq_ibs_mun",
            "aliquota_ibs_mun",
            "alq_ibs_mun",
            "pibsmun",
            "aliq_cbs",
            "aliquota_cbs",
            "alq_cbs",
            "pcbs",
            "rbc_ibs",
            "rbc_ibs_mun",
            "rbc_cbs",
            "cstreg",
            "cclasstribreg");

    private static string? ReadIbsCbsCst(FieldBag fields)
    {
        // Only names that are specific to IBS/CBS are tried first. This keeps a plain "cst" that
        // belongs to another tax from being taken too early.
        var dedicated = fields.Read(
            "ibs_cbs.cst",
            "ibs_cbs.cst_ibs_cbs",
            "ibsCbs.cst",
            "ibsCbs.cst_ibs_cbs",
            "cst_ibs_cbs",
            "cst_ibscbs",
            "cst_ibs",
            "cst_cbs",
            "cst_cbs_ibs",
            "cst_reforma",
            "cst_iva");

        if (!string.IsNullOrWhiteSpace(dedicated))
        {
            return dedicated;
        }

        // The generic "cst" is used only when an IBS/CBS signal exists. Called from BuildIbsCbs
        // the signal has already been confirmed, so there a plain "cst" becomes the IBS/CBS CST
        // whenever no dedicated alias is filled.
        return HasIbsCbsSignal(fields) ? fields.Read("cst") : null;
    }

    /// <summary>
    /// Resolves one CST that PIS and COFINS should share, normalized to 2 digits. Reports a
    /// conflict through messages and returns null instead of choosing one side.
    /// </summary>
    private static string? ReadSharedCst(
        FieldBag fields,
        List<string> messages,
        string[] directNames,
        string[] pisAliases,
        string[] cofinsAliases,
        string label)
    {
        var direct = fields.Read(directNames);
        var pis = fields.Read(pisAliases);
        var cofins = fields.Read(cofinsAliases);

        // The conflict check runs only when both PIS and COFINS are filled, and compares their
        // digit-normalized forms. For example, PIS "01" with COFINS "06" adds "... veio diferente
        // entre PIS (01) e COFINS (06)." and returns null.
        if (!string.IsNullOrWhiteSpace(pis)
            && !string.IsNullOrWhiteSpace(cofins)
            && !string.Equals(NormalizeDigits(pis), NormalizeDigits(cofins), StringComparison.OrdinalIgnoreCase))
        {
            messages.Add($"{label} veio diferente entre PIS ({pis}) e COFINS ({cofins}).");
            return null;
        }

        // The direct value is never compared with PIS or COFINS, so when it is non-null it wins
        // even if it disagrees with them. Otherwise the PIS value is used, then the COFINS value.
        return NormalizeDigits(direct ?? pis ?? cofins, 2, label, messages);
    }

    /// <summary>
    /// One stored return row: a single field value returned for a product under a module and
    /// endpoint, along with the raw item text and an optional application status.
    /// </summary>
    private sealed record ReturnRecord(
        long Id,
        string? BranchId,
        string? BranchName,
        string? ScenarioCode,
        string Module,
        string EndpointName,
        string ProductCode,
        string? ProductDescription,
        string FieldName,
        string? ReturnedValue,
        string Status,
        string RawItem,
        string? ApplicationStatus);

    /// <summary>
    /// A key that groups return rows by branch, product and scenario, so that the rows for one
    /// product in one scenario can be handled together.
    /// </summary>
    private sealed record ReturnGroupKey(string BranchId, string ProductCode, string ScenarioCode);

    /// <summary>
    /// Uf is the field that BuildIbsCbs requires. A blank Uf rejects any IBS/CBS data for this
    /// branch.
    /// </summary>
    private sealed record BranchInfo(string Id, string Name, string Cnpj, string Uf);

    private sealed partial record ProductRow(
        long IdProduto,
        string CodProduto,
        string? Description,
        string? Ean,
        string? Ncm,
        string? Cest,
        string? Lc224Flag);
}
