/*
 * Reports the host operating system from OperatingSystem checks, treating every platform other
 * than Android and iOS as desktop.
 */
using System;

namespace NorraTia.App.Services;

public sealed class PlatformInfo : IPlatformInfo
{
    public bool IsMacOS => OperatingSystem.IsMacOS();
    public bool IsWindows => OperatingSystem.IsWindows();
    public bool IsLinux => OperatingSystem.IsLinux();
    public bool IsMobile => OperatingSystem.IsAndroid() || OperatingSystem.IsIOS();
    public bool IsDesktop => !IsMobile;
}
