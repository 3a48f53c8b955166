/*
 * Policy verdict; when Allowed is false, ReasonCode becomes the denial exception's code.
 */
namespace GalroRa.Application.Sales;

public sealed record CashSalePolicyDecision(bool Allowed, string ReasonCode);
