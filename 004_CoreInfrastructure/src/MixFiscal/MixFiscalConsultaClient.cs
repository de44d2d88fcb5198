/*
 * Looks up products and their tax rules in a remote fiscal HTTP API and maps the JSON rows into
 * the application's product and tax records. SearchProductsAsync queries the ICMS endpoint and
 * reduces the rows to barcode and description options, while LookupProductAsync queries both the
 * ICMS and the PIS endpoints, checks that the rows belong to the requested barcode, and builds a
 * full ProductCandidate with ICMS, PIS/COFINS and IBS/CBS data. Every request goes through
 * GetItemsAsync, which builds an escaped query string, sends the token in an X-API-Key header and
 * turns an array, single object or blank body into a list of rows. The Read* helpers try a list of
 * property names in order and take the first one present, so the order of names in each call sets
 * which spelling wins. The only state is the injected HttpClient and description service, and no
 * fields change after construction.
 */
using System.Globalization;
using System.Text.Json;
using Core.Application.Abstractions;
using Core.Application.Products;
using Core.Domain.Products;
using Core.Domain.Settings;

namespace Core.Infrastructure.MixFiscal;

/// <summary>
/// Both public methods throw InvalidOperationException before any request when the settings carry
/// no token, and each call takes its base URL and token from the settings passed in.
/// </summary>
public sealed class MixFiscalConsultaClient : IMixFiscalConsultaClient
{
    /// <summary>
    /// Shared client for all calls; the full absolute URI is built per request, so any BaseAddress
    /// set on it plays no part here.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Used only by LookupProductAsync for the ICMS and PIS/COFINS descriptions; the IBS/CBS
    /// description is built locally by BuildIbsCbsDescription.
    /// </summary>
    private readonly FiscalDescriptionService _descriptions;

    public MixFiscalConsultaClient(HttpClient httpClient, FiscalDescriptionService descriptions)
    {
        _httpClient = httpClient;
        _descriptions = descriptions;
    }

    /// <summary>
    /// Returns at most 100 options, keeping only rows whose barcode is non-empty and all digits,
    /// and the first row for each barcode. For example, rows with barcodes "789", "", "789" and
    /// "ABC" give a single option for "789". The 100 cap is applied after filtering and
    /// de-duplication, in the order the API returned the rows.
    /// </summary>
    public async Task<IReadOnlyList<ProductLookupOption>> SearchProductsAsync(
        MixFiscalSettings settings,
        ProductLookupRequest request,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(settings.Token))
        {
            throw new InvalidOperationException("Token MixFiscal nao configurado.");
        }

        // The trailing slash is trimmed because GetItemsAsync inserts its own '/' between the base
        // and the path, so a base ending in '/' would otherwise produce a double slash.
        var rows = await GetItemsAsync(
            settings.BaseUrl.TrimEnd('/'),
            settings.Token,
            "v1/consultas/produtos_mix/icms",
            BuildIcmsQuery(request),
            cancellationToken);

