/*
 * Extends repository reporting with the two ways adding a config group can be rejected: an invalid
 * name or a name that already exists.
 */
using TelreRex.Enterprise.Domain.Reporters;

namespace TelreRex.Enterprise.Domain.EventsHandling;

public interface IAddConfigGroupReporter : IRepositoryReporter
{
    void InvalidName(string requestName);
    void TheSameNameAlreadyExist(string name);
}
