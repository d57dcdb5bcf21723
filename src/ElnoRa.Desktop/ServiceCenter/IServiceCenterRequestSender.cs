using ElnoRa.Core;

namespace ElnoRa.Desktop.ServiceCenter;

/// <summary>Sends one prepared Service Center request and returns the service's receipt.</summary>
public interface IServiceCenterRequestSender
{
    /// <summary>
    /// `ServiceCenterPage` passes a token that is cancelled when the page is disposed.
    /// </summary>
    Task<ServiceCenterDeliveryReceipt> SendAsync(PreparedServiceCenterRequest request, CancellationToken cancellationToken = default);
}
