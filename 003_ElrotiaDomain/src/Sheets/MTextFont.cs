namespace Elrotia.Domain.Sheets;

/// <summary>
/// Формат шрифта MText (<c>\F имя|b0|i0|c204|p34</c>): проверка и срез.
/// </summary>
public static class MTextFont
{
    /// <summary>В тексте уже есть свой <c>\F…;</c> — здесь дотягивать нечего.</summary>
    public static bool Has(string text) => Strip(text) != (text ?? "");

    /// <summary>Срез <c>\F имя|…;</c> (и <c>\f</c>). Только <c>\F</c>:
    /// цвет, размер, <c>\W</c> и прочие escape'ы нетронуты.</summary>
    public static string Strip(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        var b = new System.Text.StringBuilder(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c == '\\' && i + 1 < text.Length)
            {
                var n = text[i + 1];
                if (n is 'F' or 'f')
                {
                    var semi = text.IndexOf(';', i + 2);
                    if (semi >= 0) { i = semi; continue; }
                }
                b.Append(c).Append(n);
                i++;
                continue;
            }
            b.Append(c);
        }
        return b.ToString();
    }
}
