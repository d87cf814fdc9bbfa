/*
 * Forwards command-help lookups, help text, panels, timing and application, plus the training-mode
 * flag and its change event, to Obvovio.Ui without adding any logic of their own. Each member
 * returns exactly what the matching library call returns.
 */
using System.Windows;
using System.Windows.Controls;
using Obvovio.Ui;

namespace Elrotia.WPF.Help;

/// <summary>Подсказки к командам — справочник и отрисовка — в общей
/// библиотеке <c>Obvovio.Ui</c>; здесь только алиасы.</summary>
public static class CommandHelp
{
    /// <summary>
    /// Both values are in milliseconds, 1 s and 2 min. They are only defined here; Timing below
    /// forwards to the library and does not receive them.
    /// </summary>
    public const int ShowDelayMs = 1000;
    public const int ShowDurationMs = 120000;
    public static System.Collections.Generic.IReadOnlyDictionary<string, HelpEntry> All => Obvovio.Ui.CommandHelp.All;
    public static HelpEntry? Get(string? command) => Obvovio.Ui.CommandHelp.Get(command);
    public static string Short(HelpEntry e, bool training) => Obvovio.Ui.CommandHelp.Short(e, training);
    public static string Expanded(HelpEntry e) => Obvovio.Ui.CommandHelp.Expanded(e);
    public static System.Collections.Generic.IReadOnlyList<string> Problems() => Obvovio.Ui.CommandHelp.Problems();
    /// <summary>
    /// Panel is the local name for the library's Tip, returned as object.
    /// </summary>
    public static object Panel(HelpEntry e, bool training) => Obvovio.Ui.CommandHelp.Tip(e, training);
    public static void Timing(FrameworkElement element) => Obvovio.Ui.CommandHelp.Timing(element);
    public static void Apply(DependencyObject root) => Obvovio.Ui.CommandHelp.Apply(root);
}

/// <summary>Режим обучения живёт в общей библиотеке <c>Obvovio.Ui</c>; здесь только алиасы.</summary>
public static class UiState
{
    public static event Action? TrainingChanged
    {
        // Handlers attach directly to the library's Changed event, so removing one needs the same
        // delegate instance that was added. The ! only silences the nullable warning.
        add => Obvovio.Ui.TrainingMode.Changed    += value!;
        remove => Obvovio.Ui.TrainingMode.Changed -= value!;
    }

    public static bool Training
    {
        get => Obvovio.Ui.TrainingMode.Enabled;
        set => Obvovio.Ui.TrainingMode.Enabled = value;
    }
}
