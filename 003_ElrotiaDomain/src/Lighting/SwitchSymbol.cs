namespace Elrotia.Domain.Lighting;

/// <summary>Условно-графическое обозначение выключателей (ГОСТ 21.614-88).</summary>
public static class SwitchSymbol
{
    public const string Block = "220-выключатели";

    public static string Text(SwitchKind k) => k switch
    {
        SwitchKind.Keys      => "X",
        SwitchKind.TwoPole   => "X ⊥ X",
        SwitchKind.ThreePole => "X X X",
        SwitchKind.TwoWay    => "a",
        _                    => "C",
    };

    /// <summary>Переключатели монтируют только открыто.</summary>
    public static bool SurfaceOnly(SwitchKind k) => k is SwitchKind.TwoWay or SwitchKind.Night;

    /// <summary>Строка исполнения переключателя: число клавиш/полюсов, скрытый/открытый монтаж,
    /// степень защиты. Клавишная серия — 1...3 клавиши, остальные — фиксированное 1 (ГОСТ 30820 / ГОСТ 30825).</summary>
    public static string State(SwitchKind kind, int keys, bool surface, bool ip44)
    {
        string prot = ip44 ? "IP44" : "IP20";
        string mount = surface || SurfaceOnly(kind) ? "открытая" : "скрытая";
        return kind switch
        {
            SwitchKind.Keys      => $"{Math.Max(1, Math.Min(3, keys))}-кл. {mount} {prot}",
            SwitchKind.TwoPole   => "2-пол. " + mount + " " + prot,
            SwitchKind.ThreePole => "3-пол. " + mount + " " + prot,
            SwitchKind.TwoWay    => "проходной " + mount + " " + prot,
            _                    => "ночник " + mount + " " + prot,
        };
    }

    /// <summary>Число клавиш по строке исполнения: «2-кл. скрытая IP20» → 2; прочие — 1.</summary>
    public static int KeyCount(string? state)
        => state is { Length: > 3 } && char.IsDigit(state[0]) && state[1..].StartsWith("-кл.", StringComparison.Ordinal)
            ? state[0] - '0' : 1;

    /// <summary>Строка исполнения относится к проходному выключателю.</summary>
    public static bool IsTwoWay(string? state) => state is not null && state.StartsWith("проходной", StringComparison.Ordinal);

    /// <summary>Глубина блока под монтаж: двух- и трёхполюсные — 3.7 мм, прочие — 0.</summary>
    public static double BackDepthMm(SwitchKind kind)
        => kind is SwitchKind.TwoPole or SwitchKind.ThreePole ? 3.7 : 0;
}
