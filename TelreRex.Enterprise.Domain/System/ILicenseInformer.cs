/*
 * Reads licence information asynchronously and forces a licence check that reports Guardant
 * errors.
 */
using TelreRex.Enterprise.Domain.Reporters;

namespace TelreRex.Enterprise.Domain.System;

public interface ILicenseInformer
{
    ValueTask<LicenseInfo> GetLicenseInfoAsync(CancellationToken cancellationToken);

    void ForceLicenseChecking(IGuardantErrorReporter reporter);
}
