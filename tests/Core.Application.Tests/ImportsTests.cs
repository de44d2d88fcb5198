/*
 * Integration tests for import batches kept by a file-backed store in a temp folder and committed
 * into a Gestores PostgreSQL database whose location comes from GESTORES_* variables. xUnit
 * creates a new instance per test, so each test gets a fresh folder and a fresh random barcode,
 * and Dispose deletes the folder. ImportBatchService creates, lists and changes batches for a
 * given user. ImportBatchCommitService reads the same store, plans and writes the products, and
 * ProductFiscalReviewService builds lookups from a batch's rows. The tests check tenant isolation,
 * status changes, a repeat commit that updates instead of duplicating, and fiscal review lookups.
 */
using System.Text;
using Core.Application.Abstractions;
using Core.Application.Csv;
using Core.Application.Imports;
using Core.Application.One;
using Core.Application.Products;
using Core.Domain.Imports;
using Core.Domain.Products;
using Core.Domain.Settings;
using Core.Infrastructure.Gestores;
using Core.Infrastructure.Imports;
using Npgsql;

namespace Core.Application.Tests;

/// <summary>Import batches in a FileImportBatchStore, committed into the Gestores stand-in database (stubs/gestores/up.sh).</summary>
public sealed class ImportsTests : IDisposable
{
    /// <summary>
    /// Falls back to the same defaults as the API fixture when a variable is unset or empty.
    /// </summary>
    private static readonly GestoresSettings Gestores = new()
    {
        Host = Env("GESTORES_HOST", "127.0.0.1"),
        Port = int.Parse(Env("GESTORES_PORT", "5432")),
        Database = Env("GESTORES_DB", "gestores"),
        Username = Env("GESTORES_USER", "garrobex"),
        Password = Env("GESTORES_PASSWORD", "garrobex")
    };

    /// <summary>
    /// Staff user in group 10 with a Gestores user id and login. The commit test expects that login
    /// as the audit user on the product row and on the batch.
    /// </summary>
    private static readonly CoreWriteUser Owner = new()
    {
        OneUserId = "u-owner", Email = "owner@example.test", IsStaff = true, BusinessGroupId = 10, GestoresUserId = 7, GestoresLogin = "ANA"
    };

    /// <summary>
    /// Staff in another group (20); used to check that batches of group 10 stay hidden from it.
    /// </summary>
    private static readonly CoreWriteUser OtherTenant = new() { OneUserId = "u-other", IsStaff = true, BusinessGroupId = 20 };

    /// <summary>
    /// CreateTempSubdirectory makes a new uniquely named folder each time.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("core-imports-").FullName;
    private readonly FileImportBatchStore _store;
    private readonly ImportBatchService _batches;
    /// <summary>
    /// A new 13-digit barcode per test, so repeated runs against the same database start with no
    /// product carrying it.
    /// </summary>
    private readonly string _barcode = "789" + Random.Shared.NextInt64(1_000_000_000, 9_999_999_999);

    public ImportsTests()
    {
        _store = new FileImportBatchStore(Path.Combine(_dir, "import-batches.json"));
        _batches = new ImportBatchService(_store, new CsvImportService());
    }

    public void Dispose() => Directory.Delete(_dir, true);

