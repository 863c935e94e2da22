/*
 * Validates the dispatcher request threads in an operations snapshot and decides whether a session
 * snapshot acknowledges a dispatcher command. Each request is a message thread: the first message
 * shares the request's id and has kind "request", replies follow, and a closed request ends with a
 * "closed" message carrying fixed text. MatchesAcknowledgement requires a newer saved revision
 * that passes IsValid and finds the request by request and job id. It then compares the first
 * message for a new request, or the last one otherwise, with the command.
 */
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

public static class SimulationDispatcherRequestValidation
{
    public static bool IsValid(
        SimulationOperationsSnapshot operations,
        SimulationSessionSnapshot session)
    {
        var requests = operations.DispatcherRequests;
        // No more than 32 requests per snapshot.
        if (requests.IsDefault || requests.Length > 32 || operations.Jobs.IsDefault)
        {
            return false;
        }

        var requestIds = new HashSet<Guid>();
        // Declared outside the loop so message ids are unique across all requests, not just within
        // one thread.
        var messageIds = new HashSet<Guid>();
        foreach (var request in requests)
        {
            // The request's job must exist with the same train. A thread holds 1 to 16 messages,
            // and a full one must be closed: an open request with 16 messages fails, a closed one
            // passes.
            if (request is null || request.RequestId == Guid.Empty || !requestIds.Add(request.RequestId) ||
                request.JobId == Guid.Empty || request.TrainId == Guid.Empty ||
                !operations.Jobs.Any(job => job is not null && job.JobId == request.JobId &&
                    job.TrainId == request.TrainId) || request.Status is not ("open" or "closed") ||
                request.Messages.IsDefaultOrEmpty || request.Messages.Length > 16 ||
                request.Status == "open" && request.Messages.Length == 16)
            {
                return false;
            }

            foreach (var (message, index) in request.Messages.Select((message, index) => (message, index)))
            {
                // Kinds follow position. For a closed request with 3 messages the expected kinds
                // are request, reply, closed; for an open one, request, reply, reply. Any "closed"
                // message must have the fixed text.
                if (message is null || message.MessageId == Guid.Empty || !messageIds.Add(message.MessageId) ||
                    message.SessionId == Guid.Empty || message.OperatorId == Guid.Empty || message.Tick < 0 ||
                    message.SessionId == session.SessionId && message.Tick > session.CompletedTick ||
                    !UserAccountClient.ValidOperationsText(message.Text) ||
                    (index == 0 && (message.MessageId != request.RequestId || message.Kind != "request") ||
                        index != 0 && message.Kind != (request.Status == "closed" && index == request.Messages.Length - 1
                            ? "closed"
                            : "reply")) ||
                    message.Kind == "closed" && message.Text != "Request closed by operator.")
                {
                    return false;
                }
            }

            if (request.Status == "closed" && request.Messages[^1].Kind != "closed")
            {
                return false;
            }
        }

        return true;
    }

    public static bool MatchesAcknowledgement(
        SimulationSessionSnapshot state,
        SimulationOperationsCommand command,
        Guid? operatorId,
        SimulationDispatcherRequest? previous = null)
    {
        if (operatorId is not { } currentOperatorId || currentOperatorId == Guid.Empty ||
            state.SessionId != command.SessionId || state.Profile != "OperatingSession" ||
            state.Operations is not { } operations || operations.Revision <= command.ExpectedRevision ||
            operations.SavedRevision <= command.ExpectedRevision || !IsValid(operations, state) ||
            operations.DispatcherRequests.FirstOrDefault(row =>
                row.RequestId == command.DispatcherRequestId && row.JobId == command.JobId) is not { } request)
        {
            return false;
        }

        var expectedKind = command.Action switch
        {
            "request-dispatcher" => "request",
            "reply-dispatcher" => "reply",
            "close-dispatcher-request" => "closed",
            _ => null
        };
        // A close command is only acknowledged once the request's status is "closed".
        if (expectedKind is null || expectedKind == "closed" && request.Status != "closed")
        {
            return false;
        }

        // A new request is acknowledged by its first message, a reply or close by the last. With a
        // prior observation, the thread must keep its ids and train and grow by exactly one: 2
        // earlier messages need 3 now, the first 2 equal under SequenceEqual.
        var entry = expectedKind == "request" ? request.Messages[0] : request.Messages[^1];
        return (previous is null || previous.RequestId == request.RequestId && previous.JobId == request.JobId &&
            previous.TrainId == request.TrainId && !previous.Messages.IsDefault &&
            request.Messages.Length == previous.Messages.Length + 1 &&
            request.Messages.Take(previous.Messages.Length).SequenceEqual(previous.Messages)) &&
            entry.SessionId == command.SessionId && entry.OperatorId == operatorId.Value &&
            entry.Kind == expectedKind &&
            entry.Text == (expectedKind == "closed" ? "Request closed by operator." : command.Text);
    }
}
