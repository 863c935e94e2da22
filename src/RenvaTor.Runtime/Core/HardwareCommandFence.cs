using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Only Version and SessionCommandEpoch serialize. Authority, session, lease, delegate and token
/// members are all JsonIgnore.
/// </summary>
internal sealed record HardwareCommandFence(
  [property: JsonIgnore] HardwareOutputAuthority Source,
  long Version,
  [property: JsonIgnore] SessionAuthoritySnapshot Session,
  long SessionCommandEpoch)
{
  [JsonIgnore]
  internal HardwareOutputAuthority.DeviceResetTurnoutGrant? DeviceResetTurnout
  { get; init; }

  [JsonIgnore]
  internal NativeHardwareOperatingLease? NativeManualLease { get; init; }

  // Read only after the manual command passes its grant/vehicle gates,
  // immediately before dispatch, so a blank or revoked account is refused like
  // any lost authorization. Never logged or serialized.
  [JsonIgnore]
  internal Func<string?>? NativeManualAuthorization { get; init; }

  [JsonIgnore]
  internal RuntimeSourceAdmission RuntimeSource { get; init; }

  [JsonIgnore]
  internal SourceTenureProof RuntimeSourceProof { get; init; }

  [JsonIgnore]
  internal string? MeshDispatchToken { get; init; }

  [JsonIgnore]
  internal bool StopOnly { get; init; }

  internal static string? ReadNativeManualAuthorization(Func<string?>? currentAuthorization)
  {
    try
    {
      return currentAuthorization?.Invoke();
    }
    catch
    {
      // A throwing delegate yields this non-null marker, so the caller gets a value instead of an
      // exception.
      return "native_manual_authorization_unavailable";
    }
  }

  // Dispatch authorizes when either the refreshed operating account is valid
  // or a command-local manual session grant remains current. Do not invert
  // this order: a missing operator grant must not mask a valid account.
  internal static Func<string?> ComposeNativeManualAuthorization(
    Func<string?>? account,
    Func<string?>? commandProtection)
  {
    // With no protection delegate, the account delegate is returned unwrapped, so its exceptions
    // are not converted to the marker.
    if (commandProtection is null)
      return account!;
    if (account is null)
      return () => ReadNativeManualAuthorization(commandProtection);
    // Try the account first when one is present, but never let its absence
    // block the protection path.
    return () => ReadNativeManualAuthorization(account)
      ?? ReadNativeManualAuthorization(commandProtection);
  }

  // codeql[cs/log-forging]: deliberately constant and state-light; this object
  // must never become a hardware or session-token disclosure point.
  public override string ToString() => "HardwareCommandFence(redacted)";
}
