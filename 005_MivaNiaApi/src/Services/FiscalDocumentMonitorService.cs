using System.Globalization;
using System.Text;
using System.Xml.Linq;
using MivaNia.Api.Models;
using Npgsql;

namespace MivaNia.Api.Services;

/// <summary>
/// Reads what the fiscal document engine stored: the engine talks to SEFAZ (distribution with the
/// branch's A1 certificate) and reports each branch's NSU state through the internal routes. This
/// service holds no SEFAZ client: consult reports the engine's last distribution for the branch and
/// manifest records the event as pending for the engine.
/// </summary>
public sealed class FiscalDocumentMonitorService(
    IGestoresBootstrapService bootstrap,
    IFiscalDocumentCertificateService certificates) : IFiscalDocumentMonitorService
{
    // SEFAZ makes a caller with nothing new wait an hour before the next distribution query, so an
    // engine silent for two hours is taken as offline.
    private static readonly TimeSpan EngineSilenceLimit = TimeSpan.FromHours(2);
    private static readonly string[] ManifestEventCodes = ["210200", "210210", "210220", "210240"];

    private const string DocumentColumns = """
        id, branch_id, branch_name, access_key, document_type, status, manifestation_status, issuer_name, issuer_cnpj,
        recipient_cnpj, series, number, issued_at, total_value, protocol, nsu, main_cfop, xml is not null,
        fiscal_entry_status, gestores_entry_id, fiscal_entry_synced_at, created_at, updated_at, xml
        """;

    private NpgsqlConnection Support(GestoresConnectionSettingsDto settings) =>
        new(DatabaseConnectionStrings.Support(settings, bootstrap.SupportDatabaseName, 60));

    public async Task<FiscalDocumentOverviewDto> GetOverviewAsync(IntegrationSettingsDto settings, FiscalDocumentQueryDto query, CancellationToken cancellationToken)
    {
        if (query.Page < 1 || query.PageSize is < 1 or > 500)
        {
            throw new ArgumentException("Paginacao invalida: page a partir de 1 e pageSize de 1 a 500.");
        }

        if (query.PeriodStart > query.PeriodEnd)
        {
            throw new ArgumentException("Periodo invalido: a data inicial e posterior a final.");
        }

        var periodColumn = query.PeriodBasis?.Trim().ToLowerInvariant() switch
        {
            null or "" or "issued" or "emissao" => "issued_at",
            "received" or "recebimento" => "created_at",
            _ => throw new ArgumentException($"Base de periodo invalida: {query.PeriodBasis}. Use issued ou received.")
        };

        var where = new List<string> { "true" };
        var parameters = new List<NpgsqlParameter>();
        void Filter(string sql, object? value)
        {
            if (value is not null)
            {
                parameters.Add(new NpgsqlParameter($"p{parameters.Count}", value));
                where.Add(sql.Replace("@p", $"@p{parameters.Count - 1}"));
            }
        }

        static string? Trimmed(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        Filter("branch_id = @p", Trimmed(query.BranchId));
        Filter("manifestation_status = @p", Trimmed(query.ManifestationStatus));
        Filter("status = @p", Trimmed(query.FileStatus));
        Filter("access_key like @p", Trimmed(query.AccessKey) is { } key ? $"%{OnlyDigits(key)}%" : null);
        Filter("(issuer_name ilike @p or issuer_cnpj like @p)", Trimmed(query.Issuer) is { } issuer ? $"%{issuer}%" : null);
        Filter("series = @p", Trimmed(query.Series));
        Filter("number = @p", Trimmed(query.Number));
        Filter("fiscal_entry_status = @p", Trimmed(query.FiscalEntryStatus));
        Filter("substring(access_key from 21 for 2) = @p", Trimmed(query.DocumentModel));
        Filter($"{periodColumn}::date >= @p", query.PeriodStart);
        Filter($"{periodColumn}::date <= @p", query.PeriodEnd);
        if (query.HideParticipantEntryDocuments) where.Add("coalesce(issuer_cnpj, '') <> branch_cnpj");
        if (query.HideEventFiles) where.Add("document_type not ilike '%evento%'");
        if (query.HideSefazSummaries) where.Add("document_type not ilike 'res%'");

        await using var connection = Support(settings.Gestores);
        await connection.OpenAsync(cancellationToken);
        await using var command = new NpgsqlCommand($"""
            select count(*), count(*) filter (where manifestation_status = 'pending'), count(*) filter (where manifestation_status <> 'pending')
            from monitor_fiscal_documents;
            select count(*) from monitor_fiscal_documents where {string.Join(" and ", where)};
            select {DocumentColumns} from monitor_fiscal_documents where {string.Join(" and ", where)}
            order by coalesce(issued_at, created_at) desc, id desc limit @limit offset @offset;
            select branch_id, ult_nsu, max_nsu, last_status_code, last_status_message, last_distribution_at
            from monitor_fiscal_document_state where distribution_kind = 'nfe';
            """, connection);
        command.Parameters.AddRange(parameters.ToArray());
        command.Parameters.AddWithValue("limit", query.PageSize);
        command.Parameters.AddWithValue("offset", (query.Page - 1) * query.PageSize);
        var documents = new List<FiscalDocumentDto>();
        var states = new Dictionary<string, (string? UltNsu, string? MaxNsu, string? Code, string? Message, DateTimeOffset? At)>();
        int total, pending, manifested, filtered;
        await using (var reader = await command.ExecuteReaderAsync(cancellationToken))
        {
            await reader.ReadAsync(cancellationToken);
            (total, pending, manifested) = ((int)reader.GetInt64(0), (int)reader.GetInt64(1), (int)reader.GetInt64(2));
            await reader.NextResultAsync(cancellationToken);
            await reader.ReadAsync(cancellationToken);
            filtered = (int)reader.GetInt64(0);
            await reader.NextResultAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                documents.Add(ReadDocument(reader));
            }

            await reader.NextResultAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                states[reader.GetString(0)] = (Text(reader, 1), Text(reader, 2), Text(reader, 3), Text(reader, 4), Time(reader, 5));
            }
        }

        var certificateStatuses = await certificates.GetStatusesAsync(settings.Gestores, settings.Branches, cancellationToken);
        var branches = certificateStatuses
            .Select(certificate =>
            {
                states.TryGetValue(certificate.BranchId, out var state);
                return new FiscalDocumentBranchStatusDto(
                    certificate.BranchId, certificate.BranchName, certificate.Cnpj, certificate.Uf, certificate.Enabled,
                    certificate.HasCertificate, certificate.Status, certificate.Message, certificate.ValidTo,
                    state.UltNsu, state.MaxNsu, state.Code, state.Message, state.At);
            })
            .ToArray();
        var lastDistributionAt = states.Values.Max(state => state.At);
        var (engineOnline, engineStatus, engineMessage) = lastDistributionAt is null
            ? (false, "waiting", "O motor fiscal ainda nao informou nenhuma consulta de distribuicao.")
            : DateTimeOffset.UtcNow - lastDistributionAt <= EngineSilenceLimit
                ? (true, "online", $"Ultima consulta do motor fiscal em {lastDistributionAt:dd/MM/yyyy HH:mm}.")
                : (false, "offline", $"O motor fiscal nao informa consultas desde {lastDistributionAt:dd/MM/yyyy HH:mm}.");

        return new FiscalDocumentOverviewDto(
            engineOnline,
            engineStatus,
            engineMessage,
            branches.Count(branch => branch.Enabled && branch.CertificateStatus == "valid"),
            branches.Count(branch => !branch.HasCertificate),
            total,
            pending,
            manifested,
            query.Page,
            query.PageSize,
            filtered,
            query.Page * query.PageSize < filtered,
            lastDistributionAt,
            branches,
            documents);
    }

    public async Task<FiscalDocumentConsultResultDto> ConsultBranchAsync(IntegrationSettingsDto settings, string branchId, CancellationToken cancellationToken)
    {
        var branch = settings.Branches.FirstOrDefault(item => item.BranchId == branchId.Trim())
            ?? throw new ArgumentException($"Filial {branchId} nao encontrada.");
        await using var connection = Support(settings.Gestores);
        await connection.OpenAsync(cancellationToken);
        await using var command = new NpgsqlCommand($"""
            select ult_nsu, max_nsu, last_status_code, last_status_message, last_distribution_at
            from monitor_fiscal_document_state where branch_id = @branch_id and distribution_kind = 'nfe';
            select {DocumentColumns} from monitor_fiscal_documents where branch_id = @branch_id order by updated_at desc, id desc;
            """, connection);
        command.Parameters.AddWithValue("branch_id", branch.BranchId);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var hasState = await reader.ReadAsync(cancellationToken);
        var (ultNsu, maxNsu, code, message, lastAt) = hasState
            ? (Text(reader, 0), Text(reader, 1), Text(reader, 2), Text(reader, 3), Time(reader, 4))
            : (null, null, null, null, null);
        await reader.NextResultAsync(cancellationToken);
        var documents = new List<FiscalDocumentDto>();
        while (await reader.ReadAsync(cancellationToken))
        {
            documents.Add(ReadDocument(reader));
        }

        return new FiscalDocumentConsultResultDto(
            hasState ? "success" : "pending",
            hasState
                ? $"Ultima consulta do motor fiscal em {lastAt:dd/MM/yyyy HH:mm}: {code} {message}".TrimEnd()
                : "O motor fiscal ainda nao consultou a SEFAZ para esta filial.",
            branch.BranchId,
            branch.BranchName,
            ultNsu,
            maxNsu,
            documents.Count,
            documents.Count(document => lastAt is not null && document.UpdatedAt >= lastAt),
            documents);
    }

    public async Task<FiscalDocumentManifestResultDto> ManifestAsync(IntegrationSettingsDto settings, string branchId, string accessKey, FiscalDocumentManifestRequestDto request, CancellationToken cancellationToken)
    {
        var eventCode = request.EventCode?.Trim() ?? string.Empty;
        if (!ManifestEventCodes.Contains(eventCode))
        {
            throw new ArgumentException($"Evento de manifestacao invalido: {eventCode}. Use {string.Join(", ", ManifestEventCodes)}.");
        }

        var key = OnlyDigits(accessKey);
        await using var connection = Support(settings.Gestores);
        await connection.OpenAsync(cancellationToken);
        await using var command = new NpgsqlCommand("""
            with document as (
                update monitor_fiscal_documents
                set last_manifest_event = @event_code, last_manifest_message = @message, last_manifest_at = now(), updated_at = now()
                where branch_id = @branch_id and access_key = @access_key
                returning id, branch_id, access_key)
            insert into monitor_fiscal_document_manifest_events (document_id, branch_id, access_key, event_code, status, message)
            select id, branch_id, access_key, @event_code, 'pending', @message from document;
            """, connection);
        command.Parameters.AddWithValue("event_code", eventCode);
        command.Parameters.AddWithValue("message", (object?)request.Justification ?? DBNull.Value);
        command.Parameters.AddWithValue("branch_id", branchId.Trim());
        command.Parameters.AddWithValue("access_key", key);
        if (await command.ExecuteNonQueryAsync(cancellationToken) == 0)
        {
            throw new InvalidOperationException("Documento fiscal nao encontrado para a filial.");
        }

        return new FiscalDocumentManifestResultDto(
            "pending",
            "Manifestacao registrada; o motor fiscal a envia a SEFAZ.",
            key,
            eventCode,
            null);
    }

    public async Task<FiscalDocumentFileDto> GetXmlAsync(IntegrationSettingsDto settings, string branchId, string accessKey, CancellationToken cancellationToken)
    {
        var (document, xml) = await FindAsync(settings.Gestores, branchId, accessKey, cancellationToken);
        return xml is null
            ? throw new InvalidOperationException("XML completo ainda nao recebido para esta chave.")
            : new FiscalDocumentFileDto(Encoding.UTF8.GetBytes(xml), "application/xml", $"nfe-{document.AccessKey}.xml");
    }

    public async Task<FiscalDocumentDetailsDto> GetDetailsAsync(IntegrationSettingsDto settings, string branchId, string accessKey, CancellationToken cancellationToken)
    {
        var (document, xml) = await FindAsync(settings.Gestores, branchId, accessKey, cancellationToken);
        var root = xml is null ? null : XDocument.Parse(xml);
        var items = root is null
            ? []
            : root.Descendants().Where(element => element.Name.LocalName == "det")
                .Select((det, index) =>
                {
                    var product = First(det, "prod");
                    var icms = First(det, "ICMS");
                    return new FiscalDocumentDetailItemDto(
                        int.TryParse(det.Attribute("nItem")?.Value, out var number) ? number : index + 1,
                        Value(product, "cProd"),
                        Value(product, "cEAN"),
                        Value(product, "xProd"),
                        Value(product, "NCM"),
                        Value(product, "CFOP"),
                        Value(product, "uCom"),
                        Number(Value(product, "qCom")),
                        Number(Value(product, "vUnCom")),
                        Number(Value(product, "vProd")),
                        Value(icms, "CST") ?? Value(icms, "CSOSN"),
                        Number(Value(icms, "vICMS")));
                })
                .ToArray();
        return new FiscalDocumentDetailsDto(
            document.BranchId,
            document.BranchName,
            document.AccessKey,
            document.DocumentModel,
            document.DocumentType,
            document.Status,
            document.ManifestationStatus,
            document.FiscalEntryStatus ?? "pending",
            document.IssuerName,
            document.IssuerCnpj,
            Value(First(root, "dest"), "xNome"),
            document.RecipientCnpj,
            document.Series,
            document.Number,
            DateTimeOffset.TryParse(Value(root, "dhEmi"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var issuedAt) ? issuedAt : document.IssuedAt,
            document.TotalValue,
            document.Protocol,
            document.Nsu,
            document.MainCfop,
            document.HasXml,
            items);
    }

    /// <summary>A plain-text DANFE (monospaced lines, drawn by ProductMonitorService.DrawPdf) built from the stored XML.</summary>
    public async Task<FiscalDocumentFileDto> GetDanfeAsync(IntegrationSettingsDto settings, string branchId, string accessKey, CancellationToken cancellationToken)
    {
        var details = await GetDetailsAsync(settings, branchId, accessKey, cancellationToken);
        if (!details.HasXml)
        {
            throw new InvalidOperationException("XML completo ainda nao recebido para esta chave; o DANFE depende dele.");
        }

        var lines = new List<string>
        {
            "DANFE - Documento Auxiliar da Nota Fiscal Eletronica",
            $"Chave de acesso: {string.Join(' ', details.AccessKey.Chunk(4).Select(group => new string(group)))}",
            $"Modelo {details.DocumentModel}  Serie {details.Series}  Numero {details.Number}  Emissao {details.IssuedAt:dd/MM/yyyy HH:mm}",
            $"Protocolo de autorizacao: {details.Protocol}",
            $"Emitente: {details.IssuerName}  CNPJ {details.IssuerCnpj}",
            $"Destinatario: {details.RecipientName}  CNPJ {details.RecipientCnpj}",
            string.Empty,
            $"{"Item",-4} {"Codigo",-12} {"Descricao",-30} {"NCM",-8} {"CFOP",-4} {"Un",-3} {"Qtde",10} {"V.Unit",10} {"V.Total",11}"
        };
        lines.AddRange(details.Items.Select(item =>
            $"{item.ItemNumber,-4} {Cut(item.ProductCode, 12),-12} {Cut(item.Description, 30),-30} {Cut(item.Ncm, 8),-8} {Cut(item.Cfop, 4),-4} {Cut(item.Unit, 3),-3} {item.Quantity,10:0.####} {item.UnitValue,10:0.00##} {item.TotalValue,11:0.00}"));
        lines.Add(string.Empty);
        lines.Add($"Valor total da nota: {details.TotalValue:0.00}   ICMS: {details.Items.Sum(item => item.IcmsValue ?? 0):0.00}");
        return new FiscalDocumentFileDto(ProductMonitorService.DrawPdf(lines), "application/pdf", $"danfe-{details.AccessKey}.pdf");
    }

    public async Task MarkFiscalEntryWrittenAsync(GestoresConnectionSettingsDto settings, string branchId, string accessKey, long? gestoresEntryId, CancellationToken cancellationToken)
    {
        await using var connection = Support(settings);
        await connection.OpenAsync(cancellationToken);
        await using var command = new NpgsqlCommand("""
            update monitor_fiscal_documents
            set fiscal_entry_status = 'launched', gestores_entry_id = coalesce(@entry_id, gestores_entry_id),
                fiscal_entry_synced_at = now(), updated_at = now()
            where branch_id = @branch_id and access_key = @access_key
            """, connection);
        command.Parameters.Add(new NpgsqlParameter<long?>("entry_id", NpgsqlTypes.NpgsqlDbType.Bigint) { TypedValue = gestoresEntryId });
        command.Parameters.AddWithValue("branch_id", branchId.Trim());
        command.Parameters.AddWithValue("access_key", OnlyDigits(accessKey));
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    public async Task<long?> RefreshFiscalEntryWrittenAsync(GestoresConnectionSettingsDto settings, string branchId, string accessKey, CancellationToken cancellationToken)
    {
        long? entryId;
        await using (var connection = new NpgsqlConnection(DatabaseConnectionStrings.Gestores(settings)))
        {
            await connection.OpenAsync(cancellationToken);
            await using var command = new NpgsqlCommand("""
                select id_nota_ent from mv_nota_entrada
                where regexp_replace(coalesce(chave, ''), '[^0-9]', '', 'g') = @access_key and coalesce(sit, 'A') <> 'E'
                order by id_nota_ent desc limit 1
                """, connection);
            command.Parameters.AddWithValue("access_key", OnlyDigits(accessKey));
            entryId = await command.ExecuteScalarAsync(cancellationToken) is { } value and not DBNull ? Convert.ToInt64(value, CultureInfo.InvariantCulture) : null;
        }

        if (entryId.HasValue)
        {
            await MarkFiscalEntryWrittenAsync(settings, branchId, accessKey, entryId, cancellationToken);
        }

        return entryId;
    }

    private async Task<(FiscalDocumentDto Document, string? Xml)> FindAsync(GestoresConnectionSettingsDto settings, string branchId, string accessKey, CancellationToken cancellationToken)
    {
        await using var connection = Support(settings);
        await connection.OpenAsync(cancellationToken);
        await using var command = new NpgsqlCommand($"select {DocumentColumns} from monitor_fiscal_documents where branch_id = @branch_id and access_key = @access_key", connection);
        command.Parameters.AddWithValue("branch_id", branchId.Trim());
        command.Parameters.AddWithValue("access_key", OnlyDigits(accessKey));
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        return await reader.ReadAsync(cancellationToken)
            ? (ReadDocument(reader), Text(reader, 23))
            : throw new InvalidOperationException("Documento fiscal nao encontrado para a filial.");
    }

    private static FiscalDocumentDto ReadDocument(NpgsqlDataReader reader)
    {
        var accessKey = reader.GetString(3);
        return new FiscalDocumentDto(
            reader.GetInt64(0), reader.GetString(1), reader.GetString(2), accessKey, reader.GetString(4),
            accessKey.Length == 44 ? accessKey.Substring(20, 2) : string.Empty,
            reader.GetString(5), reader.GetString(6), Text(reader, 7), Text(reader, 8), Text(reader, 9), Text(reader, 10),
            Text(reader, 11), Time(reader, 12), reader.IsDBNull(13) ? null : reader.GetDecimal(13), Text(reader, 14),
            Text(reader, 15), Text(reader, 16), reader.GetBoolean(17),
            // No Gestores MD-e table is written by this program.
            false,
            !reader.IsDBNull(19), reader.GetString(18), reader.IsDBNull(19) ? null : reader.GetInt64(19), Time(reader, 20),
            reader.GetFieldValue<DateTimeOffset>(21), reader.GetFieldValue<DateTimeOffset>(22));
    }

    private static string? Text(NpgsqlDataReader reader, int ordinal) => reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);

    private static DateTimeOffset? Time(NpgsqlDataReader reader, int ordinal) => reader.IsDBNull(ordinal) ? null : reader.GetFieldValue<DateTimeOffset>(ordinal);

    private static string OnlyDigits(string? value) => new((value ?? string.Empty).Where(char.IsAsciiDigit).ToArray());

    private static XElement? First(XContainer? container, string name) => container?.Descendants().FirstOrDefault(element => element.Name.LocalName == name);

    private static string? Value(XContainer? container, string name) => First(container, name)?.Value.Trim();

    private static decimal? Number(string? value) => decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var number) ? number : null;

    private static string Cut(string? value, int length) => value is null ? string.Empty : value.Length > length ? value[..length] : value;
}
