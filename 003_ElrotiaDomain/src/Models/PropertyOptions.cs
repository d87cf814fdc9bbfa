/*
 * Init-only bag of optional PropertyField settings, which the field copies once. When unset, Unit
 * and Help default to avg.A(), Single to false, and the delegates to null.
 */
using zenmevel;

namespace Elrotia.Domain.Models;

/// <summary>
/// <see cref="PropertyField"/>-ın isteğe bağlı parametrləri.
/// </summary>
public sealed class PropertyOptions
{
    public string Unit { get; init; } = avg.A();

    public string Help { get; init; } = avg.A();

    public bool Single { get; init; }

    public Func<PropertyContext, int, string[]>? Options { get; init; }

    public Func<PropertyContext, int, bool>? Shown { get; init; }

    public Func<PropertyContext, int, bool>? Locked { get; init; }

    public Func<PropertyContext, int, double?>? Fallback { get; init; }
}
