/*
 * Tests the strict parser for workspace snapshots. A helper builds the snapshot JSON as text,
 * varying the phase, reason, authentication, user and scope-observed flag, with every other state
 * member null or false. One test reads a valid signed-in ready snapshot. The theory feeds
 * snapshots that each break one rule and expects a JsonException whose message is that rule's
 * reason code.
 */
using System.Text;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;
using Xunit;

namespace RenvaTor.Tests;

// The workspace snapshot the head reads from /api/v1/runtime/workspace: the strict parser's rules.
public sealed class WorkspaceProtocolTests
{
    /// <summary>
    /// reason and userId are inserted as raw JSON, so callers pass "null" or an already quoted
    /// string; extra is appended after state, inside the root object.
    /// </summary>
    private static string Snapshot(string phase, string reason, string authentication, string userId, bool scopeObserved, string extra = "") =>
        "{\"version\":2,\"instance_id\":\"" + Guid.NewGuid() + "\",\"revision\":3,\"authentication_revision\":1," +
        "\"phase\":\"" + phase + "\",\"reason\":" + reason + ",\"state\":{\"authentication\":\"" + authentication + "\"," +
        "\"user_id\":" + userId + ",\"scope_observed\":" + (scopeObserved ? "true" : "false") + ",\"organization_id\":null," +
        "\"layout_id\":null,\"mount_id\":null,\"evidence_kind\":null,\"actor_display_label\":null,\"operator_generation\":null," +
        "\"entry_mode\":null,\"evidence_organization_id\":null,\"mounted_available\":false,\"recovery_state\":null}" + extra + "}";

    [Fact]
    public void ReadsAReadySignedInSnapshot()
    {
        var user = Guid.NewGuid();
        // Deserialize takes the UTF-8 bytes, not a string.
        var snapshot = WorkspaceProtocol.Deserialize(Encoding.UTF8.GetBytes(
            Snapshot("ready", "null", "signed_in", "\"" + user + "\"", true)));
        Assert.Equal(WorkspacePhase.Ready, snapshot.Phase);
        Assert.Equal(WorkspaceAuthenticationState.SignedIn, snapshot.State.Authentication);
        // The user id arrives as a quoted GUID string and must come back as the same Guid.
        Assert.Equal(user, snapshot.State.UserId);
    }

    [Theory]
    // an unknown member is refused, never ignored
    [InlineData("ready", "null", "signed_out", "null", true, ",\"extra\":1", "workspace_json_invalid")]
    // every phase but ready carries its own reason
    [InlineData("changing", "null", "signed_out", "null", true, "", "workspace_reason_invalid")]
    // ready needs the authentication and the scope observed
    [InlineData("ready", "null", "unobserved", "null", true, "", "workspace_ready_unobserved")]
    // a signed-out state names no user
    [InlineData("ready", "null", "signed_out", "\"6f1d3a52-0c8e-4a8e-9a55-3b6a5e1c2d10\"", true, "", "workspace_user_invalid")]
    public void RefusesASnapshotThatBreaksARule(string phase, string reason, string authentication, string userId, bool scope, string extra, string expected)
    {
        // Assert.Throws passes only for exactly JsonException, not for a derived type.
        var failure = Assert.Throws<JsonException>(() => WorkspaceProtocol.Deserialize(
            Encoding.UTF8.GetBytes(Snapshot(phase, reason, authentication, userId, scope, extra))));
        // The exception message carries the rule's reason code.
        Assert.Equal(expected, failure.Message);
    }
}
