/*
 * Holds the values a crew mutation signature commits to. CanonicalBytes passes them in declaration
 * order to the shared canonical encoder, whose output the verifier hashes and compares with the
 * chain digest.
 */
namespace RenvaTor.Runtime.Core;

public sealed record CrewMutationSigningInput(string PackageNonce,Guid OrganizationId,Guid LayoutId,Guid OpsSessionId,long LeaseGeneration,Guid MutationId,string Operation,long AuthorityRevision,string ChainPreviousDigest,string CrewAuthorityBaseDigest,string AuthorizerKind,Guid AuthorizerUserId,string ExactPayloadJson)
{
    internal byte[] CanonicalBytes()=>NorraTia.Application.Services.RenvaTor.Rspkg.RspkgCrewAuthorityIntegrity.BuildMutationCanonicalBytes(
        PackageNonce,OrganizationId,LayoutId,OpsSessionId,LeaseGeneration,MutationId,Operation,AuthorityRevision,
        ChainPreviousDigest,CrewAuthorityBaseDigest,AuthorizerKind,AuthorizerUserId,ExactPayloadJson);
}
