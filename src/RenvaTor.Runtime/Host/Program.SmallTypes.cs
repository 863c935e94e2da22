/*
 * Holds small value types the host uses for phone pairing, plus an exception that carries a
 * refusal reason and a status code.
 */
using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Diagnostics.CodeAnalysis;

namespace RenvaTor.Runtime.Host;
/// <summary>
/// Record equality compares by value, so endpoints with the same host, port and fingerprint are
/// equal.
/// </summary>
internal sealed record NativePhoneEndpoint(string Host, int TlsPort, string CertificateSha256);
internal sealed record NativePhonePairingIssuerResult(bool Success, RenvaTor.Runtime.Contracts.NativePhonePairingMintResponse? Mint, string? ErrorMessage);
/// <summary>
/// The reason is both the exception message and Reason, and the constructor is internal, so only
/// this assembly can raise it.
/// </summary>
internal sealed class RuntimeRequestAdmissionException : InvalidOperationException { internal RuntimeRequestAdmissionException(string reason,int statusCode):base(reason){Reason=reason;StatusCode=statusCode;} internal string Reason{get;} internal int StatusCode{get;} }
