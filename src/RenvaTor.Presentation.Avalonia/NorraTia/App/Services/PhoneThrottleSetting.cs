namespace NorraTia.App.Services;

/// <summary>
/// The operator's "throttle this unit" reach-out setting (ADR 0014 §4): off by default — the app makes NO outbound call
/// to a URL of its own. Persisted under <c>ui-preferences.json</c>'s <c>phoneThrottle</c> slice (the settings-settled transport,
/// stamped at application time). Only the <c>host</c> field is a device's network address.
/// </summary>
public sealed record PhoneThrottleSetting(bool Enabled, string Host, int Port);
