namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// The speed a schedule start uses when the request names none (a start-block start may omit it):
/// the head's default schedule speed of 25 percent on the 128-step scale, 1 + 25% of 127.
/// </summary>
public static class ScheduleStartSpeed
{
    public const int Default = 33;

    internal static int Resolve(int? speedStep) => speedStep ?? Default;
}
