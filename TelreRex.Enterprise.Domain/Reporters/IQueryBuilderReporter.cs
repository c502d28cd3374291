/*
 * A repository reporter that also takes a message when building a query fails.
 */
namespace TelreRex.Enterprise.Domain.Reporters;

public interface IQueryBuilderReporter : IRepositoryReporter
{
    void BuildQueryError(string msg);
}
