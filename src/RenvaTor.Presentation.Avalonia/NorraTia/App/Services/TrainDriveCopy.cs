namespace NorraTia.App.Services;

/// <summary>
/// The strings the Train Drive surface speaks, kept where a test can pin them.
/// </summary>
public static class TrainDriveCopy
{
    /// <summary>
    /// Shown for a train that has no engine to drive it.
    /// </summary>
    public const string NoEngine = "This train has no engine. Add a locomotive to it to drive it.";
}
