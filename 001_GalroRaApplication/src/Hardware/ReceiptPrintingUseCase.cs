/*
 * Defines receipt printer settings and claimed print jobs. A profile validates itself only once it
 * is marked configured. The unconfigured default is what the unavailable provider always returns.
 */
namespace GalroRa.Application.Hardware;

public sealed record ReceiptPrinterProfile(
    string ProfileId,
    int PaperMillimeters,
    int PrintableWidthDots,
    string Transport,
    bool AlwaysRaster,
    bool Configured)
{
    public static ReceiptPrinterProfile Unconfigured { get; } =
        new("UNCONFIGURED", 80, 576, "None", true, false);

    public void Validate()
    {
        // Unconfigured profiles skip every check, so the Unconfigured defaults are never
        // validated.
        if (!Configured) return;
        // A configured profile needs 58 or 80 mm paper, a width of 200 to 1200 dots, and EscPos or
        // WindowsSpooler transport. For example, 80 mm at 576 dots passes.
        if (string.IsNullOrWhiteSpace(ProfileId) || ProfileId.Length > 128
            || PaperMillimeters is not (58 or 80) || PrintableWidthDots is < 200 or > 1200
            || Transport is not ("EscPos" or "WindowsSpooler"))
        {
            throw new ArgumentException("Receipt printer profile is invalid.");
        }
    }
}

public sealed class UnavailableReceiptPrinterProfileProvider : IReceiptPrinterProfileProvider
{
    public ReceiptPrinterProfile Capture() => ReceiptPrinterProfile.Unconfigured;
}

public sealed record ReceiptPrintResult(ReceiptPrintOutcome Outcome, string? ErrorCode = null);

public sealed record ClaimedReceiptPrintJob(
    Guid JobId,
    Guid SaleId,
    Guid ReceiptSnapshotId,
    Guid ClaimId,
    string JobType,
    ReceiptPrinterProfile Profile,
    string ReceiptJson,
    int AttemptCount);
