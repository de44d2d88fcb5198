/*
 * Works out which branch holds the registration data for an operational branch, then checks which
 * requested table names have a row in seg_tabela for that branch. ValidateSequencesAsync calls
 * ResolveCadastroBranchAsync first and reuses its result. Each method opens and disposes its own
 * Npgsql connection, built from the settings, so validation uses two connections one after the
 * other. The status that comes back carries the branch resolution, the cleaned list of required
 * tables and the ones that are missing.
 */
using System.Data;
using Dapper;
using MivaNia.Api.Catalog.Gestores;
using MivaNia.Api.Catalog.Settings;
using Npgsql;

namespace MivaNia.Api.Catalog;

public sealed class GestoresSequenceService : IGestoresSequenceService
{
    public async Task<GestoresBranchResolution> ResolveCadastroBranchAsync(GestoresSettings settings, int operationalBranch, CancellationToken cancellationToken)
    {
        // An operational branch of zero falls back to the branch in the settings.
        var branch = operationalBranch == 0 ? settings.Branch : operationalBranch;
        await using var connection = new NpgsqlConnection(settings.ToConnectionString());
        await connection.OpenAsync(cancellationToken);

        const string sql = """
select cd.cod_filial
from cad_filiais_compartilhar_dados cd
where cd.filial_comp = @Branch
limit 1
""";
        var cadastroBranch = await connection.ExecuteScalarAsync<int?>(new CommandDefinition(sql, new { Branch = branch }, cancellationToken: cancellationToken));
        // A branch with no sharing row counts as its own registration branch. For example, branch
        // 3 mapped to 1 gives (3, 1, true), while an unmapped branch 3 gives (3, 3, false).
        var resolved = cadastroBranch ?? branch;
        return new GestoresBranchResolution(branch, resolved, resolved != branch);
    }

    public async Task<GestoresSequenceStatus> ValidateSequencesAsync(GestoresSettings settings, int operationalBranch, IReadOnlyList<string> tables, CancellationToken cancellationToken)
    {
        var resolution = await ResolveCadastroBranchAsync(settings, operationalBranch, cancellationToken);
        await using var connection = new NpgsqlConnection(settings.ToConnectionString());
        await connection.OpenAsync(cancellationToken);

        // Names are trimmed, blanks are dropped and duplicates are removed ignoring case, so "
        // Foo" and "foo" are checked once. An empty result has no missing tables and reports
        // valid.
        var required = tables
            .Where(table => !string.IsNullOrWhiteSpace(table))
            .Select(table => table.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        const string sql = """
select tabela
from seg_tabela
where cod_filial = @CadastroBranch
  and lower(tabela) = any(select lower(t) from unnest(@Tables) as t)
""";
        var existing = (await connection.QueryAsync<string>(new CommandDefinition(sql, new
        {
            CadastroBranch = resolution.CadastroBranch,
            Tables = required
        }, cancellationToken: cancellationToken)))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Matching ignores case both in SQL, through lower(), and in the hash set. A name whose
        // stored spelling differs only in case is therefore not reported missing.
        var missing = required.Where(table => !existing.Contains(table)).ToArray();

        return new GestoresSequenceStatus(
            resolution.OperationalBranch,
            resolution.CadastroBranch,
            resolution.SharedCadastro,
            missing.Length == 0,
            required,
            missing);
    }
}
