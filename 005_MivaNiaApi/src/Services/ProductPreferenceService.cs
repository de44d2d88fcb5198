/*
 * Stores per-branch, per-product "do not send" preferences in a PostgreSQL support database, and
 * lists a paged audit history built from two tables. Each public method opens its own connection
 * from DatabaseConnectionStrings.Support, using the bootstrap service's support database name.
 * SaveAsync runs in one transaction. It locks any existing row and demands a valid acknowledgement
 * when the do_not_send flag changes. It then upserts the row and writes an audit entry when the
 * flag or reason changed, and commits. The acknowledgement version and statement are shared by
 * GetAcknowledgement, ValidateAcknowledgement and the audit JSON.
 */
using System.Text.Json;
using Npgsql;
using NpgsqlTypes;
using MivaNia.Api.Models;

namespace MivaNia.Api.Services;

public sealed class ProductPreferenceService : IProductPreferenceService
{
    /// <summary>
    /// ValidateAcknowledgement compares the client's trimmed AcknowledgementVersion to this value
    /// ordinally. Changing it therefore rejects every flag change from clients still holding the
    /// old value, until they fetch it again through GetAcknowledgement.
    /// </summary>
    internal const string AcknowledgementVersion = "product-send-block-v1";

    /// <summary>
    /// Returned by GetAcknowledgement and copied into the new_data JSON of audit rows when
    /// consequences were acknowledged. Validation never compares it; only the version is checked.
    /// </summary>
    internal const string AcknowledgementStatement =
        "Declaro que compreendo que alterar a lista de bloqueio de envio para a MixFiscal pode impedir ou modificar a classificacao fiscal dos produtos afetados. Estou ciente dos possiveis impactos tributarios e assumo a responsabilidade por esta decisao.";

    /// <summary>
    /// Supplies the support database name used in every connection string built by this service.
    /// </summary>
    private IGestoresBootstrapService _gestoresBootstrap;
    public ProductPreferenceService(IGestoresBootstrapService gestoresBootstrap)
    {
        _gestoresBootstrap = gestoresBootstrap;
    }

    /// <summary>
    /// Gives clients the version and text they must accept before SaveAsync lets a product's
    /// do_not_send flag change.
    /// </summary>
    public ProductSendPreferenceAcknowledgementDto GetAcknowledgement()
    {
        return new ProductSendPreferenceAcknowledgementDto(AcknowledgementVersion, AcknowledgementStatement);
    }

    public async Task<IReadOnlyList<ProductSendPreferenceDto>> GetAsync(
        GestoresConnectionSettingsDto settings,
        string? branchId,
        CancellationToken cancellationToken)
    {
        List<ProductSendPreferenceDto> preferences = new List<ProductSendPreferenceDto>();
        // Each call opens its own connection, and the await using block disposes it once the list
        // is filled.
        NpgsqlConnection connection = new NpgsqlConnection(DatabaseConnectionStrings.Support(settings, _gestoresBootstrap.SupportDatabaseName, 15));
        await using (connection)
        {
            await connection.OpenAsync(cancellationToken);

            await using NpgsqlCommand command = new NpgsqlCommand(
                """
                select branch_id, product_code, ean, ncm, barcode, do_not_send, reason, source, updated_at
                from monitor_product_preferences
                where (@branch_id is null or branch_id = @branch_id)
                order by branch_id, product_code;
                """,
                connection);
            // A null or blank branchId becomes DBNull, so the "@branch_id is null" test returns
            // every branch. Otherwise the value is trimmed, so " 01 " matches "01". The explicit
            // Text type gives the parameter a type even when its value is DBNull.
            command.Parameters.Add("branch_id", NpgsqlDbType.Text).Value = string.IsNullOrWhiteSpace(branchId) ? DBNull.Value : branchId.Trim();

            await using NpgsqlDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
            // Rows arrive ordered by branch_id, then product_code.
            while (await reader.ReadAsync(cancellationToken))
                preferences.Add(ReadPreference(reader));
        }

        return preferences;
    }

