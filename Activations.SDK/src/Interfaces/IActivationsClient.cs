/*
 * Contract for the encrypted activation and deactivation calls. Each call can be cancelled, and
 * callers dispose the client when they are finished with it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Activations.SDK.Models;

namespace Activations.SDK.Interfaces;

public interface IActivationsClient : IDisposable
{
    Task<LicensesResponse> LicensesAsync(EncryptedLicensesRequest request, CancellationToken cancellationToken = default);
    Task<DeactivationResponse> DeactivateLicensesAsync(EncryptedDeactivationLicensesRequest request, CancellationToken cancellationToken = default);
}
