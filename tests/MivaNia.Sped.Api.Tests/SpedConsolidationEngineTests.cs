/*
 * Unit tests for SpedConsolidationEngine. Helpers build a three-block catalog (0, C, 9) and source
 * data with one participant and two C100 notes, each note with one C170 item. BuildSnapshot turns
 * these into blocks of records, and Build's parameters vary the participant CNPJ and the second
 * note's access key to provoke critiques. Other tests pass the snapshot to ApplyOverrides or
 * MergeCatalogStructure, then read field values by record code and field name.
 */
using MivaNia.Sped.Api.Models;
using MivaNia.Sped.Api.Services;

namespace MivaNia.Sped.Api.Tests;

public class SpedConsolidationEngineTests
{
    /// <summary>
    /// Note 1 always uses this key, and note 2 uses it by default.
    /// </summary>
    private const string ValidKey = "35261111222333000181550010000001231000000122";

    /// <summary>
    /// Catalog record with no fields whose code fills its first three arguments; required defaults
    /// to true.
    /// </summary>
    private static SpedRecordDto R(string code, bool required = true) =>
        new(code, code, code, required, Array.Empty<SpedRecordFieldDto>(), null, null, false);

    /// <summary>
    /// Block under "icms-ipi" that starts with no critiques.
    /// </summary>
    private static SpedBlockDto B(string code, params SpedRecordDto[] records) =>
        new("icms-ipi", code, "Bloco " + code, true, records, Array.Empty<SpedCritiqueDto>());