    /// <summary>
    /// Requires a non-blank BranchId and ProductCode and throws ArgumentException otherwise.
    /// Returns the row exactly as stored, including the server-set updated_at and source.
    /// </summary>
    public async Task<ProductSendPreferenceDto> SaveAsync(
        GestoresConnectionSettingsDto settings,
        ProductSendPreferenceUpdateDto preference,
        CancellationToken cancellationToken)
    {
        // These checks run before any connection is opened, so bad input costs no database round
        // trip.
        if (string.IsNullOrWhiteSpace(preference.BranchId))
            throw new ArgumentException("Informe a filial do produto.", nameof(preference));

        if (string.IsNullOrWhiteSpace(preference.ProductCode))
            throw new ArgumentException("Informe o codigo do produto.", nameof(preference));

        NpgsqlConnection connection = new NpgsqlConnection(DatabaseConnectionStrings.Support(settings, _gestoresBootstrap.SupportDatabaseName, 15));
        await using (connection)
        {
            await connection.OpenAsync(cancellationToken);
            // The locked read, the upsert and the audit insert share this transaction. If any step
            // throws, the transaction is disposed without a commit and nothing is kept.
            await using NpgsqlTransaction transaction = await connection.BeginTransactionAsync(cancellationToken);
            // Keys are trimmed the same way as in the upsert, so the lock and the write hit the
            // same row. before is null when the product has no stored preference.
            ProductSendPreferenceDto? before = await ReadExistingAsync(
                connection,
                transaction,
                preference.BranchId.Trim(),
                preference.ProductCode.Trim(),
                cancellationToken);

            // A missing row counts as DoNotSend false. With no row, a request for true must be
            // acknowledged and a request for false needs nothing. A stored true with a requested
            // true skips the check even if the reason changes.
            if ((before?.DoNotSend ?? false) != preference.DoNotSend)
                ValidateAcknowledgement(preference);

            // The upsert is keyed on (branch_id, product_code). created_at is set only on insert,
            // and source is always overwritten with 'manual'. RETURNING hands back the stored row.
            await using NpgsqlCommand command = new NpgsqlCommand(
                """
                insert into monitor_product_preferences (
                    branch_id,
                    product_code,
                    ean,
                    ncm,
                    barcode,
                    do_not_send,
                    reason,
                    source,
                    created_at,
                    updated_at
                )
                values (
                    @branch_id,
                    @product_code,
                    @ean,
                    @ncm,
                    @barcode,
                    @do_not_send,
                    @reason,
                    'manual',
                    now(),
                    now()
                )
                on conflict (branch_id, product_code) do update
                set ean = excluded.ean,
                    ncm = excluded.ncm,
                    barcode = excluded.barcode,
                    do_not_send = excluded.do_not_send,
                    reason = excluded.reason,
                    source = excluded.source,
                    updated_at = now()
                returning branch_id, product_code, ean, ncm, barcode, do_not_send, reason, source, updated_at;
                """,
                connection,
                transaction);

            command.Parameters.AddWithValue("branch_id", preference.BranchId.Trim());
            command.Parameters.AddWithValue("product_code", preference.ProductCode.Trim());
            // Blank optional fields become NULL, so on conflict a blank ean, ncm or barcode clears
            // the stored value instead of keeping it.
            command.Parameters.AddWithValue("ean", ValueOrDbNull(preference.Ean));
            command.Parameters.AddWithValue("ncm", ValueOrDbNull(preference.Ncm));
            command.Parameters.AddWithValue("barcode", ValueOrDbNull(preference.Barcode));
            command.Parameters.AddWithValue("do_not_send", preference.DoNotSend);
            command.Parameters.AddWithValue("reason", ValueOrDbNull(preference.Reason));

            ProductSendPreferenceDto saved;
            await using (NpgsqlDataReader reader = await command.ExecuteReaderAsync(cancellationToken))
            {
                // An empty RETURNING result is turned into an exception, which also leaves the
                // transaction uncommitted.
                if (!await reader.ReadAsync(cancellationToken))
                    throw new InvalidOperationException("Nao foi possivel gravar a preferencia do produto.");

                saved = ReadPreference(reader);
            }

            // A new row is always audited, as is any change to the flag or the reason. A change
            // only to ean, ncm or barcode writes no audit row.
            if (ShouldAudit(before, saved))
                await InsertAuditLogAsync(connection, transaction, preference, before, saved, cancellationToken);

            // The commit comes after the audit insert, so the preference and its audit entry are
            // kept or lost together.
            await transaction.CommitAsync(cancellationToken);
            return saved;
        }
    }

