/*
 * Validates a Gestores PostgreSQL connection, makes sure a support database named MonitorFiscal
 * exists on the same server with the expected tables, and loads the active branches from
 * cad_filiais. ValidateAndEnsureAsync runs the steps in a fixed order: check the settings, probe
 * Gestores with select 1, prepare the support store, then read branches. Each failure becomes a
 * status whose flags show how far the run got. Support-store preparation is guarded by a
 * process-wide semaphore and a static key built from host, port and user, so after one success the
 * same server and user skip every check. Preparation creates the database if it is absent, runs a
 * repeatable schema script, then applies .sql migration files in name order and records them in
 * monitor_schema_migrations. Database creation, the schema step and the branch read go through a
 * retry helper that allows two attempts with a 500 ms pause when the error is judged transient.
 */
using System.Globalization;
using Npgsql;
using MivaNia.Api.Models;

namespace MivaNia.Api.Services;

public sealed class GestoresBootstrapService : IGestoresBootstrapService
{
    /// <summary>
    /// Applies to the long schema script and to each migration file; every other command takes the
    /// default set in BuildConnectionString.
    /// </summary>
    private const int SupportSchemaCommandTimeoutSeconds = 300;
    /// <summary>
    /// Keeps the readiness probe short: a slow or blocked check throws, the probe reports not
    /// ready, and the caller moves on to the full bootstrap.
    /// </summary>
    private const int SupportReadyCommandTimeoutSeconds = 5;
    /// <summary>
    /// Static, so every instance in the process shares it. It holds the key from
    /// BuildSupportConnectionKey of the last store found or made ready, and a matching key lets
    /// EnsureSupportStoreAsync return without any database call. It is null until the first
    /// success.
    /// </summary>
    private static string? _readySupportConnectionKey;
    /// <summary>
    /// One-slot semaphore that lets only one caller at a time probe, create or migrate the support
    /// store; it is static, like the key it protects.
    /// </summary>
    private static readonly SemaphoreSlim SupportBootstrapLock = new(1, 1);

    /// <summary>
    /// EnsureSupportDatabaseAsync quotes this name, so the database is created with exactly this
    /// mixed case. The case-sensitive pg_database lookup compares against the same spelling.
    /// </summary>
    public string SupportDatabaseName => "MonitorFiscal";

    /// <summary>
    /// Returns a status instead of throwing for the database failures its filters recognise. Every
    /// failure carries IsConfigured false and an empty branch list. The flags are (false, false)
    /// for invalid settings or a failed Gestores probe, (true, false) when the support store could
    /// not be prepared, and (true, true) when only the branch read failed. Exceptions that the
    /// catch filters do not match propagate to the caller.
    /// </summary>
    public async Task<GestoresBootstrapStatusDto> ValidateAndEnsureAsync(
        GestoresConnectionSettingsDto settings,
        CancellationToken cancellationToken)
    {
        // Validation runs on the settings as received, before Resolve replaces them; a non-null
        // message means the settings are invalid and nothing is contacted.
        var validationError = ValidateSettings(settings);
        if (validationError is not null)
        {
            return Failure(gestoresConnected: false, supportDatabaseReady: false, validationError);
        }

        // Every later step uses the resolved settings, including the support connection key, so
        // the cache is keyed by the values actually used to connect.
        settings = GestoresConnectionXmlSettings.Resolve(settings);

        // Declared outside the try so the list assigned inside it is still in scope for the
        // success message and result.
        IReadOnlyList<BranchMonitorDto> branches;
        try
        {
            // Connects to the Gestores database named in the settings. The support database is
            // reached later with the same host, port and credentials but a different database
            // name.
            await using var gestoresConnection = new NpgsqlConnection(BuildConnectionString(settings, settings.Database));
            await gestoresConnection.OpenAsync(cancellationToken);

            // The trivial select confirms the server accepts queries on this database, not just
            // the socket connection. This probe runs once, without the retry helper.
            await using var gestoresCommand = new NpgsqlCommand("select 1", gestoresConnection);
            await gestoresCommand.ExecuteScalarAsync(cancellationToken);
        }
        catch (Exception ex) when (ex is NpgsqlException or TimeoutException or System.Net.Sockets.SocketException)
        {
            // gestoresConnected is false because the Gestores server itself could not be reached
            // or queried; no support work is attempted.
            return Failure(gestoresConnected: false, supportDatabaseReady: false, $"Nao foi possivel conectar ao banco Gestores: {ex.Message}");
        }

        try
        {
            // Retries happen inside EnsureSupportStoreAsync, so by the time an exception reaches
            // this filter the failing step has used up its attempts.
            await EnsureSupportStoreAsync(settings, cancellationToken);
        }
        catch (Exception ex) when (IsTransientDatabaseException(ex))
        {
            return Failure(gestoresConnected: true, supportDatabaseReady: false, $"Gestores conectado, mas nao foi possivel preparar o banco de apoio {SupportDatabaseName}: {ex.Message}");
        }

        try
        {
            // Branches are read from Gestores, not from MonitorFiscal, and only after the support
            // store is ready; the read gets up to two attempts.
            branches = await ExecuteWithTransientRetryAsync(
                retryCancellationToken => ReadBranchesAsync(settings, retryCancellationToken),
                cancellationToken);
        }
        catch (Exception ex) when (IsTransientDatabaseException(ex))
        {
            return Failure(gestoresConnected: true, supportDatabaseReady: true, $"Gestores conectado, mas nao foi possivel carregar as filiais em cad_filiais: {ex.Message}");
        }

        return new GestoresBootstrapStatusDto(
            IsConfigured: true,
            GestoresConnected: true,
            SupportDatabaseReady: true,
            SupportDatabaseName,
            Message: $"Conexao Gestores validada, banco de apoio {SupportDatabaseName} pronto e {branches.Count} filiais carregadas.",
            LastCheckedAt: DateTimeOffset.UtcNow,
            Branches: branches);
    }

    /// <summary>
    /// Delegates every rule check to GestoresConnectionXmlSettings.Validate; null means the
    /// settings passed.
    /// </summary>
    private static string? ValidateSettings(GestoresConnectionSettingsDto settings)
    {
        return GestoresConnectionXmlSettings.Validate(settings);
    }

