/*
 * Commits an automation rule's uncouple action against the session's trains under the runtime lock
 * and turns the result into an automation outcome. A reason means no change, a message means
 * refusal, and parking means running. Success marks state dirty, publishes movement and captures a
 * frame.
 */
namespace RenvaTor.Runtime.Core.Organizations;

using RenvaTor.Runtime.Contracts;

/// <summary>
/// The train-owned row catalog automation uncouple commits through.
/// </summary>
internal sealed partial class OrganizationSimulationDispatchRuntime
{
	internal NativeAutomationRuleActionOutcome UncoupleAutomationTrain(NativeAutomationRuleAction action, SimulationTickContext context)
	{
		ArgumentNullException.ThrowIfNull(action);
		ArgumentNullException.ThrowIfNull(context);
		lock (gate)
		{
			try
			{
				// A fenced tick returns its own refusal before any train is touched.
				if (FenceAutomationTick(context) is { } refused) return refused;
				var (reason, message, parking, _) = trains.Uncouple(scope.SessionId, operatorId, action);
				if (reason is not null)
				{
					// Trace the decoded summary; the caller keeps the raw code.
					RuntimeTrace.Write($"{reason} train={action.TargetId:D} end={action.UncoupleEnd} cut={action.UncoupleCut}: {NativeUncouple.Explain(reason)}");
					return new NativeAutomationRuleActionOutcome("no-change", reason, null);
				}
				if (message is not null) return RefusedAutomation(message);
				// Later ticks reuse the running correlation, so the rule keeps one id while the
				// train comes to stand.
				if (parking) return new NativeAutomationRuleActionOutcome("running", "uncouple_train_waiting_to_stand", action.RunningCorrelation ?? Guid.NewGuid());
				// Only a real commit marks state dirty.
				dirty = true;
				PublishMovement();
				// The decision is trace-visible in the frame that applies it.
				CaptureCore();
				return new NativeAutomationRuleActionOutcome("committed", null, null);
			}
			catch (OperationCanceledException)
			{
				// Cancellation becomes a refusal instead of leaving the method.
				return RefusedAutomation("automation_rule_action_interrupted");
			}
			catch (InvalidDataException error)
			{
				return RefusedAutomation(error.Message);
			}
			catch (InvalidOperationException error)
			{
				return RefusedAutomation(error.Message);
			}
		}
	}
}
