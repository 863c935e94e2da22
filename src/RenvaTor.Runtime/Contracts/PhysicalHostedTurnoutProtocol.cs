using System;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;

namespace RenvaTor.Runtime.Contracts;

/// <summary>Startup-owned hosted turnout r11.17 wire protocol.</summary>
public static class PhysicalHostedTurnoutProtocol {
    /// <summary>Startup-owned turnout read path.</summary>
    public const string ReadPath = "/api/v1/organization-files/physical-hosted-turnouts/read";

    /// <summary>Startup-owned turnout grant path.</summary>
    public const string GrantPath = "/api/v1/organization-files/physical-hosted-turnouts/grant";

    /// <summary>Startup-owned turnout revoke path.</summary>
    public const string RevokePath = "/api/v1/organization-files/physical-hosted-turnouts/revoke";

    /// <summary>Maximum granted HU switches.</summary>
    public const int MaximumTurnouts = 500;

    /// <summary>Maximum authenticated request body size.</summary>
    public const int MaximumRequestBytes = 48 * 1024;

    /// <summary>Maximum authenticated response body size.</summary>
    public const int MaximumResponseBytes = 1024 * 1024;

    /// <summary>Whether a path authorizes state change.</summary>
    public static bool IsMutation(string path) => path == GrantPath || path == RevokePath;

    /// <summary>Computed capability action segment.</summary>
    public static string Action(string path) => path[(path.LastIndexOf('/') + 1)..];

    /// <summary>Validates the port-free request boundary.</summary>
    public static bool ValidRequest(PhysicalHostedTurnoutRequest value,string path) => value?.Startup is{ExpectedSessionId:not null} && PhysicalStartupProtocol.ValidRequest(value.Startup,"/api/v1/organization-files/physical-startup/read")
        && (path==ReadPath?value.ExpectedRevision==0 && value.ClientId is null && value.TurnoutIds is null && value.GrantId is null
        :value.ExpectedRevision is>=1 and<long.MaxValue && value.ClientId is{}a && a!=Guid.Empty && (path==GrantPath
        ?value.GrantId is null && value.TurnoutIds is{Length:>0 and<=MaximumTurnouts} ids && ids.All(id=>PhysicalDispatchProtocol.ValidIdentity(id,true)) && ids.Distinct().Count()==ids.Length
        :path==RevokePath && value.GrantId is{}b && b!=Guid.Empty && value.TurnoutIds is null));
}

/// <summary>Exact turnout request body. DRI-only; the hosted port remains transport metadata.</summary>
public sealed record PhysicalHostedTurnoutRequest(
    PhysicalStartupRequest Startup,
    long ExpectedRevision,
    Guid? ClientId=null,
    string[]? TurnoutIds=null,
    Guid? GrantId=null);

/// <summary>Exact turnout response projection.</summary>
public sealed record PhysicalHostedTurnoutResult(bool Success,PhysicalHostedTurnoutSnapshot? Panel,string? ErrorMessage);
