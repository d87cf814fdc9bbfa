/*
 * Russian messages, prompts, button labels and format builders for the route and box commands.
 * Fixed texts are constants, and texts with counts, names or lengths are methods that build the
 * string. Lengths go through M, so every length reads in ru-RU style with one decimal. A leading
 * "\n" starts the text on a new command-line row.
 */
namespace Elrotia.AcadPlugin;

/// <summary>Texts of the route and box commands (RouteCommands), with their number formats.</summary>
internal static class RouteCommandTexts
{
    /// <summary>
    /// Gives a comma as the decimal separator in all lengths built here.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Ru = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");
    /// <summary>
    /// One decimal, rounded: 12.34 becomes "12,3".
    /// </summary>
    private static string M(double v) => v.ToString("0.0", Ru);

    // DXF names of the curves a route may be drawn with
    public const string Line = "LINE", Lwpline = "LWPOLYLINE", Polyline = "POLYLINE", Arc = "ARC";
    /// <summary>
    /// Dim2 is a format string with up to two decimals, and NoValue is the dash shown for a missing
    /// value.
    /// </summary>
    public const string Dim2 = "0.##", NoValue = "—", Ok = "Понятно", BtnCancel = "Отмена", BtnAskLater = "Спросить позже";
    /// <summary>
    /// Lowercase adjectives for use inside a longer phrase.
    /// </summary>
    public const string Normal = "обычный", emergency = "аварийный";
    public const string FirstOpenSchema = "\nСначала откройте проект в палитре «Электрик».";
    public const string OpenPanelFirst = "\nВыберите щит в палитре.";
    /// <summary>
    /// Enter in the prompt ends the box-placing loop.
    /// </summary>
    public const string PickBoxPt = "\nТочка коробки на трассе (Enter — закончить): ";
    public const string CommitWarnNoSnap = "\nРядом нет трассы — коробка поставлена в указанную точку.";
    public const string CommitSuffix = "\n";
    public const string NoBoxes = "\nНа плане нет коробок.";
    public const string NoFreeBoxes = "\nЛишних коробок нет: все стоят на ветвях трасс.";
    public const string boxAutoTitle = "Недостающие коробки", boxAutoCancel = "\nКоробки не расставлены.";
    public const string extraBoxTitle = "Лишние коробки", extraBoxCancel = "\nЛишние коробки оставлены.";
    public const string RouteAssignTitle = "Назначить трассу группе";
    public const string PickGroupToAssign = "Выберите группу, которой назначить выбранные линии.";
    public const string SelectLinesToUnassign = "\nВыберите линии, с которых снять группы: ";
    public const string SelectOsnLines = "\nВыберите линии трассы группы: ";
    public const string NoOsnLinesInSel = "\nВ выборе нет линий.";
    public const string PickOsnPanel = "\nУкажите знак щита: ";
    public const string OsnPanelNotFound = "\nЩит трассы не найден.";
    public const string NoOsnTitle = "Группа по трассе", NoOsnInTable = "На выбранных линиях нет приёмников проекта.";
    public const string OsnRemoveTitle = "Группа по трассе: ", OsnRemoveCancel = "\nГруппа не создана.";
    public const string osnRemoveReason = "на трассе новой группы";
    public const string RayNeedGroup = "\nВыберите группу в палитре.";
    /// <summary>
    /// Both prefixes are the same "поз. ", so own and foreign receivers read alike; ForeignWhole is
    /// appended after a name.
    /// </summary>
    public const string ReceiverPrefix = "поз. ", ForeignPrefix = "поз. ", ForeignWhole = " (целиком)";
    /// <summary>
    /// Pieces of the route report: the header ends with a line break, and each box line is indented
    /// two spaces under its panel line.
    /// </summary>
    public const string RouteCalcHeaderEnd = "\n", RouteCalcBranchX = "\n  коробка ";
    public const string RouteCalcNoLen = "длины нет: ", RouteCalcForeign = "\n    чужие приёмники на трассе: ";
    /// <summary>
    /// Group details are indented four spaces under their group line.
    /// </summary>
    public const string RouteCalcFormula = "\n    ", RouteCalcLaying = "\n    прокладка: ";
    public const string BoxLabelsHint = "слой трасс переключён";

