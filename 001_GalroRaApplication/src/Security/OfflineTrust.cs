/*
 * Declares the terminal trust contracts: clock checkpoints and states, a vault for named secrets,
 * and verifiers that turn signed byte envelopes into a snapshot or terminal configuration for an
 * expected scope. It also covers token validation into an employee identity, activation status and
 * operating modes. Each validator takes the current time as an argument instead of reading a
 * clock.
 */
using GalroRa.Domain;
using GalroRa.Domain.Sales;

namespace GalroRa.Application.Security;

public enum ClockState { Trusted, Suspicious, Unknown }

public interface IClockCheckpointStore
{
    ClockCheckpoint Read();
    void Write(ClockCheckpoint checkpoint);
}

public interface ISessionSecretVault
{
    void Save(string name, ReadOnlySpan<byte> secret);
    byte[] Read(string name);
    void Delete(string name);
}

public interface ISignedSnapshotVerifier
{
    VerifiedAuthorizationSnapshot Validate(
        ReadOnlyMemory<byte> envelope,
        TerminalScope expectedScope,
        DateTimeOffset nowUtc);
}

public interface ISignedConfigurationVerifier
{
    /// <summary>
    /// Unlike the snapshot verifier, this one also takes a minimum cursor value.
    /// </summary>
    VerifiedTerminalConfiguration Validate(
        ReadOnlyMemory<byte> envelope,
        TerminalScope expectedScope,
        long minimumCursor,
        DateTimeOffset nowUtc);
}

public interface IApprovedCashSaleRules
{
    bool Validate(CashSaleDraft draft);
}

public interface ITokenValidator
{
    VerifiedEmployeeIdentity Validate(
        string token,
        TerminalScope expectedScope,
        DateTimeOffset nowUtc);
}

public interface ITerminalActivationClient
{
    Task<TerminalStatus> GetStatusAsync(
        TerminalScope scope,
        CancellationToken cancellationToken);
}

public interface ITrustContextProvider
{
    TrustContext GetCurrent();
}

public enum OperatingMode
{
    RecoveryOnly,
    Online,
    OfflineGrace,
    RestrictedCash,
    HardStop
}

public enum TerminalStatus { Unactivated, Active, Revoked }
