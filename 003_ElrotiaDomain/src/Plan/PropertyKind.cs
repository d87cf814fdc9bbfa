namespace Elrotia.Domain.Plan;

/// <summary>Editor kinds of the property fields, the kind tokens of <see cref="Models.PropertyField"/>.</summary>
public static class PropertyKind
{
    public const string Text = "text";
    public const string Number = "number";
    public const string Enum = "list";
    public const string Bool = "check";
}