    public static string PlacedN(int n) => $"\nКоробок поставлено: {n}.";
    public static string GroupLabel(int number) => $"гр. {number}";
    public static string CommitWarnPanelOnly(string panel) => $"все группы щита {panel}";
    public static string AutoBoxConfirm(string names, int n) => $"{names}: недостаёт коробок — {n}. Поставить?";
    public static string BtnPlace(int n) => $"Поставить {n}";
    public static string BtnDelete(int n) => $"Удалить {n}";
    public static string boxAutoNone(string names) => $"\n{names}: все коробки на месте.";
    public static string boxAutoDone(string names, int n) => $"\n{names}: коробок поставлено — {n}.";
    public static string extraBoxConfirm(int n) => $"Коробок вне ветвей трасс: {n}. Удалить их?";
    public static string extraBoxDone(int n) => $"\nУдалено коробок: {n}.";
    /// <summary>
    /// Takes the distance in metres: 0.5 gives "… не дальше 0,5 м от его знака."
    /// </summary>
    public static string EpSnapHint(double m) => $" Приёмник считается на трассе, если линия проходит не дальше {M(m)} м от его знака.";
    public static string SelectLinesToAssign(string names) => $"\nВыберите линии трассы для {names}: ";
    public static string RouteAssigned(int count, string names) => $"\nЛиний назначено: {count} — {names}.";
    public static string RouteCleared(int count) => $"\nС линий сняты группы: {count}.";
    public static string MoveToGroupReason(int number) => $"на трассе группы {number}";
    public static string MakeSureBtn(int number) => $"Перенести в группу {number}";
    /// <summary>
    /// Names the group as panel-number, for example panel "ЩР1" and number 3 give "ЩР1-3".
    /// </summary>
    public static string ForeignRoutesPrompt(string receivers, string panel, int number) => $"На трассе группы {panel}-{number} стоят приёмники других групп: {receivers}. Перенести их в эту группу?";
    public static string OsnGroupNotFound(string panel) => $"\nГруппа щита {panel} по трассе не найдена.";
    /// <summary>
    /// Lmax goes through M, so 42.37 reads "42,4 м"; the formula text is put in brackets unchanged.
    /// </summary>
    public static string GroupFromOsnDone(string panel, int number, int receivers, double lmax, string formula) => $"\nГруппа {panel}-{number}: приёмников {receivers}, Lmax {M(lmax)} м ({formula}).";
    /// <summary>
    /// The ": formula" tail appears only when formula is neither null nor empty.
    /// </summary>
    public static string GroupFromOsnNoRoute(int number, string? formula) => $"\nГруппа {number} создана, длину трасса не дала{(string.IsNullOrEmpty(formula) ? "" : ": " + formula)}.";
    public static string RayOn(int number, double lmax, string formula) => $"\nГруппа {number}: самый дальний путь {M(lmax)} м ({formula}).";
    public static string RayNoRoute(int number, string? formula) => $"\nУ группы {number} нет трассы до щита{(string.IsNullOrEmpty(formula) ? "" : ": " + formula)}.";
    /// <summary>
    /// Starts with a comma, so it extends a message that comes before it.
    /// </summary>
    public static string UproiOsnov(int n) => $", имена коробок изменены: {n}";
    public static string RouteCalcHeader(string panel, int groups, int boxes) => $"\nЩит {panel}: групп {groups}, коробок {boxes}";
    public static string RouteCalcGroup(int number, string length, string text) => $"\n  гр. {number}: в проекте {length} м; {text}";
    /// <summary>
    /// All three lengths use M: Lmax, the plan length and the total cable length.
    /// </summary>
    public static string RouteCalcLen(double lmax, double plan, double total) => $"Lmax {M(lmax)} м, по плану {M(plan)} м, кабеля {M(total)} м";
    public static string RouteCalcUnreached(int n) => $"\n    не дошла до приёмников: {n}";
    public static string RouteCalcDangling(int n) => $"\n    висящих концов: {n}";
    /// <summary>
    /// The mode and hint come in from outside, for example mode "обычный" with hint BoxLabelsHint.
    /// </summary>
    public static string BoxLabelsStatus(string mode, string hint) => $"\nСлой трасс: {mode} ({hint}).";
}
