// Example: builds a SPED snapshot from a small catalog and a few source rows, applies one field override,
// merges a later catalog structure and prints each block with its record counts and critiques.
using MivaNia.Sped.Api.Models;
using MivaNia.Sped.Api.Services;

// Every block that B builds belongs to this module code.
const string Module = "icms-ipi";

// R builds a catalog-only record: it has no fields, no document key and no item code, and
// IsGenerated is false. The name is used as both Name and Description, and the record is required
// unless the caller passes false.
static SpedRecordDto R(string code, string name, bool required = true) =>
    new(code, name, name, required, Array.Empty<SpedRecordFieldDto>(), null, null, false);

// B wraps records in a required block of Module with an empty critique list.
static SpedBlockDto B(string code, string name, params SpedRecordDto[] records) =>
    new(Module, code, name, true, records, Array.Empty<SpedCritiqueDto>());

// Keys compare case-insensitively, so "CNPJ" and "cnpj" find the same value. A key given twice
// makes ToDictionary throw.
static IReadOnlyDictionary<string, string> Row(params (string Key, string Value)[] values) =>
    values.ToDictionary(v => v.Key, v => v.Value, StringComparer.OrdinalIgnoreCase);

// The catalog gives structure only: three blocks, in which 0150 and C170 are the only optional
// records.
var catalog = new[]
{
    B("0", "Abertura e cadastros", R("0000", "Abertura"), R("0001", "Abertura do bloco 0"), R("0150", "Participantes", false), R("0990", "Encerramento do bloco 0")),
    B("C", "Documentos fiscais", R("C001", "Abertura do bloco C"), R("C100", "Documento"), R("C170", "Itens", false), R("C990", "Encerramento do bloco C")),
    B("9", "Controle e encerramento", R("9001", "Abertura do bloco 9"), R("9900", "Registros do arquivo"), R("9990", "Encerramento do bloco 9"), R("9999", "Encerramento do arquivo"))
};

var header = Row(("cod_ver", "019"), ("cod_fin", "0"), ("dt_ini", "20261101"), ("dt_fin", "20261130"), ("nome", "Loja Exemplo Ltda"),
    ("cnpj", "11.222.333/0001-81"), ("uf", "SP"), ("ie", "123456789"), ("cod_mun", "3550308"), ("ind_perfil", "A"), ("ind_ativ", "1"));

// The dictionary of record codes ignores case. The C100 and C170 rows share the document_key
// values NF-123 and NF-124, so each item row carries the key of its document row. NF-124 has no
// chv_nfe.
var rows = new Dictionary<string, IReadOnlyList<IReadOnlyDictionary<string, string>>>(StringComparer.OrdinalIgnoreCase)
{
    ["0150"] = new[] { Row(("cod_part", "F001"), ("nome", "Fornecedor Um"), ("cod_pais", "1058"), ("cnpj", "12345678000190"), ("uf", "SP"), ("cod_mun", "3550308")) },
    ["C100"] = new[]
    {
        Row(("document_key", "NF-123"), ("ind_oper", "0"), ("ind_emit", "1"), ("cod_part", "F001"), ("cod_mod", "55"), ("cod_sit", "00"), ("ser", "1"),
            ("num_doc", "123"), ("chv_nfe", "35261111222333000181550010000001231000000122"), ("dt_doc", "20261105"), ("dt_e_s", "20261106"),
            ("vl_doc", "150,00"), ("ind_pgto", "0"), ("vl_merc", "150,00"), ("ind_frt", "9")),
        Row(("document_key", "NF-124"), ("ind_oper", "0"), ("ind_emit", "1"), ("cod_part", "F001"), ("cod_mod", "55"), ("cod_sit", "00"), ("ser", "1"),
            ("num_doc", "124"), ("dt_doc", "20261107"), ("dt_e_s", "20261107"), ("vl_doc", "80,00"), ("ind_pgto", "0"), ("vl_merc", "80,00"), ("ind_frt", "9"))
    },
    ["C170"] = new[]
    {
        Row(("document_key", "NF-123"), ("item_code", "P1"), ("num_item", "1"), ("cod_item", "P1"), ("qtd", "10"), ("unid", "UN"), ("vl_item", "150,00"),
            ("ind_mov", "0"), ("cst_icms", "000"), ("cfop", "1102")),
        Row(("document_key", "NF-124"), ("item_code", "P2"), ("num_item", "1"), ("cod_item", "P2"), ("qtd", "4"), ("unid", "UN"), ("vl_item", "80,00"),
            ("ind_mov", "0"), ("cst_icms", "000"), ("cfop", "1102"))
    }
};

var snapshot = SpedConsolidationEngine.BuildSnapshot(catalog, new SpedSourceData(header, rows));
Print("Snapshot", snapshot);

// 12345678000190 is the cnpj that the 0150 row was given, and the printed title names the new
// value 12345678000195.
var fix = new SpedFieldUpdateDto(Guid.NewGuid(), Module, "0", "0150", "cnpj", null, null, "12345678000190", "12345678000195", true, "exemplo", DateTimeOffset.UtcNow);
// The override result is kept apart from snapshot, and only corrected is passed on to the merge
// below.
var corrected = SpedConsolidationEngine.ApplyOverrides(snapshot, new[] { fix });
Print("After override 0150.cnpj = 12345678000195", corrected);

// Append returns a new sequence, so catalog keeps its three blocks while laterCatalog adds block
// E.
var laterCatalog = catalog.Append(B("E", "Apuracao do ICMS", R("E001", "Abertura do bloco E"), R("E100", "Periodo"), R("E990", "Encerramento do bloco E"))).ToArray();
Print("After merging the catalog structure (block E added)", SpedConsolidationEngine.MergeCatalogStructure(corrected, laterCatalog));

// Print writes one line per block, then one line per record code, then the block's critiques.
// GroupBy keeps codes in the order they first appear in the block.
static void Print(string title, IReadOnlyList<SpedBlockDto> blocks)
{
    Console.WriteLine($"== {title}");
    foreach (var block in blocks)
    {
        Console.WriteLine($"Block {block.Code} {block.Name}: {block.Records.Count} records ({block.Records.Count(r => r.IsGenerated)} generated), {block.Critiques.Count} critiques");
        foreach (var group in block.Records.GroupBy(r => r.Code))
        {
            // Field values are printed only for 9900, 9999 and codes ending in 990 or 001, such as
            // C001, 9990 or E990. Every other code shows just its count.
            var values = group.Where(r => r.Code is "9900" or "9999" || r.Code.EndsWith("990") || r.Code.EndsWith("001"))
                .Select(r => string.Join(" ", r.Fields.Select(f => $"{f.Label}={f.Value}")));
            // "(catalog only)" marks a code where no record in the group is generated.
            Console.WriteLine($"  {group.Key} x{group.Count()}{(group.Any(r => r.IsGenerated) ? "" : " (catalog only)")} {string.Join("; ", values)}");
        }

        foreach (var critique in block.Critiques)
        {
            Console.WriteLine($"  [{critique.Severity}] {critique.Message}");
        }
    }

    // A blank line separates the sections printed by successive calls.
    Console.WriteLine();
}
