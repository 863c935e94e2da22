/*
 * Moves a local package session through a lifecycle action and keeps the runtime authority and the
 * sealed package in step. Transition checks preconditions, writes the change through the session
 * writer, reconciles the authority with the new status, then reseals the package. If reconciling
 * or resealing fails after a real change, it rolls the store back, reapplies the previous status
 * and reseals again, holding the package lifecycle when any rollback step fails. The listed
 * infrastructure exceptions become refusals or reason strings, and other exceptions propagate.
 */
using System.IO;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using NorraTia.RenvaTor.Contracts;

namespace RenvaTor.Runtime.Core;

internal sealed class SessionLifecycleCoordinator(
	PackageWorkingStore package,SessionAuthority authority,RSA issuer,
	LocalInstallIdentityStore install,TimeProvider? clock=null)
{
	internal SessionLifecycleResult Transition(
		Guid layout,Guid ops,LocalPackageSessionAction action,
		Action<SessionLifecycleCheckpoint>? checkpoint=null,
		Action<WorkingSealCheckpoint>? saveCheckpoint=null)
	{
		try
		{
			// The database section is entered first and the authority section inside it, so both
			// stay held through the whole write, reconcile and rollback sequence.
			return package.Database.ExecuteExclusive(() => authority.ExecuteExclusive(() =>
		 {
			 if(package.LifecycleCoherenceReason is {} held)
				 return Refuse("package_coherence_hold:"+held);
			 if(layout == Guid.Empty) return Refuse("layout_identity_mismatch");
			 if(layout !=
				  package.Inspection.Package.Identity.LayoutId)
				 return Refuse("layout_identity_mismatch");
			 // Complete is always refused here, whatever state the session is in.
			 if(action is LocalPackageSessionAction.Complete)
				 return Refuse("local_crew_terminal_signed_completion_required");
			 if(authority.HasPendingHardwareWrites)
				 return Refuse("local_ops_hardware_writes_in_progress");
			 if(authority.HasHeldNativeExclusion)
				 return Refuse("held_session_lifecycle_requires_operating_transition");
			 // Captured before the write so that the forward apply and any rollback apply both
			 // compare against the original lease generation.
			 var before=authority.Snapshot;
			 var writer=package.SessionWriter(clock);
			 var write=writer.Transition(layout,ops,action);
			 if(!write.Accepted) return Refuse(write.Reason!);
			 var commit=write.Commit!;
			 var problem=Apply(commit.Current,before.LeaseGeneration,
			  SessionLifecycleCheckpoint.BeforeRuntimeApply,checkpoint);
			 long? saved=null;
			 if(problem is null) problem=Save(
			  SessionLifecycleCheckpoint.BeforeSave,checkpoint,saveCheckpoint,out saved);
			 if(problem is null) return new SessionLifecycleResult(
				 true,commit.Changed,false,null,commit.Current,saved);
			 // Nothing changed in the store, so there is nothing to undo, and the failure is
			 // reported without a hold.
			 if(!commit.Changed) return new SessionLifecycleResult(
				 false,false,false,problem,commit.Current,null);
			 string? rollback;
			 try
			 {
				 checkpoint?.Invoke(SessionLifecycleCheckpoint.BeforeRollback);
				 rollback=writer.Rollback(commit);
			 }
			 catch(Exception error) when(Failure(error)) {
				 rollback="local_session_rollback_write_failed";
			 }
			 if(rollback is not null)
				 return Hold(commit,problem+";local_session_rollback_failed:"+rollback);
			 // With no previous session on the commit, the runtime step is skipped and only the
			 // reseal runs.
			 if(commit.Previous is {} desired)
			 {
				 rollback=Apply(desired,before.LeaseGeneration,
				  SessionLifecycleCheckpoint.BeforeRuntimeRollback,checkpoint);
				 if(rollback is not null)
					 return Hold(commit,problem+";local_ops_runtime_rollback_failed:"+rollback);
			 }
			 rollback=Save(SessionLifecycleCheckpoint.BeforeRollbackSave,
				 checkpoint,saveCheckpoint,out _);
			 if(rollback is not null)
				 return Hold(commit,problem+";local_session_rollback_reseal_failed:"+rollback);
			 // The rollback fully succeeded: the third flag is set and no sealed generation is
			 // reported.
			 return new SessionLifecycleResult(
				 false,true,true,problem,commit.Current,null);
		 }));
		}
		catch(Exception error) when(Failure(error)) {
			package.HoldLifecycle("local_package_store_unavailable");
			return Refuse("local_package_store_unavailable");
		}
	}
	string? Apply(
		LocalPackageSession desired,long generation,
		SessionLifecycleCheckpoint point,
		Action<SessionLifecycleCheckpoint>? checkpoint)
	{
		try {
			checkpoint?.Invoke(point);
			var current=authority.Snapshot;
			// For example, a desired "paused" status with a matching active runtime calls Suspend
			// with true, while "active" passes false. A mismatched session, layout or generation
			// refuses. "completed" fails only while the runtime still holds that same session.
			return desired.Status switch {
				"created" or "active" or "paused" when !current.Active ||
					 current.SessionId != desired.OpsSessionId ||
					 current.LayoutId != desired.LayoutId ||
					 current.LeaseGeneration != generation =>
					"local_ops_session_runtime_tenure_mismatch",
				"created" or "active" or "paused" =>
					Suspend(desired),
				"completed" when current.Active &&
					 current.SessionId == desired.OpsSessionId =>
					"local_ops_session_runtime_still_active",
				"completed" => null,
				_ => "local_ops_session_status_invalid"
			};
		} catch(Exception error) when(Failure(error)) {
			return "local_ops_session_runtime_reconcile_failed";
		}
	}
	string? Suspend(LocalPackageSession desired)
	{
		var result=authority.SetSuspended(desired.OpsSessionId,
			desired.Status != "active");
		return result.Accepted ? null :
			result.Reason ?? "local_ops_session_runtime_reconcile_failed";
	}
	string? Save(
		SessionLifecycleCheckpoint point,
		Action<SessionLifecycleCheckpoint>? checkpoint,
		Action<WorkingSealCheckpoint>? saveCheckpoint,out long? generation)
	{
		// Cleared first, so a failed save never reports a generation.
		generation=null;
		try {
			checkpoint?.Invoke(point);
			generation=package.Save(issuer,install,clock,saveCheckpoint).SealedGeneration;
			return null;
		} catch(Exception error) when(Failure(error)) {
			return "local_session_reseal_failed";
		}
	}
	SessionLifecycleResult Hold(LocalPackageSessionCommit commit,string reason)
	{
		package.HoldLifecycle(reason);
		return new(false,commit.Changed,false,reason,commit.Current,null);
	}
	static SessionLifecycleResult Refuse(string reason)=>new(
		false,false,false,reason,null,null);
	/// <summary>
	/// Used as an exception filter: any exception outside these types escapes the catch blocks and
	/// leaves Transition.
	/// </summary>
	static bool Failure(Exception error)=>error is IOException or InvalidDataException
		or SqliteException or CryptographicException or UnauthorizedAccessException
		or ObjectDisposedException;
}
