/*
 * Adds a Guardant error message callback to the common reporter set.
 */
namespace TelreRex.Enterprise.Domain.Reporters;

public interface IGuardantErrorReporter : ICommonReporter
{
    void GuardantError(string error);
}