        return rows
            .Select(row => new ProductLookupOption(
                ReadString(row, "prod_ean", "ean", "codigo_barras"),
                Clean(ReadString(row, "descritivo_produto", "descricao", "produto"))))
            .Where(option => !string.IsNullOrWhiteSpace(option.Barcode) && option.Barcode.All(char.IsDigit))
            .DistinctBy(option => option.Barcode)
            .Take(100)
            .ToArray();
    }

    /// <summary>
    /// Returns null when the ICMS endpoint finds no row, even if PIS data exists. Throws when a
    /// barcode query comes back with rows for a different barcode. ICMS fields drive the product
    /// description, NCM, CEST and IBS/CBS data; the PIS row only feeds PisCofins.
    /// </summary>
    public async Task<ProductCandidate?> LookupProductAsync(
        MixFiscalSettings settings,
        ProductLookupRequest request,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(settings.Token))
        {
            throw new InvalidOperationException("Token MixFiscal nao configurado.");
        }

        var baseUrl = settings.BaseUrl.TrimEnd('/');
        // The ICMS query always runs; for digit queries it searches by EAN, otherwise by
        // description.
        var icmsTask = GetFirstAsync(baseUrl, settings.Token, "v1/consultas/produtos_mix/icms", BuildIcmsQuery(request), cancellationToken);
        // The PIS endpoint is queried by EAN, so it starts right away only for digit queries. An
        // empty Query also counts as digits here, because All is true on an empty string. Text
        // queries get a completed null task so the WhenAll below can stay the same.
        var pisTask = request.Query.All(char.IsDigit)
            ? GetFirstAsync(baseUrl, settings.Token, "v1/consultas/produtos_mix/pis", BuildPisQuery(request), cancellationToken)
            : Task.FromResult<JsonElement?>(null);
        // Both requests run at the same time; if either fails, WhenAll rethrows and the lookup
        // ends with that exception.
        await Task.WhenAll(icmsTask, pisTask);

        var icmsElement = await icmsTask;
        if (icmsElement is null)
        {
            return null;
        }

        var pisElement = await pisTask;
        // For a text query the PIS lookup can only happen once the ICMS row has revealed an EAN,
        // so it runs here, after the ICMS request, with the request copied and its Query replaced
        // by that EAN.
        if (!request.Query.All(char.IsDigit))
        {
            var icmsEan = ReadString(icmsElement.Value, "prod_ean", "ean", "codigo_barras");
            if (!string.IsNullOrWhiteSpace(icmsEan) && icmsEan.All(char.IsDigit))
            {
                pisElement = await GetFirstAsync(
                    baseUrl,
                    settings.Token,
                    "v1/consultas/produtos_mix/pis",
                    BuildPisQuery(request with { Query = icmsEan }),
                    cancellationToken);
                var pisEan = pisElement is null ? string.Empty : ReadString(pisElement.Value, "prod_ean", "ean", "codigo_barras");
                // Barcodes are compared without leading zeros, so "0789" and "789" match. A
                // mismatch here drops the PIS row instead of failing, because the product was
                // found by description rather than by a barcode the user typed.
                if (!string.IsNullOrWhiteSpace(pisEan) && pisEan.TrimStart('0') != icmsEan.TrimStart('0'))
                {
                    pisElement = null;
                }
            }
        }

        // For barcode queries a row for another barcode is an error: both the ICMS and the PIS
        // rows are checked, ignoring leading zeros. Query "00789" with returned "789" passes,
        // returned "790" throws, and a row with no barcode field passes.
        if (request.Query.All(char.IsDigit))
        {
            var candidates = pisElement is null ? [icmsElement.Value] : new[] { icmsElement.Value, pisElement.Value };
            foreach (var candidate in candidates)
            {
                var retornedEan = ReadString(candidate, "prod_ean", "ean", "codigo_barras");
                if (!string.IsNullOrWhiteSpace(retornedEan) && retornedEan.TrimStart('0') != request.Query.TrimStart('0'))
                {
                    throw new InvalidOperationException("A MixFiscal retornou dados de outro codigo. A consulta foi bloqueada; selecione o produto novamente.");
                }
            }
        }

        // Missing origin and destination UFs fall back to the request's UfSaida, trimmed and
        // upper-cased, so " sp " becomes "SP"; this runs before the description is built so the
        // description sees the filled values.
        var icms = MapIcms(icmsElement.Value);
        icms = icms with
        {
            UfOrigem = string.IsNullOrWhiteSpace(icms.UfOrigem) ? request.UfSaida.Trim().ToUpperInvariant() : icms.UfOrigem,
            UfDestino = string.IsNullOrWhiteSpace(icms.UfDestino) ? request.UfSaida.Trim().ToUpperInvariant() : icms.UfDestino
        };
        // With no matching PIS row, PIS/COFINS stays at the record's defaults, but it still gets a
        // description built below.
        var pisCofins = pisElement is null ? new PisCofinsTaxInfo() : MapPisCofins(pisElement.Value);
        // IBS/CBS fields are read from the ICMS row, not the PIS row; the raw UfSaida is passed as
        // the origin fallback.
        var ibsCbs = MapIbsCbs(icmsElement.Value, request.UfSaida);
        var cBenef = ReadString(icmsElement.Value, "cBenef", "cbenef");
        // The descriptions are added last, through with-expressions, so each one is built from the
        // fully mapped and defaulted record.
        icms = icms with { Description = _descriptions.BuildIcmsDescription(icms, cBenef, "") };
        pisCofins = pisCofins with { Description = _descriptions.BuildPisCofinsDescription(pisCofins) };
        ibsCbs = ibsCbs with { Description = BuildIbsCbsDescription(ibsCbs) };

        // For digit queries the barcode is the query exactly as typed, leading zeros included; for
        // text queries it is the EAN from the ICMS row. Unit is always "UN".
        return new ProductCandidate
        {
            Query = request.Query,
            Barcode = request.Query.All(char.IsDigit)
                ? request.Query
                : ReadString(icmsElement.Value, "prod_ean", "ean", "codigo_barras"),
            Description = Clean(ReadString(icmsElement.Value, "descritivo_produto", "descricao", "produto")),
            Ncm = ReadString(icmsElement.Value, "ncm"),
            NcmEx = ReadString(icmsElement.Value, "ncm_ex"),
            Cest = ReadString(icmsElement.Value, "cest"),
            Cbenef = cBenef,
            Setor = Clean(ReadString(icmsElement.Value, "setor")),
            Categoria = Clean(ReadString(icmsElement.Value, "categoria")),
            Unit = "UN",
            LegalBasis = ReadString(icmsElement.Value, "fundamento_legal"),
            ImageUrl = ReadString(icmsElement.Value, "url_imagem", "urlImagem", "imagem", "imageUrl"),
            Icms = icms,
            PisCofins = pisCofins,
            IbsCbs = ibsCbs
        };
    }

    /// <summary>
    /// Keeps only the first row of the response; later rows are ignored, and an empty result gives
    /// null.
    /// </summary>
    private async Task<JsonElement?> GetFirstAsync(
        string baseUrl,
        string token,
        string path,
        IReadOnlyDictionary<string, string> query,
        CancellationToken cancellationToken)
    {
        var rows = await GetItemsAsync(baseUrl, token, path, query, cancellationToken);
        return rows.Count > 0 ? rows[0] : null;
    }

    /// <summary>
    /// Sends one GET request and returns the body's object rows. Throws InvalidOperationException
    /// on a non-success status, and the deserializer throws JsonException when the body is not
    /// valid JSON.
    /// </summary>
    private async Task<IReadOnlyList<JsonElement>> GetItemsAsync(
        string baseUrl,
        string token,
        string path,
        IReadOnlyDictionary<string, string> query,
        CancellationToken cancellationToken)
    {
        // Keys and values are percent-escaped one by one, so descricao "cafe torrado" is sent as
        // descricao=cafe%20torrado.
        var queryText = string.Join('&', query.Select(item =>
            $"{Uri.EscapeDataString(item.Key)}={Uri.EscapeDataString(item.Value)}"));
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri($"{baseUrl}/{path}?{queryText}"));
        // TryAddWithoutValidation adds the token as given, without the header parser checking its
        // format.
        request.Headers.TryAddWithoutValidation("X-API-Key", token);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        // The body is read before the status check so the error message can include what the
        // server said.
        var raw = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            // The message carries the path, the numeric status and at most 500 characters of the
            // body, flattened onto one line by Shorten.
            throw new InvalidOperationException($"MixFiscal recusou a consulta {path}: HTTP {(int)response.StatusCode}. Retorno: {Shorten(raw, 500)}");
        }

        // A blank body means no results and is not parsed.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return [];
        }

        var document = JsonSerializer.Deserialize<JsonElement>(raw);
        // In an array, entries that are not objects are dropped; each row is cloned so it does not
        // depend on the parent document. An empty array falls through to the final empty result.
        if (document.ValueKind == JsonValueKind.Array && document.GetArrayLength() > 0)
        {
            return document
                .EnumerateArray()
                .Where(row => row.ValueKind == JsonValueKind.Object)
                .Select(row => row.Clone())
                .ToArray();
        }

        // A single object body is treated as a one-row result; any other JSON kind, such as a
        // string or number, yields no rows.
        if (document.ValueKind == JsonValueKind.Object)
        {
            return [document.Clone()];
        }

        return [];
    }

    /// <summary>
    /// A digit query is sent as ean without leading zeros, so "0007891" becomes "7891"; any other
    /// query is sent as descricao. saida defaults to "SNC" when blank, version is always "v2", and
    /// the company CNPJ is sent with its punctuation removed, so "1.2/3-4" becomes "1234", and only
    /// when it is not blank.
    /// </summary>
    private static IReadOnlyDictionary<string, string> BuildIcmsQuery(ProductLookupRequest request)
    {
        var query = new Dictionary<string, string>
        {
            ["ufSaida"] = request.UfSaida,
            ["saida"] = NormalizeSaida(request.Saida),
            ["version"] = "v2"
        };
        if (request.Query.All(char.IsDigit))
        {
            query["ean"] = request.Query.TrimStart('0');
        }
        else
        {
            query["descricao"] = request.Query;
        }

        if (!string.IsNullOrWhiteSpace(request.CnpjEmpresa))
        {
            query["cnpj_empresa"] = OnlyDigits(request.CnpjEmpresa);
        }

        return query;
    }

    /// <summary>
    /// Sends only the EAN and the version, with no UF, saida or CNPJ. A digit query loses its
    /// leading zeros the same way as in BuildIcmsQuery; in this class it is only called with digit
    /// queries.
    /// </summary>
    private static IReadOnlyDictionary<string, string> BuildPisQuery(ProductLookupRequest request)
    {
        return new Dictionary<string, string>
        {
            ["ean"] = request.Query.All(char.IsDigit) ? request.Query.TrimStart('0') : request.Query,
            ["version"] = "v2"
        };
    }

    /// <summary>
    /// Absent or unparseable numeric fields become 0 for the decimal properties and null for the
    /// nullable ones, so only the nullable ones can tell a missing value apart from zero. Absent
    /// strings become empty.
    /// </summary>
    private static IcmsTaxInfo MapIcms(JsonElement json)
    {
        return new IcmsTaxInfo
        {
            UfOrigem = ReadString(json, "uf_origem", "ufOrigem"),
            UfDestino = ReadString(json, "uf_destino", "ufDestino"),
            Cfop = ReadString(json, "cfop"),
            Tipo = ReadString(json, "tipo"),
            IdSubTipo = ReadNullableInt(json, "id_sub_tipo", "idSubTipo"),
            CstSaida = ReadString(json, "cst_icms"),
            Csosn = ReadString(json, "csosn"),
            AliquotaSaida = ReadDecimal(json, "aliq_icms"),
            ReducaoSaida = ReadDecimal(json, "red_base_icms"),
            AliquotaSt = ReadDecimal(json, "aliq_st"),
            ReducaoSt = ReadDecimal(json, "red_base_st"),
            Fecp = ReadDecimal(json, "fecp"),
            FecpSt = ReadDecimal(json, "fecp_st"),
            Modbc = ReadString(json, "modbc"),
            AliquotaIcmsDiferido = ReadNullableDecimal(json, "aliq_icms_diferido"),
            AliquotaIcmsMonofasico = ReadNullableDecimal(json, "aliq_icms_monofasico"),
            CcredPresumido = ReadString(json, "ccredpresumido"),
            PercentualCredPresumido = ReadNullableDecimal(json, "pcredpresumido"),
            CalcularIcmsDesonerado = ReadString(json, "calcular_icms_desonerado"),
            CstEntrada = ReadString(json, "cst_icms_entrada"),
            AliquotaEntrada = ReadDecimal(json, "aliq_icms_entrada"),
            ReducaoEntrada = ReadDecimal(json, "red_base_icms_entrada"),
            TipoMva = ReadString(json, "tipo_mva"),
            Mva = ReadDecimal(json, "mva"),
            MvaDataInicio = ReadString(json, "mva_data_ini"),
            MvaDataFim = ReadString(json, "mva_data_fim")
        };
    }

    /// <summary>
    /// Each property tries its main name first and then an alternative spelling; "cst_compra_j" and
    /// "cst_venda" serve both PIS and COFINS, so a row with only those gives both taxes the same
    /// CST. The three credit-type fields each try their specific names first and then share the
    /// same ten generic names, so a single "tipo_credito" field fills all three when no specific
    /// name is present.
    /// </summary>
    private static PisCofinsTaxInfo MapPisCofins(JsonElement json)
    {
        return new PisCofinsTaxInfo
        {
            CstEntradaPis = ReadString(json, "cst_entrada_pis", "cst_compra_j"),
            CstSaidaPis = ReadString(json, "cst_saida_pis", "cst_venda"),
            AliquotaEntradaPis = ReadDecimal(json, "aliq_entrada_pis", "aliq_cred_j_pis"),
            AliquotaSaidaPis = ReadDecimal(json, "aliq_saida_pis", "aliq_pis"),
            CstEntradaCofins = ReadString(json, "cst_entrada_cofins", "cst_compra_j"),
            CstSaidaCofins = ReadString(json, "cst_saida_cofins", "cst_venda"),
            AliquotaEntradaCofins = ReadDecimal(json, "aliq_entrada_cofins", "aliq_cred_j_cofins"),
            AliquotaSaidaCofins = ReadDecimal(json, "aliq_saida_cofins", "aliq_cofins"),
            NaturezaReceita = ReadString(json, "cod_natureza_receita", "nat_rec"),
            CstVendaSuframa = ReadString(json, "cst_venda_suframa"),
            NaturezaReceitaSuframa = ReadString(json, "nat_rec_suf"),
            CstDevolucaoFornecedor = ReadString(json, "cst_dev_fornecedor"),
            CstDevolucaoCliente = ReadString(json, "cst_dev_cliente"),
            NaturezaReceitaDevolucao = ReadString(json, "nat_rec_dev"),
            CstCompraPessoaFisica = ReadString(json, "cst_compra_f"),
            AliquotaCreditoPessoaFisicaPis = ReadNullableDecimal(json, "aliq_cred_f_pis"),
            AliquotaCreditoPessoaFisicaCofins = ReadNullableDecimal(json, "aliq_cred_f_cofins"),
            TipoCreditoPessoaJuridica = ReadString(
                json,
                "tp_cred_pj",
                "tipo_credito_pj",
                "tipo_credito_j",
                "tipo_credito_pessoa_juridica",
                "cod_tipo_credito_pj",
                "tipo_credito",
                "tipo_de_credito",
                "tipoCred",
                "tipo_cred",
                "tp_credito",
                "tp_cred",
                "cod_tipo_credito",
                "codigo_tipo_credito",
                "tipo_credito_entrada"),
            TipoCreditoPessoaFisica = ReadString(
                json,
                "tp_cred_pf",
                "tipo_credito_pf",
                "tipo_credito_f",
                "tipo_credito_pessoa_fisica",
                "cod_tipo_credito_pf",
                "tipo_credito",
                "tipo_de_credito",
                "tipoCred",
                "tipo_cred",
                "tp_credito",
                "tp_cred",
                "cod_tipo_credito",
                "codigo_tipo_credito",
                "tipo_credito_entrada"),
            TipoCreditoDevolucao = ReadString(
                json,
                "tp_cred_dev",
                "tipo_credito_dev",
                "tipo_credito_devolucao",
                "tipo_credito_devolucao_cliente",
                "cod_tipo_credito_dev",
                "tipo_credito",
                "tipo_de_credito",
                "tipoCred",
                "tipo_cred",
                "tp_credito",
                "tp_cred",
                "cod_tipo_credito",
                "codigo_tipo_credito",
                "tipo_credito_entrada")
        };
    }

    /// <summary>
    /// Paths with a dot look inside a nested "ibs_cbs" or "ibsCbs" object, and the plain names are
    /// read from the top level of the row; the nested spellings come first in every list, so they
    /// win. When neither a CST nor a classification code is found, an empty IbsCbsTaxInfo is
    /// returned and all rates in the row are ignored.
    /// </summary>
    private static IbsCbsTaxInfo MapIbsCbs(JsonElement json, string ufSaida)
    {
        var cstIbsCbs = ReadDeepString(json,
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
        var classtrib = ReadDeepString(json,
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
            "codigo_classificacao");
        if (string.IsNullOrWhiteSpace(cstIbsCbs) && string.IsNullOrWhiteSpace(classtrib))
        {
            return new IbsCbsTaxInfo();
        }

        // The top-level "uf_origem" here is the same field MapIcms reads; when no origin is found
        // at all, the UfSaida passed in is used as given, without trimming or upper-casing.
        var ufOrigem = ReadDeepString(json, "ibs_cbs.uf_origem", "ibsCbs.ufOrigem", "uf_origem", "ufOrigem");
        if (string.IsNullOrWhiteSpace(ufOrigem))
        {
            ufOrigem = ufSaida;
        }

        // Defaults apply when the row lacks a value: the NF-e destination falls back to the
        // resolved origin, the NF-e type to "V", and the NFC-e document type to "CF".
        return new IbsCbsTaxInfo
        {
            UfOrigem = ufOrigem,
            CstIbsCbs = cstIbsCbs,
            Classtrib = classtrib,
            AliqIbsEstadual = ReadDeepNullableDecimal(json,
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
            ReducaoIbsEstadual = ReadDeepNullableDecimal(json,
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
            AliqIbsMunicipal = ReadDeepNullableDecimal(json,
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
            ReducaoIbsMunicipal = ReadDeepNullableDecimal(json,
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
            AliqCbs = ReadDeepNullableDecimal(json,
                "ibs_cbs.aliq_cbs",
                "ibs_cbs.alq_cbs",
                "ibs_cbs.aliquota_cbs",
                "ibs_cbs.pcbs",
                "ibsCbs.pcbs",
                "aliq_cbs",
                "alq_cbs",
                "aliquota_cbs",
                "pcbs"),
            ReducaoCbs = ReadDeepNullableDecimal(json,
                "ibs_cbs.reducao_cbs",
                "ibs_cbs.rbc_cbs",
                "ibs_cbs.predcbs",
                "ibsCbs.rbc_cbs",
                "ibsCbs.predcbs",
                "reducao_cbs",
                "red_cbs",
                "rbc_cbs",
                "predcbs"),
            Cstreg = ReadDeepString(json,
                "ibs_cbs.cstreg",
                "ibs_cbs.cst_reg",
                "ibsCbs.cstreg",
                "cstreg",
                "cst_reg"),
            Cclasstribreg = ReadDeepString(json,
                "ibs_cbs.cclasstribreg",
                "ibs_cbs.cclass_trib_reg",
                "ibsCbs.cclasstribreg",
                "cclasstribreg",
                "cclass_trib_reg"),
            Paliqefetregibsuf = ReadDeepNullableDecimal(json,
                "ibs_cbs.paliqefetregibsuf",
                "ibs_cbs.paliq_efet_reg_ibs_uf",
                "ibsCbs.paliqefetregibsuf",
                "paliqefetregibsuf",
                "paliq_efet_reg_ibs_uf",
                "aliq_efetiva_ibs_uf"),
            Paliqefetregibsmun = ReadDeepNullableDecimal(json,
                "ibs_cbs.paliqefetregibsmun",
                "ibs_cbs.paliq_efet_reg_ibs_mun",
                "ibsCbs.paliqefetregibsmun",
                "paliqefetregibsmun",
                "paliq_efet_reg_ibs_mun",
                "aliq_efetiva_ibs_mun"),
            Paliqefetregcbs = ReadDeepNullableDecimal(json,
                "ibs_cbs.paliqefetregcbs",
                "ibs_cbs.paliq_efet_reg_cbs",
                "ibsCbs.paliqefetregcbs",
                "paliqefetregcbs",
                "paliq_efet_reg_cbs",
                "aliq_efetiva_cbs"),
            Nfe = new IbsCbsNfeTaxInfo
            {
                UfDestino = ReadDeepString(json,
                    "ibs_cbs.uf_destino",
                    "ibsCbs.ufDestino",
                    "uf_destino",
                    "ufDestino") is { Length: > 0 } ufDestino ? ufDestino : ufOrigem,
                Tipo = ReadDeepString(json,
                    "ibs_cbs.tipo",
                    "ibsCbs.tipo",
                    "tipo") is { Length: > 0 } tipo ? tipo : "V",
                IdSubTipo = ReadDeepNullableInt(json,
                    "ibs_cbs.id_sub_tipo",
                    "ibsCbs.idSubTipo",
                    "id_sub_tipo",
                    "idSubTipo")
            },
            Nfce = new IbsCbsNfceTaxInfo
            {
                TipoDocumento = ReadDeepString(json,
                    "ibs_cbs.tipo_documento",
                    "ibsCbs.tipoDocumento",
                    "tipo_documento",
                    "modelo_documento") is { Length: > 0 } tipoDocumento ? tipoDocumento : "CF"
            }
        };
    }

    /// <summary>
    /// Example: CST "1", class "11001", IBS UF 17.5, IBS Mun 0 and CBS 0.9 give "IBS/CBS CST 001 -
    /// Class 011001 - IBS UF 17.5% - CBS 0.9%". Zero or null rates are left out. The fixed fallback
    /// text is used when no part survives, for example when the CST has no digits and the class is
    /// blank. The result is cut to 100 characters.
    /// </summary>
    private static string BuildIbsCbsDescription(IbsCbsTaxInfo tax)
    {
        if (string.IsNullOrWhiteSpace(tax.CstIbsCbs) && string.IsNullOrWhiteSpace(tax.Classtrib))
        {
            return string.Empty;
        }

        var parts = new List<string>();
        AddPart(parts, NormalizeTaxCode(tax.CstIbsCbs, 3), "IBS/CBS CST ");
        AddPart(parts, NormalizeClassTrib(tax.Classtrib), "Class ");
        AddPercentPart(parts, tax.AliqIbsEstadual, "IBS UF ");
        AddPercentPart(parts, tax.AliqIbsMunicipal, "IBS Mun ");
        AddPercentPart(parts, tax.AliqCbs, "CBS ");
        var description = parts.Count == 0 ? "IBS/CBS MonitorFiscal" : string.Join(" - ", parts);
        return description.Length <= 100 ? description : description[..100];
    }

    /// <summary>
    /// Blank values add nothing; the value is trimmed before the prefix is added.
    /// </summary>
    private static void AddPart(List<string> parts, string? value, string prefix)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            parts.Add(prefix + value.Trim());
        }
    }

    /// <summary>
    /// Null and zero rates add nothing. The "0.####" format with the invariant culture keeps up to
    /// four decimals with a dot and drops trailing zeros, so 12.50 becomes "12.5%".
    /// </summary>
    private static void AddPercentPart(List<string> parts, decimal? value, string prefix)
    {
        if (value is null or 0)
        {
            return;
        }

        parts.Add(prefix + value.Value.ToString("0.####", CultureInfo.InvariantCulture) + "%");
    }

    /// <summary>
    /// Keeps only the digits and left-pads them with zeros, so "1" becomes "001"; longer codes such
    /// as "0101" are not cut, and a value with no digits gives an empty string.
    /// </summary>
    private static string NormalizeTaxCode(string? value, int size)
    {
        var digits = OnlyDigits(value);
        return string.IsNullOrWhiteSpace(digits) ? string.Empty : digits.PadLeft(size, '0');
    }

    /// <summary>
    /// Digits are padded to six places, so "11001" becomes "011001", and letters mixed with digits
    /// are dropped, so "A1" becomes "000001". A value with no digits at all is returned trimmed and
    /// upper-cased.
    /// </summary>
    private static string NormalizeClassTrib(string? value)
    {
        var digits = OnlyDigits(value);
        return string.IsNullOrWhiteSpace(digits) ? value!.Trim().ToUpperInvariant() : digits.PadLeft(6, '0');
    }

    /// <summary>
    /// The first name that exists ends the search, even if its value is null, an object or an
    /// array; those give an empty string and later names are not tried. Numbers keep their raw JSON
    /// text, so 18.00 stays "18.00", and booleans become "true" or "false".
    /// </summary>
    private static string ReadString(JsonElement json, params string[] names)
    {
        foreach (var name in names)
        {
            if (json.TryGetProperty(name, out var value))
            {
                return value.ValueKind switch
                {
                    JsonValueKind.String => value.GetString()?.Trim() ?? string.Empty,
                    JsonValueKind.Number => value.ToString(),
                    JsonValueKind.True => "true",
                    JsonValueKind.False => "false",
                    _ => string.Empty
                };
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// A decimal comma is turned into a dot before parsing, so "12,5" reads as 12.5; an absent or
    /// unparseable value becomes 0.
    /// </summary>
    private static decimal ReadDecimal(JsonElement json, params string[] names)
    {
        return decimal.TryParse(ReadString(json, names).Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var value)
            ? value
            : 0m;
    }

    /// <summary>
    /// Same parsing as ReadDecimal, but an absent or unparseable value gives null instead of 0.
    /// </summary>
    private static decimal? ReadNullableDecimal(JsonElement json, params string[] names)
    {
        var raw = ReadString(json, names).Replace(',', '.');
        return decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;
    }

    /// <summary>
    /// Same rules as ReadString, with each entry a dotted path resolved through TryGetDeepProperty;
    /// a path that exists with a null or object value still ends the search with an empty string.
    /// </summary>
    private static string ReadDeepString(JsonElement json, params string[] paths)
    {
        foreach (var path in paths)
        {
            if (TryGetDeepProperty(json, path, out var value))
            {
                return value.ValueKind switch
                {
                    JsonValueKind.String => value.GetString()?.Trim() ?? string.Empty,
                    JsonValueKind.Number => value.ToString(),
                    JsonValueKind.True => "true",
                    JsonValueKind.False => "false",
                    _ => string.Empty
                };
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Same comma handling as ReadNullableDecimal, applied to the first path found.
    /// </summary>
    private static decimal? ReadDeepNullableDecimal(JsonElement json, params string[] paths)
    {
        var raw = ReadDeepString(json, paths).Replace(',', '.');
        return decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;
    }

    /// <summary>
    /// Every non-digit is removed before parsing, so "-2" reads as 2 and "3a" as 3; a value with no
    /// digits, or too many to fit an int, gives null.
    /// </summary>
    private static int? ReadDeepNullableInt(JsonElement json, params string[] paths)
    {
        var raw = OnlyDigits(ReadDeepString(json, paths));
        return int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;
    }

    /// <summary>
    /// Walks one property per dot-separated segment and fails as soon as the current value is not
    /// an object or lacks the segment; a path with no dot is a single top-level lookup.
    /// </summary>
    private static bool TryGetDeepProperty(JsonElement json, string path, out JsonElement value)
    {
        value = json;
        foreach (var segment in path.Split('.'))
        {
            if (value.ValueKind != JsonValueKind.Object || !value.TryGetProperty(segment, out value))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Same digit stripping as ReadDeepNullableInt, over the flat property names.
    /// </summary>
    private static int? ReadNullableInt(JsonElement json, params string[] names)
    {
        var raw = OnlyDigits(ReadString(json, names));
        return int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;
    }

    private static string OnlyDigits(string value)
        => new(value.Where(char.IsDigit).ToArray());

    /// <summary>
    /// Apostrophes become spaces before trimming, so "D'ouro" becomes "D ouro".
    /// </summary>
    private static string Clean(string value)
        => value.Replace("'", " ").Trim();

    /// <summary>
    /// A blank value is sent as "SNC"; any other value is trimmed and upper-cased.
    /// </summary>
    private static string NormalizeSaida(string value)
        => !string.IsNullOrWhiteSpace(value) ? value.Trim().ToUpperInvariant() : "SNC";

    /// <summary>
    /// Line breaks become spaces first, so the text stays on one line; text longer than the limit
    /// is cut to that many characters and then "..." is added.
    /// </summary>
    private static string Shorten(string value, int maxLength)
    {
        var normalized = value.ReplaceLineEndings(" ").Trim();
        return normalized.Length <= maxLength ? normalized : normalized[..maxLength] + "...";
    }
}
