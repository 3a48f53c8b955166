/*
 * Completes a cash sale in three ordered steps: copy and validate the draft, ask the policy, then
 * commit through the repository. A denial throws CashSaleDeniedException carrying the policy's
 * reason code, and the repository is not called.
 */
using GalroRa.Domain.Sales;

namespace GalroRa.Application.Sales;

public sealed partial class CashSaleDeniedException : InvalidOperationException
{
    public CashSaleDeniedException(string reasonCode)
        : base($"Cash sale was denied: {reasonCode}.") => ReasonCode = reasonCode;

    public string ReasonCode { get; }
}

public sealed class CashSaleUseCase
{
    private readonly ICashSalePolicy _policy;
    private readonly ICashSaleRepository _repository;

    public CashSaleUseCase(ICashSalePolicy policy, ICashSaleRepository repository)
    {
        _policy = policy;
        _repository = repository;
    }

    public async Task<CashSaleCommitResult> CompleteAsync(
        CashSaleDraft draft,
        CancellationToken cancellationToken = default
    )
    {
        ArgumentNullException.ThrowIfNull(draft);

        // Copying the lines into a new array lets policy and repository see the same validated
        // snapshot, even if the caller's list changes afterwards.
        var frozen = draft with { Lines = draft.Lines.ToArray() };
        frozen.Validate();

        var decision = await _policy.EvaluateAsync(frozen, cancellationToken);
        if (!decision.Allowed)
        {
            throw new CashSaleDeniedException(decision.ReasonCode);
        }

        return await _repository.CommitAsync(frozen, cancellationToken);
    }
}
