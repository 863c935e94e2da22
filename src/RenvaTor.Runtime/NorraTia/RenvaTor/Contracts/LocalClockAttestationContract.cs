/*
 * String constants for the local clock endpoints, the exact confirmation text an attestation
 * needs, and two state names.
 */
namespace NorraTia.RenvaTor.Contracts;

public static class LocalClockAttestationContract
{
    public const string StatusPath = "/api/v1/clock/status";

    public const string AttestPath = "/api/v1/clock/attest";

    public const string RequiredConfirmation =
        "I HAVE VERIFIED THE SYSTEM CLOCK";

    public const string BootstrappingState = "Bootstrapping";

    public const string HaltedState = "Halted";
}
