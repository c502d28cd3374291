/*
 * Reads conditions from JSON into LINQ expression trees with ExpressionsSerializer, evaluates them
 * against Args through ExpressionsChecker, and checks that serializing and reading back gives the
 * same condition. The Resolver tells the serializer the type of each property path. The Checker
 * subclass supplies the memory cache that Check takes.
 */
using System.Linq.Expressions;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Caching.Memory;
using TelreRex.Enterprise.Expressions;
using Xunit;

namespace TelreRex.Enterprise.Tests.Expressions;

public class ExpressionsTests
{
    public sealed class Inner { public int Count { get; init; } }

    public sealed class Args { public Inner Inner { get; init; } = new(); public bool Flag { get; init; } public string Name { get; init; } = ""; }

    /// <summary>
    /// Property paths are dotted, as in "Inner.Count". Any path not listed gets null, which the
    /// serializer rejects.
    /// </summary>
    private sealed class Resolver : ITypeResolver
    {
        public Type? TryDetectPropertyType(string propertyName) => propertyName switch
        {
            "Inner.Count" => typeof(int),
            "Flag" => typeof(bool),
            "Name" => typeof(string),
            _ => null,
        };
    }

    /// <summary>
    /// Exposes the protected Check with its own cache. Each test creates a new Checker, so no test
    /// sees another's cache.
    /// </summary>
    private sealed class Checker : ExpressionsChecker
    {
        private readonly MemoryCache _cache = new(new MemoryCacheOptions());

        public Checker() : base(new MemoryCacheEntryOptions()) { }

        public bool Run(Expression condition, Args args) => Check(condition, args, _cache);
    }

    /// <summary>
    /// Inner.Count == "5" &amp;&amp; !Flag. The constant is written as the string "5" yet compares
    /// equal to an int Count of 5, as the checks below show.
    /// </summary>
    private const string Condition = """
        {"$type":"AndAlso",
         "left":{"$type":"Equal","left":{"$type":"MemberAccess","name":"Inner.Count"},"right":{"$type":"Constant","value":"5"}},
         "right":{"$type":"Not","operand":{"$type":"MemberAccess","name":"Flag"}}}
        """;

    [Fact]
    public void ChecksAConditionReadFromJsonAgainstArgs()
    {
        var condition = ExpressionsSerializer.FromJson(JsonNode.Parse(Condition)!.AsObject(), new Resolver());
        var checker = new Checker();

        // Count 5 with Flag false passes; setting Flag or changing Count fails one side of the
        // AndAlso.
        Assert.True(checker.Run(condition, new Args { Inner = new Inner { Count = 5 } }));
        Assert.False(checker.Run(condition, new Args { Inner = new Inner { Count = 5 }, Flag = true }));
        Assert.False(checker.Run(condition, new Args { Inner = new Inner { Count = 4 } }));
    }

    [Fact]
    public void ChecksAnInstanceMethodCalledOnAProperty()
    {
        // Calls ToUpper on the Name property and compares the result with "CAM 1".
        var condition = ExpressionsSerializer.FromJson(JsonNode.Parse("""
            {"$type":"Equal",
             "left":{"$type":"Call","name":"ToUpper","instance":{"$type":"MemberAccess","name":"Name"}},
             "right":{"$type":"Constant","value":"CAM 1"}}
            """)!.AsObject(), new Resolver());
        // The single-argument FromJson reads serializer output with no resolver, so the call must
        // survive the round trip without one.
        var readBack = ExpressionsSerializer.FromJson(ExpressionsSerializer.ToJson(condition));

        // "cam 1" upper-cased equals "CAM 1"; "cam 2" does not.
        Assert.True(new Checker().Run(readBack, new Args { Name = "cam 1" }));
        Assert.False(new Checker().Run(readBack, new Args { Name = "cam 2" }));
    }

    [Fact]
    public void SerializedConditionReadsBackToTheSameCheck()
    {
        var condition = ExpressionsSerializer.FromJson(JsonNode.Parse(Condition)!.AsObject(), new Resolver());

        var json = ExpressionsSerializer.ToJson(condition);
        // Going through a JSON string shows the serialized form holds everything needed to rebuild
        // the condition.
        var readBack = ExpressionsSerializer.FromJson(JsonNode.Parse(json.ToJsonString())!.AsObject());

        // The rebuilt condition serializes to the same text as the original.
        Assert.Equal(json.ToJsonString(), ExpressionsSerializer.ToJson(readBack).ToJsonString());
        Assert.True(new Checker().Run(readBack, new Args { Inner = new Inner { Count = 5 } }));
    }

    [Fact]
    public void RefusesUnknownPropertiesAndUnsupportedNodes()
    {
        // "Missing" is unknown to Resolver.
        var unknown = JsonNode.Parse("""{"$type":"MemberAccess","name":"Missing"}""")!.AsObject();
        // "Add" is a node type the serializer does not accept.
        var unsupported = JsonNode.Parse("""{"$type":"Add"}""")!.AsObject();

        Assert.Throws<ExpressionsException>(() => ExpressionsSerializer.FromJson(unknown, new Resolver()));
        Assert.Throws<ExpressionsException>(() => ExpressionsSerializer.FromJson(unsupported, new Resolver()));
    }
}