    /// <summary>
    /// Uses double-checked locking: the unlocked comparison lets most calls return without waiting.
    /// The same comparison, repeated under the lock, stops a caller that waited behind another from
    /// redoing the work that caller just finished. Inside the lock a cheap readiness probe runs
    /// before and after the database is ensured, and only when both probes fail does the full
    /// schema script and migration run.
    /// </summary>
    private async Task EnsureSupportStoreAsync(GestoresConnectionSettingsDto settings, CancellationToken cancellationToken)
    {
        // For example, host ' DB01 ', port 5432 and user 'Admin' give
        // 'db01|5432|monitorfiscal|admin'.
        var supportConnectionKey = BuildSupportConnectionKey(settings);
        // Ordinal comparison; host and user are already lowercased in the key, so settings that
        // differ only in the case of those values still hit the cache.
        if (string.Equals(_readySupportConnectionKey, supportConnectionKey, StringComparison.Ordinal))
        {
            return;
        }

        // The wait sits outside the try: if cancellation ends the wait, no slot was taken and the
        // finally must not release one.
        await SupportBootstrapLock.WaitAsync(cancellationToken);
        try
        {
            // Another caller may have finished the bootstrap while this one waited for the lock.
            if (string.Equals(_readySupportConnectionKey, supportConnectionKey, StringComparison.Ordinal))
            {
                return;
            }

            // When the database and every marker already exist, nothing is created or run. If the
            // database does not exist yet, opening it fails with a server error and the probe
            // returns false. A successful probe records the key itself.
            if (await TryUseReadySupportStoreAsync(settings, supportConnectionKey, cancellationToken))
            {
                return;
            }

            // Connects to the postgres maintenance database because the target may not exist yet;
            // one retry is allowed on a transient failure.
            await ExecuteWithTransientRetryAsync(
                retryCancellationToken => EnsureSupportDatabaseAsync(settings, retryCancellationToken),
                cancellationToken);

            // This second probe runs once the database is known to exist. It can succeed when the
            // first probe failed only on a connection problem, which avoids the long schema
            // script.
            if (await TryUseReadySupportStoreAsync(settings, supportConnectionKey, cancellationToken))
            {
                return;
            }

            // A retry repeats the whole script from the top, which its if-not-exists and
            // on-conflict forms allow. Migration files already recorded are skipped on the second
            // pass.
            await ExecuteWithTransientRetryAsync(
                retryCancellationToken => EnsureSupportSchemaAsync(settings, retryCancellationToken),
                cancellationToken);

            // Set only after the schema step completes without an exception, so a failed bootstrap
            // leaves the cache untouched and the next call starts over.
            _readySupportConnectionKey = supportConnectionKey;
        }
        finally
        {
            // Runs on every exit path after the wait succeeded, including the early returns above.
            SupportBootstrapLock.Release();
        }
    }

    /// <summary>
    /// Returns true only when the support database opens, every marker query passes and no
    /// migration file is pending; on success it stores the key so later calls skip everything. Any
    /// database-related failure, including a missing database or a missing table, is reported as
    /// false rather than thrown, so the caller falls back to building the store.
    /// </summary>
    private static async Task<bool> TryUseReadySupportStoreAsync(
        GestoresConnectionSettingsDto settings,
        string supportConnectionKey,
        CancellationToken cancellationToken)
    {
        try
        {
            // Uses the literal name because this static method cannot read the instance property;
            // the literal matches SupportDatabaseName.
            await using var connection = new NpgsqlConnection(BuildConnectionString(settings, "MonitorFiscal"));
            await connection.OpenAsync(cancellationToken);

            // Joins six checks with and: the bootstrap row upserted at the end of the schema
            // script, plus specific columns, tables and an index that the script creates. Adding a
            // check here for a new structure makes existing stores rerun the script once. A
            // missing monitor_metadata table makes the query fail rather than return false, and
            // the catch below turns that failure into false.
            await using var command = new NpgsqlCommand("""
select exists (
    select 1
    from monitor_metadata
    where chave = 'bootstrap'
      and valor = 'ok'
)
and exists (
    select 1
    from information_schema.columns
    where table_schema = 'public'
      and table_name = 'monitor_operation_locks'
      and column_name = 'owner_process_id'
)
and exists (
    select 1
    from information_schema.tables
    where table_schema = 'public'
      and table_name = 'monitor_catalog_generations'
)
and exists (
    select 1
    from pg_indexes
    where schemaname = 'public'
      and indexname = 'uq_monitor_product_send_events_branch_product'
)
and exists (
    select 1
    from information_schema.columns
    where table_schema = 'public'
    and table_name = 'monitor_pricing_price_returns'
    and column_name = 'deleted_at'
)
and exists (
    select 1
    from information_schema.tables
    where table_schema = 'public'
      and table_name = 'monitor_mixfiscal_review_snapshot'
);
""", connection)
            {
                CommandTimeout = SupportReadyCommandTimeoutSeconds
            };

            // The combined exists expression yields a single boolean; a null result is treated as
            // false.
            var markerResult = await command.ExecuteScalarAsync(cancellationToken);
            // Short-circuits, so migration files are checked only when the markers pass, and the
            // check reuses the same open connection.
            if (!Convert.ToBoolean(markerResult ?? false) ||
                await HasPendingSchemaMigrationsAsync(connection, cancellationToken))
            {
                return false;
            }

            // This method is called only from inside SupportBootstrapLock, so this write happens
            // while the lock is held.
            _readySupportConnectionKey = supportConnectionKey;
            return true;
        }
        catch (Exception ex) when (IsTransientDatabaseException(ex) || ex is PostgresException)
        {
            // Any failure here means not ready, never an error for the caller; the bootstrap steps
            // that follow surface real problems.
            return false;
        }
    }

    /// <summary>
    /// Adapts a Task-returning action to the generic overload by returning a placeholder true, so
    /// both overloads share one retry loop.
    /// </summary>
    private static async Task ExecuteWithTransientRetryAsync(
        Func<CancellationToken, Task> action,
        CancellationToken cancellationToken)
    {
        await ExecuteWithTransientRetryAsync(
            async retryCancellationToken =>
            {
                await action(retryCancellationToken);
                return true;
            },
            cancellationToken);
    }

    /// <summary>
    /// Runs the action and, if it throws a transient database exception, waits 500 ms and runs it
    /// once more; a second failure of any kind propagates. For example, a socket error on attempt 1
    /// passes the filter because 1 &lt; 2, so the action is retried. A timeout on attempt 2 fails
    /// the filter because 2 &lt; 2 is false, and escapes to the caller's catch. Non-transient
    /// exceptions are never retried.
    /// </summary>
    private static async Task<T> ExecuteWithTransientRetryAsync<T>(
        Func<CancellationToken, Task<T>> action,
        CancellationToken cancellationToken)
    {
        const int maxAttempts = 2;
        var attempt = 1;

        while (true)
        {
            try
            {
                // Every attempt receives the same caller token.
                return await action(cancellationToken);
            }
            catch (Exception ex) when (attempt < maxAttempts && IsTransientDatabaseException(ex))
            {
                // Cancellation during the pause throws OperationCanceledException out of the loop
                // instead of starting another attempt.
                await Task.Delay(TimeSpan.FromMilliseconds(500), cancellationToken);
                attempt++;
            }
        }
    }

