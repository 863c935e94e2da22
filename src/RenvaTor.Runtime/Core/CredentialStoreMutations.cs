/*
 * Records that carry credential store requests and results: a mutation of a given kind, a receipt
 * naming a store and its generation, and a snapshot of the store's state. Their ToString overrides
 * print only the kind, or the disposition and generation, so credentials and ids stay out of
 * formatted text.
 */
using System;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Core;

internal sealed record CredentialStoreMutation(CredentialStoreMutationKind Kind,Guid? PendingOperationId=null,Guid? ExpectedCredentialId=null,StoredOperatorCredential? Credential=null,[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]Guid? OrganizationId=null){public override string ToString()=>$"CredentialStoreMutation {{ Kind = {Kind} }}";}
internal sealed record CredentialStoreReceipt(Guid StoreId,long Generation);
/// <summary>
/// Null organization-switch fields are left out of the JSON.
/// </summary>
internal sealed record CredentialStoreSnapshot(CredentialStoreDisposition Disposition,CredentialStoreReceipt Receipt,StoredOperatorCredential? Credential,Guid? RefreshOperationId,Guid? LogoutOperationId,string? FailureReason,bool OutstandingPriorSessionRevocation=false,[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]Guid? OrganizationSwitchOperationId=null,[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]Guid? TargetOrganizationId=null){public override string ToString()=>$"CredentialStoreSnapshot {{ Disposition = {Disposition}, Generation = {Receipt?.Generation} }}";}