    /// <summary>
    /// Keys compare case-insensitively.
    /// </summary>
    private static Dictionary<string, string> Row(params (string Key, string Value)[] values) =>
        values.ToDictionary(v => v.Key, v => v.Value, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Blocks 0 and C each have one optional record (0150, C170). Block 9 holds the closing
    /// records.
    /// </summary>
    private static readonly SpedBlockDto[] Catalog =
    [
        B("0", R("0000"), R("0001"), R("0150", false), R("0990")),
        B("C", R("C001"), R("C100"), R("C170", false), R("C990")),
        B("9", R("9001"), R("9900"), R("9990"), R("9999"))
    ];

    /// <summary>
    /// document_key ties a C100 to its C170 items. A null key becomes an empty chv_nfe.
    /// </summary>
    private static Dictionary<string, string> C100(string doc, string? key) => Row(("document_key", doc), ("ind_oper", "1"), ("ind_emit", "0"),
        ("cod_part", "F1"), ("cod_mod", "55"), ("cod_sit", "00"), ("ser", "1"), ("num_doc", doc), ("chv_nfe", key ?? ""), ("dt_doc", "20261105"),
        ("vl_doc", "10"), ("ind_pgto", "0"), ("vl_merc", "10"), ("ind_frt", "9"));

    private static Dictionary<string, string> C170(string doc) => Row(("document_key", doc), ("item_code", "P1"), ("num_item", "1"), ("cod_item", "P1"),
        ("qtd", "1"), ("unid", "UN"), ("vl_item", "10"), ("ind_mov", "0"), ("cst_icms", "000"), ("cfop", "5102"));

    /// <summary>
    /// The header is fixed and note 1 always keeps ValidKey, so only the participant CNPJ and note
    /// 2's key change between tests.
    /// </summary>
    private static IReadOnlyList<SpedBlockDto> Build(string participantCnpj = "12345678000195", string? key = ValidKey)
    {
        var header = Row(("cod_ver", "019"), ("cod_fin", "0"), ("dt_ini", "20261101"), ("dt_fin", "20261130"), ("nome", "Loja"),
            ("cnpj", "11222333000181"), ("uf", "SP"), ("ie", "123"), ("cod_mun", "3550308"), ("ind_perfil", "A"), ("ind_ativ", "1"));
        var rows = new Dictionary<string, IReadOnlyList<IReadOnlyDictionary<string, string>>>(StringComparer.OrdinalIgnoreCase)
        {
            ["0150"] = [Row(("cod_part", "F1"), ("nome", "Fornecedor"), ("cod_pais", "1058"), ("cnpj", participantCnpj))],
            ["C100"] = [C100("1", ValidKey), C100("2", key)],
            ["C170"] = [C170("1"), C170("2")]
        };

        return SpedConsolidationEngine.BuildSnapshot(Catalog, new SpedSourceData(header, rows));
    }

    private static SpedRecordDto[] Records(IReadOnlyList<SpedBlockDto> blocks, string code) =>
        blocks.SelectMany(b => b.Records).Where(r => r.Code == code).ToArray();

    private static string Value(SpedRecordDto record, string field) => record.Fields.Single(f => f.Name == field).Value;

    /// <summary>
    /// Override for the cnpj field of record 0150 in block 0, stamped the given minutes after the
    /// Unix epoch, so the minutes argument orders the overrides.
    /// </summary>
    private static SpedFieldUpdateDto Update(string value, bool active, int minutes) =>
        new(Guid.NewGuid(), "icms-ipi", "0", "0150", "cnpj", null, null, "12345678000195", value, active, "t", DateTimeOffset.UnixEpoch.AddMinutes(minutes));

    [Fact]
    public void BuildSnapshot_generates_records_from_rows_grouped_by_document_without_critiques()
    {
        var blocks = Build();

        Assert.All(blocks, b => Assert.Empty(b.Critiques));
        // Each C100 is followed by its own C170, in document order, between C001 and C990.
        Assert.Equal(["C001", "C100", "C170", "C100", "C170", "C990"], blocks[1].Records.Select(r => r.Code));
        Assert.Equal(["1", "1", "2", "2"], blocks[1].Records.Skip(1).Take(4).Select(r => r.DocumentKey));
        // Header dates come in as yyyyMMdd and leave as ddMMyyyy: 20261101 becomes 01112026.
        Assert.Equal("01112026", Value(Records(blocks, "0000")[0], "dt_ini"));
    }

    [Fact]
    public void ApplyOverrides_sets_the_value_and_revalidates()
    {
        // A CNPJ with a wrong check digit first produces the 0150 format critique.
        var blocks = Build(participantCnpj: "12345678000190");
        Assert.Contains(blocks[0].Critiques, c => c.Id == "icms-ipi-0-0150-cnpj-invalid-format");

        // Validation runs again after the override, which clears that critique.
        var result = SpedConsolidationEngine.ApplyOverrides(blocks, [Update("12345678000195", true, 1)]);
        var field = Records(result, "0150")[0].Fields.Single(f => f.Name == "cnpj");

        Assert.Equal(("12345678000195", "12345678000195", true), (field.Value, field.OriginalValue, field.IsOverridden));
        Assert.Empty(result[0].Critiques);
    }

    [Fact]
    public void ApplyOverrides_drops_the_missing_tax_id_critique_once_the_participant_has_a_cnpj()
    {
        var blocks = Build(participantCnpj: "");
        // An empty CNPJ gives exactly one critique, whose id ends in -missing-tax-id.
        Assert.EndsWith("-missing-tax-id", Assert.Single(blocks[0].Critiques).Id);

        Assert.Empty(SpedConsolidationEngine.ApplyOverrides(blocks, [Update("12345678000195", true, 1)])[0].Critiques);
    }

    [Fact]
    public void MergeCatalogStructure_adds_missing_blocks_and_records_as_not_generated()
    {
        // Inserts 0190 before 0990 in block 0 and appends a block E that the snapshot lacks.
        var catalog = Catalog.Select(b => b.Code == "0" ? b with { Records = [.. b.Records.Take(3), R("0190", false), b.Records[3]] } : b).Append(B("E", R("E001"))).ToArray();

        var merged = SpedConsolidationEngine.MergeCatalogStructure(Build(), catalog);

        // The snapshot's blocks keep their order and the new block follows them. Records follow
        // catalog order, and the added ones are flagged as not generated.
        Assert.Equal(["0", "C", "9", "E"], merged.Select(b => b.Code));
        Assert.Equal(["0000", "0001", "0150", "0190", "0990"], merged[0].Records.Select(r => r.Code));
        Assert.False(merged[0].Records.Single(r => r.Code == "0190").IsGenerated);
        Assert.False(merged[3].Records.Single().IsGenerated);
    }

    [Fact]
    public void C100_model_55_without_access_key_is_dropped_with_its_items_and_a_warning()
    {
        // Note 2 has no key.
        var blockC = Build(key: null)[1];

        Assert.Equal(["C001", "C100", "C170", "C990"], blockC.Records.Select(r => r.Code));
        // Of the records that carry a document key, only note 1's remain.
        Assert.All(blockC.Records.Where(r => r.DocumentKey is not null), r => Assert.Equal("1", r.DocumentKey));
        var critique = Assert.Single(blockC.Critiques);
        Assert.Equal(("aviso", "Nota fiscal 2 nao tem chave e nao sera incluida neste SPED."), (critique.Severity, critique.Message));
    }

    [Theory]
    [InlineData("12345678000190", "possui digitos verificadores invalidos.")]
    [InlineData("1234567800019", "deve conter 14 digitos.")]
    public void Bad_participant_cnpj_gives_a_format_critique(string cnpj, string reason)
    {
        // Each case gives one error critique on block 0: first a failed check digit, then thirteen
        // digits instead of fourteen.
        var critique = Assert.Single(Build(participantCnpj: cnpj)[0].Critiques);

        Assert.Equal("error", critique.Severity);
        Assert.EndsWith("o CNPJ " + reason, critique.Message);
    }

    [Fact]
    public void Bad_access_key_check_digit_gives_a_format_critique()
    {
        // Changes only the last character, from 2 to 9, so note 2's key fails its check digit. The
        // id names block, record, field and note 2.
        var critique = Assert.Single(Build(key: ValidKey[..43] + "9")[1].Critiques);

        Assert.Equal("icms-ipi-C-C100-chv_nfe-2-invalid-format", critique.Id);
    }

    [Fact]
    public void Closing_records_and_9900_count_the_generated_lines()
    {
        var blocks = Build();

        // Block 0 has 0000, 0001, 0150 and 0990, which makes 4 lines. Block C has C001, two C100,
        // two C170 and C990, which makes 6.
        Assert.Equal("4", Value(Records(blocks, "0990")[0], "qtd_lin"));
        Assert.Equal("6", Value(Records(blocks, "C990")[0], "qtd_lin"));
        Assert.Equal("0", Value(Records(blocks, "C001")[0], "ind_mov"));
        // There is one 9900 per distinct record code, and the three blocks hold 12 codes, 9900
        // included.
        var totals = Records(blocks, "9900").ToDictionary(r => Value(r, "reg_blc"), r => Value(r, "qtd_reg_blc"));
        Assert.Equal(("2", "2", "12", "1"), (totals["C100"], totals["C170"], totals["9900"], totals["9999"]));
        // Block 9 has 9001, twelve 9900, 9990 and 9999, which makes 15 lines. 9999 totals 4 + 6 +
        // 15 = 25.
        Assert.Equal("15", Value(Records(blocks, "9990")[0], "qtd_lin"));
        Assert.Equal("25", Value(Records(blocks, "9999")[0], "qtd_lin"));
    }

    [Fact]
    public void Newest_active_override_wins()
    {
        // Minute 3 is newest but inactive, so it is ignored. Among the active overrides, minute 2
        // beats minute 1.
        var overrides = new[] { Update("11222333000181", true, 1), Update("12345678000195", true, 2), Update("99999999999999", false, 3) };

        var record = Records(SpedConsolidationEngine.ApplyOverrides(Build(), overrides), "0150")[0];

        Assert.Equal("12345678000195", Value(record, "cnpj"));
    }
}
