/*
 * A single asynchronous, cancellable read of micro node status, with no input besides the token.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

public interface IMicroNodeStatusClient
{
    Task<MicroNodeStatusResult> ReadMicroNodeStatusAsync(
        CancellationToken cancellationToken = default);
}
