using System.Text.Json;
using System.Text.Json.Serialization;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.Authentication.Cloud;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed class OrganizationPackageAcquisition
{
    internal const int IntentVersion = 1;
    internal const int MaximumIntentBytes = 16384;
    internal const int MaximumSteps = 2048;

    /// <summary>
    /// The unit separator joins state and digest into one key, so the two values cannot run
    /// together ambiguously. For example, "ab" + "c" and "a" + "bc" produce different keys.
    /// </summary>
    private const string ProgressSeparator = "\u001F";

    private readonly string directory;
    private readonly string intentPath;
    private readonly string acquiredDirectory;

    internal OrganizationPackageAcquisition(string privateRoot)
    {
        if (!Path.IsPathFullyQualified(privateRoot))
        {
            throw new ArgumentException("An absolute acquisition root is required.", nameof(privateRoot));
        }

        // The download must outlive the moment it started. A server on a cellular connection on a moving
        // train can take longer than RenvaTor stays in the foreground, so the request, the status polls,
        // and the transfer all live under the private application directory rather than in memory. A run
        // that is stopped or killed mid-transfer is resumed, and verified again, on the next start, by the
        // same sequence that downloaded it the first time.
        directory = Path.Combine(privateRoot, "package-acquisition");
        WorkingStoreFiles.CreateDirectory(directory);
        acquiredDirectory = Path.Combine(directory, "acquired");
        WorkingStoreFiles.CreateDirectory(acquiredDirectory);
        intentPath = Path.Combine(directory, "intent.json");
    }

    internal string PrivateDirectory => directory;

    // A transfer that survived an earlier run is restarted in place: the same job, and when the server no
    // longer has it, the whole sequence against an empty file. Nothing gives up because an earlier run was
    // interrupted — that would punish exactly the condition the persistence exists to absorb — and a job
    // for a different layout is discarded rather than adopted.
    internal PackageAcquisitionIntent Reconcile(Guid organizationId, Guid layoutId)
    {
        PackageAcquisitionIntent? intent = LoadIntent();
        // Orphaned stage files are removed before the intent is examined, even when there is no
        // intent. A resumed job therefore never reuses an earlier stage file: Download always
        // creates a fresh one.
        DiscardOrphanedStages();
        if (intent is null)
        {
            return null;
        }

        if (intent.OrganizationId != organizationId || intent.LayoutId != layoutId)
        {
            RuntimeTrace.Write("package acquisition discarded an unfinished transfer recorded for another layout");
            ClearIntent();
            return null;
        }

        RuntimeTrace.Write($"package acquisition is resuming job {intent.JobId:D} recorded by an earlier run");
        return intent;
    }

    internal string LastAcquiredDigest(Guid organizationId, Guid layoutId)
    {
        try
        {
            string path = AcquiredPath(organizationId, layoutId);
            if (!File.Exists(path))
            {
                return null;
            }

            using JsonDocument document = JsonDocument.Parse(WorkingImportPersistence.Read(path, MaximumIntentBytes),
                new JsonDocumentOptions { MaxDepth = 3 });

            // Only a 64-character hex string is accepted, which is the length of a hex SHA-256
            // digest. It is returned in lowercase so comparisons do not depend on case.
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("sha256", out JsonElement sha256)
                && sha256.ValueKind == JsonValueKind.String
                && sha256.GetString() is { } value
                && value.Length == 64
                && value.All(char.IsAsciiHexDigit))
            {
                return value.ToLowerInvariant();
            }
        }
        catch (Exception cause) when (IsStorageFailure(cause))
        {
            // Nothing recorded is not an error: it is exactly the condition this check is asking about.
        }

        return null;
    }

    internal async Task<PackageAcquisitionOutcome> RunAsync(
        IPackageAcquisitionPort port,
        Guid organizationId,
        Guid layoutId,
        bool layoutAlreadyOnDevice,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(port);
        // An empty id would produce acquired-record and intent files that match no real layout, so
        // it is refused before any disk or network work.
        if (organizationId == Guid.Empty || layoutId == Guid.Empty)
        {
            throw new ArgumentException("An exact organization and layout are required.");
        }

        PackageAcquisitionIntent priorRun = Reconcile(organizationId, layoutId);

        // A recorded digest counts only when the caller says the layout is actually on the device.
        // A digest file that outlived its package must not make the planner treat those bytes as
        // present.
        string recordedDigest = layoutAlreadyOnDevice ? LastAcquiredDigest(organizationId, layoutId) : null;
        var facts = new PackageDeliveryFacts
        {
            HaveVerifiedLocalPackage = recordedDigest != null,
            LocalPackageSha256 = recordedDigest ?? string.Empty,
            JobRequested = priorRun is not null,
            JobRequestCount = priorRun is null ? 0 : 1,
            JobId = priorRun?.JobId ?? Guid.Empty,
        };

        Guid jobId = priorRun?.JobId ?? Guid.Empty;
        string stagedPath = null;
        // The stall clock starts at entry, so a resumed job that never reports a state still
        // accumulates time since the last change.
        long lastStatusAtTicks = port.Clock.GetTimestamp();
        string lastObservedStatus = string.Empty;
        bool keepJob = false;

        try
        {
            // Each iteration makes exactly one planner decision, so the budget bounds requests,
            // polls and downloads together.
            for (int step = 0; step < MaximumSteps; step++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Re-read on every iteration: the operator may cancel while a request, a poll, or a
                // long download is in flight, and the decision must see that rather than what was
                // known before the wait began.
                facts = facts with { Cancelled = port.IsCancelled };

                PackageDeliveryAction action = PackageDeliveryPlanner.Next(facts);
                RuntimeTrace.Write($"package acquisition: {action.Step} - {action.Why}");

                switch (action.Step)
                {
                    case PackageDeliveryStep.RequestJob:
                    {
                        // Reporting happens before the await, so the displayed stage changes
                        // before any network wait begins.
                        port.Report(OrganizationAcquisitionStage.Requesting, 0, facts.SizeBytes);

                        // The attempt is counted before the request is sent, so a request that
                        // throws or goes unanswered still uses up part of the request budget.
                        facts = facts with { AttemptedContact = true, JobRequestCount = facts.JobRequestCount + 1 };
                        PackageExportAnswer request = await port.RequestJobAsync(cancellationToken).ConfigureAwait(false);
                        if (request.ProtocolUnsupported)
                        {
                            return Finish(facts, "delivery_protocol_not_supported",
                                "This cloud service does not offer package export as a job yet. "
                                + "RenvaTor needs an updated server before it can download this layout.");
                        }

                        // The authority words stand only for an authority refusal; another reason
                        // (a layout the organization does not list) is told in its own words.
                        if (request.AccessRefused)
                        {
                            return Finish(facts,
                                request.ReasonCode ?? "authority_required",
                                request.OperatorMessage
                                ?? (request.ReasonCode is null or "authority_required"
                                    ? "This account is not permitted to export this layout's package. Package export "
                                    + "requires an organization Owner or Administrator."
                                    : null));
                        }

                        if (!request.Answered)
                        {
                            // An unanswered request leaves JobRequested false, so the planner
                            // decides whether to request again or to give up.
                            facts = facts with { ServerAnswered = false, ConsecutiveUnansweredContacts = facts.ConsecutiveUnansweredContacts + 1 };
                            break;
                        }

                        // Idempotent and canonical: a concurrent or interruption-retried request answers
                        // with the existing job rather than a second one.
                        if (request.JobId is not { } answeredJob)
                        {
                            return Finish(facts, request.ReasonCode ?? "delivery_protocol_not_supported",
                                request.OperatorMessage
                                ?? "The server accepted the package request but did not say which job it started, "
                                   + "so its progress cannot be followed.");
                        }

                        jobId = answeredJob;
                        // The job is written to disk as soon as the server names it. If the run is
                        // then killed, the next start polls the same job instead of asking for
                        // another one.
                        SaveIntent(new PackageAcquisitionIntent(IntentVersion, jobId, organizationId, layoutId, string.Empty, string.Empty, 0, port.Clock.GetUtcNow()));

                        facts = facts with
                        {
                            ServerAnswered = true,
                            JobRequested = true,
                            JobId = jobId,
                            State = string.Empty,
                            Sha256 = string.Empty,
                            ArtifactUrl = string.Empty,
                            ReasonCode = null,
                            OperatorMessage = null,
                            ConsecutiveUnansweredContacts = 0,
                            RetryAfterSeconds = request.RetryAfterSeconds,
                            SinceStatusChanged = TimeSpan.Zero,
                        };
                        // A new job starts its stall clock fresh, and an empty previous key makes
                        // its first status count as a change.
                        lastStatusAtTicks = port.Clock.GetTimestamp();
                        lastObservedStatus = string.Empty;
                        break;
                    }

                    case PackageDeliveryStep.PollStatusAfter:
                    {
                        port.Report(StageFor(facts.State), 0, facts.SizeBytes);

                        // A zero delay polls at once, for example straight after a request or an
                        // expired address.
                        if (action.DelaySeconds > 0)
                        {
                            await port.DelayAsync(TimeSpan.FromSeconds(action.DelaySeconds), cancellationToken).ConfigureAwait(false);
                        }

                        PackageStatusAnswer status = await port.ReadStatusAsync(jobId, cancellationToken).ConfigureAwait(false);
                        if (status.AccessRefused)
                        {
                            return Finish(facts,
                                status.ReasonCode ?? "authority_required",
                                status.OperatorMessage
                                ?? "This account is no longer permitted to download this layout's package. Sign in again, "
                                   + "then try once more.");
                        }

                        // JobGone also clears the stored intent. Otherwise the next start would
                        // resume a job the server has already disowned.
                        if (status.JobGone)
                        {
                            // The server explicitly no longer has this job, so requesting again is warranted
                            // and bounded: a job that never terminates still hits the step budget rather
                            // than looping forever.
                            facts = facts with
                            {
                                ServerAnswered = true,
                                JobRequested = false,
                                JobId = Guid.Empty,
                                State = string.Empty,
                                Sha256 = string.Empty,
                                ArtifactUrl = string.Empty,
                                ConsecutiveUnansweredContacts = 0,
                            };
                            jobId = Guid.Empty;
                            ClearIntent();
                            lastObservedStatus = string.Empty;
                            break;
                        }

                        if (status.Unreadable)
                        {
                            return Finish(facts, "delivery_protocol_not_supported",
                                "RenvaTor could not understand the server's progress report for this package.");
                        }

                        if (!status.Answered)
                        {
                            facts = facts with { ServerAnswered = false, ConsecutiveUnansweredContacts = facts.ConsecutiveUnansweredContacts + 1 };
                            break;
                        }

                        facts = facts with
                        {
                            ServerAnswered = true,
                            State = status.State,
                            Sha256 = status.Sha256 ?? string.Empty,
                            ArtifactUrl = status.Url ?? string.Empty,
                            SizeBytes = status.SizeBytes ?? facts.SizeBytes,
                            ReasonCode = status.ReasonCode,
                            OperatorMessage = status.OperatorMessage,
                            RetryAfterSeconds = status.RetryAfterSeconds,
                            ConsecutiveUnansweredContacts = 0,
                        };

                        // Only a change in state or digest counts as progress. A poll that repeats
                        // the same pair lets SinceStatusChanged keep growing, which the planner
                        // can read as a stall.
                        string observed = facts.State + ProgressSeparator + facts.Sha256;
                        if (observed != lastObservedStatus)
                        {
                            lastObservedStatus = observed;
                            lastStatusAtTicks = port.Clock.GetTimestamp();
                            facts = facts with { SinceStatusChanged = TimeSpan.Zero };
                        }
                        else
                        {
                            // Elapsed time is measured from the monotonic timestamp taken when the
                            // pair last changed, so wall-clock adjustments do not shorten or
                            // lengthen a stall.
                            facts = facts with { SinceStatusChanged = port.Clock.GetElapsedTime(lastStatusAtTicks) };
                        }

                        break;
                    }

                    case PackageDeliveryStep.Download:
                    {
                        stagedPath = Path.Combine(directory, "staged-" + Guid.NewGuid().ToString("N") + ".rspkg");
                        // The staged path, expected digest and size are recorded before any byte
                        // is written. A run that dies mid-transfer then leaves a record that
                        // matches its stage file.
                        SaveIntent(new PackageAcquisitionIntent(IntentVersion, jobId, organizationId, layoutId,
                            stagedPath, facts.Sha256, facts.SizeBytes, port.Clock.GetUtcNow()));

                        port.Report(OrganizationAcquisitionStage.Downloading, 0, facts.SizeBytes);

                        // The size is captured once, so every progress callback reports against
                        // the total that was known when the transfer began.
                        long total = facts.SizeBytes;
                        PackageArtifactAnswer artifact = await port.FetchArtifactAsync(
                            facts.ArtifactUrl,
                            stagedPath,
                            facts.SizeBytes,
                            facts.Sha256,
                            transferred => port.Report(OrganizationAcquisitionStage.Downloading, transferred, total),
                            cancellationToken).ConfigureAwait(false);

                        if (artifact.LocationRefused)
                        {
                            DiscardStage(ref stagedPath);
                            return Finish(facts, "artifact_url_not_allowed",
                                "The server offered this package from a location RenvaTor will not download from.");
                        }

                        if (artifact.TooLarge)
                        {
                            DiscardStage(ref stagedPath);
                            return Finish(facts, "package_too_large",
                                "The package being downloaded is larger than RenvaTor will accept.");
                        }

                        if (artifact.Expired)
                        {
                            // The address in the status we acted on has lapsed, but the server may
                            // already have obtained a fresh one.
                            DiscardStage(ref stagedPath);
                            // Clearing the state and the previous key makes the planner poll
                            // again, and makes the next status count as fresh progress.
                            facts = facts with { State = string.Empty, ArtifactUrl = string.Empty };
                            lastObservedStatus = string.Empty;
                            break;
                        }

                        if (!artifact.Succeeded)
                        {
                            DiscardStage(ref stagedPath);

                            // A mismatch with the acknowledged digest is recorded as a failed verification,
                            // so it is never mistaken for a connection loss.
                            facts = artifact.Refusal == "cloud_artifact_digest_mismatch"
                                ? facts with { FileHashed = true, DigestMatches = false, ConsecutiveFailedVerifications = facts.ConsecutiveFailedVerifications + 1 }
                                : facts with { ServerAnswered = false, State = string.Empty, ArtifactUrl = string.Empty, ConsecutiveUnansweredContacts = facts.ConsecutiveUnansweredContacts + 1 };
                            break;
                        }

                        port.Report(OrganizationAcquisitionStage.Verifying, artifact.Bytes, artifact.Bytes);

                        // A verified download becomes the local package, and its digest is the one
                        // the status acknowledged.
                        facts = facts with
                        {
                            FileHashed = true,
                            DigestMatches = true,
                            ConsecutiveFailedVerifications = 0,
                            HaveVerifiedLocalPackage = true,
                            LocalPackageSha256 = facts.Sha256,
                            SizeBytes = artifact.Bytes,
                            State = string.Empty,
                            ArtifactUrl = string.Empty,
                        };
                        // The next status after a download is treated as a change, so the stall
                        // clock restarts.
                        lastObservedStatus = string.Empty;
                        break;
                    }

                    case PackageDeliveryStep.DiscardAndRestart:
                    {
                        // The server no longer backs the staged bytes. Discard them, clear the recorded
                        // job, and begin the whole sequence again against an empty file.
                        DiscardStage(ref stagedPath);
                        facts = facts with
                        {
                            FileHashed = false,
                            DigestMatches = false,
                            JobRequested = false,
                            JobId = Guid.Empty,
                            State = string.Empty,
                            Sha256 = string.Empty,
                            ArtifactUrl = string.Empty,
                            ConsecutiveUnansweredContacts = 0,
                        };
                        jobId = Guid.Empty;
                        ClearIntent();
                        lastObservedStatus = string.Empty;
                        break;
                    }

                    case PackageDeliveryStep.CompleteVerified:
                    {
                        // Only this step and OperateLocalStale can mount. Every other exit leaves
                        // the device copy untouched.
                        return await AdmitAsync(port, organizationId, layoutId, stagedPath, facts,
                            stagedPath is null ? PackageAcquisitionEnding.AlreadyCurrent : PackageAcquisitionEnding.Mounted,
                            null, null, cancellationToken).ConfigureAwait(false);
                    }

                    case PackageDeliveryStep.OperateLocalStale:
                    {
                        // Opening the downloaded copy may itself prove it unusable (stale beyond its
                        // allowance, or not belonging to this layout at all). Admission either mounts it
                        // over the existing copy or leaves that copy exactly as it was.
                        keepJob = jobId != Guid.Empty && PackageDeliveryPlanner.RetainsJob(action.ReasonCode);
                        return await AdmitAsync(port, organizationId, layoutId, stagedPath, facts,
                            PackageAcquisitionEnding.LocalStale, action.ReasonCode, action.OperatorMessage,
                            cancellationToken).ConfigureAwait(false);
                    }

                    default:
                        // A refusal from the planner keeps the job under the same rule as
                        // OperateLocalStale, and never mounts anything.
                        keepJob = jobId != Guid.Empty && PackageDeliveryPlanner.RetainsJob(action.ReasonCode);
                        return new PackageAcquisitionOutcome(
                            PackageAcquisitionEnding.Refused,
                            action.ReasonCode,
                            action.OperatorMessage, false);
                }
            }

            // The step budget is spent only if the planner never reaches a terminal step, which is
            // why the message calls it a defect.
            return new PackageAcquisitionOutcome(
                PackageAcquisitionEnding.Refused,
                "delivery_did_not_settle",
                "RenvaTor stopped trying to download this package after too many steps. Report this message; it is a defect, not a network problem.",
                false);
        }
        catch (OperationCanceledException)
        {
            // A cancelled run keeps the job it started: the server may still be preparing the package, and
            // returning every attempt to an untraceable job would read as the feature simply not working.
            keepJob = jobId != Guid.Empty;
            throw;
        }
        finally
        {
            // The staged file is removed on every exit, including after admission and
            // cancellation, so no stage file outlives the run that made it.
            DiscardStage(ref stagedPath);
            if (keepJob)
            {
                // The job is carried forward for the next run, without its staged path, rather than
                // recreated alongside the old one.
                SaveIntent(new PackageAcquisitionIntent(IntentVersion, jobId, organizationId, layoutId, string.Empty, facts.Sha256, facts.SizeBytes, port.Clock.GetUtcNow()));
            }
            else
            {
                ClearIntent();
            }
        }
    }

    private async Task<PackageAcquisitionOutcome> AdmitAsync(
        IPackageAcquisitionPort port,
        Guid organizationId,
        Guid layoutId,
        string stagedPath,
        PackageDeliveryFacts facts,
        PackageAcquisitionEnding ending,
        string reasonCode,
        string operatorMessage,
        CancellationToken cancellationToken)
    {
        // Without a hashed, digest-matching stage file there is nothing to mount, so the outcome
        // reports the ending without touching the device copy.
        if (stagedPath is null || !facts.FileHashed || !facts.DigestMatches)
        {
            // The server says the bytes already on the device are current. Name them again rather than
            // trusting that an earlier name survived a later run.
            if (ending == PackageAcquisitionEnding.AlreadyCurrent)
            {
                await port.NameAsync(cancellationToken).ConfigureAwait(false);
            }

            return new PackageAcquisitionOutcome(
                ending == PackageAcquisitionEnding.AlreadyCurrent ? PackageAcquisitionEnding.AlreadyCurrent : ending,
                reasonCode,
                operatorMessage,
                false);
        }

        port.Report(OrganizationAcquisitionStage.Opening, facts.SizeBytes, facts.SizeBytes);

        // A non-null result is a rejection code, and the copy already on the device stays in
        // place.
        string rejection = await port.AdmitAsync(stagedPath, cancellationToken).ConfigureAwait(false);
        if (rejection is not null)
        {
            return new PackageAcquisitionOutcome(
                PackageAcquisitionEnding.Refused,
                rejection,
                BlockStopGeometryProtocol.LayoutWords(rejection)
                    ?? "The downloaded package could not be opened for this organization on this device.",
                false);
        }

        // The digest is recorded only after admission accepts the package. LastAcquiredDigest
        // therefore names only packages that were actually mounted.
        RecordAcquired(organizationId, layoutId, facts.Sha256);

        return new PackageAcquisitionOutcome(ending, reasonCode, operatorMessage, true);
    }

    /// <summary>
    /// Any state not listed, including the empty state before the first status, is shown as
    /// Requesting.
    /// </summary>
    private static OrganizationAcquisitionStage StageFor(string state) => state switch
    {
        "queued" => OrganizationAcquisitionStage.Queued,
        "deriving" or "packaging" or "signing" => OrganizationAcquisitionStage.Preparing,
        _ => OrganizationAcquisitionStage.Requesting,
    };

    /// <summary>
    /// When a verified copy is already on the device, a refusal still leaves it usable, so the
    /// ending is LocalStale rather than Refused.
    /// </summary>
    private static PackageAcquisitionOutcome Finish(PackageDeliveryFacts facts, string reasonCode, string? operatorMessage)
        => new(facts.HaveVerifiedLocalPackage
                ? PackageAcquisitionEnding.LocalStale
                : PackageAcquisitionEnding.Refused,
            reasonCode,
            operatorMessage,
            false);

    private static void DiscardStage(ref string stagedPath)
    {
        // Calling this twice is harmless: the first call nulls the path, and the second returns at
        // once.
        if (stagedPath is null)
        {
            return;
        }

        CloudArtifactDownload.Discard(stagedPath);
        stagedPath = null;
    }

    // A stage file left by a run that died before it could be cleared is removed before the next transfer,
    // so orphaned downloads never accumulate against the device's storage.
    private void DiscardOrphanedStages()
    {
        try
        {
            foreach (string path in Directory.EnumerateFiles(directory, "staged-*.rspkg"))
            {
                CloudArtifactDownload.Discard(path);
            }
        }
        catch (Exception cause) when (IsStorageFailure(cause))
        {
            // Cleanup failing is not acquisition failing.
        }
    }

    /// <summary>
    /// The "N" format gives 32 hex digits per id, so the file name is 32 digits, a hyphen, 32
    /// digits and ".json".
    /// </summary>
    private string AcquiredPath(Guid organizationId, Guid layoutId)
        => Path.Combine(acquiredDirectory, organizationId.ToString("N") + "-" + layoutId.ToString("N") + ".json");

    private void RecordAcquired(Guid organizationId, Guid layoutId, string sha256)
    {
        string path = AcquiredPath(organizationId, layoutId);
        // Writing to a unique temporary file and then replacing the target means a reader sees
        // either the old record or the new one, never a partial write. The directory flush makes
        // the rename durable.
        string temporaryPath = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            WorkingImportPersistence.Write(temporaryPath, JsonSerializer.SerializeToUtf8Bytes(new { version = 1, sha256 }));
            WorkingImportPersistence.ReplaceFile(temporaryPath, path);
            WorkingImportPersistence.FlushDirectory(acquiredDirectory);
        }
        catch (Exception cause) when (IsStorageFailure(cause))
        {
            RuntimeTrace.Write("package acquisition could not record its digest: " + cause.GetType().Name);
            try
            {
                if (File.Exists(temporaryPath))
                {
                    File.Delete(temporaryPath);
                }
            }
            catch (Exception cleanupCause) when (IsStorageFailure(cleanupCause))
            {
            }
        }
    }

    // An unreadable intent is discarded rather than trusted or repaired: its worst outcome is one run that
    // begins again, never a stored download that was never verified being treated as one that was.
    private PackageAcquisitionIntent LoadIntent()
    {
        try
        {
            if (!File.Exists(intentPath))
            {
                return null;
            }

            using JsonDocument document = JsonDocument.Parse(WorkingImportPersistence.Read(intentPath, MaximumIntentBytes),
                new JsonDocumentOptions { MaxDepth = 3 });
            JsonElement root = document.RootElement;
            // Any missing or mistyped required field, or a version other than IntentVersion,
            // discards the whole record.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("version", out JsonElement version)
                || version.ValueKind != JsonValueKind.Number
                || !version.TryGetInt32(out int parsedVersion)
                || parsedVersion != IntentVersion
                || !Id(root, "jobId", out Guid jobId)
                || !Id(root, "organizationId", out Guid organizationId)
                || !Id(root, "layoutId", out Guid layoutId)
                || !root.TryGetProperty("stagedPath", out JsonElement stagedPath)
                || stagedPath.ValueKind != JsonValueKind.String)
            {
                return null;
            }

            // A missing or non-string digest becomes empty rather than invalidating the record.
            string sha256 = root.TryGetProperty("sha256", out JsonElement digest) && digest.ValueKind == JsonValueKind.String
                ? digest.GetString() ?? string.Empty : string.Empty;
            // A missing, non-integer or negative size becomes 0.
            long size = root.TryGetProperty("sizeBytes", out JsonElement number)
                && number.ValueKind == JsonValueKind.Number && number.TryGetInt64(out long parsed) && parsed >= 0
                ? parsed : 0;
            // The recorded time is not read back, so it is default here.
            return new PackageAcquisitionIntent(parsedVersion, jobId, organizationId, layoutId, stagedPath.GetString() ?? string.Empty, sha256, size, default);
        }
        catch (Exception cause) when (IsStorageFailure(cause) || cause is JsonException)
        {
            RuntimeTrace.Write("package acquisition could not read its retained intent: " + cause.GetType().Name);
            return null;
        }
    }

    /// <summary>
    /// Only the hyphenated "D" form is accepted, and Guid.Empty is rejected, so a record with no
    /// job never loads.
    /// </summary>
    private static bool Id(JsonElement body, string name, out Guid value)
    {
        value = Guid.Empty;
        return body.TryGetProperty(name, out JsonElement element)
               && element.ValueKind == JsonValueKind.String
               && Guid.TryParseExact(element.GetString(), "D", out value)
               && value != Guid.Empty;
    }

    private void SaveIntent(PackageAcquisitionIntent intent)
    {
        string temporaryPath = intentPath + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            // The field names match what LoadIntent and Id read back, so renaming either side
            // makes every stored intent unreadable.
            byte[] content = JsonSerializer.SerializeToUtf8Bytes(new
            {
                version = intent.Version,
                jobId = intent.JobId.ToString("D"),
                organizationId = intent.OrganizationId.ToString("D"),
                layoutId = intent.LayoutId.ToString("D"),
                stagedPath = intent.StagedPath,
                sha256 = intent.Sha256,
                sizeBytes = intent.SizeBytes,
                recordedAtUtc = intent.RecordedAtUtc,
            });
            // An intent too large to be read back is not written at all, so LoadIntent never meets
            // a record it would have to reject for size.
            if (content.Length > MaximumIntentBytes)
            {
                return;
            }

            WorkingImportPersistence.Write(temporaryPath, content);
            WorkingImportPersistence.ReplaceFile(temporaryPath, intentPath);
            WorkingImportPersistence.FlushDirectory(directory);
        }
        catch (Exception cause) when (IsStorageFailure(cause))
        {
            // Losing the record costs the next run its place, not its life: the transfer restarts against a
            // server that still has, or is still producing, the same job or artifact.
            RuntimeTrace.Write("package acquisition could not record its transfer intent: " + cause.GetType().Name);
            try
            {
                if (File.Exists(temporaryPath))
                {
                    File.Delete(temporaryPath);
                }
            }
            catch (Exception cleanupCause) when (IsStorageFailure(cleanupCause))
            {
            }
        }
    }

    /// <summary>
    /// Deleting a file that is already absent is skipped, so ClearIntent can be called on any path
    /// without checking first.
    /// </summary>
    private void ClearIntent()
    {
        try
        {
            if (File.Exists(intentPath))
            {
                File.Delete(intentPath);
            }
        }
        catch (Exception cause) when (IsStorageFailure(cause))
        {
            // A leftover record names a job the server either still has or no longer does, and the
            // reconciliation above discards it against a different layout.
        }
    }

    /// <summary>
    /// These are the failures treated as storage trouble and absorbed. Anything else propagates to
    /// the caller.
    /// </summary>
    private static bool IsStorageFailure(Exception error)
        => error is IOException or UnauthorizedAccessException or InvalidDataException or NotSupportedException;
}
