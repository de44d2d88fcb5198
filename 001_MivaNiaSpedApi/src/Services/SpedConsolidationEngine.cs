/*
 * Builds a consolidated SPED snapshot from a catalog of blocks and source data. For each catalog
 * record it expands matching source rows into generated records, builds synthetic records from
 * header fields, or keeps an empty placeholder, then orders the records (block C grouped by
 * document). It then removes block C documents of model 55 or 65 that have no access key,
 * recomputes IND_MOV, per-block QTD_LIN, the 9900 totalizers and 9999, and attaches critiques from
 * the validators. ApplyOverrides applies the newest active user override per TargetKey, reruns the
 * field-level validators and recomputes totals; MergeCatalogStructure re-adds catalog records that
 * a stored snapshot lacks. All members are static, and DateTime.Today feeds the fallback periods
 * and the preview warning.
 */
using System.Globalization;
using MivaNia.Sped.Api.Models;

namespace MivaNia.Sped.Api.Services;

internal static class SpedConsolidationEngine
{
    private static readonly IReadOnlyDictionary<string, string> EmptySourceFields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A null dictionary becomes SpedSourceData.Empty. Any other dictionary is wrapped with
    /// SpedSourceData.FromHeaderFields, and the work then goes to the SpedSourceData overload.
    /// </summary>
    public static IReadOnlyList<SpedBlockDto> BuildSnapshot(
        IReadOnlyList<SpedBlockDto> catalogBlocks,
        IReadOnlyDictionary<string, string>? sourceFields = null)
    {
        return BuildSnapshot(catalogBlocks, sourceFields is null ? SpedSourceData.Empty : SpedSourceData.FromHeaderFields(sourceFields));
    }

    /// <summary>
    /// Order matters: records are generated and ordered first, then documents without a key are
    /// removed, then totals are computed so the line counts match what remains. Validation runs
    /// last, on the final records, so computed QTD_LIN and IND_MOV values are already filled when
    /// required fields are checked.
    /// </summary>
    public static IReadOnlyList<SpedBlockDto> BuildSnapshot(
        IReadOnlyList<SpedBlockDto> catalogBlocks,
        SpedSourceData sourceData)
    {
        // A null source is handled like an empty one. Synthetic records are then built only from
        // fallbacks, and catalog records become placeholders.
        var source = sourceData ?? SpedSourceData.Empty;

        // Every catalog block gets regenerated records and an empty critique list, so critiques
        // carried on the catalog never leak into the snapshot.
        var blocks = catalogBlocks
            .Select(block => block with
            {
                Records = GenerateRecords(block, source),
                Critiques = Array.Empty<SpedCritiqueDto>()
            })
            .ToArray();

        // This list is computed once, before exclusion, and used three times: to drop the
        // documents, to decide whether missing block C document records are excused, and to build
        // the warning critique.
        var documentsWithoutAccessKey = FindBlockCDocumentsWithoutAccessKey(blocks);
        blocks = ExcludeBlockCDocuments(blocks, documentsWithoutAccessKey);
        // Totals run after exclusion, so removed C100/C170/C175/C190 rows are not counted in
        // QTD_LIN or in the 9900 totals.
        blocks = ApplyComputedTotals(blocks);

        // ValidateRequiredRecords receives catalogBlocks[index] because the catalog's
        // required-record list is needed, not the generated records. This relies on every earlier
        // step mapping blocks one-to-one in the same order, so the index still matches.
        return blocks
            .Select((block, index) => block with
            {
                Critiques = ValidateRequiredRecords(catalogBlocks[index], block.Records, ShouldSkipMissingBlockCDocumentRecords(block, documentsWithoutAccessKey))
                    .Concat(ValidateRequiredFields(block, block.Records))
                    .Concat(ValidateFieldFormats(block, block.Records))
                    .Concat(ValidateRecordSemantics(block, block.Records))
                    .Concat(ValidateBlockEApuracaoPeriod(block))
                    .Concat(BuildBlockCDocumentWarnings(block, documentsWithoutAccessKey))
                    .ToArray()
            })
            .ToArray();
    }

    /// <summary>
    /// For each catalog record there are three cases. If source rows exist, each row becomes one
    /// generated record with DocumentKey and ItemCode taken from its document_key and item_code
    /// values; three C100 rows yield three C100 records. With no rows, a non-synthetic record
    /// becomes an empty, non-generated placeholder. A synthetic record is built once from the
    /// header fields and keeps the catalog's DocumentKey and ItemCode.
    /// </summary>
    private static IReadOnlyList<SpedRecordDto> GenerateRecords(SpedBlockDto block, SpedSourceData source)
    {
        var generated = new List<SpedRecordDto>();

        foreach (var record in block.Records)
        {
            var rows = source.RowsFor(record.Code);
            // Rows take precedence over the synthetic path. A synthetic code that also has rows
            // produces one record per row instead of one record from the header.
            if (rows.Count > 0)
            {
                generated.AddRange(rows.Select(row => record with
                {
                    Fields = BuildFields(block.Module, block.Code, record.Code, row),
                    DocumentKey = RowValue(row, "document_key"),
                    ItemCode = RowValue(row, "item_code"),
                    IsGenerated = true
                }));

                continue;
            }

            if (!IsSyntheticRecord(record.Code))
            {
                // The placeholder stays in the list so ordering and MergeCatalogStructure still
                // see the code. Because IsGenerated is false, it is not counted in totals and is
                // skipped by the field validators.
                generated.Add(record with { Fields = Array.Empty<SpedRecordFieldDto>(), DocumentKey = null, ItemCode = null, IsGenerated = false });
                continue;
            }

            generated.Add(record with { Fields = BuildFields(block.Module, block.Code, record.Code, source.HeaderFields), IsGenerated = true });
        }

        return OrderRecordsForSped(block, generated);
    }

    /// <summary>
    /// Placeholders whose code also has a generated record are removed first. The catalog position
    /// of each code comes from its first occurrence in the catalog, so a duplicated catalog code
    /// sorts at its earliest index. Block C uses document grouping; every other block uses plain
    /// catalog order.
    /// </summary>
    private static IReadOnlyList<SpedRecordDto> OrderRecordsForSped(SpedBlockDto block, IEnumerable<SpedRecordDto> records)
    {
        var materializedRecords = RemoveCatalogRowsCoveredByGeneratedRows(records);
        var catalogOrder = block.Records
            .Select((record, index) => new { Code = record.Code, Index = index })
            .GroupBy(item => item.Code, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.First().Index,
                StringComparer.OrdinalIgnoreCase);

        return block.Code.Equals("C", StringComparison.OrdinalIgnoreCase)
            ? OrderBlockCRecords(materializedRecords, catalogOrder)
            : OrderRecordsByCatalogOrder(materializedRecords, catalogOrder);
    }

    /// <summary>
    /// Example: [C100 generated, C100 placeholder, C170 placeholder] keeps the generated C100 and
    /// the C170 placeholder. Codes are matched case-insensitively, and the relative order of the
    /// kept records is unchanged.
    /// </summary>
    private static IReadOnlyList<SpedRecordDto> RemoveCatalogRowsCoveredByGeneratedRows(IEnumerable<SpedRecordDto> records)
    {
        var recordsArray = records.ToArray();
        var generatedCodes = recordsArray
            .Where(record => record.IsGenerated)
            .Select(record => record.Code)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        return recordsArray
            .Where(record => record.IsGenerated || !generatedCodes.Contains(record.Code))
            .ToArray();
    }