    /// <summary>
    /// page is zero-based. A negative page becomes 0, and pageSize is clamped to 1..200. For
    /// example, page 2 with pageSize 50 gives offset 100, and pageSize 500 becomes 200.
    /// </summary>
    public async Task<IReadOnlyList<ProductAuditLogDto>> GetAuditLogsAsync(
        GestoresConnectionSettingsDto settings,
        string? branchId,
        string? productCode,
        DateTimeOffset? occurredSince,
        int page,
        int pageSize,
        CancellationToken cancellationToken)
    {
        page = Math.Max(0, page);
        pageSize = Math.Clamp(pageSize, 1, 200);
        List<ProductAuditLogDto> logs = new List<ProductAuditLogDto>();
        NpgsqlConnection connection = new NpgsqlConnection(DatabaseConnectionStrings.Support(settings, _gestoresBootstrap.SupportDatabaseName, 15));
        await using (connection)
        {
            await connection.OpenAsync(cancellationToken);

            // compact_changes reshapes each last-change row into the audit log's columns, with id
            // 0 and a fixed action type. These rows are unioned with audit logs, minus two action
            // types. The filters run after the union, so they cover both sources. Ties on
            // occurred_at are broken by id descending, and every synthetic row has id 0.
            await using NpgsqlCommand command = new NpgsqlCommand(
                """
                with compact_changes as (
                    select
                        0::bigint as id,
                        changed_at as occurred_at,
                        'product_tax_changed'::text as action_type,
                        'product'::text as entity_type,
                        branch_id,
                        null::text as branch_name,
                        null::text as branch_cnpj,
                        product_code,
                        null::text as product_description,
                        null::text as ean,
                        null::text as ncm,
                        null::text as barcode,
                        field_name,
                        previous_value as old_value,
                        current_value as new_value,
                        null::jsonb as old_data,
                        null::jsonb as new_data,
                        'MonitorFiscal'::text as source,
                        null::text as user_name,
                        'Ultima alteracao registrada para este campo.'::text as details,
                        null::text as round_id
                    from monitor_product_tax_last_changes
                ), compact_log as (
                    select * from compact_changes
                    union all
                    select
                        id,
                        occurred_at,
                        action_type,
                        entity_type,
                        branch_id,
                        branch_name,
                        branch_cnpj,
                        product_code,
                        product_description,
                        ean,
                        ncm,
                        barcode,
                        field_name,
                        old_value,
                        new_value,
                        old_data,
                        new_data,
                        source,
                        user_name,
                        details,
                        round_id
                    from monitor_audit_logs
                    where action_type not in ('product_return_applied', 'product_tax_normalized')
                )
                select
                    id,
                    occurred_at,
                    action_type,
                    entity_type,
                    branch_id,
                    branch_name,
                    branch_cnpj,
                    product_code,
                    product_description,
                    ean,
                    ncm,
                    barcode,
                    field_name,
                    old_value,
                    new_value,
                    old_data::text,
                    new_data::text,
                    source,
                    user_name,
                    details,
                    round_id
                from compact_log
                where (@branch_id is null or branch_id = @branch_id)
                  and (@product_code is null or product_code = @product_code)
                  and (@occurred_since is null or occurred_at >= @occurred_since)
                order by occurred_at desc, id desc
                limit @page_size offset @offset;
                """,
                connection);

            // A blank value or the exact, untrimmed text "all" disables the branch filter. Any
            // other value is trimmed and matched exactly.
            command.Parameters.Add("branch_id", NpgsqlDbType.Text).Value = string.IsNullOrWhiteSpace(branchId) || branchId == "all" ? DBNull.Value : branchId.Trim();
            command.Parameters.Add("product_code", NpgsqlDbType.Text).Value = string.IsNullOrWhiteSpace(productCode) ? DBNull.Value : productCode.Trim();
            // occurredSince is an inclusive lower bound on occurred_at, and null means no time
            // filter.
            command.Parameters.Add("occurred_since", NpgsqlDbType.TimestampTz).Value = occurredSince is null ? DBNull.Value : occurredSince.Value;
            command.Parameters.Add("page_size", NpgsqlDbType.Integer).Value = pageSize;
            command.Parameters.Add("offset", NpgsqlDbType.Integer).Value = page * pageSize;

            await using NpgsqlDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                // Ordinals follow the SELECT list. Columns 2, 3, 12 and 17 (action_type,
                // entity_type, field_name, source) are read as non-null strings. old_data and
                // new_data were cast to text in SQL, so they arrive as JSON strings.
                logs.Add(new ProductAuditLogDto(
                    reader.GetInt64(0),
                    reader.GetFieldValue<DateTimeOffset>(1),
                    reader.GetString(2),
                    reader.GetString(3),
                    GetNullableString(reader, 4),
                    GetNullableString(reader, 5),
                    GetNullableString(reader, 6),
                    GetNullableString(reader, 7),
                    GetNullableString(reader, 8),
                    GetNullableString(reader, 9),
                    GetNullableString(reader, 10),
                    GetNullableString(reader, 11),
                    reader.GetString(12),
                    GetNullableString(reader, 13),
                    GetNullableString(reader, 14),
                    GetNullableString(reader, 15),
                    GetNullableString(reader, 16),
                    reader.GetString(17),
                    GetNullableString(reader, 18),
                    GetNullableString(reader, 19),
                    GetNullableString(reader, 20)));
            }
        }