    /// <summary>
    /// Issues CREATE DATABASE only when pg_database has no row with the exact name, so repeated
    /// calls do nothing once the database exists. It connects to the postgres maintenance database
    /// because it needs some existing database to connect to before the target exists.
    /// </summary>
    private async Task EnsureSupportDatabaseAsync(GestoresConnectionSettingsDto settings, CancellationToken cancellationToken)
    {
        await using var connection = new NpgsqlConnection(BuildConnectionString(settings, "postgres"));
        await connection.OpenAsync(cancellationToken);
        await using var command = new NpgsqlCommand("select exists(select 1 from pg_database where datname = @database)", connection);
        // The name can be bound as a parameter for the lookup. The create statement must splice it
        // into the text, because identifiers cannot be bound, so QuoteIdentifier escapes it there.
        command.Parameters.AddWithValue("database", SupportDatabaseName);

        var supportDatabaseExistsResult = await command.ExecuteScalarAsync(cancellationToken);
        // A null result is treated as not existing.
        var supportDatabaseExists = Convert.ToBoolean(supportDatabaseExistsResult ?? false);

        if (supportDatabaseExists)
        {
            return;
        }

        // PostgreSQL does not allow CREATE DATABASE inside a transaction block, so it is sent as a
        // plain command. If another process creates the database between the check and this call,
        // the server error counts as transient; the single retry then finds the database and
        // returns.
        await using var createCommand = new NpgsqlCommand(
            $"create database {QuoteIdentifier(SupportDatabaseName)}",
            connection);
        await createCommand.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Brings the support database to the current layout in two stages: a large script of
    /// create-if-not-exists, add-column-if-not-exists and data-repair statements, then the
    /// file-based migrations. Statements are written to be repeatable, so running the script on an
    /// up-to-date store changes no structure. In the fiscal document state block, the primary key
    /// is swapped from branch_id alone to (branch_id, distribution_kind). The new column is added
    /// with default 'nfe' first, so existing rows have a value before the composite key is built.
    /// </summary>
    private async Task EnsureSupportSchemaAsync(GestoresConnectionSettingsDto settings, CancellationToken cancellationToken)
    {
        // Connects directly to MonitorFiscal, which EnsureSupportDatabaseAsync has already
        // created.
        await using var connection = new NpgsqlConnection(BuildConnectionString(settings, SupportDatabaseName));
        await connection.OpenAsync(cancellationToken);
        // The script moves monitor_communication_events to one row per event_key. When any key is
        // null or not shaped like a|b||c, the unique index is dropped and every key is rebuilt as
        // lowercased, trimmed system|direction||branch. For example, system ' Gestores ',
        // direction 'Out' and branch '3' give 'gestores|out||3'. Duplicates are then deleted,
        // keeping the newest by occurred_at and then id. Only after that can the column be set not
        // null and the unique index rebuilt.
        await using var command = new NpgsqlCommand("""
create table if not exists monitor_metadata (
    chave text primary key,
    valor text not null,
    atualizado_em timestamptz not null default now()
);

create table if not exists monitor_schema_migrations (
    migration_id text primary key,
    applied_at timestamptz not null default now()
);

create table if not exists monitor_operation_locks (
    lock_key text primary key,
    owner_id text not null,
    owner_name text null,
    owner_process_id integer null,
    locked_until timestamptz not null,
    acquired_at timestamptz not null default now(),
    heartbeat_at timestamptz not null default now()
);

alter table monitor_operation_locks
    add column if not exists owner_process_id integer null;

create index if not exists ix_monitor_operation_locks_expiration
    on monitor_operation_locks (locked_until);

create table if not exists monitor_product_preferences (
    id bigserial primary key,
    branch_id text not null,
    product_code text not null,
    ean text null,
    ncm text null,
    barcode text null,
    do_not_send boolean not null default false,
    reason text null,
    source text not null default 'manual',
    created_at timestamptz not null default now(),
    updated_at timestamptz not null default now(),
    constraint uq_monitor_product_preferences unique (branch_id, product_code)
);

create index if not exists ix_monitor_product_preferences_active
    on monitor_product_preferences (branch_id, do_not_send);

create index if not exists ix_monitor_product_preferences_blocked_lookup
    on monitor_product_preferences (branch_id, product_code)
    where do_not_send;

create table if not exists monitor_audit_logs (
    id bigserial primary key,
    occurred_at timestamptz not null default now(),
    action_type text not null,
    entity_type text not null,
    branch_id text null,
    branch_name text null,
    branch_cnpj text null,
    product_code text null,
    product_description text null,
    ean text null,
    ncm text null,
    barcode text null,
    field_name text not null,
    old_value text null,
    new_value text null,
    old_data jsonb null,
    new_data jsonb null,
    source text not null default 'manual',
    user_name text null,
    details text null
);

alter table monitor_audit_logs
    add column if not exists round_id text null;
alter table monitor_audit_logs add column if not exists integration_event_id uuid null;
create unique index if not exists uq_monitor_audit_logs_integration_event
    on monitor_audit_logs(integration_event_id);

create index if not exists ix_monitor_audit_logs_occurred_at
    on monitor_audit_logs (occurred_at desc);

create index if not exists ix_monitor_audit_logs_branch_product
    on monitor_audit_logs (branch_id, product_code, occurred_at desc);

create index if not exists ix_monitor_audit_logs_rounds
    on monitor_audit_logs (branch_id, product_code, round_id, occurred_at desc);

create index if not exists ix_monitor_audit_logs_return_lookup_latest
    on monitor_audit_logs (branch_id, product_code, field_name, occurred_at desc, id desc)
    where action_type in ('product_return_applied', 'product_tax_normalized');

create index if not exists ix_monitor_audit_logs_tax_cumulative
    on monitor_audit_logs (branch_id, field_name, occurred_at)
    where action_type in ('product_return_applied', 'product_tax_normalized');

create table if not exists monitor_integration_settings (
    id integer primary key default 1,
    settings_json jsonb not null,
    updated_at timestamptz not null default now(),
    constraint ck_monitor_integration_settings_singleton check (id = 1)
);

create table if not exists monitor_fiscal_document_certificates (
    branch_id text primary key,
    branch_name text not null default '',
    branch_cnpj text not null default '',
    uf text not null default '',
    environment text not null default 'producao',
    enabled boolean not null default false,
    pfx_protected text null,
    passphrase_protected text null,
    subject text null,
    certificate_cnpj text null,
    thumbprint text null,
    valid_from timestamptz null,
    valid_to timestamptz null,
    status text not null default 'missing',
    message text null,
    created_at timestamptz not null default now(),
    updated_at timestamptz not null default now()
);

create index if not exists ix_monitor_fiscal_document_certificates_enabled
    on monitor_fiscal_document_certificates (enabled);

create index if not exists ix_monitor_fiscal_document_certificates_valid_to
    on monitor_fiscal_document_certificates (valid_to);

create table if not exists monitor_fiscal_document_state (
    branch_id text primary key,
    ult_nsu text null,
    max_nsu text null,
    last_status_code text null,
    last_status_message text null,
    last_distribution_at timestamptz null,
    created_at timestamptz not null default now(),
    updated_at timestamptz not null default now()
);

alter table monitor_fiscal_document_state
    add column if not exists distribution_kind text not null default 'nfe';

do $$
begin
    if exists (
        select 1
        from pg_constraint
        where conname = 'monitor_fiscal_document_state_pkey'
          and conrelid = 'monitor_fiscal_document_state'::regclass
    ) then
        alter table monitor_fiscal_document_state
            drop constraint monitor_fiscal_document_state_pkey;
    end if;

    if not exists (
        select 1
        from pg_constraint
        where conname = 'pk_monitor_fiscal_document_state_kind'
          and conrelid = 'monitor_fiscal_document_state'::regclass
    ) then
        alter table monitor_fiscal_document_state
            add constraint pk_monitor_fiscal_document_state_kind
            primary key (branch_id, distribution_kind);
    end if;
end $$;

create index if not exists ix_monitor_fiscal_document_state_distribution
    on monitor_fiscal_document_state (last_distribution_at desc);

create table if not exists monitor_fiscal_documents (
    id bigserial primary key,
    branch_id text not null,
    branch_name text not null default '',
    branch_cnpj text not null default '',
    access_key text not null,
    document_type text not null default 'resNFe',
    status text not null default 'found',
    manifestation_status text not null default 'pending',
    issuer_name text null,
    issuer_cnpj text null,
    recipient_cnpj text null,
    series text null,
    number text null,
    issued_at timestamptz null,
    total_value numeric(18,2) null,
    protocol text null,
    nsu text null,
    schema_name text null,
    xml text null,
    summary_json jsonb null,
    last_manifest_event text null,
    last_manifest_protocol text null,
    last_manifest_message text null,
    last_manifest_at timestamptz null,
    created_at timestamptz not null default now(),
    updated_at timestamptz not null default now(),
    constraint uq_monitor_fiscal_documents_branch_key unique (branch_id, access_key)
);

create index if not exists ix_monitor_fiscal_documents_branch_updated
    on monitor_fiscal_documents (branch_id, updated_at desc);

create index if not exists ix_monitor_fiscal_documents_manifestation
    on monitor_fiscal_documents (manifestation_status, updated_at desc);

alter table monitor_fiscal_documents
    add column if not exists fiscal_entry_status text not null default 'pending';

alter table monitor_fiscal_documents
    add column if not exists gestores_entry_id bigint null;

alter table monitor_fiscal_documents
    add column if not exists fiscal_entry_synced_at timestamptz null;

alter table monitor_fiscal_documents
    add column if not exists main_cfop text null;

create index if not exists ix_monitor_fiscal_documents_fiscal_entry
    on monitor_fiscal_documents (fiscal_entry_status, fiscal_entry_synced_at desc);

create index if not exists ix_monitor_fiscal_documents_main_cfop
    on monitor_fiscal_documents (main_cfop, updated_at desc);

create table if not exists monitor_fiscal_document_manifest_events (
    id bigserial primary key,
    document_id bigint null,
    branch_id text not null,
    access_key text not null,
    event_code text not null,
    status text not null,
    protocol text null,
    message text null,
    response_json jsonb null,
    created_at timestamptz not null default now()
);

create index if not exists ix_monitor_fiscal_document_manifest_events_key
    on monitor_fiscal_document_manifest_events (branch_id, access_key, created_at desc);

create table if not exists monitor_fiscal_document_send_state (
    branch_id text primary key,
    branch_name text null,
    branch_cnpj text null,
    cursor_date date null,
    cursor_document_key text null,
    last_request_id bigint null,
    last_batch_number integer not null default 0,
    last_sent_at timestamptz null,
    total_documents_sent bigint not null default 0,
    total_items_sent bigint not null default 0,
    created_at timestamptz not null default now(),
    updated_at timestamptz not null default now()
);

create index if not exists ix_monitor_fiscal_document_send_state_cursor
    on monitor_fiscal_document_send_state (cursor_date, cursor_document_key);

create table if not exists monitor_send_requests (
    id bigserial primary key,
    requested_at timestamptz not null default now(),
    request_type text not null,
    branch_id text null,
    status text not null default 'pending',
    requested_by text not null default 'manual',
    message text null,
    payload jsonb null,
    started_at timestamptz null,
    finished_at timestamptz null,
    created_at timestamptz not null default now(),
    updated_at timestamptz not null default now()
);

alter table monitor_send_requests
    add column if not exists branches_processed integer not null default 0;

alter table monitor_send_requests
    add column if not exists products_sent integer not null default 0;

alter table monitor_send_requests
    add column if not exists products_skipped integer not null default 0;

alter table monitor_send_requests
    add column if not exists last_response text null;

create index if not exists ix_monitor_send_requests_status
    on monitor_send_requests (status, requested_at);

create table if not exists monitor_catalog_generations (
    id bigserial primary key,
    request_id bigint not null references monitor_send_requests(id) on delete cascade,
    branch_id text not null,
    branch_name text not null default '',
    branch_cnpj text not null default '',
    status text not null default 'building',
    item_count integer not null default 0,
    manifest_hash text null,
    remote_item_count integer null,
    remote_manifest_hash text null,
    message text null,
    created_at timestamptz not null default now(),
    sent_at timestamptz null,
    validated_at timestamptz null,
    updated_at timestamptz not null default now(),
    constraint uq_monitor_catalog_generations_request_branch unique (request_id, branch_id)
);

create index if not exists ix_monitor_catalog_generations_branch_latest
    on monitor_catalog_generations (branch_id, id desc);

create table if not exists monitor_catalog_generation_items (
    generation_id bigint not null references monitor_catalog_generations(id) on delete cascade,
    product_code text not null,
    barcode text not null default '',
    primary key (generation_id, product_code)
);

create index if not exists ix_monitor_catalog_generation_items_identity
    on monitor_catalog_generation_items (generation_id, product_code, barcode);

create table if not exists monitor_mixfiscal_scenarios (
    id bigserial primary key,
    branch_id text not null,
    branch_name text null,
    branch_cnpj text null,
    scenario_ref text not null,
    scenario_name text not null,
    scenario_code text not null,
    token_fingerprint text null,
    origin_code text null,
    output_code text null,
    uf_entrada text null,
    uf_saida text null,
    response_body text null,
    created_at timestamptz not null default now(),
    updated_at timestamptz not null default now(),
    constraint uq_monitor_mixfiscal_scenarios unique (branch_id, scenario_ref)
);

alter table monitor_mixfiscal_scenarios
    add column if not exists origin_code text null;

alter table monitor_mixfiscal_scenarios
    add column if not exists output_code text null;

alter table monitor_mixfiscal_scenarios
    add column if not exists uf_entrada text null;

alter table monitor_mixfiscal_scenarios
    add column if not exists uf_saida text null;

create index if not exists ix_monitor_mixfiscal_scenarios_branch
    on monitor_mixfiscal_scenarios (branch_id);

create index if not exists ix_monitor_mixfiscal_scenarios_lookup
    on monitor_mixfiscal_scenarios (
        branch_id,
        branch_cnpj,
        token_fingerprint,
        origin_code,
        output_code,
        uf_entrada,
        uf_saida,
        updated_at desc
    );

create table if not exists monitor_product_send_events (
    id bigserial primary key,
    request_id bigint null,
    branch_id text not null,
    branch_name text null,
    product_code text not null,
    status text not null,
    scenario_code text null,
    payload_file text null,
    response_body text null,
    sent_at timestamptz null default now(),
    received_at timestamptz null,
    created_at timestamptz not null default now()
);

alter table monitor_product_send_events
    alter column sent_at drop not null;

update monitor_product_send_events current_event
set sent_at = (
    select previous_event.sent_at
    from monitor_product_send_events previous_event
    where previous_event.branch_id = current_event.branch_id
      and previous_event.product_code = current_event.product_code
      and previous_event.request_id is not null
      and previous_event.sent_at is not null
      and previous_event.sent_at <= current_event.received_at
    order by previous_event.sent_at desc, previous_event.id desc
    limit 1
)
where current_event.request_id is null
  and current_event.received_at is not null
  and current_event.sent_at = current_event.received_at
  and current_event.status in ('return_received', 'needs_user', 'corrected', 'failed');

create index if not exists ix_monitor_product_send_events_product
    on monitor_product_send_events (branch_id, product_code, sent_at desc);

create index if not exists ix_monitor_product_send_events_request
    on monitor_product_send_events (request_id);

create index if not exists ix_monitor_product_send_events_lookup_latest
    on monitor_product_send_events (branch_id, product_code, sent_at desc, received_at desc, id desc);

-- One row per branch and product: the 0200 send upserts on (branch_id, product_code).
create unique index if not exists uq_monitor_product_send_events_branch_product
    on monitor_product_send_events (branch_id, product_code);

create table if not exists monitor_pricing_item_state (
    id bigserial primary key,
    branch_id text not null,
    branch_name text null,
    item_type text not null,
    item_key text not null,
    payload_hash text not null,
    payload jsonb null,
    last_request_id bigint null,
    last_sent_at timestamptz not null default now(),
    created_at timestamptz not null default now(),
    updated_at timestamptz not null default now(),
    constraint uq_monitor_pricing_item_state unique (branch_id, item_type, item_key)
);

create index if not exists ix_monitor_pricing_item_state_lookup
    on monitor_pricing_item_state (branch_id, item_type, item_key);

create index if not exists ix_monitor_pricing_item_state_sent
    on monitor_pricing_item_state (last_sent_at desc);

create table if not exists monitor_pricing_price_returns (
    id bigserial primary key,
    branch_id text not null,
    branch_name text null,
    branch_cnpj text null,
    product_code text not null,
    product_description text null,
    barcode text null,
    previous_price numeric not null default 0,
    released_price numeric not null default 0,
    status text not null default 'awaiting_review',
    status_message text null,
    raw_item jsonb not null,
    raw_item_hash text not null,
    confirmation_payload jsonb null,
    response_body text null,
    returned_at timestamptz not null default now(),
    applied_at timestamptz null,
    approved_at timestamptz null,
    confirmed_at timestamptz null,
    created_at timestamptz not null default now(),
    updated_at timestamptz not null default now(),
    constraint uq_monitor_pricing_price_returns_latest unique (branch_id, product_code, raw_item_hash)
);

create index if not exists ix_monitor_pricing_price_returns_status
    on monitor_pricing_price_returns (status, returned_at desc);

create index if not exists ix_monitor_pricing_price_returns_branch
    on monitor_pricing_price_returns (branch_id, returned_at desc);

alter table monitor_pricing_price_returns
    add column if not exists rejected_at timestamptz null;

alter table monitor_pricing_price_returns
    add column if not exists deleted_at timestamptz null;

create index if not exists ix_monitor_pricing_price_returns_visible
    on monitor_pricing_price_returns (returned_at desc, id desc)
    where deleted_at is null;

create table if not exists monitor_mixfiscal_return_checks (
    id bigserial primary key,
    branch_id text not null,
    branch_name text null,
    scenario_code text null,
    endpoint_name text not null,
    endpoint_url text not null,
    status_code integer null,
    success boolean not null default false,
    items_count integer not null default 0,
    message text null,
    response_body text null,
    checked_at timestamptz not null default now()
);

create index if not exists ix_monitor_mixfiscal_return_checks_branch
    on monitor_mixfiscal_return_checks (branch_id, checked_at desc);

create table if not exists monitor_mixfiscal_product_returns (
    id bigserial primary key,
    return_check_id bigint null references monitor_mixfiscal_return_checks(id) on delete set null,
    branch_id text not null,
    branch_name text null,
    branch_cnpj text null,
    scenario_code text null,
    module text not null,
    endpoint_name text not null,
    product_code text not null,
    field_name text not null,
    status text not null default 'return_received',
    previous_value text null,
    returned_value text null,
    raw_item jsonb not null,
    raw_item_hash text not null,
    received_at timestamptz not null default now()
);
create table if not exists monitor_fiscal_schedule_state (
    schedule_key text not null, branch_id text not null, completed_at timestamptz not null,
    primary key(schedule_key,branch_id));

alter table monitor_mixfiscal_product_returns
    add column if not exists application_status text not null default 'pending';

alter table monitor_mixfiscal_product_returns
    add column if not exists application_message text null;

alter table monitor_mixfiscal_product_returns
    add column if not exists applied_at timestamptz null;

alter table monitor_mixfiscal_product_returns
    add column if not exists attempt_count integer not null default 0;
alter table monitor_mixfiscal_product_returns
    add column if not exists next_attempt_at timestamptz null;
alter table monitor_mixfiscal_product_returns
    add column if not exists error_source text null;
alter table monitor_mixfiscal_product_returns
    add column if not exists error_code text null;

create index if not exists ix_monitor_mixfiscal_product_returns_product
    on monitor_mixfiscal_product_returns (branch_id, product_code, received_at desc);

create index if not exists ix_monitor_mixfiscal_product_returns_lookup_latest
    on monitor_mixfiscal_product_returns (branch_id, product_code, field_name, received_at desc, id desc);

create index if not exists ix_monitor_mixfiscal_product_returns_status
    on monitor_mixfiscal_product_returns (status, received_at desc);

create index if not exists ix_monitor_mixfiscal_product_returns_application
    on monitor_mixfiscal_product_returns (application_status, received_at desc);

create unique index if not exists uq_monitor_mixfiscal_product_returns_latest
    on monitor_mixfiscal_product_returns (
        branch_id,
        scenario_code,
        module,
        product_code,
        field_name,
        raw_item_hash
    );

-- A fila de "Rever descricao" nao usa o historico de retornos.
-- Cada filial tem uma fotografia substituida somente ao concluir
-- todas as consultas de retorno daquela passagem.
create table if not exists monitor_mixfiscal_review_cycle_state (
    branch_id text primary key,
    branch_name text null,
    branch_cnpj text null,
    cycle_id uuid not null,
    last_completed_at timestamptz not null,
    pending_items integer not null default 0
);

create index if not exists ix_monitor_mixfiscal_review_cycle_state_cnpj
    on monitor_mixfiscal_review_cycle_state (branch_cnpj, last_completed_at desc);

create table if not exists monitor_mixfiscal_review_snapshot (
    id bigserial primary key,
    cycle_id uuid not null,
    branch_id text not null,
    branch_name text null,
    branch_cnpj text null,
    product_code text not null,
    endpoint_names text null,
    error_message text not null,
    completed_at timestamptz not null default now()
);

create index if not exists ix_monitor_mixfiscal_review_snapshot_branch
    on monitor_mixfiscal_review_snapshot (branch_id, product_code);

create index if not exists ix_monitor_mixfiscal_review_snapshot_cnpj
    on monitor_mixfiscal_review_snapshot (branch_cnpj, completed_at desc);

-- Estado operacional seguro para telemetria One. Nunca guarda a
-- chave MixFiscal, somente timestamps do ultimo ajuste local.
create table if not exists monitor_mixfiscal_runtime_state (
    branch_id text primary key,
    branch_cnpj text not null,
    token_updated_at timestamptz null,
    last_applied_at timestamptz not null,
    updated_at timestamptz not null default now()
);

create index if not exists ix_monitor_mixfiscal_runtime_state_cnpj
    on monitor_mixfiscal_runtime_state (branch_cnpj);

-- Reserva idempotente de comandos remotos. O payload e o token
-- ficam fora desta tabela; guardamos somente o identificador.
create table if not exists monitor_mixfiscal_runtime_operations (
    branch_id text not null,
    operation_id text not null,
    status text not null,
    created_at timestamptz not null default now(),
    completed_at timestamptz null,
    primary key (branch_id, operation_id)
);

create index if not exists ix_monitor_mixfiscal_runtime_operations_expiry
    on monitor_mixfiscal_runtime_operations (status, created_at);

create table if not exists monitor_tax_topic_initial_snapshots (
    id bigserial primary key,
    scope_key text not null,
    branch_id text null,
    topic_key text not null,
    total_count integer not null default 0,
    correct_count integer not null default 0,
    pending_count integer not null default 0,
    received_count integer not null default 0,
    attention_count integer not null default 0,
    captured_at timestamptz not null default now(),
    created_at timestamptz not null default now(),
    constraint uq_monitor_tax_topic_initial_snapshots unique (scope_key, topic_key)
);

create index if not exists ix_monitor_tax_topic_initial_snapshots_scope
    on monitor_tax_topic_initial_snapshots (scope_key, topic_key);

create table if not exists monitor_tax_correction_state (
    branch_id text not null,
    topic_key text not null,
    product_code text not null,
    first_corrected_at timestamptz not null default now(),
    last_corrected_at timestamptz not null default now(),
    last_event_key text null,
    constraint uq_monitor_tax_correction_state unique (branch_id, topic_key, product_code)
);

create table if not exists monitor_tax_correction_totals (
    branch_id text not null,
    topic_key text not null,
    correction_count integer not null default 0,
    first_changed_at timestamptz not null default now(),
    last_changed_at timestamptz not null default now(),
    constraint uq_monitor_tax_correction_totals unique (branch_id, topic_key)
);

create table if not exists monitor_product_tax_last_changes (
    branch_id text not null,
    product_code text not null,
    field_name text not null,
    topic_key text not null,
    previous_value text null,
    current_value text null,
    changed_at timestamptz not null default now(),
    constraint uq_monitor_product_tax_last_changes unique (branch_id, product_code, field_name)
);

create table if not exists monitor_fiscal_entry_operation_rules (
    id bigserial primary key,
    branch_id text not null,
    main_cfop text not null,
    entry_cfop text null,
    gestores_operation_id integer null,
    gestores_operation_code integer null,
    operation_description text not null default '',
    tax_rule_mode text not null default 'xml',
    product_rule_supplier_documents text not null default '',
    enabled boolean not null default true,
    created_at timestamptz not null default now(),
    updated_at timestamptz not null default now(),
    constraint uq_monitor_fiscal_entry_operation_rules unique (branch_id, main_cfop)
);

alter table monitor_fiscal_entry_operation_rules
    add column if not exists entry_cfop text null;

alter table monitor_fiscal_entry_operation_rules
    add column if not exists tax_rule_mode text not null default 'xml';

alter table monitor_fiscal_entry_operation_rules
    add column if not exists product_rule_supplier_documents text not null default '';

create index if not exists ix_monitor_fiscal_entry_operation_rules_branch
    on monitor_fiscal_entry_operation_rules (branch_id, enabled);

create table if not exists monitor_fiscal_entry_documents (
    id bigserial primary key,
    branch_id text not null,
    branch_name text not null default '',
    company_cnpj text not null default '',
    access_key text not null,
    mixfiscal_status text not null default '',
    workflow_status text not null default 'received',
    reason text null,
    main_cfop text null,
    model text null,
    series text null,
    number text null,
    issue_date date null,
    total_value numeric(18, 4) null,
    operation_rule_id bigint null references monitor_fiscal_entry_operation_rules(id) on delete set null,
    gestores_entry_id bigint null,
    mixfiscal_status_sent_at timestamptz null,
    mixfiscal_status_last_error text null,
    raw_json jsonb not null,
    attempts integer not null default 0,
    manual_released boolean not null default false,
    created_at timestamptz not null default now(),
    updated_at timestamptz not null default now(),
    constraint uq_monitor_fiscal_entry_documents_access_key unique (access_key)
);

create index if not exists ix_monitor_fiscal_entry_documents_status
    on monitor_fiscal_entry_documents (workflow_status, updated_at desc);

create index if not exists ix_monitor_fiscal_entry_documents_branch
    on monitor_fiscal_entry_documents (branch_id, updated_at desc);

create index if not exists ix_monitor_fiscal_entry_documents_cfop
    on monitor_fiscal_entry_documents (branch_id, main_cfop, workflow_status);

alter table monitor_fiscal_entry_documents
    add column if not exists mixfiscal_status_sent_at timestamptz null;

alter table monitor_fiscal_entry_documents
    add column if not exists mixfiscal_status_last_error text null;

create index if not exists ix_monitor_fiscal_entry_documents_status_pending
    on monitor_fiscal_entry_documents (workflow_status, mixfiscal_status_sent_at, updated_at desc);

create table if not exists monitor_communication_events (
    id bigserial primary key,
    occurred_at timestamptz not null default now(),
    event_key text null,
    system_name text not null,
    direction text not null,
    status text not null,
    title text not null,
    detail text null,
    branch_id text null,
    branch_name text null,
    duration_ms integer null
);

alter table monitor_communication_events
    add column if not exists event_key text null;

do $$
begin
    if exists (
        select 1
        from monitor_communication_events
        where event_key is null
           or event_key !~ '^[^|]*\|[^|]*\|\|[^|]*$'
    ) then
        drop index if exists uq_monitor_communication_events_event_key;

        update monitor_communication_events
        set event_key = lower(trim(system_name)) || '|' ||
            lower(trim(direction)) || '|' ||
            '' || '|' ||
            lower(trim(coalesce(branch_id, '')));
    end if;
end $$;

delete from monitor_communication_events
where id in (
    select id
    from (
        select
            id,
            row_number() over (
                partition by event_key
                order by occurred_at desc, id desc
            ) as row_number
        from monitor_communication_events
        where event_key is not null
    ) duplicates
    where duplicates.row_number > 1
);

alter table monitor_communication_events
    alter column event_key set not null;

create unique index if not exists uq_monitor_communication_events_event_key
    on monitor_communication_events (event_key);

create index if not exists ix_monitor_communication_events_occurred_at
    on monitor_communication_events (occurred_at desc);

create index if not exists ix_monitor_communication_events_branch
    on monitor_communication_events (branch_id, occurred_at desc);

delete from monitor_communication_events
where title in (
    'Historico consultado',
    'Produtos carregados',
    'Filtros mercadologicos carregados'
);

insert into monitor_metadata (chave, valor, atualizado_em)
values ('bootstrap', 'ok', now())
on conflict (chave) do update
set valor = excluded.valor,
    atualizado_em = excluded.atualizado_em;

insert into monitor_metadata (chave, valor, atualizado_em)
values ('performance_indexes_v1', 'ok', now())
on conflict (chave) do update
set valor = excluded.valor,
    atualizado_em = excluded.atualizado_em;
""", connection)
        {
            // The script rewrites and deduplicates whole tables, so it gets 300 s instead of the
            // 60 s connection default.
            CommandTimeout = SupportSchemaCommandTimeoutSeconds
        };
        // PostgreSQL runs the statements in order and stops at the first error, so the bootstrap
        // marker upserted at the end is written only after everything before it succeeded. In
        // monitor_product_send_events, return-type rows with no request_id whose sent_at equals
        // received_at get sent_at copied from the latest row of the same branch and product that
        // has a request_id and a sent_at at or before received_at. sent_at is made nullable first
        // because that subquery yields null when no such row exists.
        await command.ExecuteNonQueryAsync(cancellationToken);
        // Migrations run after the script so they can rely on its tables, including
        // monitor_schema_migrations, and they share its connection.
        await ApplySchemaMigrationsAsync(connection, cancellationToken);
    }

    /// <summary>
    /// Applies each pending .sql file in name order, skipping files with a blank name and ids
    /// already recorded. Each file runs in its own transaction together with the insert that
    /// records it. A failing file therefore leaves neither its changes nor its record and is
    /// retried on the next bootstrap, while earlier files stay applied. Empty or whitespace-only
    /// files are recorded without a transaction.
    /// </summary>
    private static async Task ApplySchemaMigrationsAsync(NpgsqlConnection connection, CancellationToken cancellationToken)
    {
        foreach (var file in GetSchemaMigrationFiles())
        {
            // The id is the file name without .sql, so 003_add_x.sql gives 003_add_x. Renaming a
            // file makes it look new and run again.
            var migrationId = Path.GetFileNameWithoutExtension(file);
            if (string.IsNullOrWhiteSpace(migrationId))
            {
                continue;
            }

            if (await MigrationAlreadyAppliedAsync(connection, migrationId, cancellationToken))
            {
                continue;
            }

            var sql = await File.ReadAllTextAsync(file, cancellationToken);
            if (string.IsNullOrWhiteSpace(sql))
            {
                await MarkMigrationAppliedAsync(connection, migrationId, cancellationToken);
                continue;
            }

            // await using disposes the transaction, which rolls it back if the command or the
            // record insert throws before CommitAsync.
            await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
            // A file may hold several statements; they are sent as one command under the long
            // schema timeout.
            await using (var command = new NpgsqlCommand(sql, connection, transaction)
            {
                CommandTimeout = SupportSchemaCommandTimeoutSeconds
            })
            {
                await command.ExecuteNonQueryAsync(cancellationToken);
            }

            // Recorded inside the same transaction, so the record and the file's changes commit
            // together.
            await MarkMigrationAppliedAsync(connection, migrationId, transaction, cancellationToken);
            await transaction.CommitAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Uses the same file list and id rules as ApplySchemaMigrationsAsync. It returns true at the
    /// first file whose id is not recorded, so readiness fails whenever a new file is deployed.
    /// With no migration directory it returns false.
    /// </summary>
    private static async Task<bool> HasPendingSchemaMigrationsAsync(
        NpgsqlConnection connection,
        CancellationToken cancellationToken)
    {
        foreach (var file in GetSchemaMigrationFiles())
        {
            var migrationId = Path.GetFileNameWithoutExtension(file);
            if (string.IsNullOrWhiteSpace(migrationId))
            {
                continue;
            }

            if (!await MigrationAlreadyAppliedAsync(connection, migrationId, cancellationToken))
            {
                return true;
            }
        }

        return false;
    }

    private static IEnumerable<string> GetSchemaMigrationFiles()
    {
        // Resolved next to the running application rather than the working directory, so the files
        // have to be present in the output under Migrations/MonitorFiscal.
        var directory = Path.Combine(AppContext.BaseDirectory, "Migrations", "MonitorFiscal");
        if (!Directory.Exists(directory))
        {
            return [];
        }

        // Sorted by full path, ordinal and ignoring case. The order is textual, so '10_x.sql'
        // sorts before '2_x.sql' and numeric prefixes need equal width. ToArray takes a snapshot
        // of the directory listing.
        return Directory
            .EnumerateFiles(directory, "*.sql")
            .OrderBy(item => item, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Needs monitor_schema_migrations to exist; without it the query fails with a server error,
    /// which the readiness probe treats as not ready.
    /// </summary>
    private static async Task<bool> MigrationAlreadyAppliedAsync(
        NpgsqlConnection connection,
        string migrationId,
        CancellationToken cancellationToken)
    {
        await using var command = new NpgsqlCommand("""
select exists (
    select 1
    from monitor_schema_migrations
    where migration_id = @migration_id
);
""", connection);
        command.Parameters.AddWithValue("migration_id", migrationId);
        var result = await command.ExecuteScalarAsync(cancellationToken);
        return Convert.ToBoolean(result ?? false);
    }

    /// <summary>
    /// Overload without a transaction, used for empty migration files.
    /// </summary>
    private static Task MarkMigrationAppliedAsync(
        NpgsqlConnection connection,
        string migrationId,
        CancellationToken cancellationToken)
    {
        return MarkMigrationAppliedAsync(connection, migrationId, null, cancellationToken);
    }

    /// <summary>
    /// on conflict do nothing makes recording repeatable, so inserting an id that is already
    /// present does not fail.
    /// </summary>
    private static async Task MarkMigrationAppliedAsync(
        NpgsqlConnection connection,
        string migrationId,
        NpgsqlTransaction? transaction,
        CancellationToken cancellationToken)
    {
        await using var command = new NpgsqlCommand("""
insert into monitor_schema_migrations (migration_id, applied_at)
values (@migration_id, now())
on conflict (migration_id) do nothing;
""", connection, transaction);
        command.Parameters.AddWithValue("migration_id", migrationId);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Reads active branches from cad_filiais in the Gestores database, ordered by cod_filial. A
    /// row is active when data_ex is null and sit is null, blank or 'A' in either case after
    /// trimming. Optional columns are read through to_jsonb(f)-&gt;&gt;'name', which yields null
    /// instead of an error when the column does not exist. The query therefore runs against tables
    /// that lack some of these columns, and each coalesce tries alternative column names in order.
    /// </summary>
    private static async Task<IReadOnlyList<BranchMonitorDto>> ReadBranchesAsync(
        GestoresConnectionSettingsDto settings,
        CancellationToken cancellationToken)
    {
        var branches = new List<BranchMonitorDto>();
        await using var connection = new NpgsqlConnection(BuildConnectionString(settings, settings.Database));
        await connection.OpenAsync(cancellationToken);
        // For the names, fantasia '  ' with razao_social 'Loja Centro' gives 'Loja Centro' for
        // nome and fantasia; both blank for cod_filial 7 give 'Filial 7'. The cnpj keeps digits
        // only, so '12.345/67-8' becomes '12345678'. perfil falls back to 'A' and tipo_atividade
        // to '1'.
        await using var command = new NpgsqlCommand("""
select
    cod_filial,
    coalesce(nullif(trim(fantasia), ''), nullif(trim(razao_social), ''), 'Filial ' || cod_filial::text) as nome,
    coalesce(nullif(trim(razao_social), ''), nullif(trim(fantasia), ''), 'Filial ' || cod_filial::text) as razao_social,
    coalesce(nullif(trim(fantasia), ''), nullif(trim(razao_social), ''), 'Filial ' || cod_filial::text) as fantasia,
    regexp_replace(coalesce(cnpj, ''), '[^0-9]', '', 'g') as cnpj,
    coalesce(cidade, '') as cidade,
    coalesce(uf, '') as uf,
    nullif(to_jsonb(f)->>'m2', '') as m2,
    coalesce(
        nullif(to_jsonb(f)->>'cod_municipio', ''),
        nullif(to_jsonb(f)->>'codigo_municipio', ''),
        nullif(to_jsonb(f)->>'cod_ibge', ''),
        nullif(to_jsonb(f)->>'ibge', '')
    ) as cod_municipio,
    coalesce(
        nullif(to_jsonb(f)->>'regime_tributario', ''),
        nullif(to_jsonb(f)->>'cod_regime_tributario', ''),
        nullif(to_jsonb(f)->>'regime', '')
    ) as regime_tributario,
    nullif(to_jsonb(f)->>'crt', '') as crt,
    coalesce(
        nullif(to_jsonb(f)->>'perfil_sped_fiscal', ''),
        nullif(to_jsonb(f)->>'perfil', ''),
        'A'
    ) as perfil,
    coalesce(
        nullif(to_jsonb(f)->>'tipo_atividade', ''),
        '1'
    ) as tipo_atividade,
    coalesce(
        nullif(to_jsonb(f)->>'insc_estadual', ''),
        nullif(to_jsonb(f)->>'ie', ''),
        nullif(to_jsonb(f)->>'inscricao_estadual', '')
    ) as inscricao_estadual,
    coalesce(
        nullif(to_jsonb(f)->>'logradouro', ''),
        nullif(to_jsonb(f)->>'endereco', '')
    ) as logradouro,
    coalesce(
        nullif(to_jsonb(f)->>'numero', ''),
        nullif(to_jsonb(f)->>'num_endereco', '')
    ) as numero,
    coalesce(nullif(to_jsonb(f)->>'bairro', ''), '') as bairro
from cad_filiais f
where data_ex is null
  and coalesce(upper(nullif(trim(to_jsonb(f)->>'sit'), '')), 'A') = 'A'
order by cod_filial;
""", connection);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);

        while (await reader.ReadAsync(cancellationToken))
        {
            // cod_filial is read as a 32-bit integer and turned into the string branch id.
            var branchId = reader.GetInt32(0).ToString();

            // Ordinals 1 to 6 come from coalesce expressions with non-null fallbacks, so they
            // never return DBNull to GetString. The other ordinals go through the null-tolerant
            // helpers. FiscalRegimeMapper.Resolve receives ordinal 10 (crt) first and ordinal 9
            // (regime_tributario) as its candidate list.
            branches.Add(new BranchMonitorDto(
                branchId,
                reader.GetString(1),
                reader.GetString(2),
                reader.GetString(3),
                reader.GetString(4),
                reader.GetString(5),
                reader.GetString(6),
                GetDecimal(reader, 7),
                GetString(reader, 8),
                FiscalRegimeMapper.Resolve(GetString(reader, 10), [GetString(reader, 9)]),
                GetString(reader, 11),
                GetString(reader, 12),
                GetString(reader, 13),
                GetString(reader, 14),
                GetString(reader, 15),
                GetString(reader, 16),
                string.Empty,
                true,
                DateTimeOffset.UtcNow,
                "healthy",
                0,
                0));
        }

        return branches;
    }

    /// <summary>
    /// Converts any column type to text. DBNull, empty and whitespace-only values become null, and
    /// the rest are trimmed, so '  35  ' becomes '35'.
    /// </summary>
    private static string? GetString(NpgsqlDataReader reader, int ordinal)
    {
        var value = reader.IsDBNull(ordinal) ? null : reader.GetValue(ordinal).ToString();
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Accepts a decimal comma by turning it into a dot before invariant parsing, so '125,5' gives
    /// 125.5. A value with both separators, such as '1.234,5', becomes '1.234.5' and fails to
    /// parse; it yields null, as do null and non-numeric text.
    /// </summary>
    private static decimal? GetDecimal(NpgsqlDataReader reader, int ordinal)
    {
        var raw = GetString(reader, ordinal)?.Replace(',', '.');
        return decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;
    }

    /// <summary>60 s per command unless a command sets its own timeout.</summary>
    private static string BuildConnectionString(GestoresConnectionSettingsDto settings, string database) =>
        DatabaseConnectionStrings.Support(settings, database, 60);

    /// <summary>
    /// Identifies the support store by host, port, a fixed database part and user. The password and
    /// the Gestores database name are not part of it, so changing only those still matches the
    /// cached key.
    /// </summary>
    private static string BuildSupportConnectionKey(GestoresConnectionSettingsDto settings)
    {
        return string.Join(
            "|",
            settings.Host.Trim().ToLowerInvariant(),
            settings.Port.ToString(CultureInfo.InvariantCulture),
            "monitorfiscal",
            settings.User.Trim().ToLowerInvariant());
    }

    /// <summary>
    /// Classifies failures for the retry helper and the catch filters. Timeouts, I/O errors and
    /// socket errors count, and so does every NpgsqlException, including server errors raised as
    /// PostgresException, which derives from it. Any other exception counts only when one found by
    /// recursing down its InnerException chain does.
    /// </summary>
    private static bool IsTransientDatabaseException(Exception exception)
    {
        return exception switch
        {
            TimeoutException => true,
            IOException => true,
            System.Net.Sockets.SocketException => true,
            NpgsqlException npgsqlException when npgsqlException.InnerException is TimeoutException
                or IOException
                or System.Net.Sockets.SocketException => true,
            NpgsqlException => true,
            _ => exception.InnerException is not null && IsTransientDatabaseException(exception.InnerException)
        };
    }

    /// <summary>
    /// Wraps the name in double quotes and doubles any embedded quote, so a"b becomes "a""b" and
    /// PostgreSQL keeps the name's case instead of folding it to lower case.
    /// </summary>
    private static string QuoteIdentifier(string identifier)
    {
        return "\"" + identifier.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }

    /// <summary>
    /// Builds every error status: IsConfigured is false, the branch list is empty and the check
    /// time is the current UTC time.
    /// </summary>
    private GestoresBootstrapStatusDto Failure(bool gestoresConnected, bool supportDatabaseReady, string message)
    {
        return new GestoresBootstrapStatusDto(
            IsConfigured: false,
            GestoresConnected: gestoresConnected,
            SupportDatabaseReady: supportDatabaseReady,
            SupportDatabaseName,
            message,
            DateTimeOffset.UtcNow,
            Array.Empty<BranchMonitorDto>());
    }
}
