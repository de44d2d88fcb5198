/*
 * Reads PostgreSQL through Dapper to find which branch holds a branch's shared registration data,
 * and whether that branch has the required entries in seg_tabela. ValidateSequencesAsync calls
 * ResolveCadastroBranchAsync first and checks the tables against the resolved cadastro branch.
 * Each method opens its own connection from the settings.
 */
using System.Data;
using Core.Application.Abstractions;
using Core.Domain.Gestores;
using Core.Domain.Settings;
using Dapper;
using Npgsql;

namespace Core.Infrastructure.Gestores;

// Consulta somente cad_filiais_compartilhar_dados e seg_tabela, sem escrever.
public sealed class GestoresSequenceService : IGestoresSequenceService
{
    public async Task<GestoresBranchResolution> ResolveCadastroBranchAsync(
        GestoresSettings settings,
        int operationalBranch,
        CancellationToken cancellationToken)
    {
        // Zero means no branch was chosen, so the configured branch is used.
        var branch = operationalBranch == 0 ? settings.Branch : operationalBranch;

        await using var connection = new NpgsqlConnection(settings.ToConnectionString());
        await connection.OpenAsync(cancellationToken);

        // A branch listed as sharing data takes the cod_filial it shares with; with no row, the
        // branch is its own cadastro branch. For example, settings.Branch 3 with operational 0 and
        // a row with filial_comp 3 and cod_filial 1 gives (3, 1, true).
        var cadastroBranch = await connection.ExecuteScalarAsync<int?>(new CommandDefinition(
                """
                select cd.cod_filial
                from cad_filiais_compartilhar_dados cd
                where cd.filial_comp = @Branch
                limit 1
                """,
                new { Branch = branch },
                cancellationToken: cancellationToken))
            ?? branch;

        return new GestoresBranchResolution(branch, cadastroBranch, cadastroBranch != branch);
    }

    public async Task<GestoresSequenceStatus> ValidateSequencesAsync(
        GestoresSettings settings,
        int operationalBranch,
        IReadOnlyList<string> tables,
        CancellationToken cancellationToken)
    {
        var resolution = await ResolveCadastroBranchAsync(settings, operationalBranch, cancellationToken);
        await using var connection = new NpgsqlConnection(settings.ToConnectionString());
        await connection.OpenAsync(cancellationToken);

        // Blank names are dropped and the rest are trimmed and deduplicated ignoring case, keeping
        // the first spelling, so [" Produtos ", "produtos", ""] becomes ["Produtos"].
        var required = tables
            .Where(table => !string.IsNullOrWhiteSpace(table))
            .Select(table => table.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var rows = await connection.QueryAsync<string>(new CommandDefinition(
            """
            select tabela
            from seg_tabela
            where cod_filial = @CadastroBranch
              and lower(tabela) = any(select lower(t) from unnest(@Tables) as t)
            """,
            new { CadastroBranch = resolution.CadastroBranch, Tables = required },
            cancellationToken: cancellationToken));

        // Matching ignores case on both sides, so a seg_tabela row PRODUTOS satisfies Produtos. An
        // empty list finds nothing missing and reports every table present.
        var existing = rows.ToHashSet(StringComparer.OrdinalIgnoreCase);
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
