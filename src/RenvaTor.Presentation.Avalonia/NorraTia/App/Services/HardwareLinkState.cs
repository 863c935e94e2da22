/*
 * Three hardware link states; an unassigned value defaults to Online, the first member.
 */
namespace NorraTia.App.Services;

public enum HardwareLinkState
{
    Online,
    NoHardware,
    Offline,
}
