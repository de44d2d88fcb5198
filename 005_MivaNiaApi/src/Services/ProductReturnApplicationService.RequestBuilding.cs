/*
 * Turns a supplier's tax answer for one product into a normalization request, and records the
 * outcome in the support database's monitor table. The two builders read the answer through
 * FieldBag and fill the NCM, CEST, ICMS, PIS/COFINS and IBS/CBS sections in a fixed order. Any
 * section that finds a bad value adds a message to a shared list, and the caller turns a non-empty
 * list into a blocked result. Numeric reads that cannot parse throw instead. The remaining helpers
 * build pooled PostgreSQL connection strings, read table columns through a per-server cache, and
 * trim text and map blanks to DBNull for parameters.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Data;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using MivaNia.Api.Models;
using Microsoft.Extensions.Logging;
using Npgsql;
using NpgsqlTypes;

namespace MivaNia.Api.Services;

public sealed partial class ProductReturnApplicationService : IProductReturnApplicationService
{
    /// <summary>
    /// Runs the monitor insert up to three times and logs a warning after the third failure instead
    /// of throwing, so a monitor outage never fails the product return itself.
    /// </summary>
    private async Task TryInsertProductEventAsync(
        GestoresConnectionSettingsDto settings,
        string branchId,
        string branchName,
        string productCode,
        string status,
        string scenarioCode,
        string message,
        CancellationToken cancellationToken,
        FiscalIntegrationFailure? failure = null)
    {
        const int maxAttempts = 3;

        // Attempts run 1..3; only Npgsql and timeout errors are retried, and any other exception,
        // including cancellation, propagates to the caller.
        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            try
            {
                await InsertProductEventAsync(
                    settings,
                    branchId,
                    branchName,
                    productCode,
                    status,
                    scenarioCode,
                    message,
                    cancellationToken,
                    failure);
                return;
            }
            catch (Exception ex) when (ex is NpgsqlException or TimeoutException)
            {
                if (attempt == maxAttempts)
                {
                    _logger.LogWarning(
                        "Nao foi possivel registrar evento de retorno MixFiscal no monitor apos {Attempts} tentativa(s). Produto {ProductCode}, filial {BranchId}. Erro: {Error}",
                        maxAttempts,
                        productCode,
                        branchId,
                        ex.Message);
                    return;
                }

                // The backoff grows linearly: 350 ms after the first failure and 700 ms after the
                // second. A cancelled token ends the wait by throwing.
                await Task.Delay(
                    TimeSpan.FromMilliseconds(350 * attempt),
                    cancellationToken);
            }
        }
    }

    /// <summary>
    /// Writes one monitor row per call: it refreshes the newest event for the branch and product if
    /// there is one, otherwise it inserts a new row.
    /// </summary>
    private async Task InsertProductEventAsync(
        GestoresConnectionSettingsDto settings,
        string branchId,
        string branchName,
        string productCode,
        string status,
        string scenarioCode,
        string message,
        CancellationToken cancellationToken,
        FiscalIntegrationFailure? failure = null)
    {
        // The connection goes to the support database named by the bootstrap settings rather than
        // the branch database, and it is disposed when the method returns.
        await using var connection = new NpgsqlConnection(
            BuildConnectionString(settings, _gestoresBootstrap.SupportDatabaseName));

        await connection.OpenAsync(cancellationToken);

        // The latest event is chosen by sent_at with nulls last, then by id. On update, an empty
        // scenario code keeps the stored one. The insert runs only when the update touched no row,
        // and then it stores a null sent_at and a null scenario for an empty code.
        await using var command = new NpgsqlCommand(
            """
            with latest_event as (
                select id
                from monitor_product_send_events
                where branch_id = @branch_id
                  and product_code = @product_code
                order by sent_at desc nulls last, id desc
                limit 1
            ),
            updated as (
                update monitor_product_send_events event
                set branch_name = @branch_name,
                    status = @status,
                    scenario_code = coalesce(nullif(@scenario_code, ''), event.scenario_code),
                    response_body = @message,
                    received_at = now()
                from latest_event
                where event.id = latest_event.id
                returning event.id
            )
            insert into monitor_product_send_events (
                branch_id,
                branch_name,
                product_code,
                status,
                scenario_code,
                response_body,
                sent_at,
                received_at
            )
            select
                @branch_id,
                @branch_name,
                @product_code,
                @status,
                nullif(@scenario_code, ''),
                @message,
                null,
                now()
            where not exists (select 1 from updated);
            """,
            connection);

        command.Parameters.AddWithValue("branch_id", branchId);
        command.Parameters.AddWithValue("branch_name", branchName);
        command.Parameters.AddWithValue("product_code", productCode);
        command.Parameters.AddWithValue("status", status);
        command.Parameters.AddWithValue("scenario_code", scenarioCode);
        command.Parameters.AddWithValue("message", message);
        command.Parameters.Add("error_source", NpgsqlDbType.Text)
            .Value = failure?.FailureSource ?? (object)DBNull.Value;
        command.Parameters.Add("error_code", NpgsqlDbType.Text)
            .Value = failure?.Code ?? (object)DBNull.Value;

        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Returns the column names of a table in the public schema, cached per host, port, database,
    /// user and table, so a schema is queried once per target.
    /// </summary>
    private async Task<HashSet<string>> ReadColumnsAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string table,
        CancellationToken cancellationToken)
    {
        var cacheKey = $"{connection.Host}:{connection.Port}/" +
                       $"{connection.Database}/{connection.UserName}/{table}";

        // Fast path without the lock; the check is repeated under the lock so that two callers
        // that miss together run only one query.
        if (_columnCache.TryGetValue(cacheKey, out var cached))
        {
            return cached;
        }

        // The wait sits outside the try, so a cancellation while waiting never reaches the Release
        // in finally.
        await _columnLoadLock.WaitAsync(cancellationToken);
        try
        {
            if (_columnCache.TryGetValue(cacheKey, out cached))
            {
                return cached;
            }

            // The query runs on the caller's connection and transaction, so it sees the same
            // session the caller is writing with.
            await using var command = new NpgsqlCommand(
                """
                select column_name
                from information_schema.columns
                where table_schema = 'public'
                  and table_name = @table;
                """,
                connection,
                transaction);

            command.Parameters.AddWithValue("table", table);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);

            // Matching ignores case. A table that does not exist yields an empty set, and that
            // empty set is cached as well.
            var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            while (await reader.ReadAsync(cancellationToken))
            {
                columns.Add(reader.GetString(0));
            }

            _columnCache[cacheKey] = columns;
            return columns;
        }
        finally
        {
            _columnLoadLock.Release();
        }
    }




    /// <summary>
    /// Blank input yields null. Otherwise the value must be a non-negative integer: "12" gives 12,
    /// while "-1" or "abc" throws an incomplete-data error instead of adding a message.
    /// </summary>
    private static int? ReadOptionalInteger(FieldBag fields, string name)
    {
        var text = fields.Read(name);
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        if (!int.TryParse(
                text,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var value)
            || value < 0)
        {
            throw FiscalIntegrationMessages.Incomplete(
                $"identificador válido para {name}");
        }

        return value;
    }

    /// <summary>
    /// Reads the first of the given field names through FieldBag and accepts percent signs and
    /// decimal commas: "18,5%" becomes "18.5" and then 18.5.
    /// </summary>
    private static decimal? ReadDecimal(FieldBag fields, params string[] names)
    {
        var text = fields.Read(names);
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // Every comma becomes a dot, so a value with both separators such as "1.234,56" becomes
        // "1.234.56". That fails to parse and throws, and so does any negative value.
        text = text.Trim()
            .Replace("%", string.Empty, StringComparison.Ordinal)
            .Replace(',', '.');

        if (!decimal.TryParse(
                text,
                NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out var value)
            || value < 0)
        {
            throw FiscalIntegrationMessages.Incomplete(
                $"valor numérico válido para {string.Join("/", names)}");
        }

        return value;
    }

    /// <summary>
    /// Keeps only the digits and requires an exact length. "2106.90.00" becomes "21069000" and
    /// passes for NCM (8). A wrong length adds a message and returns null, while input with no
    /// digits returns null silently.
    /// </summary>
    private static string? NormalizeDigits(
        string? value,
        int size,
        string label,
        List<string> messages)
    {
        var normalized = NormalizeDigits(value);
        if (normalized is null)
        {
            return null;
        }

        if (normalized.Length != size)
        {
            messages.Add(
                $"{label} veio com tamanho diferente do esperado ({normalized}).");

            return null;
        }

        return normalized;
    }

    private static string? NormalizeDigits(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // An input with no digits at all, such as "N/A", collapses to an empty string and is
        // treated as absent.
        var normalized = new string(value.Where(char.IsDigit).ToArray());
        return normalized.Length == 0 ? null : normalized;
    }


    /// <summary>
    /// Checks each legal-basis field separately and reports true as soon as any non-blank one cites
    /// LC 224.
    /// </summary>
    private static bool HasLc224LegalBasis(FieldBag fields)
    {
        var names = new[]
        {
            "fundamento_legal",
            "icms.fundamento_legal",
            "pis_cofins.fundamento_legal",
            "ibs_cbs.fundamento_legal",
            "cbs_fundamento_legal",
            "ibs_fundamento_legal",
            "ibs_mun_fundamento_legal",
            "lei",
            "ibs_cbs.lei",
            "ibsCbs.lei"
        };

        return names
            .Select(name => fields.Read(name))
            .Where(text => !string.IsNullOrWhiteSpace(text))
            .Any(IsLc224LegalBasis);
    }

    private static bool IsLc224LegalBasis(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Whitespace runs collapse to single spaces after upper-casing, so "lei
        // complementar\n224" is compared as "LEI COMPLEMENTAR 224".
        var normalized = Regex.Replace(text.Trim().ToUpperInvariant(), @"\s+", " ");

        // Accepts forms such as "LC 224", "L.C. 224" or "LC/224", with an optional short marker
        // starting with N before the number. The trailing word boundary rejects "LC 2240".
        return Regex.IsMatch(
                   normalized,
                   @"\bL\.?\s*C\.?\s*(?:N[ÂºÂ°O.]?\s*)?/?\s*224\b")
               || Regex.IsMatch(
                   normalized,
                   @"\bLEI\s+COMPLEMENTAR\s*(?:N[ÂºÂ°O.]?\s*)?224\b");
    }

    /// <summary>
    /// Blank input gives null, otherwise trimmed upper case. NormalizeComparable below differs only
    /// in returning an empty string, which lets it sit in plain equality checks.
    /// </summary>
    private static string? NormalizeUpper(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? null
            : value.Trim().ToUpperInvariant();
    }

    private static string NormalizeComparable(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : value.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Only the exact lowercase "all", before trimming, maps to null; " all " is trimmed and
    /// returned as "all".
    /// </summary>
    private static string? NormalizeNullable(string? value)
    {
        return string.IsNullOrWhiteSpace(value) || value == "all"
            ? null
            : value.Trim();
    }

    /// <summary>
    /// Blank strings become DBNull so that parameters store SQL NULL rather than an empty string;
    /// other values are trimmed.
    /// </summary>
    private static object ValueOrDbNull(string value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? DBNull.Value
            : value.Trim();
    }

    private static void AddTextParameter(
        NpgsqlCommand command,
        string name,
        string? value)
    {
        // The type is set explicitly to text, so a DBNull value still has a known parameter type.
        command.Parameters.Add(name, NpgsqlDbType.Text).Value =
            string.IsNullOrWhiteSpace(value)
                ? DBNull.Value
                : value.Trim();
    }

    /// <summary>
    /// A non-blank database argument overrides the one in the resolved settings. Equal settings
    /// give an identical string, so callers share one Npgsql pool of up to 50 connections.
    /// </summary>
    private static string BuildConnectionString(
        GestoresConnectionSettingsDto settings,
        string? database)
    {
        // Settings are resolved first, and every later field is read from the resolved copy. Host,
        // database and user are trimmed, while the password is used exactly as stored.
        settings = GestoresConnectionXmlSettings.Resolve(settings);
        var targetDatabase = string.IsNullOrWhiteSpace(database)
            ? settings.Database.Trim()
            : database.Trim();

        var builder = new NpgsqlConnectionStringBuilder
        {
            Host = settings.Host.Trim(),
            Port = settings.Port,
            Database = targetDatabase,
            Username = settings.User.Trim(),
            Password = settings.Password,
            Timeout = ConnectionTimeoutSeconds,
            CommandTimeout = PendingReadCommandTimeoutSeconds,
            Pooling = true,
            MaxPoolSize = 50,
            ConnectionIdleLifetime = PendingReadCommandTimeoutSeconds,
            KeepAlive = 30
        };

        return builder.ConnectionString;
    }

    /// <summary>
    /// Builds the full request in stages: NCM and CEST, then ICMS, then PIS/COFINS, then IBS/CBS.
    /// Processing stops at the first stage that left messages, and every blocked result carries the
    /// request with no tax sections attached.
    /// </summary>
    private static BuildResult BuildNormalizationRequest(
        FieldBag fields,
        BranchInfo branch,
        string outputCode,
        int operationalBranch,
        string productCode,
        IReadOnlyList<IcmsCfopRuleDto> icmsCfopRules,
        IReadOnlyList<IcmsCstCsosnMappingDto> icmsCstCsosnMappings)
    {
        var request = new ProductTaxNormalizationRequestDto
        {
            CodProduto = productCode,
            CodFilialOperacional = operationalBranch,
            IcmsCfopRules = icmsCfopRules,
            IcmsCstCsosnMappings = icmsCstCsosnMappings,
            Source = "MixFiscal retorno automatico",
            UserName = IntegrationUser
        };

        var messages = new List<string>();

        var ncm = NormalizeDigits(
            fields.Read("ncm", "cod_ncm", "codigo_ncm"),
            8,
            "NCM",
            messages);

        // NCM and CEST are both validated before the check, so a wrong NCM and a wrong CEST are
        // reported together in one blocked message.
        var cest = NormalizeDigits(
            fields.Read("cest", "cod_cest", "codigo_cest"),
            7,
            "CEST",
            messages);


        if (messages.Count > 0)
        {
            return BuildResult.Blocked(request, string.Join(" ", messages));
        }

        var icms = BuildIcms(
            fields,
            branch,
            outputCode,
            icmsCstCsosnMappings,
            messages);

        // BuildIcms can add messages and still return a section, for example for a bad CSOSN or
        // CFOP length. Checking the list here, rather than checking for null, catches those cases.
        if (messages.Count > 0)
        {
            return BuildResult.Blocked(request, string.Join(" ", messages));
        }

        var pisCofins = BuildPisCofins(fields, messages);
        // The PIS/COFINS builder also adds messages while filling its result object, so this count
        // check is what blocks those late credit-type errors.
        if (messages.Count > 0)
        {
            return BuildResult.Blocked(request, string.Join(" ", messages));
        }

        var ibsCbs = BuildIbsCbs(fields, branch, messages);

        if (messages.Count > 0)
        {
            return BuildResult.Blocked(request, string.Join(" ", messages));
        }

        // Sections are attached only after every stage passed, so a blocked request never carries
        // partial tax data.
        request.Icms = icms;
        request.PisCofins = pisCofins;
        request.IbsCbs = ibsCbs;
        var lc224LegalBasis = HasLc224LegalBasis(fields);
        // An LC 224 citation marks the request with "S" for the user-kit flag. It also counts as
        // useful content, so an answer that only cites LC 224 in "lei" is still Ready, with null
        // tax sections.
        var userKit = lc224LegalBasis ? "S" : null;

        var hasUsefulContent = request.Icms is not null
                               || request.PisCofins is not null
                               || request.IbsCbs is not null
                               || ncm is not null
                               || cest is not null
                               || lc224LegalBasis;

        return hasUsefulContent
            ? BuildResult.Ready(request, ncm, cest, userKit)
            : BuildResult.Blocked(
                request,
                "A resposta da MixFiscal nao trouxe informacoes suficientes para corrigir o produto.");
    }

    /// <summary>
    /// A reduced builder that uses only NCM and CEST. It is Ready when at least one of them is
    /// present and valid, and blocked when either has a wrong length or both are missing.
    /// </summary>
    private static BuildResult BuildDirectProductFieldsRequest(
        FieldBag fields,
        int operationalBranch,
        string productCode)
    {
        var request = new ProductTaxNormalizationRequestDto
        {
            CodProduto = productCode,
            CodFilialOperacional = operationalBranch,
            Source = "MixFiscal retorno automatico",
            UserName = IntegrationUser
        };

        var messages = new List<string>();
        var ncm = NormalizeDigits(
            fields.Read("ncm", "cod_ncm", "codigo_ncm"),
            8,
            "NCM",
            messages);

        var cest = NormalizeDigits(
            fields.Read("cest", "cod_cest", "codigo_cest"),
            7,
            "CEST",
            messages);

        if (messages.Count > 0)
        {
            return BuildResult.Blocked(request, string.Join(" ", messages));
        }

        return ncm is null && cest is null
            ? BuildResult.Blocked(
                request,
                "A resposta da MixFiscal nao trouxe NCM/CEST aplicavel ao produto.")
            : BuildResult.Ready(request, ncm, cest, null);
    }

    /// <summary>
    /// Returns null with no message when the ICMS module or all of its fields are missing, so a
    /// missing ICMS section does not block the request. Field names depend on the normalized output
    /// code.
    /// </summary>
    private static ProductIcmsTaxDto? BuildIcms(
        FieldBag fields,
        BranchInfo branch,
        string outputCode,
        IReadOnlyList<IcmsCstCsosnMappingDto> icmsCstCsosnMappings,
        List<string> messages)
    {
        outputCode = FiscalScenarioConfiguration.NormalizeOutputCode(outputCode);
        var cstNames = FiscalScenarioConfiguration.IcmsOutputFieldNames(outputCode, "cst");
        var csosnNames = FiscalScenarioConfiguration.IcmsOutputFieldNames(outputCode, "csosn");
        var aliqNames = FiscalScenarioConfiguration.IcmsOutputFieldNames(outputCode, "aliq");
        var reductionNames = FiscalScenarioConfiguration.IcmsOutputFieldNames(outputCode, "reduction");
        var aliqStNames = FiscalScenarioConfiguration.IcmsOutputFieldNames(outputCode, "aliq_st");
        var reductionStNames = FiscalScenarioConfiguration.IcmsOutputFieldNames(outputCode, "reduction_st");
        var cbenefNames = FiscalScenarioConfiguration.IcmsOutputFieldNames(outputCode, "cbenef");
        if (!fields.HasModule("icms_saida")
            || !fields.HasAny(cstNames
                .Concat(csosnNames)
                .Concat(aliqNames)
                .Concat(reductionNames)
                .Concat(aliqStNames)
                .Concat(reductionStNames)
                .Concat(cbenefNames)
                .Concat(["cfop", "pfcp", "fecp", "mva"])
                .ToArray()))
        {
            return null;
        }

        // The answer carries no UF, so the branch UF is used as both origin and destination. A
        // missing branch or a blank UF blocks the section.
        var uf = NormalizeUpper(branch?.Uf);
        if (string.IsNullOrWhiteSpace(uf))
        {
            messages.Add("A MixFiscal trouxe ICMS, mas a UF da filial nao esta preenchida.");
            return null;
        }

        var cst = NormalizeIcmsCst(fields.Read(cstNames), messages);
        var csosn = NormalizeDigits(fields.Read(csosnNames), 3, "CSOSN", messages);
        var cfop = NormalizeDigits(fields.Read("cfop"), 4, "CFOP", messages);

        // When no CST was read, it is inferred from CSOSN through the configured mappings. If
        // nothing matches, the section is blocked and the received CSOSN is quoted in the message.
        if (string.IsNullOrWhiteSpace(cst))
        {
            cst = InferCstFromCsosn(csosn, icmsCstCsosnMappings);
            if (string.IsNullOrWhiteSpace(cst))
            {
                var csosnText = string.IsNullOrWhiteSpace(csosn) ? string.Empty : $" CSOSN recebido: {csosn}.";
                messages.Add($"A MixFiscal trouxe ICMS sem CST ICMS e nao existe mapeamento CST/CSOSN para inferir o CST.{csosnText}");
                return null;
            }
        }

        var aliq = ReadDecimal(fields, aliqNames);
        var reduction = ReadDecimal(fields, reductionNames);
        var aliqSt = ReadDecimal(fields, aliqStNames);
        var reductionSt = ReadDecimal(fields, reductionStNames);

        // A rate is required unless the CST is one of the ST codes listed in IsIcmsStReturn. For
        // example, CST "00" without a rate is blocked, while "60" without one passes.
        if (!aliq.HasValue && !IsIcmsStReturn(cst))
            {
                messages.Add("A MixFiscal trouxe ICMS sem aliquota. Para CST normal, isento ou outras, a aliquota precisa vir no retorno para cadastrar o detalhe fiscal.");
                return null;
            }

        return new ProductIcmsTaxDto
        {
            UfOrigem = uf,
            UfDestino = uf,
            Tipo = NormalizeUpper(fields.Read("tipo")) ?? "V",
            IdSubTipo = ReadOptionalInteger(fields, "id_sub_tipo"),
            Cfop = cfop,
            Cst = cst,
            Csosn = csosn,
            AliqIcms = aliq,
            AliqReducao = reduction,
            Pfcp = ReadDecimal(fields, "pfcp", "fecp"),
            Mva = ReadDecimal(fields, "mva"),
            AliqIcmsSt = aliqSt,
            StReducao = reductionSt,
            Modbc = fields.Read("modbc"),
            Cbenef = fields.Read(cbenefNames),
            AliqIcmsDiferido = ReadDecimal(fields, "aliq_icms_diferido"),
            AliqIcmsMonofasico = ReadDecimal(fields, "aliq_icms_monofasico"),
            Ccredpresumido = fields.Read("ccredpresumido"),
            Pcredpresumido = ReadDecimal(fields, "pcredpresumido"),
            CalcularIcmsDesonerado = fields.Read("calcular_icms_desonerado"),
            FundamentoLegal = fields.Read("fundamento_legal")
        };
    }

    /// <summary>
    /// Pads the digits to three, so "60" and "060" both match. A four-digit value such as "0060" is
    /// not padded and does not match.
    /// </summary>
    private static bool IsIcmsStReturn(string? cst)
    {
        var normalized = NormalizeDigits(cst)?.PadLeft(3, '0');
        return normalized is "010" or "030" or "060" or "070";
    }

    /// <summary>
    /// Two digits are padded with a leading zero ("40" becomes "040") and three are kept. Any other
    /// length adds a message quoting the trimmed original and returns null.
    /// </summary>
    private static string? NormalizeIcmsCst(string? value, List<string> messages)
    {
        var normalized = NormalizeDigits(value);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return null;
        }

        if (normalized.Length == 2)
        {
            return normalized.PadLeft(3, '0');
        }

        if (normalized.Length == 3)
        {
            return normalized;
        }

        messages.Add($"CST ICMS veio com tamanho diferente do esperado ({value?.Trim()}).");
        return null;
    }

    /// <summary>
    /// Returns the CST of the first mapping whose padded CSOSN equals the input and whose CST is
    /// non-blank. For input "500" and a mapping of CSOSN 500 to CST "60", the result is "060". With
    /// no match, the default tuple gives null.
    /// </summary>
    private static string? InferCstFromCsosn(
        string? csosn,
        IReadOnlyList<IcmsCstCsosnMappingDto> mappings)
    {
        var csosnCode = NormalizeDigits(csosn)?.PadLeft(3, '0');
        if (string.IsNullOrWhiteSpace(csosnCode))
        {
            return null;
        }

        var match = mappings
            .Select(mapping => (
                Cst: NormalizeDigits(mapping.Cst)?.PadLeft(3, '0'),
                Csosn: NormalizeDigits(mapping.Csosn)?.PadLeft(3, '0')))
            .FirstOrDefault(mapping =>
                string.Equals(mapping.Csosn, csosnCode, StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(mapping.Cst));

        return match.Cst;
    }


    /// <summary>
    /// Returns null with no message when the module or all listed fields are missing. Once present,
    /// the section needs the sale and purchase CSTs and all four PIS/COFINS rates for sale and for
    /// PJ credit.
    /// </summary>
    private static ProductPisCofinsTaxDto? BuildPisCofins(
        FieldBag fields,
        List<string> messages)
    {
        if (!fields.HasModule("pis_cofins")
            || !fields.HasAny(
                "cst_venda",
                "pis_cst_s",
                "cofins_cst_s",
                "aliq_pis",
                "pis_alq_s",
                "aliq_cofins",
                "cofins_alq_s",
                "nat_rec",
                "cod_natureza_receita",
                "codigo_de_natureza_da_receita",
                "cst_compra_j",
                "pis_cst_e",
                "cofins_cst_e",
                "cst_entrada_pis_cofins",
                "cst_saida_pis_cofins",
                "aliquota_entrada_pis",
                "aliquota_saida_pis",
                "aliquota_entrada_cofins",
                "aliquota_saida_cofins"))
        {
            return null;
        }

        // The generic names, the PIS-only name and the COFINS-only name are all given to
        // ReadSharedCst, and any conflict it finds is reported through the messages.
        var cstVenda = ReadSharedCst(
            fields,
            messages,
            ["cst_venda", "cst_saida_pis_cofins"],
            ["pis_cst_s"],
            ["cofins_cst_s"],
            "CST PIS/COFINS de saida");

        var cstCompra = ReadSharedCst(
            fields,
            messages,
            ["cst_compra_j", "cst_entrada_pis_cofins"],
            ["pis_cst_e"],
            ["cofins_cst_e"],
            "CST PIS/COFINS de entrada");

        if (messages.Count > 0)
        {
            return null;
        }

        var aliqPis = ReadDecimal(
            fields,
            "aliq_pis",
            "pis_alq_s",
            "aliq_pis_saida",
            "aliquota_saida_pis");

        var aliqCofins = ReadDecimal(
            fields,
            "aliq_cofins",
            "cofins_alq_s",
            "aliq_cofins_saida",
            "aliquota_saida_cofins");

        var aliqCredJPis = ReadDecimal(
            fields,
            "aliq_cred_j_pis",
            "pis_alq_e",
            "aliq_pis_entrada",
            "aliquota_entrada_pis");

        var aliqCredJCofins = ReadDecimal(
            fields,
            "aliq_cred_j_cofins",
            "cofins_alq_e",
            "aliq_cofins_entrada",
            "aliquota_entrada_cofins");

        // This generic credit type is only a fallback: PJ-specific names read further down take
        // precedence, and an invalid value here still adds a message.
        var tpCredPj = ReadPisCofinsCreditType(
            fields,
            messages,
            "tipo_credito",
            "tipo_de_credito",
            "tipoCred",
            "tipo_cred",
            "tp_credito",
            "tp_cred",
            "cod_tipo_credito",
            "codigo_tipo_credito",
            "tipo_credito_entrada");

        // One combined message is used for all missing mandatory values, rather than one message
        // per missing value.
        if (string.IsNullOrWhiteSpace(cstVenda)
            || string.IsNullOrWhiteSpace(cstCompra)
            || !aliqPis.HasValue
            || !aliqCofins.HasValue
            || !aliqCredJPis.HasValue
            || !aliqCredJCofins.HasValue)
        {
            messages.Add("A MixFiscal trouxe PIS/COFINS sem todas as informacoes de entrada e saida.");
            return null;
        }

        // The optional CSTs must have two digits and the revenue natures three. Length errors are
        // collected first and all of them block together at the next check.
        var cstCompraF = NormalizeDigits(
            fields.Read("cst_compra_f"),
            2,
            "CST PIS/COFINS compra PF",
            messages);

        var cstVendaSuframa = NormalizeDigits(
            fields.Read("cst_venda_suframa"),
            2,
            "CST PIS/COFINS venda SUFRAMA",
            messages);

        var cstDevFornecedor = NormalizeDigits(
            fields.Read("cst_dev_fornecedor"),
            2,
            "CST PIS/COFINS devolucao fornecedor",
            messages);

        var cstDevCliente = NormalizeDigits(
            fields.Read("cst_dev_cliente"),
            2,
            "CST PIS/COFINS devolucao cliente",
            messages);

        var natRec = NormalizeDigits(
            fields.Read(
                "nat_rec",
                "cod_natureza_receita",
                "codigo_de_natureza_da_receita",
                "nat_rec_saida"),
            3,
            "Natureza da receita",
            messages);

        var natRecSuf = NormalizeDigits(
            fields.Read("nat_rec_suf"),
            3,
            "Natureza da receita SUFRAMA",
            messages);

        var natRecDev = NormalizeDigits(
            fields.Read("nat_rec_dev"),
            3,
            "Natureza da receita devolucao",
            messages);

        if (messages.Count > 0)
        {
            return null;
        }

        return new ProductPisCofinsTaxDto
        {
            CstVenda = cstVenda,
            AliqPis = aliqPis,
            AliqCofins = aliqCofins,
            NatRec = natRec,
            CstCompraJ = cstCompra,
            AliqCredJPis = aliqCredJPis,
            AliqCredJCofins = aliqCredJCofins,
            TpCredPj = ReadPisCofinsCreditType(
                fields,
                messages,
                "tp_cred_pj",
                "tipo_credito_pj",
                "tipo_credito_j",
                "tipo_credito_pessoa_juridica",
                "cod_tipo_credito_pj") ?? tpCredPj,
            CstCompraF = cstCompraF,
            AliqCredFPis = ReadDecimal(fields, "aliq_cred_f_pis"),
            AliqCredFCofins = ReadDecimal(fields, "aliq_cred_f_cofins"),
            TpCredPf = ReadPisCofinsCreditType(
                fields,
                messages,
                "tp_cred_pf",
                "tipo_credito_pf",
                "tipo_credito_f",
                "tipo_credito_pessoa_fisica",
                "cod_tipo_credito_pf"),
            CstVendaSuframa = cstVendaSuframa,
            NatRecSuf = natRecSuf,
            CstDevFornecedor = cstDevFornecedor,
            CstDevCliente = cstDevCliente,
            NatRecDev = natRecDev,
            TpCredDev = ReadPisCofinsCreditType(
                fields,
                messages,
                "tp_cred_dev",
                "tipo_credito_dev",
                "tipo_credito_devolucao",
                "tipo_credito_devolucao_cliente",
                "cod_tipo_credito_dev"),
            FundamentoLegal = fields.Read(
                "fundamento_legal",
                "fundamento_legal_pis_cofins")
        };
    }

    /// <summary>
    /// Keeps only the digits and requires exactly three: "1.01" gives "101". Unlike
    /// NormalizeDigits, text with no digits such as "N/A" is reported as a length error instead of
    /// being ignored.
    /// </summary>
    private static string? ReadPisCofinsCreditType(
        FieldBag fields,
        List<string> messages,
        params string[] names)
    {
        var value = fields.Read(names);
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var normalized = new string(value.Where(char.IsDigit).ToArray());
        if (normalized.Length == 3)
        {
            return normalized;
        }

        messages.Add($"Tipo de credito PIS/COFINS veio com tamanho diferente do esperado ({value.Trim()}).");
        return null;
    }

    /// <summary>
    /// Derives a credit type from a PIS/COFINS entry CST. 50 and 53–56 give "101", 51 gives "201",
    /// 52 gives "301" and 60–66 give "106". Any other number, such as 57, gives null, and so does
    /// an input with no digits.
    /// </summary>
    private static string? CreditTypeFromPisCofinsEntryCst(string? cst)
    {
        var normalized = NormalizeDigits(cst);
        if (!int.TryParse(normalized, out var value))
        {
            return null;
        }

        return value switch
        {
            >= 53 and <= 56 => "101",
            >= 60 and <= 66 => "106",
            50 => "101",
            51 => "201",
            52 => "301",
            _ => null
        };
    }
}