        return logs;
    }

    /// <summary>
    /// Must run on the caller's transaction. FOR UPDATE holds the row lock until that transaction
    /// ends, which serializes concurrent saves of the same key. Returns null when no row exists; a
    /// missing row cannot be locked.
    /// </summary>
    private static async Task<ProductSendPreferenceDto?> ReadExistingAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string branchId,
        string productCode,
        CancellationToken cancellationToken)
    {
        await using NpgsqlCommand command = new NpgsqlCommand(
            """
            select branch_id, product_code, ean, ncm, barcode, do_not_send, reason, source, updated_at
            from monitor_product_preferences
            where branch_id = @branch_id and product_code = @product_code
            for update;
            """,
            connection,
            transaction);

        command.Parameters.AddWithValue("branch_id", branchId);
        command.Parameters.AddWithValue("product_code", productCode);

        await using NpgsqlDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
        return await reader.ReadAsync(cancellationToken) ? ReadPreference(reader) : null;
    }

    /// <summary>
    /// Writes one 'product_send_preference_changed' row for the do_not_send field. Branch name,
    /// branch CNPJ and product description come from the request only, because the preference table
    /// does not hold them.
    /// </summary>
    private static async Task InsertAuditLogAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        ProductSendPreferenceUpdateDto update,
        ProductSendPreferenceDto? before,
        ProductSendPreferenceDto after,
        CancellationToken cancellationToken)
    {
        await using NpgsqlCommand command = new NpgsqlCommand(
            """
            insert into monitor_audit_logs (
                action_type,
                entity_type,
                branch_id,
                branch_name,
                branch_cnpj,
                product_code,
                product_description,
                ean,
                ncm,
                barcode,
                field_name,
                old_value,
                new_value,
                old_data,
                new_data,
                source,
                user_name,
                details
            )
            values (
                'product_send_preference_changed',
                'product',
                @branch_id,
                @branch_name,
                @branch_cnpj,
                @product_code,
                @product_description,
                @ean,
                @ncm,
                @barcode,
                'do_not_send',
                @old_value,
                @new_value,
                @old_data,
                @new_data,
                'manual',
                @user_name,
                @details
            );
            """,
            connection,
            transaction);

        command.Parameters.AddWithValue("branch_id", update.BranchId.Trim());
        command.Parameters.AddWithValue("branch_name", ValueOrDbNull(update.BranchName));
        command.Parameters.AddWithValue("branch_cnpj", ValueOrDbNull(update.BranchCnpj));
        command.Parameters.AddWithValue("product_code", update.ProductCode.Trim());
        command.Parameters.AddWithValue("product_description", ValueOrDbNull(update.ProductDescription));
        command.Parameters.AddWithValue("ean", ValueOrDbNull(update.Ean));
        command.Parameters.AddWithValue("ncm", ValueOrDbNull(update.Ncm));
        command.Parameters.AddWithValue("barcode", ValueOrDbNull(update.Barcode));
        // A missing before row is labelled "Enviar", matching the false default that SaveAsync
        // uses when deciding whether to validate.
        command.Parameters.AddWithValue("old_value", before?.DoNotSend == true ? "Nao enviar" : "Enviar");
        command.Parameters.AddWithValue("new_value", after.DoNotSend ? "Nao enviar" : "Enviar");
        // For a new product, old_data is an object with Exists false and a null Reason.
        command.Parameters.Add("old_data", NpgsqlDbType.Jsonb).Value = ToAuditJson(before);
        command.Parameters.Add("new_data", NpgsqlDbType.Jsonb).Value = ToAuditJson(after, update);
        // user_name is the trimmed SignedBy, or NULL when it is blank.
        command.Parameters.AddWithValue("user_name", ValueOrDbNull(update.SignedBy));
        command.Parameters.AddWithValue("details", ValueOrDbNull(BuildAuditDetails(after.DoNotSend, update)));
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Reasons are compared ordinally, with null and empty treated as equal, so a case-only edit of
    /// the reason still counts as a change.
    /// </summary>
    private static bool ShouldAudit(ProductSendPreferenceDto? before, ProductSendPreferenceDto after)
    {
        return before is null
               || before.DoNotSend != after.DoNotSend
               || (before.Reason ?? string.Empty) != (after.Reason ?? string.Empty);
    }

    /// <summary>
    /// Three checks run in order, and the first failure throws ArgumentException. The checks are:
    /// consequences acknowledged, the version equal after trimming, and a full name. For example,
    /// "abc" fails for having one word, while "a b" passes with 3 characters and two words.
    /// </summary>
    internal static void ValidateAcknowledgement(ProductSendPreferenceUpdateDto preference)
    {
        if (!preference.AcknowledgedConsequences)
            throw new ArgumentException("Confirme que leu e concorda com as consequencias fiscais da alteracao.", nameof(preference));

        if (!string.Equals(preference.AcknowledgementVersion?.Trim(), AcknowledgementVersion, StringComparison.Ordinal))
            throw new ArgumentException("O termo de responsabilidade fiscal esta desatualizado. Abra a confirmacao novamente.", nameof(preference));

        string signedBy = preference.SignedBy?.Trim() ?? string.Empty;
        // Only the space character splits, so a tab between two words leaves them as a single
        // part.
        string[] nameParts = signedBy.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Length is measured after trimming the outer spaces, and inner runs of spaces still count
        // toward the 3..160 range.
        if (signedBy.Length is < 3 or > 160 || nameParts.Length < 2)
            throw new ArgumentException("Informe o nome completo do responsavel pela alteracao (3 a 160 caracteres).", nameof(preference));
    }

    /// <summary>
    /// The flag sentence reflects the saved value. The version sentence is added whenever the
    /// request sets AcknowledgedConsequences, whether or not ValidateAcknowledgement ran for this
    /// save.
    /// </summary>
    private static string BuildAuditDetails(bool doNotSend, ProductSendPreferenceUpdateDto update)
    {
        string decision = doNotSend
            ? "Produto marcado para ficar fora dos envios e atualizacoes."
            : "Produto liberado para envios e atualizacoes.";

        return update.AcknowledgedConsequences
            ? $"{decision} Termo {AcknowledgementVersion} aceito pelo responsavel identificado."
            : decision;
    }

    /// <summary>
    /// Before-state snapshot for old_data. Property names come from the anonymous type's members.
    /// </summary>
    private static string ToAuditJson(ProductSendPreferenceDto? preference)
    {
        if (preference is null)
            return JsonSerializer.Serialize(new { Exists = false, Reason = (string?)null });

        return JsonSerializer.Serialize(new
        {
            preference.BranchId,
            preference.ProductCode,
            preference.Ean,
            preference.Ncm,
            preference.Barcode,
            preference.DoNotSend,
            preference.Reason,
            preference.Source,
            preference.UpdatedAt
        });
    }

    /// <summary>
    /// After-state snapshot for new_data. It adds an Acknowledgement object with the version,
    /// statement and trimmed signer, or null when consequences were not acknowledged.
    /// </summary>
    private static string ToAuditJson(ProductSendPreferenceDto preference, ProductSendPreferenceUpdateDto update)
    {
        return JsonSerializer.Serialize(new
        {
            preference.BranchId,
            preference.ProductCode,
            preference.Ean,
            preference.Ncm,
            preference.Barcode,
            preference.DoNotSend,
            preference.Reason,
            preference.Source,
            preference.UpdatedAt,
            Acknowledgement = update.AcknowledgedConsequences
                ? new
                {
                    Version = AcknowledgementVersion,
                    Statement = AcknowledgementStatement,
                    SignedBy = update.SignedBy?.Trim()
                }
                : null
        });
    }

    /// <summary>
    /// The column order must match the SELECT list used by GetAsync, ReadExistingAsync and the
    /// upsert's RETURNING clause. Columns 0, 1, 5, 7 and 8 are read as non-null.
    /// </summary>
    private static ProductSendPreferenceDto ReadPreference(NpgsqlDataReader reader)
    {
        return new ProductSendPreferenceDto(
            reader.GetString(0),
            reader.GetString(1),
            reader.IsDBNull(2) ? null : reader.GetString(2),
            reader.IsDBNull(3) ? null : reader.GetString(3),
            reader.IsDBNull(4) ? null : reader.GetString(4),
            reader.GetBoolean(5),
            reader.IsDBNull(6) ? null : reader.GetString(6),
            reader.GetString(7),
            reader.GetFieldValue<DateTimeOffset>(8));
    }

    /// <summary>
    /// Null, empty or whitespace becomes DBNull, and anything else is trimmed, so "  x " is stored
    /// as "x".
    /// </summary>
    private static object ValueOrDbNull(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? DBNull.Value : value.Trim();
    }

    /// <summary>
    /// Maps SQL NULL at the given ordinal to a C# null.
    /// </summary>
    private static string? GetNullableString(NpgsqlDataReader reader, int ordinal)
    {
        return reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
    }
}
