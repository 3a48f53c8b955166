/*
 * Tests the terminal's security layer end to end against temporary databases and an in-memory
 * configuration backend. The tests cover sealing and restoring the database key, opening an
 * encrypted storage session, and moving signed preview policies from backend to staged to active,
 * with receipts sent back. They also check how the trust evaluator picks an operating mode, the
 * clock integrity checks, screen gating and configuration ownership. Shared helpers build a fixed
 * terminal scope and a trust context that each test varies one field at a time, so every assertion
 * isolates a single rule.
 */
using System.Security.Cryptography;
using System.Text;
using GalroRa.Application.Configuration;
using GalroRa.Application.Navigation;
using GalroRa.Application.Security;
using GalroRa.Domain;
using GalroRa.Infrastructure.Persistence;
using GalroRa.Infrastructure.Security;
using GalroRa.Stubs;
using Microsoft.EntityFrameworkCore;

namespace GalroRa.Tests;

public class SecurityTests
{
    /// <summary>
    /// Long enough for Seal to accept, unlike the nine-character "too short" refused below; every
    /// seal and unseal in this class uses it.
    /// </summary>
    private const string Passphrase = "correct horse battery staple";

    [Fact]
    public async Task Key_store_provisions_recovers_and_opens_a_ready_session()
    {
        // Each run gets its own folder, so the key store never finds a key file left by another
        // test.
        var folder = TestDatabase.NewFolder();
        var keyPath = Path.Combine(folder, "terminal.key");
        var keys = new WindowsDatabaseKeyStore(keyPath);
        // CreateNew writes the key file and returns a recovery envelope sealed with the
        // passphrase; LoadExisting then reads the raw key back from that file.
        var recovery = keys.CreateNew(Passphrase);
        var key = keys.LoadExisting();
        using var test = await TestDatabase.CreateAsync(key: key);

        // The envelope from creation and a later fresh export must both unseal to the stored key,
        // so either one can restore the terminal.
        Assert.Equal(key, RecoveryKeyEnvelope.Unseal(recovery, Passphrase));
        Assert.Equal(key, RecoveryKeyEnvelope.Unseal(keys.ExportRecovery(Passphrase), Passphrase));
        // Once the key file exists, both creating and importing into the same path throw rather
        // than overwrite the key that protects the existing database.
        Assert.Throws<IOException>(() => keys.CreateNew(Passphrase));
        Assert.Throws<IOException>(() => keys.ImportNew(recovery, Passphrase));
        // Importing the recovery envelope into a new path gives the same key, which is how a
        // replacement key file is rebuilt.
        var imported = new WindowsDatabaseKeyStore(Path.Combine(folder, "imported.key"));
        imported.ImportNew(recovery, Passphrase);
        Assert.Equal(key, imported.LoadExisting());

        // The session is built only from the database path and key path. It is disposed before the
        // failure cases below reopen the same files.
        using (var session = await EncryptedSaleStorageSession.OpenReadyAsync(test.Database.DatabasePath, keyPath))
        {
            await using (var db = session.ContextFactory.CreateDbContext()) Assert.Empty(await db.Sales.ToListAsync());
            // The verified backup must produce a real file at the returned path.
            Assert.True(File.Exists(session.Backups.CreateVerified(Path.Combine(folder, "session.db")).Path));
        }
        // A missing database file and a missing key file each fail with FileNotFoundException
        // before any session is returned.
        await Assert.ThrowsAsync<FileNotFoundException>(() => EncryptedSaleStorageSession.OpenReadyAsync(Path.Combine(folder, "missing.db"), keyPath));
        await Assert.ThrowsAsync<FileNotFoundException>(() => EncryptedSaleStorageSession.OpenReadyAsync(test.Database.DatabasePath, Path.Combine(folder, "missing.key")));
        using var unmigrated = await TestDatabase.CreateAsync(migrate: false, key: key);
        // A database created without migrations opens with the right key but is refused as not
        // ready, with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => EncryptedSaleStorageSession.OpenReadyAsync(unmigrated.Database.DatabasePath, keyPath));
        // Removes the key files and the backup made in this test.
        Directory.Delete(folder, recursive: true);
    }

