/*
 * Token-error reporter extended for event streams: format-string traces, stream errors and
 * malformed data.
 */
namespace TelreRex.Enterprise.Domain.Servers.Connection;

public interface IEventsSourceLogger : ICreateTokenReporter
{
    void Trace(string msg, params object[] args);

    void UnknownStreamingError(Exception ex);

    void InvalidDataFormat(string message);
}
