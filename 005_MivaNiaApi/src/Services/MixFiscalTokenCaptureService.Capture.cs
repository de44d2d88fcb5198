/*
 * Copies the Mix Fiscal token from the Gestores configuration table into branch token aliases,
 * inside the settings update that IMonitorDataService runs. One transaction on the support
 * database holds an advisory lock and a row lock while the shared settings are read, filtered,
 * filled and saved. Tokens are read over a second connection to the Gestores database, and a
 * branch gets a token only when exactly one distinct non-blank value exists for it. The callback
 * returns the settings to keep locally, and the outer method turns the two counters it sets into
 * the result message.
 */
using Npgsql;
using NpgsqlTypes;
using MivaNia.Api.Models;
using System.Text.Json;

namespace MivaNia.Api.Services;

/// <summary>
/// Reads Gestores' own integration token without exposing it to the browser.
/// The source row contains <c>token_mix_fiscal</c>; Monitor stores it as the
/// branch's local alias.
/// </summary>
public sealed class MixFiscalTokenCaptureService(
    IMonitorDataService monitorData,
    IGestoresBootstrapService bootstrap,
    IIntegrationSettingsSecretProtector secrets)
{
    /// <summary>
    /// Web defaults use camelCase property names and read them case-insensitively, so the stored
    /// JSON round-trips with the DTOs.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public async Task<MixFiscalTokenCaptureResult> CaptureAsync(string? branchId, bool overwrite, CancellationToken ct)
    {
        // Both counters are set inside the callback and read after it finishes to build the
        // result.
        int captured = 0;
        int unavailable = 0;
        await monitorData.UpdateSettingsAsync(async local =>
        {
            if (!GestoresConnectionXmlSettings.IsConfigured(local.Gestores))
                throw new InvalidOperationException("Configure a conexão com o Gestores antes de capturar o token.");

            await using NpgsqlConnection supportConnection = new(ConnectionString(local.Gestores, bootstrap.SupportDatabaseName));
            await supportConnection.OpenAsync(ct);
            await using NpgsqlTransaction transaction = await supportConnection.BeginTransactionAsync(ct);

            // Keep the configuration load, filial source reads and save atomic. No
            // other Monitor worker should change the whole settings document while
            // this narrow transaction fills one existing alias.
            await using (NpgsqlCommand lockCommand = new("select pg_advisory_xact_lock(5038, 177)", supportConnection, transaction))
                await lockCommand.ExecuteNonQueryAsync(ct);

            // FOR UPDATE locks row 1 until commit or rollback, so the read and the later upsert
            // see the same document.
            await using NpgsqlCommand settingsCommand = new(
                "select settings_json::text from monitor_integration_settings where id = 1 for update",
                supportConnection,
                transaction);
            string? settingsJson = (await settingsCommand.ExecuteScalarAsync(ct))?.ToString();
            // A blank or missing row falls back to the local settings, while JSON that
            // deserializes to null is treated as a configuration error.
            IntegrationSettingsDto current = !string.IsNullOrWhiteSpace(settingsJson)
                ? secrets.Unprotect(JsonSerializer.Deserialize<IntegrationSettingsDto>(settingsJson, JsonOptions) ?? throw new LocalConfigurationException())
                : local;
            // && binds tighter than ||, so without overwrite a branch qualifies only when both the
            // shared and the local alias are blank; for example, shared blank but local "abc"
            // excludes it.
            BranchIntegrationSettingsDto[] configuredBranches = current.Branches
                .Where(branch => (branchId is null || branch.BranchId == branchId) &&
                    (overwrite || string.IsNullOrWhiteSpace(branch.TokenAlias) &&
                        string.IsNullOrWhiteSpace(local.Branches.FirstOrDefault(b => b.BranchId == branch.BranchId)?.TokenAlias)))
                .ToArray();
            // This check runs against the shared settings, not the local ones, and even when the
            // filter left nothing selected.
            if (branchId is not null && !current.Branches.Any(b => b.BranchId == branchId))
                throw new InvalidOperationException("Filial não configurada. Atualize as filiais antes de capturar o token.");

            // NumberStyles.None accepts digits only, so one id with a sign or spaces aborts the
            // whole capture before anything is saved.
            int[] selectedCodes = configuredBranches
                .Select(branch => int.TryParse(branch.BranchId, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int code)
                    ? code
                    : throw new InvalidOperationException("Código de filial inválido."))
                .ToArray();
            // Nothing is saved here and captured stays 0, so the caller reports that no token was
            // captured.
            if (selectedCodes.Length == 0)
            {
                // No branch is eligible: keep the local settings, only copying
                // aliases already stored in the shared settings document.
                if (local.Branches.Count == 0)
                    return current;
                // Only local aliases that are blank are filled, because overwrite is false.
                return ApplyTokens(local, current.Branches
                    .Where(b => !string.IsNullOrWhiteSpace(b.TokenAlias))
                    .ToDictionary(b => b.BranchId!, b => b.TokenAlias!), overwrite: false);
            }

            // This connection is outside the support transaction and only reads from the Gestores
            // database.
            await using NpgsqlConnection connection = new(ConnectionString(local.Gestores, GestoresConnectionXmlSettings.Resolve(local.Gestores).Database));
            await connection.OpenAsync(ct);
            await using NpgsqlCommand command = new("""
                select cod_filial, trim(token_mix_fiscal)
                from public.tab_configuracao
                where cod_filial = any(@codes)
                  and nullif(trim(token_mix_fiscal), '') is not null
                """, connection);
            command.Parameters.AddWithValue("codes", NpgsqlDbType.Array | NpgsqlDbType.Integer, selectedCodes);

            // Sets collapse repeated identical tokens from several rows of the same branch into
            // one value.
            Dictionary<string, HashSet<string>> tokensByBranchMutable = new(StringComparer.Ordinal);
            await using (NpgsqlDataReader reader = await command.ExecuteReaderAsync(ct))
                while (await reader.ReadAsync(ct))
                {
                    // Invariant formatting gives plain digits, matching the BranchId strings that
                    // were parsed above.
                    string code = reader.GetInt32(0).ToString(System.Globalization.CultureInfo.InvariantCulture);
                    if (!tokensByBranchMutable.TryGetValue(code, out HashSet<string>? tokens))
                        tokensByBranchMutable[code] = tokens = new HashSet<string>(StringComparer.Ordinal);
                    tokens.Add(reader.GetString(1));
                }

            IReadOnlyDictionary<string, string> tokensByBranch = ResolveUniqueTokens(tokensByBranchMutable
                .SelectMany(pair => pair.Value.Select(token => (pair.Key, token))));
            // With three selected branches, where one has a single token, one has two different
            // tokens and one has none, captured is 1 and unavailable is 2.
            captured = configuredBranches.Count(b => tokensByBranch.ContainsKey(b.BranchId!));
            unavailable = configuredBranches.Length - captured;
            // Returning without commit lets the transaction roll back on dispose, releasing both
            // locks with the shared row unchanged.
            if (captured == 0)
                return local;

            // Passing local as the other settings keeps a non-overwrite capture from replacing an
            // alias already set locally.
            IntegrationSettingsDto updated = ApplyTokens(current, tokensByBranch, overwrite, branchId, local);
            await using NpgsqlCommand save = new("""
                insert into monitor_integration_settings(id, settings_json, updated_at)
                values (1, @json, now())
                on conflict(id) do update set settings_json = excluded.settings_json, updated_at = now()
                """, supportConnection, transaction);
            // Secrets are protected before serialization, so the jsonb column never holds them
            // unprotected.
            save.Parameters.AddWithValue("json", NpgsqlDbType.Jsonb, JsonSerializer.Serialize(secrets.Protect(updated), JsonOptions));
            await save.ExecuteNonQueryAsync(ct);
            await transaction.CommitAsync(ct);

            // The returned local copy uses current as the other settings, mirroring the save
            // above; with no local branches the shared list becomes the base.
            return ApplyTokens(local.Branches.Count == 0 ? current : local, tokensByBranch, overwrite, branchId, current);
        }, ct);

        // Success requires every selected branch to get a token, so a partial capture reports
        // Captured true but Success false.
        return new(Success: unavailable == 0, Captured: captured > 0, captured == 0
            ? "Nenhum token foi capturado. Confira se a filial tem um único token preenchido no Gestores. A configuração atual foi preservada."
            : unavailable == 0
                ? "Token Mix capturado e gravado."
                : "Tokens disponíveis capturados. Filiais sem token ou com valores conflitantes foram preservadas.");
    }

    /// <summary>
    /// A filial account can have several stores. Copy its token only when the
    /// Gestores registry contains one non-empty value; conflicting source rows
    /// are ambiguous and must not be arbitrarily selected.
    /// </summary>
    public static IReadOnlyDictionary<string, string> ResolveUniqueTokens(IEnumerable<(string BranchId, string Token)> source)
    {
        // Filtering before grouping deliberately preserves a branch with one
        // nonblank source token next to blank rows.
        var grouped = source
            .Where(row => !string.IsNullOrWhiteSpace(row.Token))
            .GroupBy(row => row.BranchId, StringComparer.Ordinal)
            .Select(group => (group.Key, Tokens: group.Select(row => row.Token.Trim()).Distinct(StringComparer.Ordinal).ToArray()));
        // For branch "7" with rows "abc", " abc" and "", the blank row is dropped and trimming
        // leaves one value, so it is kept; branch "8" with "x" and "y" is omitted.
        return grouped.Where(group => group.Tokens.Length == 1).ToDictionary(group => group.Key, group => group.Tokens[0], StringComparer.Ordinal);
    }

    /// <summary>
    /// Returns a changed copy only when some alias actually differs; otherwise the same instance
    /// comes back unchanged.
    /// </summary>
    public static IntegrationSettingsDto ApplyTokens(IntegrationSettingsDto settings, IReadOnlyDictionary<string, string> tokens, bool overwrite,
        string? branchId = null, IntegrationSettingsDto? other = null)
    {
        bool changed = false;
        BranchIntegrationSettingsDto[] branches = settings.Branches.Select(branch =>
        {
            if (branchId is not null && branch.BranchId != branchId) return branch;
            // Without overwrite, an alias present in either this settings object or the other one
            // blocks the update.
            if (!overwrite && (!string.IsNullOrWhiteSpace(branch.TokenAlias) ||
                !string.IsNullOrWhiteSpace(other?.Branches.FirstOrDefault(b => b.BranchId == branch.BranchId)?.TokenAlias)))
                return branch;
            // Comparing with the trimmed value avoids marking a branch as changed when it already
            // holds that token.
            if (tokens.TryGetValue(branch.BranchId!, out string? value) && !string.IsNullOrWhiteSpace(value) && branch.TokenAlias != value.Trim())
            {
                changed = true;
                return branch with { TokenAlias = value.Trim() };
            }
            return branch;
        }).ToArray();
        return changed ? settings with { Branches = branches } : settings;
    }

    // 10 seconds per command.
    private static string ConnectionString(GestoresConnectionSettingsDto settings, string database) =>
        DatabaseConnectionStrings.Support(settings, database, 10);
}
