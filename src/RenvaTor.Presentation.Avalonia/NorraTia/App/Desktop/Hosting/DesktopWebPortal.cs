/*
 * Supplies one fixed default web address as a compile-time string constant.
 */
namespace NorraTia.App.Desktop.Hosting;

internal static class DesktopWebPortal
{
    public const string DefaultUrl = "https://www.trackportal.example";
}
