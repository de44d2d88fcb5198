/*
 * Turns text lines into a multi-page PDF and, separately, backfills product send events from
 * monitor requests already sent. EnsureMonitorReadyAsync reads up to 20 sent requests that no
 * event row references yet, paging downward by id through the shared _sendRequestScanBefore
 * cursor. It parses each request's last_response JSON into branch entries via
 * ExtractSentBranchPayloads, and for each payload file still on disk passes its product codes to
 * InsertProductSendEventsAsync. A missing table ends the work quietly, and a malformed response
 * skips only that request.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using MivaNia.Api.Models;
using Dapper;
using Npgsql;
using SkiaSharp;

namespace MivaNia.Api.Services;

public sealed partial class ProductMonitorService : IProductMonitorService
{
    private sealed partial record Lc224ReportBranch;

    private sealed record Lc224SalesReportRow(string BranchId, string InternalCode, string Barcode, string Description, decimal Quantity, decimal TotalSold);

    private sealed record PdfLine(string Text, bool Bold);

    // Upper bound (exclusive) on request ids for the next scan; 0 starts again from the newest.
    private long _sendRequestScanBefore;

    /// <summary>The program's PDF writer, for lines that are all regular (the DANFE).</summary>
    internal static byte[] DrawPdf(IEnumerable<string> lines) => DrawPdf(lines.Select(text => new PdfLine(text, false)));

    /// <summary>Lines in the monospace font, 8 pt, on A4 pages of a SkiaSharp PDF document; a new page when one is full, a line past 110 characters goes on below.</summary>
    private static byte[] DrawPdf(IEnumerable<PdfLine> lines)
    {
        using var output = new MemoryStream();
        using (var document = SKDocument.CreatePdf(output))
        using (var regular = new SKFont(SKTypeface.FromFamilyName("monospace"), 8))
        using (var bold = new SKFont(SKTypeface.FromFamilyName("monospace", SKFontStyle.Bold), 8))
        using (var paint = new SKPaint { Color = SKColors.Black })
        {
            // The page size is A4 in PDF points.
            var canvas = document.BeginPage(595, 842);
            // This is the baseline of the first line, measured from the top of the page.
            var y = 40f;
            foreach (var line in lines)
            {
                // An empty line becomes one empty piece so it still advances y by 12 and leaves a
                // blank row. Longer text is cut into 110-character pieces, so 250 characters draw
                // as 110, 110 and 30.
                foreach (var text in line.Text.Length == 0 ? [string.Empty] : line.Text.Chunk(110).Select(part => new string(part)))
                {
                    // The check runs before drawing. With y starting at 40 and stepping by 12,
                    // baselines 40 through 808 fit, which gives 65 rows per page; the next y of
                    // 820 opens a new page.
                    if (y > 812)
                    {
                        document.EndPage();
                        canvas = document.BeginPage(595, 842);
                        y = 40;
                    }

                    canvas.DrawText(text, 30, y, line.Bold ? bold : regular, paint);
                    y += 12;
                }
            }

            // This closes the last page. With no lines at all, the document still holds one blank
            // page.
            document.EndPage();
            document.Close();
        }

        // The bytes are copied only after the document and fonts are disposed, so the PDF is
        // complete.
        return output.ToArray();
    }

    private async Task EnsureMonitorReadyAsync(GestoresConnectionSettingsDto settings, CancellationToken cancellationToken)
    {
        var sendRequestRows = new List<(long RequestId, string? LastResponse)>();
        try
        {
            await using var connection = new NpgsqlConnection(DatabaseConnectionStrings.Support(settings, _gestoresBootstrap.SupportDatabaseName, 120));
            await connection.OpenAsync(cancellationToken);

            // A request stays eligible until some event row references it; each call handles at
            // most 20, continuing below the previous batch and starting from the newest once
            // the older ones run out.
            await using var sendRequestsCommand = new NpgsqlCommand("""
select id, last_response
from monitor_send_requests request
where request.status = 'sent'
  and request.last_response is not null
  and (@before = 0 or request.id < @before)
  and not exists (
        select 1
        from monitor_product_send_events event
        where event.request_id = request.id
      )
order by request.id desc
limit 20;
""", connection);
            // The cursor is read atomically because overlapping calls may share it.
            sendRequestsCommand.Parameters.AddWithValue("before", Interlocked.Read(ref _sendRequestScanBefore));

            await using (var reader = await sendRequestsCommand.ExecuteReaderAsync(cancellationToken))
            {
                while (await reader.ReadAsync(cancellationToken))
                {
                    sendRequestRows.Add((reader.GetInt64(0), GetString(reader, 1)));
                }
            }

            // Rows come newest first, so after a full batch of 20 the next call scans below the
            // smallest id seen. For ids 100 down to 81, the cursor becomes 81. A short batch means
            // the older requests have run out, so the cursor resets to 0.
            Interlocked.Exchange(ref _sendRequestScanBefore, sendRequestRows.Count < 20 ? 0 : sendRequestRows[^1].RequestId);
        }
        catch (PostgresException exception) when (exception.SqlState == "42P01")
        {
            return;
        }

        foreach (var row in sendRequestRows)
        {
            SentBranchPayload[] sentBranches;
            try
            {
                // ToArray runs the lazy iterator inside the try, so a JsonException from parsing
                // is caught here rather than later.
                sentBranches = ExtractSentBranchPayloads(row.LastResponse).ToArray();
            }
            catch (JsonException)
            {
                continue;
            }

            for (var index = 0; index < sentBranches.Length; index++)
            {
                var branch = sentBranches[index];
                // If every payload file of a request is missing, no event gets inserted, so the
                // request stays eligible for later scans.
                if (!File.Exists(branch.PayloadFile))
                {
                    continue;
                }

                var productCodes = await ReadPayloadProductCodesAsync(branch.PayloadFile, cancellationToken);
                await InsertProductSendEventsAsync(
                    settings,
                    row.RequestId,
                    branch.BranchId,
                    branch.BranchName,
                    branch.ScenarioCode,
                    branch.PayloadFile,
                    branch.ResponseBody,
                    productCodes,
                    cancellationToken);
            }
        }
    }

    private static IEnumerable<SentBranchPayload> ExtractSentBranchPayloads(string? lastResponse)
    {
        // A null or blank response yields no entries.
        if (string.IsNullOrWhiteSpace(lastResponse))
        {
            yield break;
        }

        using var document = JsonDocument.Parse(lastResponse);
        // Only a top-level JSON array is read; any other root yields nothing.
        if (document.RootElement.ValueKind != JsonValueKind.Array)
        {
            yield break;
        }

        foreach (var element in document.RootElement.EnumerateArray())
        {
            if (element.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            var branchId = ReadJsonString(element, "branchId");
            var payloadFile = ReadJsonString(element, "payloadFile");
            // Entries without branchId or payloadFile are skipped. The other three fields are
            // passed on as read.
            if (string.IsNullOrWhiteSpace(branchId) || string.IsNullOrWhiteSpace(payloadFile))
            {
                continue;
            }

            yield return new SentBranchPayload(
                branchId,
                ReadJsonString(element, "branchName"),
                ReadJsonString(element, "scenario"),
                payloadFile,
                ReadJsonString(element, "responseBody"));
        }
    }
}
