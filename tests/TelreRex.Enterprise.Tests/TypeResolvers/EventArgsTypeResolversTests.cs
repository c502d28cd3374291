/*
 * Checks that the resolver built for the "Line" event kind lets the serializer type member
 * accesses on that event's arguments, and that unknown members, paths and kinds are refused.
 */
using System.Linq.Expressions;
using System.Text.Json.Nodes;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Expressions;
using TelreRex.Enterprise.Expressions.TypeResolvers;
using Xunit;

namespace TelreRex.Enterprise.Tests.TypeResolvers;

public class EventArgsTypeResolversTests
{
    /// <summary>
    /// The triple-dollar raw string interpolates only {{{name}}}, so the JSON braces stay literal.
    /// </summary>
    private static JsonObject Member(string name) => JsonNode.Parse(
        $$$"""{"$type":"Equal","left":{"$type":"MemberAccess","name":"{{{name}}}"},"right":{"$type":"Constant","value":"3"}}""")!.AsObject();

    [Fact]
    public void TriggerCondition_ResolvesEventArgsMembersAndRefusesUnknown()
    {
        var resolver = EventArgsTypeResolversFactory.TryCreateFor(new AnalyticsEventKind("Line"))!;

        // A nested path goes through the declared type of each member: LineName is a string.
        var condition = (BinaryExpression)ExpressionsSerializer.FromJson(Member("LineName.Length"), resolver);
        Assert.Equal(typeof(int), condition.Left.Type);

        // An unknown top-level name and an unknown segment after a known one both give null.
        Assert.Null(resolver.TryDetectPropertyType("Speed"));
        Assert.Null(resolver.TryDetectPropertyType("LineName.Nope"));
        Assert.Throws<ExpressionsException>(() => ExpressionsSerializer.FromJson(Member("Nope"), resolver));
        // An unrecognised kind yields null instead of a resolver.
        Assert.Null(EventArgsTypeResolversFactory.TryCreateFor(new AnalyticsEventKind("NoSuchKind")));
    }
}
