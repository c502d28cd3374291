/*
 * Build facts of the running app: version, build time, branch and hash.
 */
namespace TelreRex.Enterprise.Domain.System;

public interface IAppInformation
{
    string ProductVersion { get; }

    string BuildTime { get; }

    string Branch { get; }

    string Hash { get; }
}
