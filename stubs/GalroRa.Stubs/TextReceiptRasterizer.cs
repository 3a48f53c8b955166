// Stand-in for the host's receipt renderer (IReceiptRasterizer), which belongs to its display stack.
// It lays the claimed job's receipt JSON out as plain text lines and returns their UTF-8 bytes.
using System.Text;
using System.Text.Json;
using GalroRa.Application.Hardware;

namespace GalroRa.Stubs;

public sealed class TextReceiptRasterizer : IReceiptRasterizer
{
    public Task<byte[]> RenderAsync(ClaimedReceiptPrintJob job, CancellationToken cancellationToken)
    {
        using var receipt = JsonDocument.Parse(job.ReceiptJson);
        var root = receipt.RootElement;
        var text = new StringBuilder();
        if (job.JobType == "Reprint") text.AppendLine("*** REPRINT ***");
        text.AppendLine($"Order {root.GetProperty("orderSequence").GetInt64()}  {root.GetProperty("committedAtUtc").GetString()}");
        foreach (var line in root.GetProperty("lines").EnumerateArray())
            text.AppendLine($"{line.GetProperty("Quantity").GetDecimal()} x {line.GetProperty("Description").GetString()}  {line.GetProperty("Amounts").GetProperty("TotalMinor").GetInt64()}");
        var amounts = root.GetProperty("amounts");
        text.AppendLine($"Tax {amounts.GetProperty("TaxMinor").GetInt64()}  Total {amounts.GetProperty("TotalMinor").GetInt64()} {root.GetProperty("currency").GetString()}");
        text.AppendLine($"Cash {root.GetProperty("tenderedMinor").GetInt64()}  Change {root.GetProperty("changeMinor").GetInt64()}");
        return Task.FromResult(Encoding.UTF8.GetBytes(text.ToString()));
    }
}
