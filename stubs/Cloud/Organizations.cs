// STAND-IN (see Program.cs): the signed-in account's organizations, GET /api/organizations/user-organizations,
// in the shape 005's CloudDeviceAuthTransport.DesktopSync.cs (ParseOrganizations) reads: the one organization of
// the one account, its Owner, named by --organization=NAME (else after the account's e-mail). The switch to an
// organization (POST /api/auth/device/organization) belongs to the device session and stands in SignIn.cs.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

internal static class Organizations
{
    internal static void Map(WebApplication app, CloudAccount account, CloudOptions options)
    {
        var name = options.One("organization") is { } given && given.Trim().Length > 0 ? given.Trim() : account.Email + "'s organization";

        app.MapGet("/api/organizations/user-organizations", (HttpContext context) =>
            account.Caller(context) is null
                ? Wire.Refuse(401, "invalid_token")
                : Results.Json(new[]
                {
                    new { id = account.OrganizationId.ToString("D"), name, role = "Owner", isHome = true, isPrimary = true },
                }));
    }
}