    [Fact]
    public void Recovery_envelope_unseals_only_with_its_passphrase_and_bytes()
    {
        // The store's keys are 32 bytes; Seal rejects a 16-byte key at the end of this test.
        var key = RandomNumberGenerator.GetBytes(32);
        var envelope = RecoveryKeyEnvelope.Seal(key, Passphrase);

        Assert.Equal(key, RecoveryKeyEnvelope.Unseal(envelope, Passphrase));
        // ThrowsAny accepts subclasses of CryptographicException, so the exact failure type for a
        // wrong passphrase can vary.
        Assert.ThrowsAny<CryptographicException>(() => RecoveryKeyEnvelope.Unseal(envelope, Passphrase + "!"));
        // Flipping one bit of the last byte must make Unseal fail even with the right passphrase,
        // so the envelope's bytes are checked, not only decrypted.
        envelope[^1] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => RecoveryKeyEnvelope.Unseal(envelope, Passphrase));
        Assert.Throws<ArgumentException>(() => RecoveryKeyEnvelope.Seal(key, "too short"));
        Assert.Throws<ArgumentException>(() => RecoveryKeyEnvelope.Seal(new byte[16], Passphrase));
    }

    /// <summary>
    /// One random terminal id per test run. The client in Backend is built with the same Guid, so
    /// its deliveries carry the terminal id that Scope expects.
    /// </summary>
    private static readonly Guid Terminal = Guid.NewGuid();
    private static readonly TerminalScope Scope = new("tenant-1", "store-1", Terminal.ToString());

    /// <summary>
    /// The backend object serves as the HttpClient's handler, so requests never leave the process.
    /// The verifier trusts only the backend's issuer and its single key id.
    /// </summary>
    private static (TerminalConfigurationBackend Backend, TerminalPreviewPolicyClient Client, Rs256PreviewPolicyVerifier Verifier) Backend()
    {
        var backend = new TerminalConfigurationBackend();
        var client = new TerminalPreviewPolicyClient(new HttpClient(backend) { BaseAddress = new Uri("http://127.0.0.1/") }, RSA.Create(2048), Terminal);
        return (backend, client, new Rs256PreviewPolicyVerifier(backend.Issuer, new Dictionary<string, RSAParameters> { [backend.KeyId] = backend.PublicKey }));
    }

    [Fact]
    public async Task Preview_policy_travels_from_backend_to_active_and_receipts_go_back()
    {
        using var test = await TestDatabase.CreateAsync();
        var (backend, client, verifier) = Backend();
        var store = new EncryptedPreviewPolicyStore(test.Factory, verifier);
        var now = DateTimeOffset.UtcNow;
        // Fetches the newest delivery past the given cursor, verifies it for Scope at the fixed
        // time, and stages the raw bytes together with the verified result. The null-forgiving
        // operators assume a delivery exists and passes validation.
        async Task<(VerifiedTerminalConfiguration, byte[])> StageLatestAsync(long after)
        {
            var delivery = (await client.LatestAsync(after))!;
            var envelope = Encoding.UTF8.GetBytes(delivery.Envelope);
            var verified = verifier.Validate(envelope, Scope, after, now)!;
            await store.StageAsync(Scope, envelope, verified, now);
            return (verified, envelope);
        }

        backend.Publish(Scope, 1, new Dictionary<string, object?> { ["theme"] = "dark", ["graceMinutes"] = 30 }, now.AddMinutes(-1), now.AddHours(1));
        await StageLatestAsync(0);
        // After cursor 1, nothing newer is published, so the client returns null.
        Assert.Null(await client.LatestAsync(1));
        // Activation away from a safe point is refused. The second refusal still adds only one "1
        // Deferred" receipt to the list checked below.
        Assert.False(await store.ActivateAtSafePointAsync(Scope, safePoint: false, now));
        Assert.False(await store.ActivateAtSafePointAsync(Scope, safePoint: false, now));
        Assert.True(await store.ActivateAtSafePointAsync(Scope, safePoint: true, now));
        var active = await store.ActiveAsync(Scope, now);
        Assert.Equal(1, active!.Cursor);
        // The numeric setting published as the int 30 comes back as a long, 30L, after the round
        // trip.
        Assert.Equal(["dark", 30L], [active.PreviewSettings["theme"], active.PreviewSettings["graceMinutes"]]);

        backend.Publish(Scope, 2, new Dictionary<string, object?> { ["theme"] = "light" }, now.AddMinutes(-1), now.AddHours(1));
        var (second, secondEnvelope) = await StageLatestAsync(1);
        // Cursor 3 sets theme to null, and both 2 and 3 are staged before the next activation.
        backend.Publish(Scope, 3, new Dictionary<string, object?> { ["theme"] = null }, now.AddMinutes(-1), now.AddHours(1));
        await StageLatestAsync(2);
        // A single activation moves straight to the newest staged cursor, 3, so cursor 2 is never
        // applied.
        Assert.True(await store.ActivateAtSafePointAsync(Scope, safePoint: true, now));
        Assert.Equal(3, await store.ActiveCursorAsync(Scope));
        // Re-staging the older cursor 2 after 3 is active throws InvalidDataException, so the
        // active policy cannot move backwards.
        await Assert.ThrowsAsync<InvalidDataException>(() => store.StageAsync(Scope, secondEnvelope, second, now));
        // A rejection is recorded even for cursor 4, which was never staged.
        await store.RejectAsync(Scope, 4, now);
        await store.RejectAsync(Scope, 2, now);

        var receipts = await store.PendingReceiptsAsync(Scope.TerminalId);
        // Receipts are grouped by cursor and keep their event order within each cursor. The
        // rejection of 4 was recorded before the rejection of 2, yet it is listed last.
        Assert.Equal(["1 Downloaded", "1 Deferred", "1 Applied", "2 Downloaded", "2 Rejected", "3 Downloaded", "3 Applied", "4 Rejected"], receipts.Select(x => $"{x.Cursor} {x.State}"));
        foreach (var receipt in receipts)
        {
            // Each receipt is posted before it is marked sent, so a failed post leaves it pending
            // and it will be sent again.
            await client.ReceiptAsync(new PreviewPolicyReceipt(receipt.Id, receipt.Cursor, receipt.State));
            await store.MarkReceiptSentAsync(receipt.Id, now);
        }
        Assert.Empty(await store.PendingReceiptsAsync(Scope.TerminalId));
        Assert.Equal(8, backend.Receipts.Count);
    }

    [Fact]
    public void Preview_verifier_and_client_refuse_what_they_cannot_trust()
    {
        var (backend, _, verifier) = Backend();
        var now = DateTimeOffset.UtcNow;
        var envelope = backend.Publish(Scope, 2, new Dictionary<string, object?> { ["theme"] = "dark" }, now.AddMinutes(-1), now.AddHours(1));
        byte[] Bytes(string value) => Encoding.UTF8.GetBytes(value);
        // A hand-built claim set for the same scope and cursor with empty settings, signed
        // separately to build the tampered variants below.
        var payload = $"{{\"iss\":\"{backend.Issuer}\",\"tenantId\":\"tenant-1\",\"storeId\":\"store-1\",\"terminalId\":\"{Terminal}\",\"cursor\":2,\"registryVersion\":\"r1\",\"iat\":{now.AddMinutes(-1).ToUnixTimeSeconds()},\"exp\":{now.AddHours(1).ToUnixTimeSeconds()},\"settings\":{{}}}}";

        // Validate takes the cursor as a floor: the envelope with cursor 2 passes at 2 and fails
        // at 3 in the checks below. Every refusal returns null rather than throwing.
        Assert.NotNull(verifier.Validate(Bytes(envelope), Scope, 2, now));
        Assert.NotNull(verifier.Validate(Bytes(backend.Sign(payload)), Scope, 2, now));
        var parts = envelope.Split('.');
        // The header and payload of one envelope combined with the signature of another fail,
        // because the signature must match the exact bytes it was made for.
        Assert.Null(verifier.Validate(Bytes($"{parts[0]}.{parts[1]}.{backend.Sign(payload).Split('.')[2]}"), Scope, 2, now));
        Assert.Null(verifier.Validate(Bytes(backend.Sign(payload, keyId: "unknown")), Scope, 2, now));
        Assert.Null(verifier.Validate(Bytes(envelope), Scope with { StoreId = "store-2" }, 2, now));
        Assert.Null(verifier.Validate(Bytes(envelope), Scope, 3, now));
        // Two hours after the fixed time is past the envelope's expiry at one hour.
        Assert.Null(verifier.Validate(Bytes(envelope), Scope, 2, now.AddHours(2)));
        // A payload that repeats the "cursor" claim is refused, so it cannot be read as either 2
        // or 9.
        Assert.Null(verifier.Validate(Bytes(backend.Sign(payload.Replace("\"cursor\":2", "\"cursor\":2,\"cursor\":9"))), Scope, 2, now));
        Assert.Null(verifier.Validate(Bytes("not-a-jws"), Scope, 2, now));
        // The constructor refuses an HttpClient aimed at a host other than the loopback one used
        // in Backend.
        Assert.Throws<ArgumentException>(() => new TerminalPreviewPolicyClient(new HttpClient { BaseAddress = new Uri("http://config.example/") }, RSA.Create(2048), Terminal));
    }

    private static readonly TerminalScope Till = new("tenant-1", "store-1", "till-1");
    /// <summary>
    /// A fixed instant keeps the expiry, offline-window and clock arithmetic below exact.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 12, 1, 12, 0, 0, TimeSpan.Zero);

    private static TrustContext Trust(bool online = true, ClockState clock = ClockState.Trusted, TimeSpan? sinceExpiry = null, bool flaggedCash = true)
    {
        // The snapshot expires at Now minus sinceExpiry. The default of minus one hour puts expiry
        // an hour ahead, so the policy is still current; a positive value means it expired that
        // long ago.
        var expires = Now - (sinceExpiry ?? TimeSpan.FromHours(-1));
        // The snapshot grants a cash sale and reports.view, enables only the "analytics"
        // capability, and carries windows of 2 and 1 hours. flaggedCash decides whether cash sales
        // survive restricted mode.
        var snapshot = new VerifiedAuthorizationSnapshot(Till, "emp-1", "policy-1", expires.AddHours(-8), expires,
            new HashSet<string> { "sale.create.cash", "reports.view" }, new HashSet<string> { "analytics" }, TimeSpan.FromHours(2), TimeSpan.FromHours(1), flaggedCash);
        // The boolean after online is the offline employee authentication, and the identity token
        // stays valid for an hour past Now.
        return new TrustContext(TerminalStatus.Active, Till, new VerifiedEmployeeIdentity(Till, "emp-1", "token-1", Now.AddHours(1)), snapshot, online, true, clock, Now);
    }

    [Fact]
    public void Trust_evaluator_chooses_the_operating_mode_by_the_offline_windows()
    {
        var trust = new TrustEvaluator();
        Assert.Equal(new AuthorizationDecision(true, OperatingMode.Online, "ALLOWED"), trust.Evaluate(Trust(), "reports.view"));
        // Offline, one hour past expiry, the terminal is in grace. At 2.5 hours it is in
        // restricted cash, and at 3 hours it reaches a hard stop, matching the snapshot's 2-hour
        // and 1-hour windows laid end to end.
        Assert.Equal(OperatingMode.OfflineGrace, trust.Evaluate(Trust(online: false, sinceExpiry: TimeSpan.FromHours(1)), "reports.view").Mode);
        var restricted = Trust(online: false, sinceExpiry: TimeSpan.FromHours(2.5));
        Assert.Equal(new AuthorizationDecision(true, OperatingMode.RestrictedCash, "ALLOWED"), trust.Evaluate(restricted, "sale.create.cash"));
        // In restricted mode only cash sales pass. reports.view is refused even though it is
        // granted.
        Assert.Equal("RESTRICTED_OPERATION", trust.Evaluate(restricted, "reports.view").ReasonCode);
        // With the cash flag off, restricted mode refuses cash sales too.
        Assert.Equal("RESTRICTED_OPERATION", trust.Evaluate(Trust(online: false, sinceExpiry: TimeSpan.FromHours(2.5), flaggedCash: false), "sale.create.cash").ReasonCode);
        Assert.Equal(new AuthorizationDecision(false, OperatingMode.HardStop, "OFFLINE_HARD_STOP"), trust.Evaluate(Trust(online: false, sinceExpiry: TimeSpan.FromHours(3)), "sale.create.cash"));
    }

    [Fact]
    public async Task Trust_evaluator_denies_with_the_first_failing_reason()
    {
        var trust = new TrustEvaluator();
        var context = Trust();
        // Asserts that the decision is a denial and returns only its reason code, so each line
        // below tests one failing condition.
        string Reason(TrustContext value, string action = "reports.view", string? feature = null)
        {
            var decision = trust.Evaluate(value, action, feature);
            Assert.False(decision.Allowed);
            return decision.ReasonCode;
        }

        Assert.Equal("TERMINAL_REVOKED", Reason(context with { TerminalStatus = TerminalStatus.Revoked }));
        Assert.Equal("TERMINAL_NOT_ACTIVATED", Reason(context with { TerminalStatus = TerminalStatus.Unactivated }));
        Assert.Equal("SIGNED_POLICY_UNAVAILABLE", Reason(context with { Snapshot = null }));
        // A snapshot for another store counts as no signed policy at all.
        Assert.Equal("SIGNED_POLICY_UNAVAILABLE", Reason(context with { Snapshot = context.Snapshot! with { Scope = Till with { StoreId = "store-2" } } }));
        // Offline, the evaluator also requires the employee to have re-authenticated on the
        // terminal.
        Assert.Equal("EMPLOYEE_REAUTH_REQUIRED", Reason(context with { IsOnline = false, OfflineEmployeeAuthenticated = false }));
        Assert.Equal("CLOCK_UNVERIFIED", Reason(context with { Clock = ClockState.Unknown }));
        Assert.Equal("CLOCK_SUSPICIOUS", Reason(context with { Clock = ClockState.Suspicious }));
        // refund.create is absent from the snapshot's grants, and "loyalty" below is absent from
        // its enabled capabilities.
        Assert.Equal("GRANT_MISSING", Reason(context, "refund.create"));
        Assert.Equal("FEATURE_DISABLED", Reason(context, feature: "loyalty"));

        // Contexts built only from the unavailable stubs must fail closed. When status and
        // snapshot both fail, the terminal status is reported first; once the status is fixed, the
        // missing policy is reported.
        var contracts = new UnavailableTrustContracts();
        var unavailable = context with
        {
            TerminalStatus = await contracts.GetStatusAsync(Till, default),
            Snapshot = contracts.Validate(Array.Empty<byte>(), Till, Now),
            OnlineIdentity = new UnavailableTokenValidator().Validate("token", Till, Now)
        };
        Assert.Equal("TERMINAL_NOT_ACTIVATED", Reason(unavailable));
        Assert.Equal("SIGNED_POLICY_UNAVAILABLE", Reason(unavailable with { TerminalStatus = TerminalStatus.Active }));
    }

    [Fact]
    public void Clock_integrity_trusts_runtime_time_only_within_tolerance()
    {
        var tolerance = TimeSpan.FromMinutes(2);
        // The wall clock moved 4 minutes while 3 minutes of runtime elapsed, a 1-minute drift
        // inside the 2-minute tolerance, so the clock is Trusted. At 6 minutes the drift is 3
        // minutes and the clock is Suspicious.
        Assert.Equal(ClockState.Trusted, ClockIntegrity.EvaluateRuntime(Now, TimeSpan.FromMinutes(3), Now.AddMinutes(4), tolerance));
        Assert.Equal(ClockState.Suspicious, ClockIntegrity.EvaluateRuntime(Now, TimeSpan.FromMinutes(3), Now.AddMinutes(6), tolerance));
        // Negative elapsed time gives no verdict, and neither does the zero-elapsed case with a
        // 6-minute tolerance; both are Unknown.
        Assert.Equal(ClockState.Unknown, ClockIntegrity.EvaluateRuntime(Now, TimeSpan.FromMinutes(-1), Now, tolerance));
        Assert.Equal(ClockState.Unknown, ClockIntegrity.EvaluateRuntime(Now, TimeSpan.Zero, Now, TimeSpan.FromMinutes(6)));

        var checkpoint = new ClockCheckpoint(Now, Now.AddMinutes(-30));
        // After a restart, a clock 10 minutes behind the checkpoint is Suspicious, while 1 minute
        // behind is only Unknown. None of the restart cases yields Trusted.
        Assert.Equal(ClockState.Suspicious, ClockIntegrity.EvaluateAfterRestart(checkpoint, Now.AddMinutes(-10), tolerance));
        Assert.Equal(ClockState.Suspicious, ClockIntegrity.EvaluateAfterRestart(checkpoint with { LastObservedUtc = Now.AddHours(-1) }, Now.AddMinutes(-40), tolerance));
        Assert.Equal(ClockState.Unknown, ClockIntegrity.EvaluateAfterRestart(checkpoint, Now.AddMinutes(-1), tolerance));
        // A missing checkpoint or a negative tolerance yields Unknown instead of an exception.
        Assert.Equal(ClockState.Unknown, ClockIntegrity.EvaluateAfterRestart(null!, Now.AddMinutes(-10), tolerance));
        Assert.Equal(ClockState.Unknown, ClockIntegrity.EvaluateAfterRestart(checkpoint, Now.AddMinutes(-10), TimeSpan.FromMinutes(-1)));
    }

    [Fact]
    public void Screen_access_follows_catalog_gates_and_trust()
    {
        var screens = new ScreenAccessResolver(new TrustEvaluator());
        // False means a production workspace rather than demo, with the default trust context
        // whose grants and capabilities the custom screen relies on.
        var production = new ScreenAccessEvidence(false, Trust());
        (ScreenAccessState, string) Decide(ScreenAccessDecision decision) => (decision.State, decision.ReasonCode);

        Assert.Equal((ScreenAccessState.Available, "AUTH_ENTRY"), Decide(screens.Resolve(ScreenId.Auth, production)));
        Assert.Equal((ScreenAccessState.Hidden, "NOT_IMPLEMENTED"), Decide(screens.Resolve(ScreenId.Dashboard, production)));
        // CashDesk is implemented, according to the availability check at the end, yet it stays
        // hidden in production.
        Assert.Equal((ScreenAccessState.Hidden, "PRODUCTION_IMPLEMENTATION_UNAVAILABLE"), Decide(screens.Resolve(ScreenId.CashDesk, production)));
        Assert.Equal((ScreenAccessState.Available, "DEMO_ONLY"), Decide(screens.Resolve(ScreenId.Checkout, production with { DemoWorkspace = true })));
        Assert.Throws<ArgumentOutOfRangeException>(() => screens.Resolve((ScreenId)99, production));

        // A custom verified-ready screen requiring the "analytics" capability and the reports.view
        // grant, both present in Trust(). The variants below change one requirement each.
        var reports = new ScreenDefinition("X-01", "Reports", ScreenArtifact.Page, "L3", "", "VS-09", ScreenImplementation.VerifiedReady,
            RequiredCapability: "analytics", RequiredGrant: "reports.view");
        Assert.Equal((ScreenAccessState.Available, "VERIFIED"), Decide(screens.Resolve(reports, production)));
        // A missing capability locks the screen only when the evidence has an upgrade reason for
        // its id, and that reason is shown as the screen's reason. Without one, the next line
        // shows the screen hidden.
        var locked = screens.Resolve(reports with { RequiredCapability = "loyalty" }, production with { VerifiedUpgradeReasons = new Dictionary<string, string> { ["X-01"] = "Needs the loyalty plan." } });
        Assert.Equal((ScreenAccessState.Locked, "Needs the loyalty plan."), (locked.State, locked.VerifiedReason));
        Assert.Equal((ScreenAccessState.Hidden, "FEATURE_DISABLED"), Decide(screens.Resolve(reports with { RequiredCapability = "loyalty" }, production)));
        Assert.Equal((ScreenAccessState.Hidden, "GRANT_MISSING"), Decide(screens.Resolve(reports with { RequiredGrant = "refund.create" }, production)));
        // The "IND" tier needs the screen's own id listed in the enabled industry modules, as the
        // following line shows.
        Assert.Equal((ScreenAccessState.Hidden, "INDUSTRY_NOT_VERIFIED"), Decide(screens.Resolve(reports with { Tier = "IND" }, production)));
        Assert.Equal(ScreenAccessState.Available, screens.Resolve(reports with { Tier = "IND" }, production with { EnabledIndustryModules = new HashSet<string> { "X-01" } }).State);
        Assert.Equal((ScreenAccessState.Hidden, "DEVICE_UNAVAILABLE"), Decide(screens.Resolve(reports with { RequiredDeviceCapability = "scale" }, production)));

        var availability = new FirstReleaseScreenAvailability();
        // Only Auth, CashDesk and Checkout count as implemented, in enum order.
        Assert.Equal([ScreenId.Auth, ScreenId.CashDesk, ScreenId.Checkout], Enum.GetValues<ScreenId>().Where(availability.IsImplemented));
    }

    [Fact]
    public void Configuration_resolves_by_owner_and_stages_changes_around_checkout()
    {
        var resolver = new ConfigurationResolver();
        var local = new Dictionary<ConfigurationKey, string> { [ConfigurationKey.Theme] = "dark", [ConfigurationKey.TaxPolicy] = "local-tax" };
        // Both sources supply Theme and TaxPolicy, so the results show which source owns each key.
        var policy = new VerifiedConfigurationValues("v7", new Dictionary<ConfigurationKey, string> { [ConfigurationKey.TaxPolicy] = "VAT-20", [ConfigurationKey.Theme] = "policy-theme" });

        // Theme belongs to the local preference, so the policy's theme is ignored. TaxPolicy
        // belongs to the verified policy, so "local-tax" is ignored and the result carries the
        // policy version "v7".
        Assert.Equal(new ConfigurationValue("dark", ConfigurationSource.LocalPreference), resolver.Resolve(ConfigurationKey.Theme, local, policy));
        Assert.Equal(new ConfigurationValue("VAT-20", ConfigurationSource.VerifiedPolicy, "v7"), resolver.Resolve(ConfigurationKey.TaxPolicy, local, policy));
        // A policy with an empty version is not used, and a key that neither source supplies
        // resolves to Unavailable.
        Assert.Equal(ConfigurationSource.Unavailable, resolver.Resolve(ConfigurationKey.TaxPolicy, local, policy with { PolicyVersion = "" }).Source);
        Assert.Equal(ConfigurationSource.Unavailable, resolver.Resolve(ConfigurationKey.Language, local, policy).Source);

        var changes = new ConfigurationChangeCoordinator();
        // During checkout, a printer change waits for checkout to end, a tax change forces the
        // sale to be revalidated, and a currency change applies at once.
        Assert.Equal(ConfigurationChangeDisposition.DeferUntilCheckoutEnds, changes.RecordChange(ConfigurationKey.PrinterProfile, "p2", ConfigurationSource.LocalPreference, checkoutActive: true));
        Assert.Equal(ConfigurationChangeDisposition.RevalidateSaleBeforePayment, changes.RecordChange(ConfigurationKey.TaxPolicy, "t1", ConfigurationSource.VerifiedPolicy, checkoutActive: true));
        changes.RecordChange(ConfigurationKey.TaxPolicy, "t2", ConfigurationSource.VerifiedPolicy, checkoutActive: true);
        Assert.Equal(ConfigurationChangeDisposition.ApplyImmediately, changes.RecordChange(ConfigurationKey.Currency, "c1", ConfigurationSource.VerifiedPolicy, checkoutActive: true));
        Assert.False(changes.CanFinalizeSale);
        // The later tax value t2 replaced t1, so revalidating against t1 throws. Only confirming
        // t2 lets the sale finalize.
        Assert.Throws<InvalidOperationException>(() => changes.MarkSaleRevalidated(ConfigurationKey.TaxPolicy, "t1"));
        changes.MarkSaleRevalidated(ConfigurationKey.TaxPolicy, "t2");
        Assert.True(changes.CanFinalizeSale);
        // TakeAfterCheckout hands over the deferred changes and clears them.
        Assert.Equal("p2", changes.TakeAfterCheckout()[ConfigurationKey.PrinterProfile]);
        Assert.Empty(changes.PendingDeferred);

        // A key changed from the source that does not own it throws, and so does a blank value.
        Assert.Throws<InvalidOperationException>(() => changes.RecordChange(ConfigurationKey.TaxPolicy, "t3", ConfigurationSource.LocalPreference, false));
        Assert.Throws<InvalidOperationException>(() => changes.RecordChange(ConfigurationKey.Theme, "x", ConfigurationSource.VerifiedPolicy, false));
        Assert.Throws<ArgumentException>(() => changes.RecordChange(ConfigurationKey.Theme, " ", ConfigurationSource.LocalPreference, false));
    }
}
