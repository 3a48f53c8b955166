/*
 * Request records for opening shifts, recording shift expenses and counting cash, with money held
 * as long integers in minor units.
 */
namespace GalroRa.Infrastructure.Persistence;
public sealed record OpenShiftRequest(Guid ShiftId, Guid StoreId, Guid TerminalId, Guid EmployeeId, string CurrencyCode, long OpeningFloatMinor);
public sealed record ShiftExpenseRequest(Guid EventId, Guid ShiftId, Guid EmployeeId, long AmountMinor, string Reason);
public sealed record DenominationCount(long DenominationMinor, long Quantity);
