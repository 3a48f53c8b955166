using GalroRa.Domain.Sales;

namespace GalroRa.Application.Sales;

/// <summary>Safe cashier explanation for repricing after a highly available checkout prepare.</summary>
public sealed class CashCheckoutChangedException : InvalidOperationException
{
    public CashCheckoutChangedException(long currentTotalMinor)
        : base("Checkout price or tax evidence changed; review the current total and prepare a new request.")
        => CurrentTotalMinor = currentTotalMinor;

    public long CurrentTotalMinor { get; }
}

/// <summary>Prepared bridge: no inventory or ledger mutation has occurred at this point.</summary>
public sealed record CashCheckoutAttempt(CashSaleDraft Draft, DateTime PreparedAtUtc);

/// <summary>Recent local cash decision needed for an ambiguous wire; contains no transfer secret.</summary>
public sealed record CashCheckoutRecovery(CashCheckoutAttempt Attempt, CashSaleCommitResult? CommittedSale);

/// <summary>Edition-supplied repricing hook. Base POS keeps no tax/price policy in the cashier terminal.</summary>
public sealed class UnavailableCashCheckoutQuoteProvider : IApprovedCashCheckoutQuoteProvider
{
    public Task<CashSaleDraft> RequoteAsync(CashSaleDraft proposed, CancellationToken cancellationToken)
        => throw new CashSaleDeniedException("APPROVED_QUOTE_UNAVAILABLE");
}

/// <summary>
/// Non-authoritative bridge used by high-availability cashier hosts.
///
/// PrepareAsync freezes a policy-evaluated draft locally without inventory
/// reservation or price-book restocking. CompleteAsync first returns exact
/// receipt recovery if the durable attempt already committed; otherwise it
/// requotes, verifies unchanged identity, and delegates to the original
/// immediate database commit boundary.
/// </summary>
public sealed class CashCheckoutCoordinator
{
    private readonly ICashSalePolicy _policy;
    private readonly ICashSaleRepository _sales;
    private readonly ICashCheckoutAttemptStore _attempts;
    private readonly IApprovedCashCheckoutQuoteProvider _quotes;

    public CashCheckoutCoordinator(
        ICashSalePolicy policy,
        ICashSaleRepository sales,
        ICashCheckoutAttemptStore attempts,
        IApprovedCashCheckoutQuoteProvider quotes)
    {
        _policy = policy;
        _sales = sales;
        _attempts = attempts;
        _quotes = quotes;
    }

    public Task<IReadOnlyList<CashCheckoutRecovery>> ListRecentAsync(
        Guid storeId,
        Guid terminalId,
        Guid employeeId,
        CancellationToken cancellationToken = default)
        => _attempts.ListRecentAsync(storeId, terminalId, employeeId, cancellationToken);

    /// <summary>Creates the preauthorized bridge row after an approved/current local requote.</summary>
    public async Task<CashCheckoutAttempt> PrepareAsync(CashSaleDraft proposedDraft, long? acknowledgedTotalMinor = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(proposedDraft);
        // Copies the line list so later changes by the caller cannot alter the draft being
        // validated and frozen.
        var proposed = proposedDraft with { Lines = proposedDraft.Lines.ToArray() };
        proposed.Validate();

        // The quote provider decides prices; the caller's amounts are only compared against its
        // result.
        var frozen = await _quotes.RequoteAsync(proposed, cancellationToken);
        // Identity is checked before price, so a quote for different items or another request is
        // refused outright rather than offered as a new total.
        ValidateQuoteIdentity(proposed, frozen);
        // A changed price is accepted only when the caller passes exactly the new total, which it
        // learns from CurrentTotalMinor after an earlier refusal.
        if (PriceEvidenceChanged(proposed, frozen) &&
            acknowledgedTotalMinor != frozen.Amounts.TotalMinor)
            throw new CashCheckoutChangedException(frozen.Amounts.TotalMinor);

        frozen.Validate();
        // Every frozen line must carry price evidence so completion can later compare it line by
        // line.
        if (frozen.Lines.Any(static line => line.PriceSnapshot is null))
            throw new CashSaleDeniedException("PRICE_EVIDENCE_MISSING");
        var decision = await _policy.EvaluateAsync(frozen, cancellationToken);
        if (!decision.Allowed)
            throw new CashSaleDeniedException(decision.ReasonCode);

        // Storing the attempt happens last, so a denied or changed quote leaves no attempt row.
        return await _attempts.PrepareAsync(frozen, cancellationToken);
    }

    public async Task<CashSaleCommitResult> CompleteAsync(Guid requestId, Guid storeId, Guid terminalId, Guid employeeId, CancellationToken cancellationToken = default)
    {
        // Reading the attempt first also ties the request to this store, terminal and employee
        // before any committed result is returned.
        var attempt = await _attempts.ReadAsync(requestId, storeId, terminalId, employeeId, cancellationToken);
        var committed = await _attempts.FindCommittedAsync(requestId, cancellationToken);
        // A retry after a completed commit returns the stored result flagged as already committed
        // instead of selling twice.
        if (committed is not null)
            return committed with { AlreadyCommitted = true };

        var frozen = await _quotes.RequoteAsync(attempt.Draft, cancellationToken);
        ValidateQuoteIdentity(attempt.Draft, frozen);
        // At completion no acknowledgement is possible; any drift since prepare refuses and
        // requires a new prepare.
        if (PriceEvidenceChanged(attempt.Draft, frozen))
            throw new CashCheckoutChangedException(frozen.Amounts.TotalMinor);

        // The frozen draft from prepare is committed, not the fresh quote, after confirming the
        // two match.
        return await new CashSaleUseCase(_policy, _sales).CompleteAsync(attempt.Draft, cancellationToken);
    }

    /// <summary>
    /// Lines are compared by position, so the same lines in another order count as changed.
    /// </summary>
    private static bool PriceEvidenceChanged(CashSaleDraft prior, CashSaleDraft current)
        => prior.CurrencyCode != current.CurrencyCode ||
           prior.PolicyVersion != current.PolicyVersion ||
           prior.Amounts != current.Amounts ||
           prior.Lines.Count != current.Lines.Count ||
           prior.Lines.Zip(current.Lines).Any(static pair => pair.First != pair.Second);

    private static void ValidateQuoteIdentity(CashSaleDraft proposed, CashSaleDraft current)
    {
        // Only product and quantity identify a line here; price fields are left to
        // PriceEvidenceChanged.
        if (current.RequestId != proposed.RequestId ||
            current.StoreId != proposed.StoreId ||
            current.TerminalId != proposed.TerminalId ||
            current.EmployeeId != proposed.EmployeeId ||
            current.ShiftId != proposed.ShiftId ||
            current.CashTenderedMinor != proposed.CashTenderedMinor ||
            current.Lines.Count != proposed.Lines.Count ||
            current.Lines.Zip(proposed.Lines).Any(static pair =>
                pair.First.ProductId != pair.Second.ProductId ||
                pair.First.Quantity != pair.Second.Quantity))
            throw new CashSaleDeniedException("QUOTE_SCOPE_CHANGED");
    }
}
