namespace TelreRex.Enterprise.SDK.SwaggerPublishingAttributes;

/// <summary>
/// Marks a controller whose methods go into the published API description.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class SwaggerPublishingEnabledAttribute : Attribute;

/// <summary>
/// Category the controller is published under.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class SwaggerPublishingCategoryAttribute(string category) : Attribute
{
    public string Category { get; } = category;
}

/// <summary>
/// Tag the controller's methods are published under.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class SwaggerPublishingTagAttribute(string name, string description) : Attribute
{
    public string Name { get; } = name;

    public string Description { get; } = description;
}

/// <summary>
/// Published title and text of a method.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class SwaggerPublishingMethodDocumentationAttribute : Attribute
{
    public string? Label { get; set; }

    public string? Description { get; set; }
}

/// <summary>
/// Note published with a method.
/// </summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
public sealed class SwaggerPublishingMethodNoteAttribute(NoteType type, string convention, string text) : Attribute
{
    public NoteType Type { get; } = type;

    public string Convention { get; } = convention;

    public string Text { get; } = text;
}

/// <summary>
/// Published text of a parameter.
/// </summary>
[AttributeUsage(AttributeTargets.Parameter | AttributeTargets.Property)]
public sealed class SwaggerPublishingDocumentationAttribute : Attribute
{
    public string? Description { get; set; }
}

public enum NoteType
{
    Remark
}

/// <summary>
/// Conventions that notes tell of.
/// </summary>
public static class V1TypesConvention
{
    /// <summary>
    /// The method replaces the first API version's method named in the note.
    /// </summary>
    public const string UpgradedFromAlias = "Upgraded from";
}
