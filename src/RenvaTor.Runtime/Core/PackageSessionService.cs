/*
 * Runs session lifecycle operations on a package working store: creating, joining and resuming
 * sessions, and listing sessions and participants. Each mutation goes through Run, which works
 * inside the database's exclusive section, refuses while a coherence hold is set or when the
 * layout differs from the package identity, and places a hold on storage failures. Finalize then
 * reseals the package with the issuer key and install identity. If the reseal fails after a
 * change, Finalize rolls the write back and reseals again, placing a hold when either of those
 * steps fails. Optional callbacks run before each save and before the rollback.
 */
namespace RenvaTor.Runtime.Core;

internal sealed class PackageSessionService(PackageWorkingStore package,System.Security.Cryptography.RSA issuer,LocalInstallIdentityStore install,TimeProvider? clock=null)
{
    private PackageWorkingStore package=package;
    private System.Security.Cryptography.RSA issuer=issuer;
    private LocalInstallIdentityStore install=install;
    private readonly TimeProvider time=clock??TimeProvider.System;
    internal SessionLifecycleResult Create(Guid request,Guid layout,string? name,string hostRole,string era,bool startImmediately,string mode,Action<SessionLifecycleCheckpoint>? checkpoint=null,Action<WorkingSealCheckpoint>? saveCheckpoint=null)
        =>Run(layout,()=>
        {
            var trimmed=name?.Trim();
            var canonicalMode=CanonicalMode(mode);
            var role=hostRole??"";
            // An Arcade session with an empty role is the one case where no role name is required.
            var uninitializedArcade=canonicalMode=="Arcade"&&role.Length==0;
            // CanonicalMode returns an empty string for an empty mode, which is not null, so an
            // empty mode passes. The name limit of 200 applies after trimming.
            if(request==Guid.Empty||string.IsNullOrEmpty(trimmed)||trimmed.Length>200||(!uninitializedArcade&&role is not("Dispatcher" or "Yardmaster" or "LocomotiveEngineer" or "Conductor" or "TowerOperator" or "Observer" or "Brakeman" or "StationAgent"))||canonicalMode is null||era is not("EarlySteam" or "LateSteam" or "Transition" or "Modern" or "Current"))return Refuse("local_session_request_invalid");
            var now=time.GetUtcNow();
            // Two new Guids are generated here, both timestamp slots receive the same instant, and
            // startImmediately chooses between "active" and "created".
            var session=new LocalPackageSession(request,Guid.NewGuid(),Guid.NewGuid(),layout,trimmed,role,era,startImmediately?"active":"created",now,now,null,null,canonicalMode);
            return Finalize(package.SessionWriter(time).Create(session),checkpoint,saveCheckpoint);
        });
    internal SessionLifecycleResult Join(Guid layout,Guid ops,LocalPackageParticipant participant,Action<SessionLifecycleCheckpoint>? checkpoint=null,Action<WorkingSealCheckpoint>? saveCheckpoint=null)
        =>Run(layout,()=>Finalize(package.SessionWriter(time).Join(layout,ops,participant),checkpoint,saveCheckpoint));
    internal SessionLifecycleResult ResumeGameplay(Guid layout,Guid gameplay,Action<SessionLifecycleCheckpoint>? checkpoint=null,Action<WorkingSealCheckpoint>? saveCheckpoint=null)
        =>Run(layout,()=>Finalize(package.SessionWriter(time).ResumeGameplay(layout,gameplay),checkpoint,saveCheckpoint));
    internal LocalPackageSessionList List(Guid layout)
    {
        try
        {
            return package.Database.ExecuteExclusive(() =>
                layout != Guid.Empty && layout == package.Inspection.Package.Identity.LayoutId
                    ? package.Sessions.ListOpen(layout)
                    : new LocalPackageSessionList([],"layout_identity_mismatch"));
        }
        catch(Exception error)when(Failure(error))
        {
            // Store failures while listing become a reason string, and unlike Run they place no
            // lifecycle hold.
            return new([],"local_package_store_unavailable");
        }
    }
    internal LocalPackageParticipantList Participants(Guid layout,Guid ops)
    {
        try
        {
            return package.Database.ExecuteExclusive(() =>
            {
                if(layout==Guid.Empty||layout!=package.Inspection.Package.Identity.LayoutId)return new LocalPackageParticipantList(ops,[],"layout_identity_mismatch");
                var session=package.Sessions.ByOpsId(layout,ops);
                // A refusal from the lookup is passed through with its own reason and an empty
                // list.
                if(!session.Accepted)return new LocalPackageParticipantList(ops,[],session.Reason);
                var participant=session.Session.Participant;
                return new LocalPackageParticipantList(ops,participant is null?[]:[participant],null);
            });
        }
        catch(Exception error)when(Failure(error))
        {
            return new(ops,[],"local_package_store_unavailable");
        }
    }
    private SessionLifecycleResult Run(Guid layout,Func<SessionLifecycleResult> work)
    {
        try
        {
            return package.Database.ExecuteExclusive(() =>
            {
                var hold=package.LifecycleCoherenceReason;
                // The coherence hold is checked before the layout, so a held package refuses every
                // mutation, even one with a valid layout.
                if(hold!=null)return Refuse("package_coherence_hold:"+hold);
                if(layout==Guid.Empty||layout!=package.Inspection.Package.Identity.LayoutId)return Refuse("layout_identity_mismatch");
                return work();
            });
        }
        catch(Exception error)when(Failure(error))
        {
            package.HoldLifecycle("local_package_store_unavailable");
            return Refuse("local_package_store_unavailable");
        }
    }
    private SessionLifecycleResult Finalize(LocalPackageSessionWriteResult write,Action<SessionLifecycleCheckpoint>? checkpoint,Action<WorkingSealCheckpoint>? saveCheckpoint)
    {
        if(!write.Accepted)return Refuse(write.Reason??"local_session_mutation_failed");
        var commit=write.Commit!;
        // A successful reseal returns the sealed generation with the write reported as accepted.
        var save=Save(SessionLifecycleCheckpoint.BeforeSave,checkpoint,saveCheckpoint,out var generation);
        if(save is null)return new(true,commit.Changed,false,null,commit.Current,generation);
        // If nothing changed there is nothing to roll back, so the save failure is returned as the
        // reason.
        if(!commit.Changed)return new(false,false,false,save,commit.Current,null);
        string? rollback;
        try
        {
            checkpoint?.Invoke(SessionLifecycleCheckpoint.BeforeRollback);
            rollback=package.SessionWriter(time).Rollback(commit);
        }
        catch(Exception error)when(Failure(error))
        {
            // A rollback that throws a handled exception is treated like a rollback that returned
            // a reason.
            rollback="local_session_rollback_write_failed";
        }
        // The reasons are joined in order, for example
        // "local_session_reseal_failed;local_session_rollback_failed:" followed by the writer's
        // reason.
        if(rollback!=null)return Hold(commit,save+";local_session_rollback_failed:"+rollback);
        // The rolled-back state is sealed again so the stored seal matches the data.
        rollback=Save(SessionLifecycleCheckpoint.BeforeRollbackSave,checkpoint,saveCheckpoint,out generation);
        return rollback is null?new(false,true,true,save,commit.Current,null):Hold(commit,save+";local_session_rollback_reseal_failed:"+rollback);
    }
    private string? Save(SessionLifecycleCheckpoint point,Action<SessionLifecycleCheckpoint>? checkpoint,Action<WorkingSealCheckpoint>? saveCheckpoint,out long? generation)
    {
        generation=null;
        // The callback runs inside the try block, so a handled exception it throws counts as a
        // reseal failure.
        try{checkpoint?.Invoke(point);generation=package.Save(issuer,install,time,saveCheckpoint).SealedGeneration;return null;}
        catch(Exception error)when(Failure(error))
        {
            return "local_session_reseal_failed";
        }
    }
    private SessionLifecycleResult Hold(LocalPackageSessionCommit commit,string reason){package.HoldLifecycle(reason);return new(false,commit.Changed,false,reason,commit.Current,null);}
    /// <summary>
    /// The match ignores case, so "arcade" becomes "Arcade". Empty input gives "" and any other
    /// value gives null, which Create refuses.
    /// </summary>
    private static string? CanonicalMode(string value)=>string.IsNullOrEmpty(value)?"":value.Equals("Arcade",StringComparison.OrdinalIgnoreCase)?"Arcade":value.Equals("OperatingSession",StringComparison.OrdinalIgnoreCase)?"OperatingSession":null;
    private static SessionLifecycleResult Refuse(string reason)=>new(false,false,false,reason,null,null);
    /// <summary>
    /// Only these exception types are handled. Any other type propagates out of Run, List and
    /// Participants unchanged.
    /// </summary>
    private static bool Failure(Exception error)=>error is IOException or InvalidDataException or Microsoft.Data.Sqlite.SqliteException or System.Security.Cryptography.CryptographicException or UnauthorizedAccessException or ObjectDisposedException;
}
