/*
 * Builds and runs the insert of one entry-note item into mv_nota_entrada_itens, using the caller's
 * connection and open transaction. Values come from three places: the resolved LaunchItem (ids,
 * codes, prices, converted quantity), the operation (stock location), and the item's raw JSON,
 * which is read through the local helpers at the end of the method. Those helpers turn a missing
 * number into 0 and missing text into "". A few values are derived here rather than copied: the ST
 * totals, per-converted-unit ST values, the normalized CST codes, and fallbacks for credit type,
 * indtot and the retention responsibility code. The method neither commits nor rolls back, so the
 * caller's transaction decides whether the row persists.
 */
using System.Globalization;
using System.Text.Json;
using Dapper;
using Npgsql;

namespace MivaNia.Api.Services;

public sealed partial class FiscalEntryService : IFiscalEntryService
{
    /// <summary>
    /// Any database error surfaces from ExecuteNonQueryAsync as an exception, and the caller's
    /// catch block rolls back the whole note. The item's ItemId and ItemCode must already be set,
    /// because they are written exactly as they stand.
    /// </summary>
    private static async Task InsertGestoresEntryItemAsync(
       NpgsqlConnection connection,
       NpgsqlTransaction transaction,
       int noteId,
       int branchId,
       LaunchOperation operation,
       LaunchItem item,
       CancellationToken cancellationToken)
    {
        // Every raw lookup below reads this JSON element. When a numeric property is missing,
        // DecimalOrZero turns the null into 0, so absent and explicit zero are stored alike.
        var raw = item.Raw;
        // The ST value is read once and reused for the ST sum, the ST presence flag and the
        // per-unit ST column. It is also written separately to st_valor.
        var valorSt = DecimalValue("VL_ICMS_ST");
        var valorFcpSt = DecimalValue("");
        // This sum is written to both icms_outras and vl_outros, so changing it moves both columns
        // together.
        var vlTotalDespesasItem = valorSt + valorFcpSt;
        // A positive ST base or a positive ST value is enough to mark the item as having ST. Zero
        // or negative amounts do not count. The flag's only use is as the fallback for
        // cod_resp_ret.
        var temStOperacao = DecimalValue("VL_BC_ICMS_ST") > 0m || valorSt > 0m || valorFcpSt > 0m;
        // Some columns get literals instead of parameters: desconto_perc and idx are 0,
        // usa_calc_preco is 2 and ok is 'N'. id_unidade_st reuses the @id_unidade parameter.
        // Parameters are bound by name, so the order of the Add calls does not matter, but every
        // placeholder here needs a matching Add below.
        await using var command = new NpgsqlCommand(@"insert into mv_nota_entrada_itens (
    id_item, id_unidade, id_nota_ent, id_produto, cod_item, desc_item,
    fracao, fracao_tipo, cst_icms, cst_ipi, cst_pis_cofins, item, cfop,
    quantidade, valor_unitario, subtotal, desconto_perc, desconto, total,
    icms_aliquota, icms_reducao, icms_base, icms_valor, st_aliquota, st_mva,
    st_base, st_valor, st_tot_produtos,
    icms_isento, icms_outras, ipi_aliquota, ipi_base, ipi_valor,
    pis_aliquota, cofins_aliquota, pis_cofins_base, pis_valor, cofins_valor,
    frete, seguro, outras_despesas, cod_filial, pis_cofins_tipo_credito,
    ncm, idx, qtde_rentabilidade, usa_calc_preco, id_local, ok, codfornecedoritem, cest,
    icms_desonerado, p_custo, p_compra, p_venda, p_medio, p_contabil,
    quant_conv, id_unidade_st, vl_unit_conv, vl_unit_icms_op_conv,
    vl_unit_bc_icms_st_conv, vl_unit_icms_st_conv, vl_unit_fcp_st_conv,
    fat_cod_barra, indtot, extra_desconto, extra_despesa,
    valor_perda, quantidade_perda, percentual_quebra_perda,
    vbcfcpst, pfcpst, vfcpst, vbcfcp, pfcp, vfcp, vfcpstret, vbcstret,
    vicmsstret, vbcfcpstret, pfcpstret, pst, vicmssubstituto, pcredsn,
    vcredicmssn, cod_resp_ret, tipo_obr, cod_aj, vl_bc_icms, aliq_icms,
    vl_icms, vl_outros, dif_valor_operacao, dif_icms_aliq_inter,
    dif_icms_aliq, dif_icms_aliq_fcp, dif_icms_valor, pdif, vicmsdif,
    vicmsop, qbcmono, adremicms, vicmsmono, qbcmonoreten, adremicmsreten,
    vicmsmonoreten, predadrem, qbcmonodif, adremicmsdif, vicmsmonodif,
    qbcmonoret, adremicmsret, vicmsmonoret, motredadrem,
    ibs_cbs_cst, cclasstrib, ibs_vbc, ibs_uf_pibsuf, ibs_uf_vibsuf,
    ibs_uf_pdif, ibs_uf_vdif, ibs_uf_vdevtrib, ibs_uf_predaliq,
    ibs_uf_paliqefet, ibs_mun_pibsmun, ibs_mun_vibsmun, ibs_mun_pdif,
    ibs_mun_vdif, ibs_mun_vdevtrib, ibs_mun_predaliq, ibs_mun_paliqefet,
    cbs_pcbs, cbs_vcbs, cbs_pdif, cbs_vdif, cbs_vdevtrib, cbs_predaliq,
    cbs_paliqefet, ibscbsmono_qbcmono, ibscbsmono_adremibs,
    ibscbsmono_adremcbs, ibscbsmono_vibsmono, ibscbsmono_vcbsmono
) values (
    @id_item, @id_unidade, @id_nota_ent, @id_produto, @cod_item, @desc_item,
    @fracao, @fracao_tipo, @cst_icms, @cst_ipi, @cst_pis_cofins, @item, @cfop,
    @quantidade, @valor_unitario, @subtotal, 0, @desconto, @total,
    @icms_aliquota, @icms_reducao, @icms_base, @icms_valor, @st_aliquota, @st_mva,
    @st_base, @st_valor, @st_tot_produtos,
    @icms_isento, @icms_outras, @ipi_aliquota, @ipi_base, @ipi_valor,
    @pis_aliquota, @cofins_aliquota, @pis_cofins_base, @pis_valor, @cofins_valor,
    @frete, @seguro, @outras_despesas, @cod_filial, @pis_cofins_tipo_credito,
    @ncm, 0, @qtde_rentabilidade, 2, @id_local, 'N', @codfornecedoritem, @cest,
    @icms_desonerado, @p_custo, @p_compra, @p_venda, @p_medio, @p_contabil,
    @quant_conv, @id_unidade, @vl_unit_conv, @vl_unit_icms_op_conv,
    @vl_unit_bc_icms_st_conv, @vl_unit_icms_st_conv, @vl_unit_fcp_st_conv,
    @fat_cod_barra, @indtot, @extra_desconto, @extra_despesa,
    @valor_perda, @quantidade_perda, @percentual_quebra_perda,
    @vbcfcpst, @pfcpst, @vfcpst, @vbcfcp, @pfcp, @vfcp, @vfcpstret, @vbcstret,
    @vicmsstret, @vbcfcpstret, @pfcpstret, @pst, @vicmssubstituto, @pcredsn,
    @vcredicmssn, @cod_resp_ret, @tipo_obr, @cod_aj, @vl_bc_icms, @aliq_icms,
    @vl_icms, @vl_outros, @dif_valor_operacao, @dif_icms_aliq_inter,
    @dif_icms_aliq, @dif_icms_aliq_fcp, @dif_icms_valor, @pdif, @vicmsdif,
    @vicmsop, @qbcmono, @adremicms, @vicmsmono, @qbcmonoreten, @adremicmsreten,
    @vicmsmonoreten, @predadrem, @qbcmonodif, @adremicmsdif, @vicmsmonodif,
    @qbcmonoret, @adremicmsret, @vicmsmonoret, @motredadrem,
    @ibs_cbs_cst, @cclasstrib, @ibs_vbc, @ibs_uf_pibsuf, @ibs_uf_vibsuf,
    @ibs_uf_pdif, @ibs_uf_vdif, @ibs_uf_vdevtrib, @ibs_uf_predaliq,
    @ibs_uf_paliqefet, @ibs_mun_pibsmun, @ibs_mun_vibsmun, @ibs_mun_pdif,
    @ibs_mun_vdif, @ibs_mun_vdevtrib, @ibs_mun_predaliq, @ibs_mun_paliqefet,
    @cbs_pcbs, @cbs_vcbs, @cbs_pdif, @cbs_vdif, @cbs_vdevtrib, @cbs_predaliq,
    @cbs_paliqefet, @ibscbsmono_qbcmono, @ibscbsmono_adremibs,
    @ibscbsmono_adremcbs, @ibscbsmono_vibsmono, @ibscbsmono_vcbsmono
);", connection, transaction);

        // Both the composed id and the reserved code come from the item, so the caller has to
        // assign them before this call.
        command.Parameters.Add("id_item", NpgsqlTypes.NpgsqlDbType.Integer).Value = item.ItemId;
        command.Parameters.Add("id_unidade", NpgsqlTypes.NpgsqlDbType.Integer).Value = item.UnitId;
        command.Parameters.Add("id_nota_ent", NpgsqlTypes.NpgsqlDbType.Integer).Value = noteId;
        command.Parameters.Add("id_produto", NpgsqlTypes.NpgsqlDbType.Integer).Value = item.ProductId;
        command.Parameters.Add("cod_item", NpgsqlTypes.NpgsqlDbType.Integer).Value = item.ItemCode;
        command.Parameters.Add("desc_item", NpgsqlTypes.NpgsqlDbType.Varchar).Value = item.Description;
        // The fraction and its type are stored next to the converted values written further down.
        command.Parameters.Add("fracao", NpgsqlTypes.NpgsqlDbType.Numeric).Value = item.Fraction;
        command.Parameters.Add("fracao_tipo", NpgsqlTypes.NpgsqlDbType.Varchar).Value = item.FractionType;
        command.Parameters.Add("cst_icms", NpgsqlTypes.NpgsqlDbType.Varchar).Value = item.IcmsCst;
        // NormalizeIpiEntryCst maps a blank CST to "01" and exit codes 50-55 to 00-05. For
        // example, CST_IPI "50" is stored as "00", and "99" as "49".
        command.Parameters.Add("cst_ipi", NpgsqlTypes.NpgsqlDbType.Varchar).Value = NormalizeIpiEntryCst(raw.GetStringOrDefault("CST_IPI", ""));
        // The PIS CST is passed first and the COFINS CST second. The result then goes through
        // NormalizePisCofinsEntryCst, which rewrites 01, 02 and 03 to 50. For example, "1" becomes
        // "01" and is then stored as "50".
        command.Parameters.Add("cst_pis_cofins", NpgsqlTypes.NpgsqlDbType.Varchar).Value = NormalizePisCofinsEntryCst(FirstNotBlank(raw.GetStringOrDefault("CST_PIS", ""), raw.GetStringOrDefault("CST_COFINS", "")));
        // NUM_ITEM is zero-padded to three characters. 7 gives "007", and a missing number gives
        // "000". The "000" format never truncates, so 1234 stays "1234".
        command.Parameters.Add("item", NpgsqlTypes.NpgsqlDbType.Varchar).Value = raw.GetIntOrNull("NUM_ITEM").GetValueOrDefault().ToString("000", CultureInfo.InvariantCulture);
        command.Parameters.Add("cfop", NpgsqlTypes.NpgsqlDbType.Varchar).Value = item.EntryCfop;
        command.Parameters.Add("quantidade", NpgsqlTypes.NpgsqlDbType.Numeric).Value = item.Quantity;
        command.Parameters.Add("valor_unitario", NpgsqlTypes.NpgsqlDbType.Numeric).Value = item.UnitValue;
        // Subtotal and total both receive item.Total. The VL_DESC discount goes to its own column
        // and is not subtracted from either value.
        command.Parameters.Add("subtotal", NpgsqlTypes.NpgsqlDbType.Numeric).Value = item.Total;
        command.Parameters.Add("desconto", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalOrZero(raw.GetDecimalOrNull("VL_DESC"));
        command.Parameters.Add("total", NpgsqlTypes.NpgsqlDbType.Numeric).Value = item.Total;
        // This reads the same ALIQ_ICMS source as aliq_icms further down. Likewise, the ICMS base
        // and value lines below feed both vl_bc_icms and vl_icms.
        command.Parameters.Add("icms_aliquota", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalOrZero(raw.GetDecimalOrNull("ALIQ_ICMS"));
        command.Parameters.Add("icms_reducao", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("ICMS_REDUCAO");
        command.Parameters.Add("icms_base", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalOrZero(raw.GetDecimalOrNull("VL_BC_ICMS"));
        command.Parameters.Add("icms_valor", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalOrZero(raw.GetDecimalOrNull("VL_ICMS"));
        command.Parameters.Add("st_aliquota", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalOrZero(raw.GetDecimalOrNull("ALIQ_ST"));
        command.Parameters.Add("st_mva", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("ST_MVA");
        command.Parameters.Add("st_base", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalOrZero(raw.GetDecimalOrNull("VL_BC_ICMS_ST"));
        command.Parameters.Add("st_valor", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalOrZero(raw.GetDecimalOrNull("VL_ICMS_ST"));
        command.Parameters.Add("st_tot_produtos", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("ST_TOT_PRODUTOS");
        command.Parameters.Add("icms_isento", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("ICMS_ISENTO");
        // The ST sum from the top of the method goes here rather than any raw ICMS "other" amount.
        command.Parameters.Add("icms_outras", NpgsqlTypes.NpgsqlDbType.Numeric).Value = vlTotalDespesasItem;
        command.Parameters.Add("ipi_aliquota", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalOrZero(raw.GetDecimalOrNull("ALIQ_IPI"));
        command.Parameters.Add("ipi_base", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalOrZero(raw.GetDecimalOrNull("VL_BC_IPI"));
        command.Parameters.Add("ipi_valor", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalOrZero(raw.GetDecimalOrNull("VL_IPI"));
        command.Parameters.Add("pis_aliquota", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalOrZero(raw.GetDecimalOrNull("ALIQ_PIS"));
        command.Parameters.Add("cofins_aliquota", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalOrZero(raw.GetDecimalOrNull("ALIQ_COFINS"));
        // The PIS base is used whenever the property is present, even when it is 0. The COFINS
        // base is read only when the PIS base is missing. Example: VL_BC_PIS 0 and VL_BC_COFINS
        // 100 store 0. Both missing stores 0.
        command.Parameters.Add("pis_cofins_base", NpgsqlTypes.NpgsqlDbType.Numeric).Value = FirstDecimalValue("VL_BC_PIS", "VL_BC_COFINS");
        command.Parameters.Add("pis_valor", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalOrZero(raw.GetDecimalOrNull("VL_PIS"));
        command.Parameters.Add("cofins_valor", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalOrZero(raw.GetDecimalOrNull("VL_COFINS"));
        // Freight, insurance and other expenses are read per item. The other-expenses value is
        // written again to extra_despesa.
        command.Parameters.Add("frete", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("VL_FRT_ITEM");
        command.Parameters.Add("seguro", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("VL_SEG_ITEM");
        command.Parameters.Add("outras_despesas", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("VL_OUT_ITEM");
        command.Parameters.Add("cod_filial", NpgsqlTypes.NpgsqlDbType.Integer).Value = branchId;
        // "101" is the alternative passed with the raw PIS_COFINS_TIPO_CREDITO text.
        command.Parameters.Add("pis_cofins_tipo_credito", NpgsqlTypes.NpgsqlDbType.Varchar).Value = FirstNotBlank(TextValue("PIS_COFINS_TIPO_CREDITO"), "101");
        command.Parameters.Add("ncm", NpgsqlTypes.NpgsqlDbType.Varchar).Value = item.Ncm;
        // The operation's location wins, and item.LocalId is used only when it is null.
        // LaunchIntoGestoresAsync throws when operation.LocalId is null, so on that path the
        // operation's location is always the one stored.
        command.Parameters.Add("id_local", NpgsqlTypes.NpgsqlDbType.Integer).Value = operation.LocalId ?? item.LocalId;
        // The supplier's own item code comes from raw COD_ITEM, while cod_item above holds the
        // reserved code.
        command.Parameters.Add("codfornecedoritem", NpgsqlTypes.NpgsqlDbType.Varchar).Value = raw.GetStringOrDefault("COD_ITEM", "");
        command.Parameters.Add("cest", NpgsqlTypes.NpgsqlDbType.Varchar).Value = item.Cest;
        command.Parameters.Add("icms_desonerado", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("VICMSDESON");
        command.Parameters.Add("p_custo", NpgsqlTypes.NpgsqlDbType.Numeric).Value = item.CostPrice;
        command.Parameters.Add("p_compra", NpgsqlTypes.NpgsqlDbType.Numeric).Value = item.PurchasePrice;
        command.Parameters.Add("p_venda", NpgsqlTypes.NpgsqlDbType.Numeric).Value = item.SalePrice;
        command.Parameters.Add("p_medio", NpgsqlTypes.NpgsqlDbType.Numeric).Value = item.AverageCost;
        command.Parameters.Add("p_contabil", NpgsqlTypes.NpgsqlDbType.Numeric).Value = item.AccountingCost;
        // The converted quantity is also the divisor in PerConvertedUnit, so the per-unit ST
        // columns below follow it.
        command.Parameters.Add("quant_conv", NpgsqlTypes.NpgsqlDbType.Numeric).Value = item.ConvertedQuantity;
        command.Parameters.Add("vl_unit_conv", NpgsqlTypes.NpgsqlDbType.Numeric).Value = item.ConvertedUnitValue;
        // The unit ICMS-operation value is not derived separately; it repeats ConvertedUnitValue.
        command.Parameters.Add("vl_unit_icms_op_conv", NpgsqlTypes.NpgsqlDbType.Numeric).Value = item.ConvertedUnitValue;
        // This is the ST base per converted unit. Example: a base of 100 over a converted quantity
        // of 120 stores 0.833333.
        command.Parameters.Add("vl_unit_bc_icms_st_conv", NpgsqlTypes.NpgsqlDbType.Numeric).Value = PerConvertedUnit(DecimalValue("VL_BC_ICMS_ST"));
        // This column holds ST plus FCP-ST per converted unit, while the next column holds FCP-ST
        // alone.
        command.Parameters.Add("vl_unit_icms_st_conv", NpgsqlTypes.NpgsqlDbType.Numeric).Value = PerConvertedUnit(valorSt + valorFcpSt);
        command.Parameters.Add("vl_unit_fcp_st_conv", NpgsqlTypes.NpgsqlDbType.Numeric).Value = PerConvertedUnit(valorFcpSt);
        command.Parameters.Add("fat_cod_barra", NpgsqlTypes.NpgsqlDbType.Varchar).Value = raw.GetStringOrDefault("COD_BARRA", "");
        // A blank INDTOT is paired with "1" through FirstNotBlank.
        command.Parameters.Add("indtot", NpgsqlTypes.NpgsqlDbType.Varchar).Value = FirstNotBlank(raw.GetStringOrDefault("INDTOT", ""), "1");
        // This is a plain int 0 bound as numeric; there is no extra discount source.
        command.Parameters.Add("extra_desconto", NpgsqlTypes.NpgsqlDbType.Numeric).Value = 0;
        command.Parameters.Add("extra_despesa", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("VL_OUT_ITEM");
        // The rentability quantity is kept only when the item uses rentability, and otherwise 0 is
        // stored.
        command.Parameters.Add("qtde_rentabilidade", NpgsqlTypes.NpgsqlDbType.Numeric).Value = item.UsesRentability ? item.RentabilityQuantity : 0m;
        command.Parameters.Add("valor_perda", NpgsqlTypes.NpgsqlDbType.Numeric).Value = item.LossValue;
        command.Parameters.Add("quantidade_perda", NpgsqlTypes.NpgsqlDbType.Numeric).Value = item.LossQuantity;
        // Only the percentage is gated by HasLoss. The loss value and loss quantity are written as
        // the item holds them, whatever the flag says.
        command.Parameters.Add("percentual_quebra_perda", NpgsqlTypes.NpgsqlDbType.Numeric).Value = item.HasLoss ? item.LossPercent : 0m;
        command.Parameters.Add("vbcfcpst", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("");
        command.Parameters.Add("pfcpst", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("");
        command.Parameters.Add("vfcpst", NpgsqlTypes.NpgsqlDbType.Numeric).Value = valorFcpSt;
        command.Parameters.Add("vbcfcp", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("");
        // FCP rate and value, ST rate, substitute ICMS and the Simples credit rate are copied
        // straight from their raw properties, with 0 when they are missing.
        command.Parameters.Add("pfcp", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("PFCP");
        command.Parameters.Add("vfcp", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("VFCP");
        command.Parameters.Add("vfcpstret", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("");
        command.Parameters.Add("vbcstret", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("");
        command.Parameters.Add("vicmsstret", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("");
        command.Parameters.Add("vbcfcpstret", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("");
        command.Parameters.Add("pfcpstret", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("");
        command.Parameters.Add("pst", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("PST");
        command.Parameters.Add("vicmssubstituto", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("VICMSSUBSTITUTO");
        command.Parameters.Add("pcredsn", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("PCREDSN");
        command.Parameters.Add("vcredicmssn", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("");
        // An explicit raw COD_RESP_RET is given first. Otherwise the alternative is "1" when the
        // item has ST and "" when it does not. Example: no COD_RESP_RET and VL_BC_ICMS_ST 50
        // stores "1".
        command.Parameters.Add("cod_resp_ret", NpgsqlTypes.NpgsqlDbType.Varchar).Value = FirstNotBlank(TextValue("COD_RESP_RET"), temStOperacao ? "1" : string.Empty);
        // Text fields like TIPO_OBR and COD_AJ store "" rather than null when the property is
        // absent.
        command.Parameters.Add("tipo_obr", NpgsqlTypes.NpgsqlDbType.Varchar).Value = TextValue("TIPO_OBR");
        command.Parameters.Add("cod_aj", NpgsqlTypes.NpgsqlDbType.Varchar).Value = TextValue("COD_AJ");
        command.Parameters.Add("vl_bc_icms", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("VL_BC_ICMS");
        command.Parameters.Add("aliq_icms", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("ALIQ_ICMS");
        command.Parameters.Add("vl_icms", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("VL_ICMS");
        // vl_outros repeats the ST sum already written to icms_outras.
        command.Parameters.Add("vl_outros", NpgsqlTypes.NpgsqlDbType.Numeric).Value = vlTotalDespesasItem;
        // The interstate difference fields and the deferral fields are copied as read. Nothing
        // here checks them against each other or recomputes them.
        command.Parameters.Add("dif_valor_operacao", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("DIF_VALOR_OPERACAO");
        command.Parameters.Add("dif_icms_aliq_inter", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("DIF_ICMS_ALIQ_INTER");
        command.Parameters.Add("dif_icms_aliq", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("DIF_ICMS_ALIQ");
        command.Parameters.Add("dif_icms_aliq_fcp", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("DIF_ICMS_ALIQ_FCP");
        command.Parameters.Add("dif_icms_valor", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("DIF_ICMS_VALOR");
        command.Parameters.Add("pdif", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("PDIF");
        command.Parameters.Add("vicmsdif", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("VICMSDIF");
        command.Parameters.Add("vicmsop", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("VICMSOP");
        // The monophasic ICMS quantities, ad rem rates and values for own, withheld, deferred and
        // previously retained cases are all copied straight through, with 0 when missing.
        command.Parameters.Add("qbcmono", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("QBCMONO");
        command.Parameters.Add("adremicms", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("ADREMICMS");
        command.Parameters.Add("vicmsmono", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("VICMSMONO");
        command.Parameters.Add("qbcmonoreten", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("QBCMONORETEN");
        command.Parameters.Add("adremicmsreten", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("ADREMICMSRETEN");
        command.Parameters.Add("vicmsmonoreten", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("VICMSMONORETEN");
        command.Parameters.Add("predadrem", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("PREDADREM");
        command.Parameters.Add("qbcmonodif", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("QBCMONODIF");
        command.Parameters.Add("adremicmsdif", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("ADREMICMSDIF");
        command.Parameters.Add("vicmsmonodif", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("VICMSMONODIF");
        command.Parameters.Add("qbcmonoret", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("QBCMONORET");
        command.Parameters.Add("adremicmsret", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("ADREMICMSRET");
        command.Parameters.Add("vicmsmonoret", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("VICMSMONORET");
        // This reduction-reason code is text, so a missing property stores "" rather than 0.
        command.Parameters.Add("motredadrem", NpgsqlTypes.NpgsqlDbType.Varchar).Value = TextValue("MOTREDADREM");
        // NormalizeThreeDigitTaxCode keeps the last three digits and left-pads shorter codes. "1"
        // becomes "001", "01234" becomes "234", and blank stays "".
        command.Parameters.Add("ibs_cbs_cst", NpgsqlTypes.NpgsqlDbType.Varchar).Value = NormalizeThreeDigitTaxCode(raw.GetStringOrDefault("IBS_CBS_CST", ""));
        // The classification code is stored as raw text without digit filtering.
        command.Parameters.Add("cclasstrib", NpgsqlTypes.NpgsqlDbType.Varchar).Value = raw.GetStringOrDefault("CCLASSTRIB", "");
        // The IBS and CBS rates, bases and values are stored as read. There is no cross-check that
        // a value equals base times rate.
        command.Parameters.Add("ibs_vbc", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalOrZero(raw.GetDecimalOrNull("IBS_VBC"));
        command.Parameters.Add("ibs_uf_pibsuf", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalOrZero(raw.GetDecimalOrNull("IBS_UF_PIBSUF"));
        command.Parameters.Add("ibs_uf_vibsuf", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalOrZero(raw.GetDecimalOrNull("IBS_UF_VIBSUF"));
        // DecimalValue gives the same null-to-zero result as the DecimalOrZero calls on the lines
        // around it.
        command.Parameters.Add("ibs_uf_pdif", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("IBS_UF_PDIF");
        command.Parameters.Add("ibs_uf_vdif", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("IBS_UF_VDIF");
        command.Parameters.Add("ibs_uf_vdevtrib", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("IBS_UF_VDEVTRIB");
        command.Parameters.Add("ibs_uf_predaliq", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("IBS_UF_PREDALIQ");
        command.Parameters.Add("ibs_uf_paliqefet", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("IBS_UF_PALIQEFET");
        command.Parameters.Add("ibs_mun_pibsmun", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalOrZero(raw.GetDecimalOrNull("IBS_MUN_PIBSMUN"));
        command.Parameters.Add("ibs_mun_vibsmun", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalOrZero(raw.GetDecimalOrNull("IBS_MUN_VIBSMUN"));
        command.Parameters.Add("ibs_mun_pdif", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("IBS_MUN_PDIF");
        command.Parameters.Add("ibs_mun_vdif", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("IBS_MUN_VDIF");
        command.Parameters.Add("ibs_mun_vdevtrib", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("IBS_MUN_VDEVTRIB");
        command.Parameters.Add("ibs_mun_predaliq", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("IBS_MUN_PREDALIQ");
        command.Parameters.Add("ibs_mun_paliqefet", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("IBS_MUN_PALIQEFET");
        // The CBS rate and value follow the same null-to-zero reading as the IBS fields above.
        command.Parameters.Add("cbs_pcbs", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalOrZero(raw.GetDecimalOrNull("CBS_PCBS"));
        command.Parameters.Add("cbs_vcbs", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalOrZero(raw.GetDecimalOrNull("CBS_VCBS"));
        command.Parameters.Add("cbs_pdif", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("CBS_PDIF");
        command.Parameters.Add("cbs_vdif", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("CBS_VDIF");
        command.Parameters.Add("cbs_vdevtrib", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("CBS_VDEVTRIB");
        command.Parameters.Add("cbs_predaliq", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("CBS_PREDALIQ");
        command.Parameters.Add("cbs_paliqefet", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("CBS_PALIQEFET");
        // The IBS/CBS monophasic quantity, ad rem rates and values close the parameter list and
        // pair with the last five placeholders of the SQL.
        command.Parameters.Add("ibscbsmono_qbcmono", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("IBSCBSMONO_QBCMONO");
        command.Parameters.Add("ibscbsmono_adremibs", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("IBSCBSMONO_ADREMIBS");
        command.Parameters.Add("ibscbsmono_adremcbs", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("IBSCBSMONO_ADREMCBS");
        command.Parameters.Add("ibscbsmono_vibsmono", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("IBSCBSMONO_VIBSMONO");
        command.Parameters.Add("ibscbsmono_vcbsmono", NpgsqlTypes.NpgsqlDbType.Numeric).Value = DecimalValue("IBSCBSMONO_VCBSMONO");

        // The affected-row count is ignored. The caller's token is honored, and a cancellation
        // leaves the caller to roll back.
        await command.ExecuteNonQueryAsync(cancellationToken);

        // Local functions can be declared after the code that calls them. They capture raw and
        // item from the enclosing method.
        decimal DecimalValue(string name) => DecimalOrZero(raw.GetDecimalOrNull(name));
        // The names are tried in order. Select is lazy, so reading stops at the first non-null
        // value. If every name is missing, the result is 0.
        decimal FirstDecimalValue(params string[] names) => names.Select(name => raw.GetDecimalOrNull(name)).FirstOrDefault(value => value is not null) ?? 0m;
        // A missing property yields "", so text columns never receive null from this helper.
        string TextValue(string name) => raw.GetStringOrDefault(name, "");
        // A zero converted quantity stores 0 instead of dividing by zero. Rounding goes away from
        // zero at 6 places: 2 over 3 stores 0.666667, and 1 over 3 stores 0.333333.
        decimal PerConvertedUnit(decimal value) => item.ConvertedQuantity == 0 ? 0m : Math.Round(value / item.ConvertedQuantity, 6, MidpointRounding.AwayFromZero);
    }
}
