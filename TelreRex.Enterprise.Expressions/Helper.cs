/*
 * Reads named members of one node of an expression's JSON form, each by a name constant from
 * ExpressionsSerializer. Readers without OrNull throw ExpressionsException naming the member when
 * it is absent or JSON null, since the indexer yields null in both cases. The OrNull readers hand
 * that null back to the caller. String readers use JsonNode.ToString, which gives a string value
 * without quotes.
 */
using System.Text.Json.Nodes;

namespace TelreRex.Enterprise.Expressions;

/// <summary>
/// Reads the parts of an expression's JSON form written by <see cref="ExpressionsSerializer"/>.
/// </summary>
internal static class Helper
{
    /// <summary>
    /// Built on GetDiscriminatorOrNull, so both agree on what counts as missing.
    /// </summary>
    public static string GetDiscriminator(JsonObject node) => GetDiscriminatorOrNull(node)
        ?? throw new ExpressionsException($"'{ExpressionsSerializer.Discriminator}' is missing");

    public static string? GetDiscriminatorOrNull(JsonObject node) => node[ExpressionsSerializer.Discriminator]?.ToString();

    /// <summary>
    /// The operand and the left and right arguments must be JSON objects; see GetObject.
    /// </summary>
    public static JsonObject GetOperand(JsonObject node) => GetObject(node, ExpressionsSerializer.Operand);

    public static JsonObject LArg(JsonObject node) => GetObject(node, ExpressionsSerializer.Left);

    public static JsonObject RArg(JsonObject node) => GetObject(node, ExpressionsSerializer.Right);

    public static string GetName(JsonObject node) => node[ExpressionsSerializer.Name]?.ToString()
        ?? throw new ExpressionsException($"'{ExpressionsSerializer.Name}' is missing");

    public static string? GetTypeNameOrNull(JsonObject node) => node[ExpressionsSerializer.Type]?.ToString();

    public static string GetValueString(JsonObject node) => node[ExpressionsSerializer.Value]?.ToString()
        ?? throw new ExpressionsException($"'{ExpressionsSerializer.Value}' is missing");

    /// <summary>
    /// A member that is present but not an array makes AsArray throw InvalidOperationException, not
    /// ExpressionsException.
    /// </summary>
    public static JsonArray GetElements(JsonObject node) => node[ExpressionsSerializer.Elements]?.AsArray()
        ?? throw new ExpressionsException($"'{ExpressionsSerializer.Elements}' is missing");

    public static string? GetDeclaringTypeNameOrNull(JsonObject node) => node[ExpressionsSerializer.DeclaringType]?.ToString();

    public static JsonArray? GetTypeArgsOrNull(JsonObject node) => node[ExpressionsSerializer.TypeArgs]?.AsArray();

    public static JsonObject? GetInstanceOrNull(JsonObject node) => node[ExpressionsSerializer.Instance]?.AsObject();

    public static JsonArray? GetArgsOrNull(JsonObject node) => node[ExpressionsSerializer.Args]?.AsArray();

    /// <summary>
    /// The ?? only catches an absent or null member; a member of another kind makes AsObject throw
    /// InvalidOperationException.
    /// </summary>
    private static JsonObject GetObject(JsonObject node, string name) => node[name]?.AsObject()
        ?? throw new ExpressionsException($"'{name}' is missing");
}
