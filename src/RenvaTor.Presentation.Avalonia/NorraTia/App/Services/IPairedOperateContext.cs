/*
 * Exposes the active paired operate authority through one read-only property.
 */
using NorraTia.App.Services.Pairing;

namespace NorraTia.App.Services;

public interface IPairedOperateContext
{
    PairedOperateAuthority ActiveOperateAuthority { get; }
}
