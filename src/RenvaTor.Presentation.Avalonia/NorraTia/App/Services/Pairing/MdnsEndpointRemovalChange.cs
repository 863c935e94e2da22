/*
 * Change caused by an mDNS endpoint removal: None, Updated or Lost.
 */
namespace NorraTia.App.Services.Pairing;

public enum MdnsEndpointRemovalChange
{
    None,
    Updated,
    Lost,
}
