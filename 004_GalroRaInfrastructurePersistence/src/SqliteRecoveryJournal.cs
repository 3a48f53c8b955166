/*
 * Journals application runs and recovery events. A run is created at start, advanced by heartbeats
 * while still Running, and closed as CleanExit. Events carry an uppercase code and a severity and
 * can be resolved only while Open. Each method opens its own context and rejects non-UTC times.
 */
using Microsoft.EntityFrameworkCore;
namespace GalroRa.Infrastructure.Persistence;
public sealed class SqliteRecoveryJournal{private readonly EncryptedDbContextFactory _factory;public SqliteRecoveryJournal(EncryptedDbContextFactory factory)=>_factory=factory;
public async Task<Guid> StartRunAsync(DateTime nowUtc,CancellationToken ct=default){RequireUtc(nowUtc);await using var db=_factory.CreateDbContext();var run=new ApplicationRunRecord{Id=Guid.NewGuid(),StartedAtUtc=nowUtc,LastHeartbeatUtc=nowUtc};db.ApplicationRuns.Add(run);await db.SaveChangesAsync(ct);return run.Id;}
/// <summary>
/// Rejects a closed run or a nowUtc earlier than the last heartbeat, so LastHeartbeatUtc never
/// moves backward. An equal time passes.
/// </summary>
public async Task HeartbeatAsync(Guid runId,DateTime nowUtc,CancellationToken ct=default){RequireUtc(nowUtc);await using var db=_factory.CreateDbContext();var run=await db.ApplicationRuns.SingleAsync(x=>x.Id==runId,ct);if(run.Status!="Running"||nowUtc<run.LastHeartbeatUtc)throw new InvalidOperationException("Run is closed or time regressed.");run.LastHeartbeatUtc=nowUtc;await db.SaveChangesAsync(ct);}
/// <summary>
/// This shares the heartbeat check, so a second end throws.
/// </summary>
public async Task EndRunAsync(Guid runId,DateTime nowUtc,CancellationToken ct=default){RequireUtc(nowUtc);await using var db=_factory.CreateDbContext();var run=await db.ApplicationRuns.SingleAsync(x=>x.Id==runId,ct);if(run.Status!="Running"||nowUtc<run.LastHeartbeatUtc)throw new InvalidOperationException("Run is closed or time regressed.");run.Status="CleanExit";run.EndedAtUtc=nowUtc;run.LastHeartbeatUtc=nowUtc;await db.SaveChangesAsync(ct);}
/// <summary>
/// Category must pass SafeCode within 48 characters and severity must be Info, Warning or Critical
/// exactly. For example, PRINT_RETRY with Warning is accepted.
/// </summary>
public async Task<Guid> RecordEventAsync(string category,string severity,Guid? referenceId,DateTime nowUtc,CancellationToken ct=default){RequireUtc(nowUtc);if(!SafeCode(category,48)||severity is not("Info"or"Warning"or"Critical"))throw new ArgumentException("Recovery event code is invalid.");await using var db=_factory.CreateDbContext();var item=new RecoveryEventRecord{Id=Guid.NewGuid(),Category=category,Severity=severity,ReferenceId=referenceId,DetectedAtUtc=nowUtc};db.RecoveryEvents.Add(item);await db.SaveChangesAsync(ct);return item.Id;}
public async Task ResolveEventAsync(Guid eventId,string resolutionCode,DateTime nowUtc,CancellationToken ct=default){RequireUtc(nowUtc);if(!SafeCode(resolutionCode,64))throw new ArgumentException("Recovery resolution code is invalid.");await using var db=_factory.CreateDbContext();var item=await db.RecoveryEvents.SingleAsync(x=>x.Id==eventId,ct);if(item.Status!="Open"||nowUtc<item.DetectedAtUtc)throw new InvalidOperationException("Recovery event is already resolved or time regressed.");item.Status="Resolved";item.ResolvedAtUtc=nowUtc;item.ResolutionCode=resolutionCode;await db.SaveChangesAsync(ct);}
/// <summary>
/// PRINT_2 passes, but print or A-B fails.
/// </summary>
static bool SafeCode(string value,int max)=>!string.IsNullOrWhiteSpace(value)&&value.Length<=max&&value.All(c=>char.IsAsciiLetterUpper(c)||char.IsAsciiDigit(c)||c=='_');
/// <summary>
/// Local and Unspecified kinds throw rather than being converted.
/// </summary>
static void RequireUtc(DateTime value){if(value.Kind!=DateTimeKind.Utc)throw new ArgumentException("Recovery timestamps must be UTC.");}}
