using Microsoft.EntityFrameworkCore;
using GalroRa.Application.Services;
using GalroRa.Domain.Entities;
using GalroRa.Domain.Enums;

namespace GalroRa.Infrastructure.Persistence;

/// <summary>
/// Verified is the only state meaning the projection matched.
/// </summary>
public enum StockProjectionState { Verified, MissingOpeningBalance, Mismatch, UnitConflict }
