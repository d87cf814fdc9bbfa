/*
 * Describes one editable property. Get reads the stored value as a string and Set writes a string
 * back, both given a PropertyContext and an object id. Display turns that string into a double,
 * bool or string according to Kind, with Fallback supplying a number when parsing fails. Canon
 * renders arbitrary values into the same string form. The constructor copies the optional
 * delegates from PropertyOptions, and they may stay null.
 */
using System.Globalization;
using zenmevel;

namespace Elrotia.Domain.Models;

/// <summary>
/// Xüsusiyyət cədvəlinin bir sahəsinin tərifi: hədəf, açar, qrup, başlıq, növ,
/// dəyəri oxuyan və yazan funksiyalar və isteğe bağlı parametrlər.
/// </summary>
public sealed class PropertyField
{
    public const string Text = "text";
    public static double? Number(string s) => Parsed(s);
    public static string Decimal(double? v) => Edited(v);
    public const string List = "list";
    public const string Check = "check";

    public PropertyField(
        string target, string key, string group, string label, string kind,
        Func<PropertyContext, int, string> get, Func<PropertyContext, int, string, string> set,
        PropertyOptions? options = null)
    {
        Target = target; Key = key; Group = group; Label = label; Kind = kind; Get = get; Set = set;
        // A missing options object gives the PropertyOptions defaults.
        options ??= new PropertyOptions();
        Unit = options.Unit;
        Help = options.Help;
        Single = options.Single;
        Options = options.Options;
        Shown = options.Shown;
        Locked = options.Locked;
        Fallback = options.Fallback;
    }

    public string Target { get; }
    public string Key { get; }
    public string Group { get; }
    public string Label { get; }
    public string Kind { get; }
    public string Unit { get; }
    public string Help { get; }
    public bool Single { get; }
    public Func<PropertyContext, int, string> Get { get; }
    public Func<PropertyContext, int, string, string> Set { get; }
    public Func<PropertyContext, int, string[]>? Options { get; }
    public Func<PropertyContext, int, bool>? Shown { get; }
    public Func<PropertyContext, int, bool>? Locked { get; }
    /// <summary>Rəqəm xanasının dəyəri oxunmayanda göstərilən dəyər.</summary>
    public Func<PropertyContext, int, double?>? Fallback { get; }

    /// <summary>
    /// Null becomes avg.A(), the same text Edited gives for a missing number. A bool true becomes
    /// avg.oE(), the string Display reads back as true.
    /// </summary>
    public string Canon(object? value) => value switch
    {
        null => avg.A(),
        bool b => b ? avg.oE() : avg.o(),
        double d => d.ToString(avg.vq(), Inv),
        float f => ((double)f).ToString(avg.vq(), Inv),
        int i => i.ToString(Inv),
        _ => Kind == avg.uV() && double.TryParse(value.ToString()!.Replace(',', '.'), NumberStyles.Float, Inv, out var n)
            ? n.ToString(avg.vq(), Inv)
            : value.ToString() ?? avg.A(),
    };

    public object? Display(PropertyContext ctx, int id)
    {
        var raw = Get(ctx, id);
        if (Kind == avg.uV())
        {
            // Unparsable text yields Fallback's value, or null when no Fallback is set.
            return Parsed(raw) ?? Fallback?.Invoke(ctx, id);
        }
        if (Kind == avg.vR())
        {
            return raw == avg.oE();
        }
        return raw;
    }

    /// <summary>
    /// Parses with the invariant culture, so a comma decimal fails here and gives null.
    /// </summary>
    internal static double? Parsed(string b) =>
        !double.TryParse(b, NumberStyles.Float, Inv, out var v) ? null : v;

    internal static string Edited(double? b) => b is not double v ? avg.A() : v.ToString(avg.vq(), Inv);

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
}
