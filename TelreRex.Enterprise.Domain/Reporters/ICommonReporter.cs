/*
 * Base set of failure callbacks shared by reporters; it is disposable, so a reporter can be scoped
 * with using.
 */
using System.Runtime.CompilerServices;

namespace TelreRex.Enterprise.Domain.Reporters;

public interface ICommonReporter : IDisposable
{
    void OperationCanceled();

    void UnknownError(Exception ex);

    /// <summary>
    /// When no argument is passed, the compiler fills in the calling member's name.
    /// </summary>
    void NotImplemented([CallerMemberName]string operationDescription = "");

    void UnsupportedType(Type type);

    void UnsupportedEnumValue(object value);
}
