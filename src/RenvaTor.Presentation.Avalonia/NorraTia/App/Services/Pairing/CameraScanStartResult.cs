/*
 * Result of starting a camera scan: Started, or one of three reasons it did not start.
 */
namespace NorraTia.App.Services.Pairing;

public enum CameraScanStartResult
{
    Started,
    Unavailable,
    PermissionDenied,
    CameraError,
}