    /// <summary>
    /// Records sort by catalog position, and codes missing from the catalog go last via
    /// int.MaxValue. Within one code, generated records come before placeholders, then they sort by
    /// document key and item code, with null keys treated as "" so they sort first. OrderBy is
    /// stable, so any remaining ties keep their input order.
    /// </summary>
    private static IReadOnlyList<SpedRecordDto> OrderRecordsByCatalogOrder(
        IReadOnlyList<SpedRecordDto> records,
        IReadOnlyDictionary<string, int> catalogOrder)
    {
        return records
            .OrderBy(record => CatalogOrder(record, catalogOrder))
            .ThenBy(record => record.IsGenerated ? 0 : 1)
            .ThenBy(record => record.DocumentKey ?? "", StringComparer.OrdinalIgnoreCase)
            .ThenBy(record => record.ItemCode ?? "", StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// The first key groups records into sections: C001, records of a known document, other
    /// generated records, placeholders, then a placeholder C990. Within a section, documents keep
    /// their first-seen order and each document's records follow catalog order. Example with
    /// documents K1 then K2: C001, C100 K1, C170 K1, C100 K2, C170 K2, then records that are not
    /// tied to a document.
    /// </summary>
    private static IReadOnlyList<SpedRecordDto> OrderBlockCRecords(
        IReadOnlyList<SpedRecordDto> records,
        IReadOnlyDictionary<string, int> catalogOrder)
    {
        var documentOrder = BuildBlockCDocumentOrder(records);

        return records
            .OrderBy(record => BlockCSection(record, documentOrder))
            .ThenBy(record => BlockCDocumentOrder(record, documentOrder))
            .ThenBy(record => CatalogOrder(record, catalogOrder))
            .ThenBy(record => record.ItemCode ?? "", StringComparer.OrdinalIgnoreCase)
            .ThenBy(record => record.DocumentKey ?? "", StringComparer.OrdinalIgnoreCase)
            .ThenBy(record => record.IsGenerated ? 0 : 1)
            .ToArray();
    }

    /// <summary>
    /// Each distinct DocumentKey of a generated C100 gets the position at which it was first seen,
    /// case-insensitively. A repeated key keeps its first position, and C100 records with a blank
    /// key are not given a position.
    /// </summary>
    private static IReadOnlyDictionary<string, int> BuildBlockCDocumentOrder(IReadOnlyList<SpedRecordDto> records)
    {
        var documentOrder = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        foreach (var record in records)
        {
            if (!record.IsGenerated || !record.Code.Equals("C100", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(record.DocumentKey))
            {
                continue;
            }

            if (!documentOrder.ContainsKey(record.DocumentKey))
            {
                // The current Count is the next free position, so the positions run 0, 1, 2 with
                // no gaps.
                documentOrder[record.DocumentKey] = documentOrder.Count;
            }
        }

        return documentOrder;
    }

    /// <summary>
    /// Returns 0 for a generated C001, 1 for a generated record whose key belongs to a known C100
    /// document, and 2 for other generated records, including a generated C990. It returns 3 for
    /// placeholders and 4 for a placeholder C990, so unfilled catalog entries end up after all real
    /// data.
    /// </summary>
    private static int BlockCSection(SpedRecordDto record, IReadOnlyDictionary<string, int> documentOrder)
    {
        if (!record.IsGenerated)
        {
            return record.Code.Equals("C990", StringComparison.OrdinalIgnoreCase) ? 4 : 3;
        }

        if (record.Code.Equals("C001", StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }

        return !string.IsNullOrWhiteSpace(record.DocumentKey) && documentOrder.ContainsKey(record.DocumentKey)
            ? 1
            : 2;
    }

    /// <summary>
    /// Records without a known document all get int.MaxValue. They tie on this key, so the
    /// catalog-order key decides their order.
    /// </summary>
    private static int BlockCDocumentOrder(SpedRecordDto record, IReadOnlyDictionary<string, int> documentOrder)
    {
        return !string.IsNullOrWhiteSpace(record.DocumentKey) && documentOrder.TryGetValue(record.DocumentKey, out var order)
            ? order
            : int.MaxValue;
    }

    /// <summary>
    /// A code absent from the catalog map sorts after every catalogued code.
    /// </summary>
    private static int CatalogOrder(SpedRecordDto record, IReadOnlyDictionary<string, int> catalogOrder) =>
        catalogOrder.TryGetValue(record.Code, out var order) ? order : int.MaxValue;

    /// <summary>
    /// An empty override list returns the input unchanged, without revalidating or recomputing
    /// totals. Otherwise, inactive overrides are ignored, but validation and totals still rerun
    /// even if no override is active.
    /// </summary>
    public static IReadOnlyList<SpedBlockDto> ApplyOverrides(
        IReadOnlyList<SpedBlockDto> blocks,
        IReadOnlyList<SpedFieldUpdateDto> overrides)
    {
        if (overrides.Count == 0)
        {
            return blocks;
        }

        // When several active overrides target the same field, the one with the greatest UpdatedAt
        // wins. OrderByDescending is stable, so if two share the same UpdatedAt, the earlier one
        // in the list wins.
        var byTarget = overrides
            .Where(item => item.Active)
            .GroupBy(item => TargetKey(item.BlockCode, item.RecordCode, item.FieldName, item.DocumentKey, item.ItemCode), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.OrderByDescending(item => item.UpdatedAt).First(), StringComparer.OrdinalIgnoreCase);

        var overridden = blocks.Select(block =>
        {
            // Each field is matched on block code, record code, field name, DocumentKey and
            // ItemCode. This lets two C100 records with the same field name be overridden
            // independently. Null Fields are treated as an empty list.
            var records = block.Records.Select(record => record with
            {
                Fields = (record.Fields ?? Array.Empty<SpedRecordFieldDto>()).Select(field =>
                {
                    var key = TargetKey(block.Code, record.Code, field.Name, record.DocumentKey, record.ItemCode);
                    if (!byTarget.TryGetValue(key, out var overrideValue))
                    {
                        return field;
                    }

                    // OriginalValue comes from the override rather than from the field's previous
                    // value, so the override is the source of what the UI treats as the original.
                    return field with
                    {
                        Value = overrideValue.Value,
                        OriginalValue = overrideValue.OriginalValue,
                        IsOverridden = true
                    };
                }).ToArray()
            }).ToArray();

            // Critiques produced by the field-level validators are removed here because they are
            // rebuilt below against the new values. The "-missing-field" filter also catches the
            // E110 "-apuracao-incompleta-missing-field" ids. Missing-record errors and access-key
            // warnings are kept, because overrides cannot change which records exist.
            var retainedCritiques = block.Critiques
                .Where(critique => !critique.Id.Contains("-missing-field", StringComparison.OrdinalIgnoreCase)
                    && !critique.Id.Contains("-invalid-format", StringComparison.OrdinalIgnoreCase)
                    && !critique.Id.Contains("-apuracao-periodo", StringComparison.OrdinalIgnoreCase)
                    && !critique.Id.EndsWith("-missing-tax-id", StringComparison.OrdinalIgnoreCase));

            var fieldCritiques = ValidateRequiredFields(block, records);
            var formatCritiques = ValidateFieldFormats(block, records);
            var semanticCritiques = ValidateRecordSemantics(block, records);
            // The period check takes a whole block, so the overridden records are put in first;
            // otherwise it would read the old E100 dates.
            var periodCritiques = ValidateBlockEApuracaoPeriod(block with { Records = records });

            return block with
            {
                Records = records,
                Critiques = retainedCritiques
                    .Concat(fieldCritiques)
                    .Concat(formatCritiques)
                    .Concat(semanticCritiques)
                    .Concat(periodCritiques)
                    .ToArray()
            };
        }).ToArray();

        // Totals are applied last. Opening, closing and block 9 records get their fields rebuilt
        // from counts, so an override on those records does not survive this step.
        return ApplyComputedTotals(overridden);
    }

    /// <summary>
    /// The output follows the catalog's block order, and stored blocks whose code is not in the
    /// catalog are dropped. ToDictionary throws if two stored blocks share a code, compared
    /// case-insensitively. A catalog block with no stored match is returned with all its records
    /// marked non-generated, and its own critiques are kept.
    /// </summary>
    public static IReadOnlyList<SpedBlockDto> MergeCatalogStructure(
        IReadOnlyList<SpedBlockDto> blocks,
        IReadOnlyList<SpedBlockDto> catalogBlocks)
    {
        var blocksByCode = blocks.ToDictionary(block => block.Code, StringComparer.OrdinalIgnoreCase);

        return catalogBlocks
            .Select(catalogBlock =>
            {
                if (!blocksByCode.TryGetValue(catalogBlock.Code, out var block))
                {
                    return catalogBlock with
                    {
                        Records = catalogBlock.Records.Select(record => record with { IsGenerated = false }).ToArray()
                    };
                }

                // Existence is checked by code only. If the stored block has any record with a
                // code, none of the catalog's entries for that code are added back.
                var existingRecordCodes = block.Records.Select(record => record.Code).ToHashSet(StringComparer.OrdinalIgnoreCase);
                var catalogRecords = catalogBlock.Records
                    .Where(record => !existingRecordCodes.Contains(record.Code))
                    .Select(record => record with { IsGenerated = false });

                // Ordering uses the catalog block, so records are placed by catalog position; for
                // block C, they are grouped by document as during BuildSnapshot.
                return block with { Records = OrderRecordsForSped(catalogBlock, block.Records.Concat(catalogRecords)) };
            })
            .ToArray();
    }

    /// <summary>
    /// Runs in three steps. Opening and closing records of each block are set, generated records
    /// are counted per code across all blocks, and block 9 is rebuilt with one 9900 row per code
    /// plus the 9999 closing. Only block 9 changes after the first step.
    /// </summary>
    private static SpedBlockDto[] ApplyComputedTotals(IReadOnlyList<SpedBlockDto> blocks)
    {
        var structuralBlocks = blocks
            .Select(ApplyBlockStructuralTotals)
            .ToArray();

        // Generated 9900 and 9999 rows already in block 9 are left out of the count because they
        // are rebuilt below. Without this, repeated runs (BuildSnapshot, then ApplyOverrides)
        // would count the previous totalizers.
        var generatedRecordCounts = structuralBlocks
            .SelectMany(block => block.Code == "9"
                ? block.Records.Where(record => record.IsGenerated && record.Code != "9900" && record.Code != "9999")
                : block.Records.Where(record => record.IsGenerated))
            .GroupBy(record => record.Code, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);

        // One 9900 row per counted code, sorted case-insensitively by code, for example 0000,
        // 0001, 0990, 9001, 9990.
        var totalizerRows = generatedRecordCounts
            .OrderBy(item => item.Key, StringComparer.OrdinalIgnoreCase)
            .Select(item => TotalizerRecord(item.Key, item.Value))
            .ToList();

        // The two extra rows are the 9900 row for 9900 itself and the 9900 row for 9999. With five
        // counted codes the totalizer list ends with five rows plus these two, so 9900 reports 7.
        var totalizerCount = totalizerRows.Count + 2;
        totalizerRows.Add(TotalizerRecord("9900", totalizerCount));
        totalizerRows.Add(TotalizerRecord("9999", 1));

        // This is the total line count: every counted record, every 9900 row, plus the 9999
        // itself. Example: five codes with one record each give 5 + 7 + 1 = 13.
        var block9Count = generatedRecordCounts.Values.Sum() + totalizerRows.Count + 1;
        // A single closing record is built here and appended only to block 9; if there is no block
        // with code "9", it is discarded.
        var closingRecord = new SpedRecordDto(
            "9999",
            "Encerramento",
            "Quantidade total de linhas.",
            true,
            new[]
            {
                Field("qtd_lin", "QTD_LIN", block9Count.ToString(), editable: false, source: "motor:computed")
            },
            null,
            null,
            true);

        return structuralBlocks.Select(block =>
        {
            if (block.Code != "9")
            {
                return block;
            }

            // Any 9900 or 9999 already in block 9 is dropped, generated or not, so the rebuilt
            // ones are never duplicated.
            var priorRecords = block.Records.Where(record => record.Code != "9900" && record.Code != "9999");
            var generatedRecords = priorRecords.Where(record => !record.Code.Equals("9990", StringComparison.OrdinalIgnoreCase));
            var trailingRecords = priorRecords.Where(record => record.Code.Equals("9990", StringComparison.OrdinalIgnoreCase));
            // Resulting order: the remaining block 9 records, then the 9900 rows, then 9990; the
            // 9999 is appended below.
            var records = generatedRecords.Concat(totalizerRows).Concat(trailingRecords).ToArray();
            // Counts every record kept in block 9, placeholders included, plus the 9999 added
            // later. Example: 9001, seven 9900 rows and 9990 give 9 + 1 = 10.
            var block9TotalCount = records.Length + 1;

            return block with
            {
                Records = records
                    .Select(record =>
                    {
                        // In block 9, 9001 is always set to IND_MOV "0", replacing what
                        // ApplyBlockStructuralTotals computed, because block 9 always contains the
                        // totalizers.
                        if (record.Code.Equals("9001", StringComparison.OrdinalIgnoreCase))
                        {
                            return record with
                            {
                                Fields = new[]
                                {
                                    Field("ind_mov", "IND_MOV", "0", editable: false, source: "motor:computed")
                                }
                            };
                        }

                        // The 9990 value from ApplyBlockStructuralTotals counted only generated
                        // records before the totalizers existed, so it is replaced here. This
                        // happens whether or not the record is generated.
                        if (record.Code.Equals("9990", StringComparison.OrdinalIgnoreCase))
                        {
                            return record with
                            {
                                Fields = new[]
                                {
                                    Field("qtd_lin", "QTD_LIN_9", block9TotalCount.ToString(), editable: false, source: "motor:computed")
                                }
                            };
                        }

                        return record;
                    })
                    .Append(closingRecord)
                    .ToArray()
            };
        }).ToArray();
    }

    /// <summary>
    /// For blocks with a known opening and closing code, IND_MOV is "0" when any generated record
    /// other than those two exists, otherwise "1". QTD_LIN counts all generated records, including
    /// the opening and closing ones. Example: C001, two C100, one C170 and C990 give IND_MOV 0 and
    /// QTD_LIN_C 5. Only generated opening and closing records are rewritten, and their field list
    /// is replaced by the single computed field.
    /// </summary>
    private static SpedBlockDto ApplyBlockStructuralTotals(SpedBlockDto block)
    {
        var openingCode = BlockOpeningRecordCode(block.Code);
        var closingCode = BlockClosingRecordCode(block.Code);

        // Block codes outside the lookup tables, including lowercase ones (the switch is
        // case-sensitive), pass through unchanged.
        if (openingCode is null && closingCode is null)
        {
            return block;
        }

        var generatedRecords = block.Records.Where(record => record.IsGenerated).ToArray();
        var hasMovement = generatedRecords.Any(record =>
            !record.Code.Equals(openingCode ?? "", StringComparison.OrdinalIgnoreCase) &&
            !record.Code.Equals(closingCode ?? "", StringComparison.OrdinalIgnoreCase));
        var recordCount = generatedRecords.Length;

        return block with
        {
            Records = block.Records.Select(record =>
            {
                if (openingCode is not null && record.IsGenerated && record.Code.Equals(openingCode, StringComparison.OrdinalIgnoreCase))
                {
                    return record with
                    {
                        Fields = new[]
                        {
                            Field("ind_mov", "IND_MOV", hasMovement ? "0" : "1", editable: false, source: "motor:computed")
                        }
                    };
                }

                if (closingCode is not null && record.IsGenerated && record.Code.Equals(closingCode, StringComparison.OrdinalIgnoreCase))
                {
                    return record with
                    {
                        Fields = new[]
                        {
                            Field("qtd_lin", ClosingQuantityLabel(closingCode), recordCount.ToString(), editable: false, source: "motor:computed")
                        }
                    };
                }

                return record;
            }).ToArray()
        };
    }

    /// <summary>
    /// Maps a block code to its opening record code. The match is exact and case-sensitive; any
    /// other code yields null, and ApplyBlockStructuralTotals then skips the block.
    /// </summary>
    private static string? BlockOpeningRecordCode(string blockCode) => blockCode switch
    {
        "0" => "0001",
        "A" => "A001",
        "B" => "B001",
        "C" => "C001",
        "D" => "D001",
        "E" => "E001",
        "F" => "F001",
        "G" => "G001",
        "H" => "H001",
        "I" => "I001",
        "K" => "K001",
        "M" => "M001",
        "P" => "P001",
        "1" => "1001",
        "9" => "9001",
        _ => null
    };

    /// <summary>
    /// Maps a block code to its closing record code, with the same exact matching; this table must
    /// cover the same block codes as the opening table.
    /// </summary>
    private static string? BlockClosingRecordCode(string blockCode) => blockCode switch
    {
        "0" => "0990",
        "A" => "A990",
        "B" => "B990",
        "C" => "C990",
        "D" => "D990",
        "E" => "E990",
        "F" => "F990",
        "G" => "G990",
        "H" => "H990",
        "I" => "I990",
        "K" => "K990",
        "M" => "M990",
        "P" => "P990",
        "1" => "1990",
        "9" => "9990",
        _ => null
    };

    /// <summary>
    /// Chooses the QTD_LIN label by closing code; an unknown code falls back to the plain "QTD_LIN"
    /// label.
    /// </summary>
    private static string ClosingQuantityLabel(string closingCode) => closingCode switch
    {
        "0990" => "QTD_LIN_0",
        "A990" => "QTD_LIN_A",
        "B990" => "QTD_LIN_B",
        "C990" => "QTD_LIN_C",
        "D990" => "QTD_LIN_D",
        "E990" => "QTD_LIN_E",
        "F990" => "QTD_LIN_F",
        "G990" => "QTD_LIN_G",
        "H990" => "QTD_LIN_H",
        "I990" => "QTD_LIN_I",
        "K990" => "QTD_LIN_K",
        "M990" => "QTD_LIN_M",
        "P990" => "QTD_LIN_P",
        "1990" => "QTD_LIN_1",
        "9990" => "QTD_LIN_9",
        _ => "QTD_LIN"
    };

    /// <summary>
    /// REG_BLC holds the counted record code and QTD_REG_BLC holds the count. Both are read-only
    /// and tagged motor:computed, so each row is tied to one code.
    /// </summary>
    private static SpedRecordDto TotalizerRecord(string recordCode, int count)
    {
        return new SpedRecordDto(
            "9900",
            "Total por registro",
            "Quantidade por tipo de registro.",
            true,
            new[]
            {
                Field("reg_blc", "REG_BLC", recordCode, editable: false, source: "motor:computed"),
                Field("qtd_reg_blc", "QTD_REG_BLC", count.ToString(), editable: false, source: "motor:computed")
            },
            recordCode,
            null,
            true);
    }

    /// <summary>
    /// Selects, in blocks coded C, each C100 whose cod_mod is "55" or "65", whose chv_nfe is blank
    /// and whose DocumentKey is present. A C100 without a DocumentKey is not listed because it
    /// could not be matched to its child records. Placeholders have no fields, so they never match.
    /// </summary>
    private static IReadOnlyList<BlockCDocumentWithoutAccessKey> FindBlockCDocumentsWithoutAccessKey(IReadOnlyList<SpedBlockDto> blocks)
    {
        return blocks
            .Where(block => block.Code.Equals("C", StringComparison.OrdinalIgnoreCase))
            .SelectMany(block => block.Records
                .Where(record => record.Code.Equals("C100", StringComparison.OrdinalIgnoreCase) &&
                    RequiresAccessKey(record) &&
                    string.IsNullOrWhiteSpace(FieldValue(record, "chv_nfe")) &&
                    !string.IsNullOrWhiteSpace(record.DocumentKey))
                .Select(record => new BlockCDocumentWithoutAccessKey(block.Module, block.Code, record.DocumentKey!, DocumentNumber(record))))
            .ToArray();
    }

    /// <summary>
    /// Removes C100, C170, C175 and C190 records whose DocumentKey belongs to a listed document of
    /// the same module and block. Example: if K1 lacks its key, every document record keyed K1
    /// goes, while C001, C990 and records with a blank key stay. The relative order of the kept
    /// records is unchanged.
    /// </summary>
    private static SpedBlockDto[] ExcludeBlockCDocuments(
        IReadOnlyList<SpedBlockDto> blocks,
        IReadOnlyList<BlockCDocumentWithoutAccessKey> documentsWithoutAccessKey)
    {
        // When nothing is listed, a new array is still returned, because the callers expect a
        // SpedBlockDto[].
        if (documentsWithoutAccessKey.Count == 0)
        {
            return blocks.ToArray();
        }

        var keysByModuleAndBlock = documentsWithoutAccessKey
            .GroupBy(document => BlockKey(document.Module, document.BlockCode), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.Select(document => document.DocumentKey).ToHashSet(StringComparer.OrdinalIgnoreCase),
                StringComparer.OrdinalIgnoreCase);

        return blocks.Select(block =>
        {
            if (!keysByModuleAndBlock.TryGetValue(BlockKey(block.Module, block.Code), out var documentKeys))
            {
                return block;
            }

            return block with
            {
                Records = block.Records
                    .Where(record => !IsBlockCDocumentRecord(record.Code) ||
                        string.IsNullOrWhiteSpace(record.DocumentKey) ||
                        !documentKeys.Contains(record.DocumentKey))
                    .ToArray()
            };
        }).ToArray();
    }

    /// <summary>
    /// True only for block C when none of its generated records is a document record. This happens
    /// when every document was excluded or none were generated, and then missing
    /// C100/C170/C175/C190 are not reported as errors. An empty block C also yields true, because
    /// All is true on an empty sequence.
    /// </summary>
    private static bool ShouldSkipMissingBlockCDocumentRecords(SpedBlockDto block, IReadOnlyList<BlockCDocumentWithoutAccessKey> documentsWithoutAccessKey)
    {
        if (!block.Code.Equals("C", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return block.Records
            .Where(record => record.IsGenerated)
            .All(record => !IsBlockCDocumentRecord(record.Code));
    }

    /// <summary>
    /// Produces at most one warning per block, listing the distinct display numbers of its excluded
    /// documents. Blocks with none, including every block other than C, get an empty list. The id
    /// has no record-level suffix, and ApplyOverrides keeps it.
    /// </summary>
    private static IReadOnlyList<SpedCritiqueDto> BuildBlockCDocumentWarnings(
        SpedBlockDto block,
        IReadOnlyList<BlockCDocumentWithoutAccessKey> documentsWithoutAccessKey)
    {
        var documentsForBlock = documentsWithoutAccessKey
            .Where(document => document.Module.Equals(block.Module, StringComparison.OrdinalIgnoreCase) &&
                document.BlockCode.Equals(block.Code, StringComparison.OrdinalIgnoreCase))
            .Select(document => document.DisplayNumber)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        if (documentsForBlock.Length == 0)
        {
            return Array.Empty<SpedCritiqueDto>();
        }

        // The message has singular and plural wording, chosen by how many distinct numbers remain
        // after de-duplication.
        var message = documentsForBlock.Length == 1
            ? $"Nota fiscal {FormatDocumentList(documentsForBlock)} nao tem chave e nao sera incluida neste SPED."
            : $"Notas fiscais {FormatDocumentList(documentsForBlock)} nao tem chave e nao serao incluidas neste SPED.";

        return new[]
        {
            new SpedCritiqueDto(
                $"{block.Module}-{block.Code}-documents-without-access-key-warning",
                "aviso",
                message,
                "Gere o SPED normalmente; para incluir estas notas em uma nova consolidacao, corrija a chave NF-e/NFC-e na origem do Gestores.",
                block.Code,
                block.Name)
        };
    }

    /// <summary>
    /// FieldValue trims, and cod_mod is stored digits-only, so only an exact "55" or "65" counts; a
    /// blank model never requires a key.
    /// </summary>
    private static bool RequiresAccessKey(SpedRecordDto record)
    {
        var model = FieldValue(record, "cod_mod");
        return model == "55" || model == "65";
    }

    /// <summary>
    /// Exact, case-sensitive codes of the records that make up one block C document.
    /// </summary>
    private static bool IsBlockCDocumentRecord(string recordCode) =>
        recordCode == "C100" || recordCode == "C170" || recordCode == "C175" || recordCode == "C190";

    /// <summary>
    /// Falls back from num_doc to DocumentKey and then to "sem numero"; from
    /// FindBlockCDocumentsWithoutAccessKey the key is always present, so the last fallback is not
    /// reached there.
    /// </summary>
    private static string DocumentNumber(SpedRecordDto record)
    {
        var number = FieldValue(record, "num_doc");
        return string.IsNullOrWhiteSpace(number) ? record.DocumentKey ?? "sem numero" : number;
    }

    /// <summary>
    /// Joins with commas and puts "e" before the last item, for example ["1", "2", "3"] gives "1, 2
    /// e 3"; an empty list gives "".
    /// </summary>
    private static string FormatDocumentList(IReadOnlyList<string> documentNumbers)
    {
        return documentNumbers.Count switch
        {
            0 => "",
            1 => documentNumbers[0],
            2 => $"{documentNumbers[0]} e {documentNumbers[1]}",
            _ => $"{string.Join(", ", documentNumbers.Take(documentNumbers.Count - 1))} e {documentNumbers[^1]}"
        };
    }

    /// <summary>
    /// Combines module and block code with "|" so one dictionary can hold documents from several
    /// modules.
    /// </summary>
    private static string BlockKey(string module, string blockCode) => $"{module}|{blockCode}";

    /// <summary>
    /// Only required catalog blocks are checked. A required catalog record is reported when no
    /// generated record of its code remains after exclusion. Placeholders do not count as present,
    /// so a required code with neither source rows nor a synthetic builder always produces this
    /// error.
    /// </summary>
    private static IReadOnlyList<SpedCritiqueDto> ValidateRequiredRecords(
        SpedBlockDto block,
        IReadOnlyList<SpedRecordDto> generatedRecords,
        bool skipMissingBlockCDocumentRecords)
    {
        if (!block.IsRequired)
        {
            return Array.Empty<SpedCritiqueDto>();
        }

        var generatedCodes = generatedRecords
            .Where(record => record.IsGenerated)
            .Select(record => record.Code)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        return block.Records
            .Where(record => record.IsRequired && !generatedCodes.Contains(record.Code))
            .Where(record => !skipMissingBlockCDocumentRecords || !IsBlockCDocumentRecord(record.Code))
            .Select(record => new SpedCritiqueDto(
                $"{block.Module}-{block.Code}-{record.Code}-missing-generated-record",
                "error",
                $"Registro obrigatorio {record.Code} nao foi gerado no bloco {block.Code}.",
                "Corrija o gerador do motor SPED para materializar este registro em toda consolidacao.",
                block.Code,
                block.Name))
            .ToArray();
    }

    /// <summary>
    /// For each generated record, the static list for its module and code is merged with the C100
    /// conditional fields, and duplicates are removed case-insensitively. A field is missing when
    /// it is absent or blank. E110 gets one combined critique; every other record gets one critique
    /// per missing field. The identity suffix keeps ids distinct across documents and items.
    /// </summary>
    private static IReadOnlyList<SpedCritiqueDto> ValidateRequiredFields(SpedBlockDto block, IReadOnlyList<SpedRecordDto> generatedRecords)
    {
        var critiques = new List<SpedCritiqueDto>();

        foreach (var record in generatedRecords.Where(record => record.IsGenerated))
        {
            var requiredFields = RequiredFields(block.Module, record.Code)
                .Concat(ConditionalRequiredFields(record))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            var missingFields = requiredFields
                .Where(fieldName =>
                {
                    // A record with null Fields reports every required field as missing instead of
                    // failing.
                    var field = record.Fields?.FirstOrDefault(field => field.Name.Equals(fieldName, StringComparison.OrdinalIgnoreCase));
                    return string.IsNullOrWhiteSpace(field?.Value);
                })
                .ToArray();

            if (missingFields.Length == 0)
            {
                continue;
            }

            // An incomplete E110 usually has a single cause, so all missing fields are reported in
            // one critique instead of up to fourteen separate ones.
            if (IsApuracaoRootCauseRecord(record))
            {
                critiques.Add(new SpedCritiqueDto(
                    $"{block.Module}-{block.Code}-{record.Code}{CritiqueIdentitySuffix(record)}-apuracao-incompleta-missing-field",
                    "error",
                    ApuracaoIncompleteMessage(record, missingFields),
                    MissingFieldHowToFix(record.Code),
                    block.Code,
                    block.Name));

                continue;
            }

            critiques.AddRange(missingFields.Select(fieldName =>
            {
                var issue = MissingFieldIssue(record, fieldName);

                return new SpedCritiqueDto(
                    $"{block.Module}-{block.Code}-{record.Code}-{fieldName}{CritiqueIdentitySuffix(record)}-missing-field",
                    "error",
                    issue.Message,
                    issue.HowToFix,
                    block.Code,
                    block.Name);
            }));
        }

        return critiques;
    }

    /// <summary>
    /// Only E110 is handled as a root cause.
    /// </summary>
    private static bool IsApuracaoRootCauseRecord(SpedRecordDto record) => record.Code == "E110";

    /// <summary>
    /// Checks every field of each generated record and turns each format issue into an error
    /// critique whose id carries the field name and identity suffix; placeholders are skipped.
    /// </summary>
    private static IReadOnlyList<SpedCritiqueDto> ValidateFieldFormats(SpedBlockDto block, IReadOnlyList<SpedRecordDto> generatedRecords)
    {
        return generatedRecords
            .Where(record => record.IsGenerated)
            .SelectMany(record => record.Fields
                .Select(field => FieldFormatError(block.Module, record, field))
                .Where(issue => issue is not null)
                .Select(issue => new SpedCritiqueDto(
                    $"{block.Module}-{block.Code}-{record.Code}-{issue!.FieldName}{CritiqueIdentitySuffix(record)}-invalid-format",
                    "error",
                    issue.Message,
                    issue.HowToFix,
                    block.Code,
                    block.Name)))
            .ToArray();
    }

    /// <summary>
    /// Blank values are left to the required-field check. The checks run in order and the first
    /// failure wins, and each length check comes before its checksum, so a checksum only runs on
    /// the right number of digits. Digits are extracted first, so punctuation in CNPJ, CPF, CEP and
    /// similar values is ignored.
    /// </summary>
    private static FieldFormatIssue? FieldFormatError(string module, SpedRecordDto record, SpedRecordFieldDto field)
    {
        var value = field.Value.Trim();
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var name = field.Name.ToLowerInvariant();
        var digits = DigitsOnly(value);

        // Dates must already be ddMMyyyy. NormalizeFieldValue converts yyyyMMdd and yyyy-MM-dd
        // when records are built, but an override is stored as given, so a value in another format
        // fails here.
        if (name.StartsWith("dt_", StringComparison.OrdinalIgnoreCase) && !IsValidSpedDate(value))
        {
            return InvalidFormat(record, field, "deve estar no formato DDMMAAAA.");
        }

        if (name == "cnpj" && digits.Length != 14)
        {
            return InvalidFormat(record, field, "deve conter 14 digitos.");
        }

        if (name == "cnpj" && !IsValidCnpj(digits))
        {
            return InvalidFormat(record, field, "possui digitos verificadores invalidos.");
        }

        if (name == "cpf" && digits.Length != 11)
        {
            return InvalidFormat(record, field, "deve conter 11 digitos.");
        }

        if (name == "cpf" && !IsValidCpf(digits))
        {
            return InvalidFormat(record, field, "possui digitos verificadores invalidos.");
        }

        if (name == "chv_nfe" && digits.Length != 44)
        {
            return InvalidFormat(record, field, "deve conter 44 digitos.");
        }

        if (name == "chv_nfe" && !IsValidNfeAccessKey(digits))
        {
            return InvalidFormat(record, field, "possui digito verificador invalido.");
        }

        if (name == "cep" && digits.Length != 8)
        {
            return InvalidFormat(record, field, "deve conter 8 digitos.");
        }

        if (name == "cod_mun" && digits.Length != 7)
        {
            return InvalidFormat(record, field, "deve conter 7 digitos conforme IBGE.");
        }

        // The pattern with "or" is tested as a whole, then combined with the length check, so any
        // of the four names needs exactly two digits.
        if (name is "cod_mod" or "cod_sit" or "cst_pis" or "cst_cofins" && digits.Length != 2)
        {
            return InvalidFormat(record, field, "deve conter 2 digitos.");
        }

        if (name == "cst_icms" && digits.Length != 3)
        {
            return InvalidFormat(record, field, "deve conter 3 digitos.");
        }

        if (name == "cfop" && digits.Length != 4)
        {
            return InvalidFormat(record, field, "deve conter 4 digitos.");
        }

        // UF checks only that the trimmed value has two characters, not which letters they are.
        if (name == "uf" && value.Length != 2)
        {
            return InvalidFormat(record, field, "deve conter a sigla da UF com 2 caracteres.");
        }

        // Indicators are checked against AllowedValues without regard to case, so "a" passes for
        // ind_perfil. A name with an empty allowed list skips the check.
        if (name is "cod_fin" or "ind_frt" or "ind_mov" or "ind_oper" or "ind_emit" or "ind_pgto" or "ind_ativ" or "ind_perfil")
        {
            var allowed = AllowedValues(module, name);
            if (allowed.Count > 0 && !allowed.Contains(value, StringComparer.OrdinalIgnoreCase))
            {
                return InvalidFormat(record, field, $"valor invalido. Esperado: {string.Join(", ", allowed)}.");
            }
        }

        return null;
    }

    /// <summary>
    /// Builds a message from the record subject, a readable field label and the reason, for example
    /// "Cadastro da filial: o CNPJ deve conter 14 digitos.", plus a fix text naming the same
    /// record.
    /// </summary>
    private static FieldFormatIssue InvalidFormat(SpedRecordDto record, SpedRecordFieldDto field, string reason)
    {
        var subject = RecordSubject(record);
        var fieldLabel = FriendlyFieldLabel(field.Name, field.Label);

        return new FieldFormatIssue(
            field.Name,
            $"{subject}: {fieldLabel} {reason}",
            $"No Gestores, revise {RecordSubjectWithArticle(record)} e informe {FriendlyFieldArticle(field.Name, field.Label)} corretamente. Depois, consolide o SPED novamente.");
    }

    /// <summary>
    /// Flags generated 0150 records whose cod_pais digits equal 1058 and that have neither CPF nor
    /// CNPJ. A blank or different cod_pais skips the check entirely.
    /// </summary>
    private static IReadOnlyList<SpedCritiqueDto> ValidateRecordSemantics(SpedBlockDto block, IReadOnlyList<SpedRecordDto> generatedRecords)
    {
        return generatedRecords
            .Where(record => record.IsGenerated && record.Code.Equals("0150", StringComparison.OrdinalIgnoreCase))
            .Where(record => IsBrazil(FieldValue(record, "cod_pais")))
            .Where(record => string.IsNullOrWhiteSpace(FieldValue(record, "cpf")) && string.IsNullOrWhiteSpace(FieldValue(record, "cnpj")))
            .Select(record => new SpedCritiqueDto(
                $"{block.Module}-{block.Code}-{record.Code}{CritiqueIdentitySuffix(record)}-missing-tax-id",
                "error",
                $"{RecordSubject(record)}: nao ha CPF nem CNPJ informado.",
                $"No Gestores, localize {RecordSubjectWithArticle(record)} e informe o CPF ou CNPJ correto. Depois, consolide o SPED novamente.",
                block.Code,
                block.Name))
            .ToArray();
    }

    /// <summary>
    /// Compares the digits exactly, so a value with extra leading zeros does not match.
    /// </summary>
    private static bool IsBrazil(string countryCode) =>
        DigitsOnly(countryCode).Equals("1058", StringComparison.Ordinal);

    /// <summary>
    /// Rejects a wrong length and all-equal sequences such as 11111111111, which would otherwise
    /// pass the arithmetic, then recomputes both check digits from the first nine and the first ten
    /// digits. Example: 123456789 gives 0, then 1234567890 gives 9, so 12345678909 passes.
    /// </summary>
    private static bool IsValidCpf(string digits)
    {
        if (digits.Length != 11 || digits.Distinct().Count() == 1)
        {
            return false;
        }

        var first = CalculateCpfDigit(digits[..9], 10);
        var second = CalculateCpfDigit(digits[..9] + first, 11);

        return digits[9] == first && digits[10] == second;
    }

    /// <summary>
    /// Weights start at initialWeight and drop by one per digit. The digit is (sum * 10) % 11, with
    /// 10 mapped to 0. Example: 123456789 with weights 10..2 sums to 210, 2100 % 11 = 10, so the
    /// digit is 0.
    /// </summary>
    private static char CalculateCpfDigit(string value, int initialWeight)
    {
        var sum = value.Select((character, index) => (character - '0') * (initialWeight - index)).Sum();
        var result = sum * 10 % 11;
        return (result == 10 ? 0 : result).ToString(CultureInfo.InvariantCulture)[0];
    }

    /// <summary>
    /// Same structure as the CPF check, with the fixed weight lists. Example: 112223330001 sums to
    /// 102, 102 % 11 = 3, so the first digit is 8; the second pass gives 1, so 11222333000181
    /// passes.
    /// </summary>
    private static bool IsValidCnpj(string digits)
    {
        if (digits.Length != 14 || digits.Distinct().Count() == 1)
        {
            return false;
        }

        var first = CalculateCnpjDigit(digits[..12], [5, 4, 3, 2, 9, 8, 7, 6, 5, 4, 3, 2]);
        var second = CalculateCnpjDigit(digits[..12] + first, [6, 5, 4, 3, 2, 9, 8, 7, 6, 5, 4, 3, 2]);

        return digits[12] == first && digits[13] == second;
    }

    /// <summary>
    /// A remainder of 0 or 1 yields 0; any other remainder r yields 11 - r.
    /// </summary>
    private static char CalculateCnpjDigit(string value, IReadOnlyList<int> weights)
    {
        var sum = value.Select((character, index) => (character - '0') * weights[index]).Sum();
        var rest = sum % 11;
        return (rest < 2 ? 0 : 11 - rest).ToString(CultureInfo.InvariantCulture)[0];
    }

    /// <summary>
    /// Mod-11 check over the first 43 digits. The weights repeat 2 to 9 starting from the rightmost
    /// of those digits, so index 42 weighs 2 and index 0 weighs 4. A remainder below 2 expects 0;
    /// otherwise 11 - remainder must equal the 44th digit.
    /// </summary>
    private static bool IsValidNfeAccessKey(string digits)
    {
        if (digits.Length != 44 || digits.Any(character => !char.IsDigit(character)))
        {
            return false;
        }

        var weights = Enumerable.Range(0, 43).Select(index => ((42 - index) % 8) + 2).ToArray();
        var sum = digits[..43].Select((character, index) => (character - '0') * weights[index]).Sum();
        var rest = sum % 11;
        var expected = rest < 2 ? 0 : 11 - rest;

        return digits[43] == (char)('0' + expected);
    }

    /// <summary>
    /// An empty list means the value is not restricted. ind_ativ allows only 0 and 1 in the
    /// icms-ipi module and a wider set elsewhere.
    /// </summary>
    private static IReadOnlyList<string> AllowedValues(string module, string fieldName)
    {
        return fieldName switch
        {
            "cod_fin" => ["0", "1"],
            "ind_oper" => ["0", "1"],
            "ind_emit" => ["0", "1"],
            "ind_pgto" => ["0", "1", "2", "9"],
            "ind_frt" => ["0", "1", "2", "3", "4", "9"],
            "ind_mov" => ["0", "1"],
            "ind_perfil" => ["A", "B", "C"],
            "ind_ativ" => module.Equals("icms-ipi", StringComparison.OrdinalIgnoreCase)
                ? ["0", "1"]
                : ["0", "1", "2", "3", "4", "9"],
            _ => Array.Empty<string>()
        };
    }

    /// <summary>
    /// Exact ddMMyyyy with the invariant culture, so separators or a day 31 in a 30-day month fail.
    /// </summary>
    private static bool IsValidSpedDate(string value) =>
        DateTime.TryParseExact(value, "ddMMyyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);

    private static bool TryParseSpedDate(string value, out DateTime date) =>
        DateTime.TryParseExact(value, "ddMMyyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out date);

    /// <summary>
    /// Applies only to block E and reads the first generated E100. If that record is absent or
    /// either date does not parse, no critique is produced here, because the format check already
    /// reports bad dates. Both warnings use the "aviso" severity, not "error".
    /// </summary>
    private static IReadOnlyList<SpedCritiqueDto> ValidateBlockEApuracaoPeriod(SpedBlockDto block)
    {
        if (!block.Code.Equals("E", StringComparison.OrdinalIgnoreCase))
        {
            return Array.Empty<SpedCritiqueDto>();
        }

        var e100 = block.Records.FirstOrDefault(record => record.IsGenerated && record.Code == "E100");
        if (e100 is null ||
            !TryParseSpedDate(FieldValue(e100, "dt_ini"), out var start) ||
            !TryParseSpedDate(FieldValue(e100, "dt_fin"), out var end))
        {
            return Array.Empty<SpedCritiqueDto>();
        }

        var critiques = new List<SpedCritiqueDto>();
        // The last day is taken from the end date's own month, so the rule is that the period must
        // close at month end.
        var lastDayOfMonth = new DateTime(end.Year, end.Month, DateTime.DaysInMonth(end.Year, end.Month));

        if (end.Date != lastDayOfMonth.Date)
        {
            critiques.Add(new SpedCritiqueDto(
                $"{block.Module}-{block.Code}-apuracao-periodo-fechamento",
                "aviso",
                $"Bloco E, periodo da apuracao fecha em {FormatDate(end)}, mas o ultimo dia do mes e {FormatDate(lastDayOfMonth)}.",
                "Confira o periodo do E100 antes de gerar o SPED final; para apuracao mensal, use o fechamento do mes.",
                block.Code,
                block.Name));
        }

        // Uses the local date at run time, so the same data gains or loses this warning depending
        // on when it is consolidated.
        var today = DateTime.Today;
        if (today.Date < end.Date)
        {
            critiques.Add(new SpedCritiqueDto(
                $"{block.Module}-{block.Code}-apuracao-periodo-previo",
                "aviso",
                $"Bloco E, apuracao gerada em {FormatDate(today)} para o periodo {FormatDate(start)} a {FormatDate(end)}. Como o periodo ainda nao fechou, estes valores sao uma previa.",
                "Para gerar o SPED final, gere novamente a consolidacao no fechamento do periodo ou calcule a apuracao final no Gestores ERP.",
                block.Code,
                block.Name));
        }

        return critiques;
    }

    private static string FormatDate(DateTime value) => value.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);

    /// <summary>
    /// Field names are upper-cased and joined with ", " to match how the SPED layout names them.
    /// </summary>
    private static string ApuracaoIncompleteMessage(SpedRecordDto record, IReadOnlyList<string> missingFields)
    {
        var fields = string.Join(", ", missingFields.Select(field => field.ToUpperInvariant()));
        return $"Bloco {record.Code}, apuracao ICMS incompleta: a origem apu_icms nao trouxe {fields}. Uma unica falha na apuracao pode refletir em varios campos obrigatorios.";
    }

    /// <summary>
    /// The raw field name is also the fallback label, so unmapped names show lowercased with
    /// spaces, for example "vl_doc" as "vl doc".
    /// </summary>
    private static UserFacingValidationIssue MissingFieldIssue(SpedRecordDto record, string fieldName)
    {
        var fieldLabel = FriendlyFieldLabel(fieldName, fieldName);
        return new UserFacingValidationIssue(
            $"{RecordSubject(record)}: falta informar {fieldLabel}.",
            $"No Gestores, abra {RecordSubjectWithArticle(record)} e preencha {FriendlyFieldArticle(fieldName, fieldName)}. Depois, consolide o SPED novamente.");
    }

    private static string MissingFieldHowToFix(string recordCode)
    {
        // E110 gets guidance about closing the ICMS apuracao; every other record gets generic
        // guidance.
        return recordCode == "E110"
            ? "No Gestores, conclua a apuracao de ICMS do periodo e confira os valores antes de consolidar. Durante o mes, trate este resultado apenas como previa."
            : "No Gestores, corrija o cadastro ou documento indicado e consolide o SPED novamente.";
    }

    /// <summary>
    /// Subjects for messages. Cadastro and document records append their identity, and unknown
    /// codes fall back to "Registro &lt;code&gt;". This table and RecordSubjectWithArticle must
    /// list the same codes.
    /// </summary>
    private static string RecordSubject(SpedRecordDto record)
    {
        return record.Code switch
        {
            "0000" => "Cadastro da filial",
            "0005" => "Endereco da filial",
            "0100" => "Cadastro do contador da filial",
            "0110" => "Configuracao de PIS/COFINS da filial",
            "0150" => "Cadastro de cliente ou fornecedor" + RecordIdentity(record, "nome", "cod_part"),
            "0190" => "Cadastro da unidade de medida" + RecordIdentity(record, "descr", "unid"),
            "0200" => "Cadastro do produto" + RecordIdentity(record, "descr_item", "cod_item"),
            "0500" => "Cadastro da conta contabil" + RecordIdentity(record, "nome_cta", "cod_cta"),
            "0600" => "Cadastro do centro de custos" + RecordIdentity(record, "ccus", "cod_ccus"),
            "C100" => "Documento fiscal" + RecordIdentity(record, "num_doc", "chv_nfe"),
            "C170" or "C175" => "Item do documento fiscal" + RecordIdentity(record, "cod_item", "num_item"),
            "C190" => "Resumo fiscal do documento" + RecordIdentity(record, "cfop", "document_key"),
            _ => $"Registro {record.Code}"
        };
    }

    /// <summary>
    /// Same table as RecordSubject, but with a leading article, for use inside the fix sentences.
    /// </summary>
    private static string RecordSubjectWithArticle(SpedRecordDto record)
    {
        return record.Code switch
        {
            "0000" => "o cadastro da filial",
            "0005" => "o endereco da filial",
            "0100" => "o cadastro do contador da filial",
            "0110" => "a configuracao de PIS/COFINS da filial",
            "0150" => "o cadastro do cliente ou fornecedor" + RecordIdentity(record, "nome", "cod_part"),
            "0190" => "o cadastro da unidade de medida" + RecordIdentity(record, "descr", "unid"),
            "0200" => "o cadastro do produto" + RecordIdentity(record, "descr_item", "cod_item"),
            "0500" => "o cadastro da conta contabil" + RecordIdentity(record, "nome_cta", "cod_cta"),
            "0600" => "o cadastro do centro de custos" + RecordIdentity(record, "ccus", "cod_ccus"),
            "C100" => "o documento fiscal" + RecordIdentity(record, "num_doc", "chv_nfe"),
            "C170" or "C175" => "o item do documento fiscal" + RecordIdentity(record, "cod_item", "num_item"),
            "C190" => "o resumo fiscal do documento" + RecordIdentity(record, "cfop", "document_key"),
            _ => $"o registro {record.Code}"
        };
    }

    /// <summary>
    /// When both values are present and differ, returns " primary (codigo secondary)", for example
    /// " Loja (codigo P1)". If they are equal or only one is present, only that value is returned.
    /// With neither, returns "". The name document_key is read from record.DocumentKey instead of a
    /// field.
    /// </summary>
    private static string RecordIdentity(SpedRecordDto record, string primaryField, string secondaryField)
    {
        var primary = FieldValue(record, primaryField);
        var secondary = secondaryField.Equals("document_key", StringComparison.OrdinalIgnoreCase)
            ? record.DocumentKey ?? string.Empty
            : FieldValue(record, secondaryField);

        if (!string.IsNullOrWhiteSpace(primary) &&
            !string.IsNullOrWhiteSpace(secondary) &&
            !primary.Equals(secondary, StringComparison.OrdinalIgnoreCase))
        {
            return $" {primary} (codigo {secondary})";
        }

        var value = !string.IsNullOrWhiteSpace(primary) ? primary : secondary;
        return string.IsNullOrWhiteSpace(value) ? string.Empty : $" {value}";
    }

    /// <summary>
    /// Known names map to readable Portuguese labels with an article. Any other name uses the
    /// fallback with underscores turned into spaces and lowercased; from InvalidFormat the fallback
    /// is the field label, so COD_SIT becomes "cod sit".
    /// </summary>
    private static string FriendlyFieldLabel(string fieldName, string fallback)
    {
        return fieldName.ToLowerInvariant() switch
        {
            "cod_ver" => "a versao do leiaute",
            "cod_fin" => "a finalidade do arquivo",
            "dt_ini" => "a data inicial do periodo",
            "dt_fin" => "a data final do periodo",
            "nome" => "o nome",
            "cnpj" => "o CNPJ",
            "cpf" => "o CPF",
            "uf" => "a UF",
            "ie" => "a inscricao estadual",
            "cod_mun" => "o codigo do municipio",
            "ind_perfil" => "o perfil do arquivo",
            "ind_ativ" => "o indicador de atividade",
            "fantasia" => "o nome fantasia",
            "cep" => "o CEP",
            "ende" or "end" => "o endereco",
            "num" => "o numero do endereco",
            "bairro" => "o bairro",
            "crc" => "o CRC",
            "fone" => "o telefone",
            "email" => "o e-mail",
            "cod_inc_trib" => "o regime de incidencia de PIS/COFINS",
            "cod_part" => "o codigo do cliente ou fornecedor",
            "unid" => "a sigla da unidade de medida",
            "descr" => "a descricao da unidade de medida",
            "cod_item" => "o codigo do produto",
            "descr_item" => "a descricao do produto",
            "unid_inv" => "a unidade de inventario",
            "tipo_item" => "o tipo do produto",
            "chv_nfe" => "a chave da nota fiscal",
            _ => fallback.Replace('_', ' ').ToLowerInvariant()
        };
    }

    /// <summary>
    /// Returns the same text as FriendlyFieldLabel, whose labels already include the article.
    /// </summary>
    private static string FriendlyFieldArticle(string fieldName, string fallback) =>
        FriendlyFieldLabel(fieldName, fallback);

    private static string RecordTarget(SpedRecordDto record)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(record.DocumentKey))
        {
            parts.Add($"documento {record.DocumentKey}");
        }

        if (!string.IsNullOrWhiteSpace(record.ItemCode))
        {
            parts.Add($"item {record.ItemCode}");
        }

        return parts.Count == 0 ? "" : $" ({string.Join(", ", parts)})";
    }

    /// <summary>
    /// Joins DocumentKey and ItemCode with "-", replacing every character that is not a letter or
    /// digit with "-" and trimming dashes from each end. Example: "NF 12/3" and "A.1" give
    /// "-NF-12-3-A-1". With neither present the suffix is empty.
    /// </summary>
    private static string CritiqueIdentitySuffix(SpedRecordDto record)
    {
        var value = string.Join("-", new[] { record.DocumentKey, record.ItemCode }
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => new string(value!.Select(character => char.IsLetterOrDigit(character) ? character : '-').ToArray()).Trim('-')));

        return string.IsNullOrWhiteSpace(value) ? "" : $"-{value}";
    }

    /// <summary>
    /// Static required fields per record code. C100 and C170 use different lists for the icms-ipi
    /// module (compared case-insensitively) and for all other modules. Codes not listed require
    /// nothing, so they never produce missing-field critiques.
    /// </summary>
    private static IReadOnlyList<string> RequiredFields(string module, string recordCode)
    {
        return recordCode switch
        {
            "0000" => ["cod_ver", "cod_fin", "dt_ini", "dt_fin", "nome", "cnpj", "uf", "ie", "cod_mun", "ind_perfil", "ind_ativ"],
            "0005" => ["fantasia", "cep", "end", "num", "bairro"],
            "0001" or "A001" or "B001" or "C001" or "D001" or "E001" or "F001" or "G001" or "H001" or "I001" or "K001" or "M001" or "P001" or "1001" or "9001" => ["ind_mov"],
            "0100" => ["nome", "cpf", "crc", "cep", "end", "num", "bairro", "fone", "email", "cod_mun"],
            "0110" => ["cod_inc_trib"],
            "0150" => ["cod_part", "nome"],
            "0190" => ["unid", "descr"],
            "0200" => ["cod_item", "descr_item", "unid_inv", "tipo_item"],
            "0500" => ["dt_alt", "cod_nat_cc", "ind_cta", "nivel", "cod_cta", "nome_cta"],
            "0600" => ["dt_alt", "cod_ccus", "ccus"],
            "C100" => module.Equals("icms-ipi", StringComparison.OrdinalIgnoreCase)
                ? ["ind_oper", "ind_emit", "cod_mod", "cod_sit", "num_doc", "dt_doc", "vl_doc", "ind_pgto", "vl_merc", "ind_frt"]
                : ["ind_oper", "ind_emit", "cod_mod", "cod_sit", "num_doc", "dt_doc", "vl_doc"],
            "C170" => module.Equals("icms-ipi", StringComparison.OrdinalIgnoreCase)
                ? ["num_item", "cod_item", "qtd", "unid", "vl_item", "ind_mov", "cst_icms", "cfop"]
                : ["num_item", "cod_item", "qtd", "unid", "vl_item", "cfop", "cst_pis", "vl_bc_pis", "aliq_pis", "vl_pis", "cst_cofins", "vl_bc_cofins", "aliq_cofins", "vl_cofins"],
            "C190" => ["cst_icms", "cfop", "vl_opr", "vl_bc_icms", "vl_icms", "vl_bc_icms_st", "vl_icms_st", "vl_red_bc", "vl_ipi"],
            "C175" => ["cfop", "vl_opr", "cst_pis", "vl_bc_pis", "aliq_pis", "vl_pis", "cst_cofins", "vl_bc_cofins", "aliq_cofins", "vl_cofins"],
            "M100" => ["cod_cred", "ind_cred_ori", "vl_bc_pis", "aliq_pis", "vl_cred"],
            "M500" => ["cod_cred", "ind_cred_ori", "vl_bc_cofins", "aliq_cofins", "vl_cred"],
            "M105" => ["nat_bc_cred", "cst_pis", "vl_bc_pis_tot", "aliq_pis"],
            "M505" => ["nat_bc_cred", "cst_cofins", "vl_bc_cofins_tot", "aliq_cofins"],
            "E100" => ["dt_ini", "dt_fin"],
            "E110" => ["vl_tot_debitos", "vl_aj_debitos", "vl_tot_aj_debitos", "vl_estornos_cred", "vl_tot_creditos", "vl_aj_creditos", "vl_tot_aj_creditos", "vl_estornos_deb", "vl_sld_credor_ant", "vl_sld_apurado", "vl_tot_ded", "vl_icms_recolher", "vl_sld_credor_transportar", "deb_esp"],
            "0990" or "A990" or "B990" or "C990" or "D990" or "E990" or "F990" or "G990" or "H990" or "I990" or "K990" or "M990" or "P990" or "1990" or "9990" => ["qtd_lin"],
            "1010" => ["ind_exp", "ind_ccrf", "ind_comb", "ind_usina", "ind_va", "ind_ee", "ind_cart", "ind_form", "ind_aer", "ind_giaf1", "ind_giaf3", "ind_giaf4", "ind_rest_ressarc_compl_icms"],
            "9900" => ["reg_blc", "qtd_reg_blc"],
            "9999" => ["qtd_lin"],
            _ => []
        };
    }

    /// <summary>
    /// Only C100 has conditional fields. Model 55 or 65 adds chv_nfe and ser; any model other than
    /// 65, a blank one included, adds cod_part; ind_oper "0" adds dt_e_s. Example: model 55 with
    /// ind_oper 0 requires chv_nfe, ser, cod_part and dt_e_s.
    /// </summary>
    private static IReadOnlyList<string> ConditionalRequiredFields(SpedRecordDto record)
    {
        if (record.Code == "C100")
        {
            var model = FieldValue(record, "cod_mod");
            var indOper = FieldValue(record, "ind_oper");
            var fields = new List<string>();

            if (model == "55" || model == "65")
            {
                fields.Add("chv_nfe");
                fields.Add("ser");
            }

            if (model != "65")
            {
                fields.Add("cod_part");
            }

            if (indOper == "0")
            {
                fields.Add("dt_e_s");
            }

            return fields;
        }

        return Array.Empty<string>();
    }

    /// <summary>
    /// Codes that GenerateRecords builds from the header fields when no source rows exist, instead
    /// of leaving a placeholder.
    /// </summary>
    private static bool IsSyntheticRecord(string recordCode)
    {
        return recordCode switch
        {
            "0000" or "0001" or "A001" or "B001" or "C001" or "D001" or "E001" or "F001" or "G001" or "H001" or "I001" or "K001" or "M001" or "P001" or "1001" or "9001" => true,
            "0005" => true,
            "0100" => true,
            "0110" => true,
            "E100" or "E110" => true,
            "0990" or "A990" or "B990" or "C990" or "D990" or "E990" or "F990" or "G990" or "H990" or "I990" or "K990" or "M990" or "P990" or "1990" or "9990" => true,
            "9900" or "9990" or "9999" => true,
            _ => false
        };
    }

    /// <summary>
    /// Builds the fixed field list for a record code from source values. dt_ini and dt_fin fall
    /// back to the current month, and any other code gets a single "valor" field. At the end, every
    /// field's Source is replaced with motor:{module}:{recordCode}, which overwrites the
    /// "motor:computed" source passed to Field above; the editable flag is kept.
    /// </summary>
    private static IReadOnlyList<SpedRecordFieldDto> BuildFields(
        string module,
        string blockCode,
        string recordCode,
        IReadOnlyDictionary<string, string> sourceFields)
    {
        var today = DateTime.Today;
        // Fallback dates are written as yyyyMMdd and then converted to ddMMyyyy by
        // NormalizeFieldValue inside Field.
        var fallbackStart = new DateTime(today.Year, today.Month, 1).ToString("yyyyMMdd");
        var fallbackEnd = new DateTime(today.Year, today.Month, DateTime.DaysInMonth(today.Year, today.Month)).ToString("yyyyMMdd");
        var periodStart = SourceValue(sourceFields, recordCode, "dt_ini");
        var periodEnd = SourceValue(sourceFields, recordCode, "dt_fin");
        // A blank source value uses the fallback. Without dt_ini and dt_fin, a run in a 30-day
        // month yields day 01 to day 30 of that month.
        if (string.IsNullOrWhiteSpace(periodStart))
        {
            periodStart = fallbackStart;
        }

        if (string.IsNullOrWhiteSpace(periodEnd))
        {
            periodEnd = fallbackEnd;
        }

        // Only the fields listed for a code are produced; other source values are ignored for that
        // record.
        var fields = recordCode switch
        {
            "0000" => new[]
            {
                Field("cod_ver", "COD_VER", SourceValue(sourceFields, recordCode, "cod_ver")),
                Field("cod_fin", "COD_FIN", SourceValue(sourceFields, recordCode, "cod_fin")),
                Field("dt_ini", "DT_INI", periodStart),
                Field("dt_fin", "DT_FIN", periodEnd),
                Field("nome", "NOME", SourceValue(sourceFields, recordCode, "nome")),
                Field("cnpj", "CNPJ", SourceValue(sourceFields, recordCode, "cnpj")),
                Field("uf", "UF", SourceValue(sourceFields, recordCode, "uf")),
                Field("ie", "IE", SourceValue(sourceFields, recordCode, "ie")),
                Field("cod_mun", "COD_MUN", SourceValue(sourceFields, recordCode, "cod_mun")),
                Field("im", "IM", SourceValue(sourceFields, recordCode, "im")),
                Field("suframa", "SUFRAMA", SourceValue(sourceFields, recordCode, "suframa")),
                Field("ind_perfil", "IND_PERFIL", SourceValue(sourceFields, recordCode, "ind_perfil")),
                Field("ind_ativ", "IND_ATIV", SourceValue(sourceFields, recordCode, "ind_ativ"))
            },
            "0005" => new[]
            {
                Field("fantasia", "FANTASIA", SourceValue(sourceFields, recordCode, "fantasia")),
                Field("cep", "CEP", SourceValue(sourceFields, recordCode, "cep")),
                Field("end", "END", SourceValue(sourceFields, recordCode, "end")),
                Field("num", "NUM", SourceValue(sourceFields, recordCode, "num")),
                Field("compl", "COMPL", SourceValue(sourceFields, recordCode, "compl")),
                Field("bairro", "BAIRRO", SourceValue(sourceFields, recordCode, "bairro")),
                Field("fone", "FONE", SourceValue(sourceFields, recordCode, "fone")),
                Field("fax", "FAX", SourceValue(sourceFields, recordCode, "fax")),
                Field("email", "EMAIL", SourceValue(sourceFields, recordCode, "email"))
            },
            "0001" or "A001" or "C001" or "D001" or "E001" or "F001" or "G001" or "H001" or "I001" or "K001" or "M001" or "P001" or "1001" or "9001" => new[]
            {
                Field("ind_mov", "IND_MOV", SourceValue(sourceFields, recordCode, "ind_mov"), editable: false, source: "motor:computed")
            },
            "0100" => new[]
            {
                Field("nome", "NOME", SourceValue(sourceFields, recordCode, "nome")),
                Field("cpf", "CPF", SourceValue(sourceFields, recordCode, "cpf")),
                Field("crc", "CRC", SourceValue(sourceFields, recordCode, "crc")),
                Field("cnpj", "CNPJ", SourceValue(sourceFields, recordCode, "cnpj")),
                Field("cep", "CEP", SourceValue(sourceFields, recordCode, "cep")),
                Field("end", "END", SourceValue(sourceFields, recordCode, "end")),
                Field("num", "NUM", SourceValue(sourceFields, recordCode, "num")),
                Field("compl", "COMPL", SourceValue(sourceFields, recordCode, "compl")),
                Field("bairro", "BAIRRO", SourceValue(sourceFields, recordCode, "bairro")),
                Field("fone", "FONE", SourceValue(sourceFields, recordCode, "fone")),
                Field("fax", "FAX", SourceValue(sourceFields, recordCode, "fax")),
                Field("email", "EMAIL", SourceValue(sourceFields, recordCode, "email")),
                Field("cod_mun", "COD_MUN", SourceValue(sourceFields, recordCode, "cod_mun"))
            },
            "0110" => new[]
            {
                Field("cod_inc_trib", "COD_INC_TRIB", SourceValue(sourceFields, recordCode, "cod_inc_trib")),
                Field("ind_apro_cred", "IND_APRO_CRED", SourceValue(sourceFields, recordCode, "ind_apro_cred")),
                Field("cod_tipo_cont", "COD_TIPO_CONT", SourceValue(sourceFields, recordCode, "cod_tipo_cont")),
                Field("ind_reg_cum", "IND_REG_CUM", SourceValue(sourceFields, recordCode, "ind_reg_cum"))
            },
            "0150" => new[]
            {
                Field("cod_part", "COD_PART", SourceValue(sourceFields, recordCode, "cod_part")),
                Field("nome", "NOME", SourceValue(sourceFields, recordCode, "nome")),
                Field("cod_pais", "COD_PAIS", SourceValue(sourceFields, recordCode, "cod_pais")),
                Field("cnpj", "CNPJ", SourceValue(sourceFields, recordCode, "cnpj")),
                Field("cpf", "CPF", SourceValue(sourceFields, recordCode, "cpf")),
                Field("ie", "IE", SourceValue(sourceFields, recordCode, "ie")),
                Field("uf", "UF", SourceValue(sourceFields, recordCode, "uf")),
                Field("cod_mun", "COD_MUN", SourceValue(sourceFields, recordCode, "cod_mun")),
                Field("suframa", "SUFRAMA", SourceValue(sourceFields, recordCode, "suframa")),
                Field("end", "END", SourceValue(sourceFields, recordCode, "end")),
                Field("num", "NUM", SourceValue(sourceFields, recordCode, "num")),
                Field("compl", "COMPL", SourceValue(sourceFields, recordCode, "compl")),
                Field("bairro", "BAIRRO", SourceValue(sourceFields, recordCode, "bairro"))
            },
            "0190" => new[]
            {
                Field("unid", "UNID", SourceValue(sourceFields, recordCode, "unid")),
                Field("descr", "DESCR", SourceValue(sourceFields, recordCode, "descr"))
            },
            "0200" => new[]
            {
                Field("cod_item", "COD_ITEM", SourceValue(sourceFields, recordCode, "cod_item")),
                Field("descr_item", "DESCR_ITEM", SourceValue(sourceFields, recordCode, "descr_item")),
                Field("cod_barra", "COD_BARRA", SourceValue(sourceFields, recordCode, "cod_barra")),
                Field("cod_ant_item", "COD_ANT_ITEM", SourceValue(sourceFields, recordCode, "cod_ant_item")),
                Field("unid_inv", "UNID_INV", SourceValue(sourceFields, recordCode, "unid_inv")),
                Field("tipo_item", "TIPO_ITEM", SourceValue(sourceFields, recordCode, "tipo_item")),
                Field("cod_ncm", "COD_NCM", SourceValue(sourceFields, recordCode, "cod_ncm")),
                Field("ex_ipi", "EX_IPI", SourceValue(sourceFields, recordCode, "ex_ipi")),
                Field("cod_gen", "COD_GEN", SourceValue(sourceFields, recordCode, "cod_gen")),
                Field("cod_lst", "COD_LST", SourceValue(sourceFields, recordCode, "cod_lst")),
                Field("aliq_icms", "ALIQ_ICMS", SourceValue(sourceFields, recordCode, "aliq_icms")),
                Field("cest", "CEST", SourceValue(sourceFields, recordCode, "cest"))
            },
            "0220" => new[]
            {
                Field("unid_conv", "UNID_CONV", SourceValue(sourceFields, recordCode, "unid_conv")),
                Field("fat_conv", "FAT_CONV", SourceValue(sourceFields, recordCode, "fat_conv"))
            },
            "0500" => new[]
            {
                Field("dt_alt", "DT_ALT", SourceValue(sourceFields, recordCode, "dt_alt")),
                Field("cod_nat_cc", "COD_NAT_CC", SourceValue(sourceFields, recordCode, "cod_nat_cc")),
                Field("ind_cta", "IND_CTA", SourceValue(sourceFields, recordCode, "ind_cta")),
                Field("nivel", "NIVEL", SourceValue(sourceFields, recordCode, "nivel")),
                Field("cod_cta", "COD_CTA", SourceValue(sourceFields, recordCode, "cod_cta")),
                Field("nome_cta", "NOME_CTA", SourceValue(sourceFields, recordCode, "nome_cta"))
            },
            "0600" => new[]
            {
                Field("dt_alt", "DT_ALT", SourceValue(sourceFields, recordCode, "dt_alt")),
                Field("cod_ccus", "COD_CCUS", SourceValue(sourceFields, recordCode, "cod_ccus")),
                Field("ccus", "CCUS", SourceValue(sourceFields, recordCode, "ccus"))
            },
            "C100" => new[]
            {
                Field("ind_oper", "IND_OPER", SourceValue(sourceFields, recordCode, "ind_oper")),
                Field("ind_emit", "IND_EMIT", SourceValue(sourceFields, recordCode, "ind_emit")),
                Field("cod_part", "COD_PART", SourceValue(sourceFields, recordCode, "cod_part")),
                Field("cod_mod", "COD_MOD", SourceValue(sourceFields, recordCode, "cod_mod")),
                Field("cod_sit", "COD_SIT", SourceValue(sourceFields, recordCode, "cod_sit")),
                Field("ser", "SER", SourceValue(sourceFields, recordCode, "ser")),
                Field("num_doc", "NUM_DOC", SourceValue(sourceFields, recordCode, "num_doc")),
                Field("chv_nfe", "CHV_NFE", SourceValue(sourceFields, recordCode, "chv_nfe")),
                Field("dt_doc", "DT_DOC", SourceValue(sourceFields, recordCode, "dt_doc")),
                Field("dt_e_s", "DT_E_S", SourceValue(sourceFields, recordCode, "dt_e_s")),
                Field("vl_doc", "VL_DOC", SourceValue(sourceFields, recordCode, "vl_doc")),
                Field("ind_pgto", "IND_PGTO", SourceValue(sourceFields, recordCode, "ind_pgto")),
                Field("vl_desc", "VL_DESC", SourceValue(sourceFields, recordCode, "vl_desc")),
                Field("vl_abat_nt", "VL_ABAT_NT", SourceValue(sourceFields, recordCode, "vl_abat_nt")),
                Field("vl_merc", "VL_MERC", SourceValue(sourceFields, recordCode, "vl_merc")),
                Field("ind_frt", "IND_FRT", SourceValue(sourceFields, recordCode, "ind_frt")),
                Field("vl_frt", "VL_FRT", SourceValue(sourceFields, recordCode, "vl_frt")),
                Field("vl_seg", "VL_SEG", SourceValue(sourceFields, recordCode, "vl_seg")),
                Field("vl_out_da", "VL_OUT_DA", SourceValue(sourceFields, recordCode, "vl_out_da")),
                Field("vl_bc_icms", "VL_BC_ICMS", SourceValue(sourceFields, recordCode, "vl_bc_icms")),
                Field("vl_icms", "VL_ICMS", SourceValue(sourceFields, recordCode, "vl_icms")),
                Field("vl_bc_icms_st", "VL_BC_ICMS_ST", SourceValue(sourceFields, recordCode, "vl_bc_icms_st")),
                Field("vl_icms_st", "VL_ICMS_ST", SourceValue(sourceFields, recordCode, "vl_icms_st")),
                Field("vl_ipi", "VL_IPI", SourceValue(sourceFields, recordCode, "vl_ipi")),
                Field("vl_pis", "VL_PIS", SourceValue(sourceFields, recordCode, "vl_pis")),
                Field("vl_cofins", "VL_COFINS", SourceValue(sourceFields, recordCode, "vl_cofins"))
            },
            "C170" => new[]
            {
                Field("num_item", "NUM_ITEM", SourceValue(sourceFields, recordCode, "num_item")),
                Field("cod_item", "COD_ITEM", SourceValue(sourceFields, recordCode, "cod_item")),
                Field("descr_compl", "DESCR_COMPL", SourceValue(sourceFields, recordCode, "descr_compl")),
                Field("qtd", "QTD", SourceValue(sourceFields, recordCode, "qtd")),
                Field("unid", "UNID", SourceValue(sourceFields, recordCode, "unid")),
                Field("vl_item", "VL_ITEM", SourceValue(sourceFields, recordCode, "vl_item")),
                Field("vl_desc", "VL_DESC", SourceValue(sourceFields, recordCode, "vl_desc")),
                Field("ind_mov", "IND_MOV", SourceValue(sourceFields, recordCode, "ind_mov")),
                Field("cfop", "CFOP", SourceValue(sourceFields, recordCode, "cfop")),
                Field("cst_icms", "CST_ICMS", SourceValue(sourceFields, recordCode, "cst_icms")),
                Field("vl_bc_icms", "VL_BC_ICMS", SourceValue(sourceFields, recordCode, "vl_bc_icms")),
                Field("aliq_icms", "ALIQ_ICMS", SourceValue(sourceFields, recordCode, "aliq_icms")),
                Field("vl_icms", "VL_ICMS", SourceValue(sourceFields, recordCode, "vl_icms")),
                Field("cst_ipi", "CST_IPI", SourceValue(sourceFields, recordCode, "cst_ipi")),
                Field("vl_bc_ipi", "VL_BC_IPI", SourceValue(sourceFields, recordCode, "vl_bc_ipi")),
                Field("aliq_ipi", "ALIQ_IPI", SourceValue(sourceFields, recordCode, "aliq_ipi")),
                Field("vl_ipi", "VL_IPI", SourceValue(sourceFields, recordCode, "vl_ipi")),
                Field("cst_pis", "CST_PIS", SourceValue(sourceFields, recordCode, "cst_pis")),
                Field("vl_bc_pis", "VL_BC_PIS", SourceValue(sourceFields, recordCode, "vl_bc_pis")),
                Field("aliq_pis", "ALIQ_PIS", SourceValue(sourceFields, recordCode, "aliq_pis")),
                Field("vl_pis", "VL_PIS", SourceValue(sourceFields, recordCode, "vl_pis")),
                Field("cst_cofins", "CST_COFINS", SourceValue(sourceFields, recordCode, "cst_cofins")),
                Field("vl_bc_cofins", "VL_BC_COFINS", SourceValue(sourceFields, recordCode, "vl_bc_cofins")),
                Field("aliq_cofins", "ALIQ_COFINS", SourceValue(sourceFields, recordCode, "aliq_cofins")),
                Field("vl_cofins", "VL_COFINS", SourceValue(sourceFields, recordCode, "vl_cofins")),
                Field("nat_bc_cred", "NAT_BC_CRED", SourceValue(sourceFields, recordCode, "nat_bc_cred"))
            },
            "C175" => new[]
            {
                Field("cfop", "CFOP", SourceValue(sourceFields, recordCode, "cfop")),
                Field("vl_opr", "VL_OPR", SourceValue(sourceFields, recordCode, "vl_opr")),
                Field("vl_desc", "VL_DESC", SourceValue(sourceFields, recordCode, "vl_desc")),
                Field("cst_pis", "CST_PIS", SourceValue(sourceFields, recordCode, "cst_pis")),
                Field("vl_bc_pis", "VL_BC_PIS", SourceValue(sourceFields, recordCode, "vl_bc_pis")),
                Field("aliq_pis", "ALIQ_PIS", SourceValue(sourceFields, recordCode, "aliq_pis")),
                Field("quant_bc_pis", "QUANT_BC_PIS", SourceValue(sourceFields, recordCode, "quant_bc_pis")),
                Field("aliq_pis_quant", "ALIQ_PIS_QUANT", SourceValue(sourceFields, recordCode, "aliq_pis_quant")),
                Field("vl_pis", "VL_PIS", SourceValue(sourceFields, recordCode, "vl_pis")),
                Field("cst_cofins", "CST_COFINS", SourceValue(sourceFields, recordCode, "cst_cofins")),
                Field("vl_bc_cofins", "VL_BC_COFINS", SourceValue(sourceFields, recordCode, "vl_bc_cofins")),
                Field("aliq_cofins", "ALIQ_COFINS", SourceValue(sourceFields, recordCode, "aliq_cofins")),
                Field("quant_bc_cofins", "QUANT_BC_COFINS", SourceValue(sourceFields, recordCode, "quant_bc_cofins")),
                Field("aliq_cofins_quant", "ALIQ_COFINS_QUANT", SourceValue(sourceFields, recordCode, "aliq_cofins_quant")),
                Field("vl_cofins", "VL_COFINS", SourceValue(sourceFields, recordCode, "vl_cofins"))
            },
            "C190" => new[]
            {
                Field("cst_icms", "CST_ICMS", SourceValue(sourceFields, recordCode, "cst_icms")),
                Field("cfop", "CFOP", SourceValue(sourceFields, recordCode, "cfop")),
                Field("aliq_icms", "ALIQ_ICMS", SourceValue(sourceFields, recordCode, "aliq_icms")),
                Field("vl_opr", "VL_OPR", SourceValue(sourceFields, recordCode, "vl_opr")),
                Field("vl_bc_icms", "VL_BC_ICMS", SourceValue(sourceFields, recordCode, "vl_bc_icms")),
                Field("vl_icms", "VL_ICMS", SourceValue(sourceFields, recordCode, "vl_icms")),
                Field("vl_bc_icms_st", "VL_BC_ICMS_ST", SourceValue(sourceFields, recordCode, "vl_bc_icms_st")),
                Field("vl_icms_st", "VL_ICMS_ST", SourceValue(sourceFields, recordCode, "vl_icms_st")),
                Field("vl_red_bc", "VL_RED_BC", SourceValue(sourceFields, recordCode, "vl_red_bc")),
                Field("vl_ipi", "VL_IPI", SourceValue(sourceFields, recordCode, "vl_ipi"))
            },
            "E100" => new[]
            {
                Field("dt_ini", "DT_INI", periodStart),
                Field("dt_fin", "DT_FIN", periodEnd)
            },
            "E110" => new[]
            {
                Field("vl_tot_debitos", "VL_TOT_DEBITOS", SourceValue(sourceFields, recordCode, "vl_tot_debitos")),
                Field("vl_aj_debitos", "VL_AJ_DEBITOS", SourceValue(sourceFields, recordCode, "vl_aj_debitos")),
                Field("vl_tot_aj_debitos", "VL_TOT_AJ_DEBITOS", SourceValue(sourceFields, recordCode, "vl_tot_aj_debitos")),
                Field("vl_estornos_cred", "VL_ESTORNOS_CRED", SourceValue(sourceFields, recordCode, "vl_estornos_cred")),
                Field("vl_tot_creditos", "VL_TOT_CREDITOS", SourceValue(sourceFields, recordCode, "vl_tot_creditos")),
                Field("vl_aj_creditos", "VL_AJ_CREDITOS", SourceValue(sourceFields, recordCode, "vl_aj_creditos")),
                Field("vl_tot_aj_creditos", "VL_TOT_AJ_CREDITOS", SourceValue(sourceFields, recordCode, "vl_tot_aj_creditos")),
                Field("vl_estornos_deb", "VL_ESTORNOS_DEB", SourceValue(sourceFields, recordCode, "vl_estornos_deb")),
                Field("vl_sld_credor_ant", "VL_SLD_CREDOR_ANT", SourceValue(sourceFields, recordCode, "vl_sld_credor_ant")),
                Field("vl_sld_apurado", "VL_SLD_APURADO", SourceValue(sourceFields, recordCode, "vl_sld_apurado")),
                Field("vl_tot_ded", "VL_TOT_DED", SourceValue(sourceFields, recordCode, "vl_tot_ded")),
                Field("vl_icms_recolher", "VL_ICMS_RECOLHER", SourceValue(sourceFields, recordCode, "vl_icms_recolher")),
                Field("vl_sld_credor_transportar", "VL_SLD_CREDOR_TRANSPORTAR", SourceValue(sourceFields, recordCode, "vl_sld_credor_transportar")),
                Field("deb_esp", "DEB_ESP", SourceValue(sourceFields, recordCode, "deb_esp"))
            },
            "0990" or "A990" or "B990" or "C990" or "D990" or "E990" or "F990" or "G990" or "H990" or "I990" or "K990" or "M990" or "P990" or "1990" or "9990" => new[]
            {
                Field("qtd_lin", ClosingQuantityLabel(recordCode), SourceValue(sourceFields, recordCode, "qtd_lin"), editable: false, source: "motor:computed")
            },
            "1010" => new[]
            {
                Field("ind_exp", "IND_EXP", SourceValue(sourceFields, recordCode, "ind_exp", "N"), editable: false, source: "motor:computed"),
                Field("ind_ccrf", "IND_CCRF", SourceValue(sourceFields, recordCode, "ind_ccrf", "N"), editable: false, source: "motor:computed"),
                Field("ind_comb", "IND_COMB", SourceValue(sourceFields, recordCode, "ind_comb", "N"), editable: false, source: "motor:computed"),
                Field("ind_usina", "IND_USINA", SourceValue(sourceFields, recordCode, "ind_usina", "N"), editable: false, source: "motor:computed"),
                Field("ind_va", "IND_VA", SourceValue(sourceFields, recordCode, "ind_va", "N"), editable: false, source: "motor:computed"),
                Field("ind_ee", "IND_EE", SourceValue(sourceFields, recordCode, "ind_ee", "N"), editable: false, source: "motor:computed"),
                Field("ind_cart", "IND_CART", SourceValue(sourceFields, recordCode, "ind_cart", "N"), editable: false, source: "motor:computed"),
                Field("ind_form", "IND_FORM", SourceValue(sourceFields, recordCode, "ind_form", "N"), editable: false, source: "motor:computed"),
                Field("ind_aer", "IND_AER", SourceValue(sourceFields, recordCode, "ind_aer", "N"), editable: false, source: "motor:computed"),
                Field("ind_giaf1", "IND_GIAF1", SourceValue(sourceFields, recordCode, "ind_giaf1", "N"), editable: false, source: "motor:computed"),
                Field("ind_giaf3", "IND_GIAF3", SourceValue(sourceFields, recordCode, "ind_giaf3", "N"), editable: false, source: "motor:computed"),
                Field("ind_giaf4", "IND_GIAF4", SourceValue(sourceFields, recordCode, "ind_giaf4", "N"), editable: false, source: "motor:computed"),
                Field("ind_rest_ressarc_compl_icms", "IND_REST_RESSARC_COMPL_ICMS", SourceValue(sourceFields, recordCode, "ind_rest_ressarc_compl_icms", "N"), editable: false, source: "motor:computed")
            },
            "M100" => new[]
            {
                Field("cod_cred", "COD_CRED", SourceValue(sourceFields, recordCode, "cod_cred")),
                Field("ind_cred_ori", "IND_CRED_ORI", SourceValue(sourceFields, recordCode, "ind_cred_ori")),
                Field("vl_bc_pis", "VL_BC_PIS", SourceValue(sourceFields, recordCode, "vl_bc_pis")),
                Field("aliq_pis", "ALIQ_PIS", SourceValue(sourceFields, recordCode, "aliq_pis")),
                Field("quant_bc_pis", "QUANT_BC_PIS", SourceValue(sourceFields, recordCode, "quant_bc_pis")),
                Field("aliq_pis_quant", "ALIQ_PIS_QUANT", SourceValue(sourceFields, recordCode, "aliq_pis_quant")),
                Field("vl_cred", "VL_CRED", SourceValue(sourceFields, recordCode, "vl_cred"))
            },
            "M105" => new[]
            {
                Field("cod_cred", "COD_CRED", SourceValue(sourceFields, recordCode, "cod_cred")),
                Field("nat_bc_cred", "NAT_BC_CRED", SourceValue(sourceFields, recordCode, "nat_bc_cred")),
                Field("cst_pis", "CST_PIS", SourceValue(sourceFields, recordCode, "cst_pis")),
                Field("vl_bc_pis_tot", "VL_BC_PIS_TOT", SourceValue(sourceFields, recordCode, "vl_bc_pis_tot")),
                Field("quant_bc_pis_tot", "QUANT_BC_PIS_TOT", SourceValue(sourceFields, recordCode, "quant_bc_pis_tot")),
                Field("aliq_pis", "ALIQ_PIS", SourceValue(sourceFields, recordCode, "aliq_pis"))
            },
            "M500" => new[]
            {
                Field("cod_cred", "COD_CRED", SourceValue(sourceFields, recordCode, "cod_cred")),
                Field("ind_cred_ori", "IND_CRED_ORI", SourceValue(sourceFields, recordCode, "ind_cred_ori")),
                Field("vl_bc_cofins", "VL_BC_COFINS", SourceValue(sourceFields, recordCode, "vl_bc_cofins")),
                Field("aliq_cofins", "ALIQ_COFINS", SourceValue(sourceFields, recordCode, "aliq_cofins")),
                Field("quant_bc_cofins", "QUANT_BC_COFINS", SourceValue(sourceFields, recordCode, "quant_bc_cofins")),
                Field("aliq_cofins_quant", "ALIQ_COFINS_QUANT", SourceValue(sourceFields, recordCode, "aliq_cofins_quant")),
                Field("vl_cred", "VL_CRED", SourceValue(sourceFields, recordCode, "vl_cred"))
            },
            "M505" => new[]
            {
                Field("cod_cred", "COD_CRED", SourceValue(sourceFields, recordCode, "cod_cred")),
                Field("nat_bc_cred", "NAT_BC_CRED", SourceValue(sourceFields, recordCode, "nat_bc_cred")),
                Field("cst_cofins", "CST_COFINS", SourceValue(sourceFields, recordCode, "cst_cofins")),
                Field("vl_bc_cofins_tot", "VL_BC_COFINS_TOT", SourceValue(sourceFields, recordCode, "vl_bc_cofins_tot")),
                Field("quant_bc_cofins_tot", "QUANT_BC_COFINS_TOT", SourceValue(sourceFields, recordCode, "quant_bc_cofins_tot")),
                Field("aliq_cofins", "ALIQ_COFINS", SourceValue(sourceFields, recordCode, "aliq_cofins"))
            },
            _ => new[]
            {
                Field("valor", "VALOR", SourceValue(sourceFields, recordCode, "valor"))
            }
        };

        return fields.Select(field => field with { Source = $"motor:{module}:{recordCode}" }).ToArray();
    }

    /// <summary>
    /// Both value slots receive the same normalized text, so a fresh field starts with its original
    /// value equal to its current value. The final flag starts false.
    /// </summary>
    private static SpedRecordFieldDto Field(
        string name,
        string label,
        string value,
        bool editable = true,
        string source = "motor")
    {
        return new SpedRecordFieldDto(name, label, NormalizeFieldValue(name, value), NormalizeFieldValue(name, value), editable, source, false);
    }

    /// <summary>
    /// Blank values and non-date fields are trimmed, and codes in the digit list keep only their
    /// digits. Date fields try yyyyMMdd, then yyyy-MM-dd, then ddMMyyyy, and the first that parses
    /// wins, so an eight-digit value valid in both orders is read as yyyyMMdd. A date that matches
    /// no format is returned as-is and later fails the format check.
    /// </summary>
    private static string NormalizeFieldValue(string fieldName, string value)
    {
        var normalized = value.Trim();
        if (string.IsNullOrWhiteSpace(normalized) || !fieldName.StartsWith("dt_", StringComparison.OrdinalIgnoreCase))
        {
            return ShouldKeepOnlyDigits(fieldName) ? DigitsOnly(normalized) : normalized;
        }

        foreach (var format in new[] { "yyyyMMdd", "yyyy-MM-dd", "ddMMyyyy" })
        {
            if (DateTime.TryParseExact(normalized, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            {
                return date.ToString("ddMMyyyy", CultureInfo.InvariantCulture);
            }
        }

        return normalized;
    }

    /// <summary>
    /// Fields whose punctuation is dropped during normalization, so later length and checksum
    /// checks see only digits.
    /// </summary>
    private static bool ShouldKeepOnlyDigits(string fieldName)
    {
        return fieldName.ToLowerInvariant() is
            "cnpj" or "cpf" or "ie" or "cep" or "cod_mun" or "fone" or "fax" or "chv_nfe" or "crc" or
            "cod_pais" or "cod_mod" or "cod_sit" or "cst_icms" or "cst_pis" or "cst_cofins" or "cfop";
    }

    private static string DigitsOnly(string value) =>
        new(value.Where(char.IsDigit).ToArray());

    /// <summary>
    /// The record-scoped key wins, so "0100.nome" fills 0100 while plain "nome" fills 0000. A blank
    /// scoped value falls through to the plain key and then to the fallback. Found values are
    /// trimmed.
    /// </summary>
    private static string SourceValue(IReadOnlyDictionary<string, string> sourceFields, string recordCode, string fieldName, string fallback = "")
    {
        if (sourceFields.TryGetValue($"{recordCode}.{fieldName}", out var scopedValue) && !string.IsNullOrWhiteSpace(scopedValue))
        {
            return scopedValue.Trim();
        }

        return sourceFields.TryGetValue(fieldName, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value.Trim()
            : fallback;
    }

    /// <summary>
    /// A missing or blank row value becomes null, so records without a document or item key sort
    /// and match as having none.
    /// </summary>
    private static string? RowValue(IReadOnlyDictionary<string, string> row, string fieldName) =>
        row.TryGetValue(fieldName, out var value) && !string.IsNullOrWhiteSpace(value) ? value.Trim() : null;

    /// <summary>
    /// Uses the first field with a matching name, compared case-insensitively, and trims it; a
    /// missing field or null Fields gives "".
    /// </summary>
    private static string FieldValue(SpedRecordDto record, string fieldName)
    {
        return record.Fields?.FirstOrDefault(field => field.Name.Equals(fieldName, StringComparison.OrdinalIgnoreCase))?.Value.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Joins trimmed parts with "|" and turns null keys into "", for example ("C", "C100",
    /// "vl_doc", "K1", null) gives "C|C100|vl_doc|K1|". ApplyOverrides builds keys for both
    /// overrides and fields with this method, so any change must keep both sides consistent.
    /// </summary>
    public static string TargetKey(string blockCode, string recordCode, string fieldName, string? documentKey, string? itemCode) =>
        string.Join("|", blockCode.Trim(), recordCode.Trim(), fieldName.Trim(), documentKey?.Trim() ?? "", itemCode?.Trim() ?? "");

    /// <summary>
    /// Carries what exclusion and the warning need: the module and block to match, the key whose
    /// records are removed, and the number shown to the user.
    /// </summary>
    private sealed record BlockCDocumentWithoutAccessKey(string Module, string BlockCode, string DocumentKey, string DisplayNumber);

    private sealed record FieldFormatIssue(string FieldName, string Message, string HowToFix);
    private sealed record UserFacingValidationIssue(string Message, string HowToFix);
}