    private static string Env(string name, string fallback) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } value ? value : fallback;

    /// <summary>
    /// A batch with one valid row (row 2, priced 9,90) and one invalid row (3-digit barcode, empty
    /// description, price "x"), created by a staff actor of group 10 for group 10.
    /// </summary>
    private Task<ImportBatchRecord> CreateBatchAsync(string kind = "products")
        => _batches.CreateCsvPreviewAsync(
            new MemoryStream(Encoding.UTF8.GetBytes($"ean;descricao;preco_venda\n{_barcode};PRODUTO IMPORTADO CSV;9,90\n123;;x\n")),
            kind,
            "produtos.csv",
            new ImportBatchActor { AccessMode = "staff", OneUserId = Owner.OneUserId, BusinessGroupId = 10, TargetBusinessGroupId = 10 },
            CancellationToken.None);

    [Fact]
    public async Task BatchIsSeenOnlyWithinItsTenantAndChangesStatus()
    {
        var batch = await CreateBatchAsync();
        Assert.Equal(("products", "preview_ready", 1, 1), (batch.Kind, batch.Status, batch.ValidRows, batch.ErrorRows));

        Assert.Single(await _batches.ListAsync(Owner, CancellationToken.None));
        Assert.Empty(await _batches.ListAsync(OtherTenant, CancellationToken.None));
        // For the other tenant, GetAsync returns null, but CancelAsync throws
        // UnauthorizedAccessException.
        Assert.Null(await _batches.GetAsync(batch.BatchId, OtherTenant, CancellationToken.None));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => _batches.CancelAsync(batch.BatchId, OtherTenant, CancellationToken.None));
        // An id that does not exist fails with InvalidOperationException rather than returning
        // null.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _batches.EnsureCanAccessAsync("missing", Owner, CancellationToken.None));
        // A kind other than "products" is refused when the batch is created.
        await Assert.ThrowsAsync<InvalidOperationException>(() => CreateBatchAsync("services"));

        Assert.Equal("waiting_confirmation", (await _batches.MarkWaitingConfirmationAsync(batch.BatchId, Owner, CancellationToken.None)).Status);
        Assert.Equal("cancelled", (await _batches.CancelAsync(batch.BatchId, Owner, CancellationToken.None)).Status);
        // Committing a cancelled batch fails through Success false, not through an exception.
        var refused = await Commits().CommitAsync(batch.BatchId, 1, Owner, CancellationToken.None);
        Assert.False(refused.Success);
    }

    [Fact]
    public async Task CommitWritesTheProductOnceIntoTheCadastroBranch()
    {
        var batch = await CreateBatchAsync();
        await _batches.MarkWaitingConfirmationAsync(batch.BatchId, Owner, CancellationToken.None);
        var commits = Commits();

        var plan = await commits.BuildPlanAsync(batch.BatchId, 2, Owner, CancellationToken.None);
        // Operational branch 2 still writes into cadastro branch 1. The plan creates the valid row
        // and skips the invalid one.
        Assert.Equal((2, 1, true), (plan.OperationalBranch, plan.CadastroBranch, plan.SequencesReady));
        Assert.Equal(["create", "skip"], plan.Items.Select(item => item.Action));

        var first = await commits.CommitAsync(batch.BatchId, 2, Owner, CancellationToken.None);
        // Committing the same batch again updates the product the first commit created instead of
        // inserting a second one.
        var second = await commits.CommitAsync(batch.BatchId, 2, Owner, CancellationToken.None);
        Assert.Equal((true, 1, 0, 1), (first.Success, first.Created, first.Updated, first.Skipped));
        Assert.Equal((true, 0, 1), (second.Success, second.Created, second.Updated));

        await using var connection = new NpgsqlConnection(Gestores.ToConnectionString());
        await connection.OpenAsync();
        // With exactly one matching row, each min() returns that row's value.
        await using var command = new NpgsqlCommand("select count(*), min(id_produto), min(cod_filial), min(use_al), min(preco_venda) from est_produto where cod_barra = @b", connection);
        command.Parameters.AddWithValue("b", _barcode);
        await using var reader = await command.ExecuteReaderAsync();
        await reader.ReadAsync();
        // The column is read as an int and cast to long? so it can equal the nullable ProductId
        // the commit reported.
        Assert.Equal((1L, first.Items[0].ProductId, 1, "ANA", 9.90m),
            (reader.GetInt64(0), (long?)reader.GetInt32(1), reader.GetInt32(2), reader.GetString(3), reader.GetDecimal(4)));

        var stored = await _store.GetAsync(batch.BatchId, CancellationToken.None);
        // The stored batch keeps the committing user's Gestores login and the cadastro branch
        // used.
        Assert.Equal(("committed", "ANA", 1), (stored!.Status, stored.LastCommitAuditUser, stored.LastCommitCadastroBranch));
    }

    [Fact]
    public async Task FiscalReviewListsRowsWithoutNcmAndBuildsTheirLookup()
    {
        var batch = await CreateBatchAsync();
        var review = new ProductFiscalReviewService(_store);

        var queue = await review.ListPendingAsync(batch.BatchId, CancellationToken.None);
        // Row 2 is pending because the CSV has no NCM column at all.
        var lookup = await review.BuildLookupAsync(batch.BatchId, new ProductFiscalReviewLookupRequest { RowNumber = 2, UfSaida = "SP" }, CancellationToken.None);

        Assert.Equal(2, queue.Items.Single().RowNumber);
        // The lookup request is built from the row's barcode and the requested UF.
        Assert.Equal(new ProductLookupRequest(_barcode, "SP"), lookup.LookupRequest);
        // Row 9 is not in the batch, so building its lookup throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => review.BuildLookupAsync(batch.BatchId, new ProductFiscalReviewLookupRequest { RowNumber = 9 }, CancellationToken.None));
    }

    /// <summary>
    /// A new commit service each call, over the shared store, with settings that hold only the
    /// Gestores connection.
    /// </summary>
    private ImportBatchCommitService Commits()
        => new(_store, new FixedSettings(new CoreSettings { Gestores = Gestores }), new GestoresSequenceService(), new GestoresImportRepository());

    /// <summary>
    /// Returns the same settings object from both getters; SaveAsync echoes its input without
    /// storing it.
    /// </summary>
    private sealed class FixedSettings(CoreSettings settings) : ICoreSettingsStore
    {
        public Task<CoreSettings> GetCoreAsync(CancellationToken cancellationToken) => Task.FromResult(settings);

        public Task<CoreSettings> GetAsync(CancellationToken cancellationToken) => Task.FromResult(settings);

        public Task<CoreSettings> SaveAsync(CoreSettings value, CancellationToken cancellationToken) => Task.FromResult(value);
    }
}
