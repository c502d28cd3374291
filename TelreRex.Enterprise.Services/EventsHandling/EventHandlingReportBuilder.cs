/*
 * Builds the alarm history report in memory with ClosedXML and returns the saved workbook bytes.
 * Row 1 holds the headers. Data rows start at 2, one per action of each event, or one row for an
 * event that has none. Columns 4 to 6 are filled for analytics events only, and the action columns
 * stay blank on the row of an event without actions. Describe turns each action type into a name,
 * an optional operator and an optional comment.
 */
using ClosedXML.Excel;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;

namespace TelreRex.Enterprise.Services.EventsHandling;

/// <summary>
/// The alarm history as an xlsx sheet: one row per action of each event (the event's time, trigger,
/// severity, server and channel repeated on each), one row for an event without actions. Operators are
/// resolved through the caller's callback, one at a time in the stored order. A failure is reported
/// and gives null.
/// </summary>
public sealed class EventHandlingReportBuilder : IEventHandlingReportBuilder
{
    /// <summary>
    /// The order here must match the cell columns 1 to 10 written below.
    /// </summary>
    private static readonly string[] Headers =
        ["Event time", "Trigger", "Severity", "Server", "Channel", "Event kind", "Action", "Action time", "Operator", "Comment"];

    public async Task<byte[]> CreateReportAsync(
        IReadOnlyList<HandlingEventHistoryBase> history,
        Func<UserId, CancellationToken, ValueTask<UserIdentity>> getUserAsync,
        IReportBuilderReporter reporter,
        CancellationToken cancellationToken)
    {
        try
        {
            using var workbook = new XLWorkbook();
            var sheet = workbook.Worksheets.Add("Report");
            for (var column = 0; column < Headers.Length; column++)
                sheet.Cell(1, column + 1).Value = Headers[column];
            var row = 2;
            foreach (var @event in history)
            {
                // A list of one null makes the loop write a single row with the event's columns.
                // Its action columns stay empty.
                IReadOnlyList<HistoryActionBase?> actions = @event.Actions.Count == 0 ? [null] : @event.Actions;
                foreach (var action in actions)
                {
                    sheet.Cell(row, 1).Value = @event.TimeStamp;
                    sheet.Cell(row, 2).Value = @event.Trigger.Name;
                    sheet.Cell(row, 3).Value = @event.TriggerSeverity.ToString();
                    // Events of other types leave the server, channel and event kind columns
                    // empty.
                    if (@event is HandlingEventHistory<AnalyticsServerId, IAnalyticsEventArgs> analytics)
                    {
                        sheet.Cell(row, 4).Value = analytics.ChannelId.ServerId.InternalId;
                        sheet.Cell(row, 5).Value = analytics.ChannelId.Index;
                        sheet.Cell(row, 6).Value = analytics.EventKind.ToString();
                    }
                    if (action is not null)
                    {
                        var (name, @operator, comment) = Describe(action);
                        sheet.Cell(row, 7).Value = name;
                        sheet.Cell(row, 8).Value = action.TimeStamp;
                        // Each operator lookup is awaited in turn, once for every row that has an
                        // operator, even when the same operator repeats. An action without an
                        // operator leaves column 9 empty.
                        if (@operator is not null)
                            sheet.Cell(row, 9).Value = (await getUserAsync(@operator.Value, cancellationToken)).UserName.ToString();
                        sheet.Cell(row, 10).Value = comment;
                    }
                    row++;
                }
            }
            using var stream = new MemoryStream();
            workbook.SaveAs(stream);
            // The workbook is saved into the memory stream, and the stream's whole content is
            // returned.
            return stream.ToArray();
        }
        catch (OperationCanceledException)
        {
            // A cancelled lookup ends the whole report. It is reported as cancelled, and null
            // comes back instead of bytes.
            reporter.OperationCanceled();
            return null;
        }
        catch (Exception ex)
        {
            reporter.UnknownError(ex);
            return null;
        }
    }

    /// <summary>
    /// Unknown action types fall back to their type name with no operator or comment. A capture
    /// carries an operator but no comment. Expiry and escalation carry neither.
    /// </summary>
    private static (string Name, UserId? Operator, string? Comment) Describe(HistoryActionBase action) => action switch
    {
        EventMarkedAsFalseAction a => ("MarkedAsFalse", a.Operator, a.OperatorComment),
        EventMarkedAsDoubleAction a => ("MarkedAsDouble", a.Operator, a.OperatorComment),
        EventCapturedAction a => ("Captured", a.Operator, null),
        EventReleasedAction a => ("Released", a.Operator, a.OperatorComment),
        EventProcessingAction a => ("Processing", a.Operator, a.OperatorComment),
        EventHandledAction a => ("Handled", a.Operator, a.OperatorComment),
        EventReleasedBecauseOfExpiredAction => ("Expired", null, null),
        EventEscalatedAction => ("Escalated", null, null),
        _ => (action.GetType().Name, null, null),
    };
}
