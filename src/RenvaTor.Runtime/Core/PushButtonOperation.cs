namespace RenvaTor.Runtime.Core;

/// <summary>
/// The three operations a panel push button takes, as the panel-control rules name them.
/// </summary>
internal enum PushButtonOperation
{
    Press,
    PressAndHold,
    Release,
}
