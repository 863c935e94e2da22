using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts;

public static class PackageDoorProtocol
{
    /// <summary>
    /// Plain sentences for the package doors, in the operator's language:
    /// say what happened and what to do next. Other tokens are passed on to
    /// the layout words; tokens known to neither return null so callers keep
    /// the token.
    /// </summary>
    public static string? Words(string token)
    {
        // Each case names its constant through PackageDoorProtocol, so these package tokens are
        // matched rather than the same-named members of other protocols, such as
        // OrganizationReturnProtocol.SessionActive.
        return token switch
        {
            PackageDoorProtocol.SignatureInvalid =>
                "This file was not issued by NorraTia, or it was changed after it was downloaded. Download it again from the web.",
            PackageDoorProtocol.PayloadUnreadable =>
                "This file is damaged and cannot be opened. Download it again from the web.",
            PackageDoorProtocol.Malformed =>
                "This file is not a layout file RenvaTor can open. Download it again from the web.",
            PackageDoorProtocol.OfflineIdentityMissing =>
                "This file cannot be operated offline. Download it again from the web.",
            PackageDoorProtocol.OrganizationDifferent =>
                "This file belongs to a different organization. Close the current file first.",
            PackageDoorProtocol.SignedIn =>
                "You are signed in. Open layouts from your organization instead.",
            PackageDoorProtocol.SessionActive =>
                "A session is running. End the session first.",
            PackageDoorProtocol.NotOpen =>
                "No layout file is open.",
            PackageDoorProtocol.LayoutReadOnly =>
                "Editing the layout needs a connection. Sign in on a connected computer to edit it.",
            PackageDoorProtocol.SignInRequired =>
                "This needs a connection. Sign in on a connected computer to use it.",
            PackageDoorProtocol.ResumeFailed =>
                "The layout file this computer was operating could not be opened again. Open the file again, or download it again from the web.",
            _ => BlockStopGeometryProtocol.LayoutWords(token),
        };
    }

    /// <summary>
    /// Open and close share the organization-files route prefix with the export path.
    /// </summary>
    public const string OpenPath = "/api/v1/organization-files/open-package";

    public const string ClosePath = "/api/v1/organization-files/close-package";

    /// <summary>
    /// Token values are the wire strings matched in Words; renaming one without its case there
    /// drops it through to the layout words.
    /// </summary>
    public const string SignatureInvalid = "package_signature_invalid";

    public const string PayloadUnreadable = "package_payload_unreadable";

    public const string Malformed = "package_malformed";

    public const string OfflineIdentityMissing = "package_offline_identity_missing";

    public const string OrganizationDifferent = "package_organization_different";

    /// <summary>A computer signed in to a server already has its own layouts
    /// and sessions; opening a package there would mix them.</summary>
    public const string SignedIn = "package_signed_in";

    /// <summary>Operating mid-session must not change what the session
    /// refers to; the session ends first.</summary>
    public const string SessionActive = "package_session_active";

    /// <summary>
    /// Used when an action needs an open package but none is mounted, as opposed to ResumeFailed,
    /// where one was open before a restart.
    /// </summary>
    public const string NotOpen = "package_not_open";

    /// <summary>A package is operated from, not edited.</summary>
    public const string LayoutReadOnly = "package_layout_read_only";

    /// <summary>Capabilities that need a connection while the layout is
    /// operated offline.</summary>
    public const string SignInRequired = "package_sign_in_required";

    /// <summary>
    /// The layout file this computer was operating could not be opened again
    /// after the application restarted. This is distinguishable from
    /// "nothing was ever open": open the file again, or download it again.
    /// </summary>
    public const string ResumeFailed = "package_resume_failed";

    /// <summary>
    /// Status line shown while a package is mounted, rather than a token; it is not handled by
    /// Words.
    /// </summary>
    public const string Operating = "Operating from a layout file, offline.";
}
