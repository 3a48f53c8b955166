using Microsoft.EntityFrameworkCore;

namespace GalroRa.Infrastructure.Persistence;

/// <summary>
/// ExpectedStockVersion pairs with the stock Version incremented on each adjustment.
/// </summary>
public sealed record StockCountRequest(Guid CountId,Guid StoreId,Guid TerminalId,Guid EmployeeId,Guid ProductId,string UnitCode,long ExpectedStockVersion,decimal CountedQuantity,string Reason);

// Least-privilege adapter default: no stock-count permission exists until a real policy authorizer is injected.
public sealed class UnavailableStockCountAuthorizer:IStockCountAuthorizer{public Task<string?> AuthorizeAsync(StockCountRequest request,CancellationToken ct)=>Task.FromResult<string?>(null);}
