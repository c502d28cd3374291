/*
 * Builds an Excel report from one handled event and reads it back with ClosedXML, checking that
 * each operator action becomes its own row. Each row repeats the event's columns and adds the
 * action, the operator's resolved name and the comment. The user resolver passed to
 * CreateReportAsync is the only source of operator names.
 */
using ClosedXML.Excel;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.Services.EventsHandling;
using TelreRex.Enterprise.Tests.Services;
using Xunit;

namespace TelreRex.Enterprise.Tests.EventsHandling;

public class EventHandlingReportBuilderTests
{
    [Fact]
    public async Task ReportHoldsARowPerActionWithTheEventAndTheOperatorsName()
    {
        var operatorId = new UserId(Guid.NewGuid());
        var time = new DateTime(2026, 3, 1, 10, 0, 0);
        // One event on channel 3 of kind "Line", fired by trigger "gate" with High severity,
        // followed by two actions by the same operator one and two minutes after the event time.
        var history = new HandlingEventHistory<AnalyticsServerId, IAnalyticsEventArgs>(new HandlingEventId(Guid.NewGuid()), time,
            new ChannelId<AnalyticsServerId>(new AnalyticsServerId(Guid.NewGuid()), 3), default, new AnalyticsEventKind("Line"), null!,
            new TriggerIdentity(new TriggerId(Guid.NewGuid()), "gate"), HandlingEventSeverity.High,
            [new EventCapturedAction(time.AddMinutes(1), operatorId), new EventHandledAction(time.AddMinutes(2), operatorId, "done")]);

        // The resolver gives every id the name with domain "corp" and login "op", which the report
        // writes as corp\op.
        var report = await new EventHandlingReportBuilder().CreateReportAsync([history],
            (id, _) => ValueTask.FromResult(new UserIdentity(id, new UserName("corp", "op"))),
            Fake.Create<IReportBuilderReporter>(), CancellationToken.None);

        using var workbook = new XLWorkbook(new MemoryStream(report));
        // Skip(1) drops the header row. Cells 1 to 10 are read as formatted text, so row[k] is
        // column k+1.
        var rows = workbook.Worksheet(1).RowsUsed().Skip(1)
            .Select(row => row.Cells(1, 10).Select(cell => cell.GetFormattedString()).ToArray()).ToList();
        Assert.Equal(2, rows.Count);
        // Every action row repeats the trigger name, severity, channel index and kind, and names
        // the operator, in columns 2, 3, 5, 6 and 9.
        Assert.All(rows, row => Assert.Equal(["gate", "High", "3", "Line", @"corp\op"], [row[1], row[2], row[4], row[5], row[8]]));
        // Column 7 holds the action type, with rows in the order the actions were recorded.
        Assert.Equal(["Captured", "Handled"], rows.Select(row => row[6]));
        // Only the handled action carries a comment, in column 10.
        Assert.Equal("done", rows[1][9]);
        // Column 1 of the first data row holds the event time, not the time of the action on that
        // row.
        Assert.Equal(time, workbook.Worksheet(1).Cell(2, 1).GetDateTime());
    }
}
