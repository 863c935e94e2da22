namespace NorraTia.App.Services;

/// <summary>How loudly a clock attestation notice is shown.</summary>
public enum ClockAttestationNoticeSeverity
{
    None,
    Attention,
    Alarm,
}
