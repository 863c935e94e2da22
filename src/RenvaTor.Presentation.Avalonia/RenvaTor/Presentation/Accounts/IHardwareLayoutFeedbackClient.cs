using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

/// <summary>
/// Native access to the layout feedback the hardware reports for one layout.
/// </summary>
public interface IHardwareLayoutFeedbackClient
{
    Task<HardwareLayoutFeedbackResult> ReadHardwareLayoutFeedbackAsync(
        ReadHardwareLayoutFeedbackRequest request,
        CancellationToken cancellationToken = default);

    Task DrainHardwareLayoutFeedbackAsync();
}
