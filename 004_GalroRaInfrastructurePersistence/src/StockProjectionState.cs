/*
 * Names the results of checking a stock projection: Verified, or one of three discrepancies.
 */
namespace GalroRa.Infrastructure.Persistence;

public enum StockProjectionState { Verified, MissingOpeningBalance, Mismatch, UnitConflict }
