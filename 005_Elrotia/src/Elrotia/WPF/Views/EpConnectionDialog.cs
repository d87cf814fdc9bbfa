/*
 * Builds, in code, a borderless modal window that edits three things for one or more electrical
 * receivers: the connection to the network, an override of the symbol drawn on the plan, and the
 * socket options. The controls start from the first receiver in the list. Each change to a combo
 * box or checkbox calls Refresh, which pushes the current choices through Apply into an object
 * from CopyWith and shows the symbol PlanLinker would then draw. After the window returns true,
 * the caller uses Apply to write the same choices into each receiver it wants changed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Elrotia.Domain.Models;
using Elrotia.Domain.Plan;

namespace Elrotia.WPF.Views;

/// <summary>Подключение ЭП к сети и отказной тип символа на плане; по «Применить» вызывающий применяет настройки к выбранным ЭП.
/// Разъём (IP44, открытая разводка) — только для подключений с розеткой.</summary>
public sealed class EpConnectionDialog : Window
{
    private readonly ComboBox _conn, _sym;
    private readonly StackPanel _socket;
    private readonly CheckBox _ip44, _surface;
    private readonly TextBlock _result;
    /// <summary>
    /// Only the first receiver seeds the controls and the preview; the count only switches the
    /// title and texts between singular and plural.
    /// </summary>
    private readonly IReadOnlyList<ElectricalReceiver> _eps;

    /// <summary>Подпись с заглавной буквы (подключения вроде «однофазное…», символы «розетка»).</summary>
    static string Cap(string s) => (s.Length == 0) ? s : char.ToUpper(s[0]) + s[1..];

    public EpConnectionDialog(IReadOnlyList<ElectricalReceiver> eps)
    {
        _eps = eps;
        // Без общей рамки: окно открывают из плитки «Показать» в подвале левой колонки (как «Движок расчёта»).
        // Рамка с «Закрыть» в той же колонке давала бы два одинаковых крестика подряд.
        WindowStyle = WindowStyle.None;
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Title = eps.Count == 1
            ? "Подключение ЭП: поз. " + PlanLinker.PositionOf(eps[0]) + "  «" + eps[0].Name + "»"
            : "Подключение " + eps.Count + " ЭП";

        // The list is indexed without a check, so an empty list makes the constructor throw.
        var first = eps[0];
        var conns = new[] { PlanConnection.ViaSocket, PlanConnection.Permanent, PlanConnection.Board,
            PlanConnection.Motor, PlanConnection.Heating, PlanConnection.Lighting }
            .Select(c => new ConnItem(c, Cap(PlanLinker.Text(c)))).ToList();
        // First throws if the receiver's current connection is not one of the six values listed
        // above.
        _conn = new ComboBox { ItemsSource = conns, DisplayMemberPath = nameof(ConnItem.Label),
            SelectedItem = conns.First(c => c.Value == first.Connection) };
        _sym = new ComboBox { DisplayMemberPath = nameof(SymItem.Label), Margin = new Thickness(0, 4, 0, 0) };
        // The leading item with a null value stands for "no override", so a receiver whose
        // PlanSymbolOverride is null selects it at the next step; a stored symbol outside this
        // list makes First throw.
        var symbols = new SymItem[] { new(null, "по умолчанию (по типу и подключению)") }.Concat(
            new[] { PlanSymbol.Socket, PlanSymbol.Hood, PlanSymbol.Motor, PlanSymbol.Heating, PlanSymbol.Lighting, PlanSymbol.Board }
                .Select(s => new SymItem(s, Cap(PlanLinker.Text(s))))).ToList();
        _sym.ItemsSource = symbols;
        _sym.SelectedItem = symbols.First(s => s.Value == first.PlanSymbolOverride);
        _ip44 = new CheckBox { Content = "IP44 (влажные и сырые помещения)", IsChecked = first.SocketIp44 };
        _surface = new CheckBox { Content = "открытая разводка", IsChecked = first.SocketSurface };
        _socket = new StackPanel { Children = { _ip44, _surface } };
        _result = new TextBlock { Margin = new Thickness(0, 10, 0, 0), TextWrapping = TextWrapping.Wrap,
            Foreground = System.Windows.Media.Brushes.DimGray, MaxWidth = 440 };

        // The handlers are attached only after every control, including _result and _socket,
        // exists and the initial selections are set. Refresh touches all of them, so an earlier
        // subscription would fire into unassigned fields; the explicit Refresh at the end of the
        // constructor does the first update.
        _conn.SelectionChanged += (_, _) => Refresh();
        _sym.SelectionChanged += (_, _) => Refresh();
        _ip44.Checked += (_, _) => Refresh(); _ip44.Unchecked += (_, _) => Refresh();
        _surface.Checked += (_, _) => Refresh(); _surface.Unchecked += (_, _) => Refresh();

        var ok = new System.Windows.Controls.Button { Content = "Применить", IsDefault = true,
            Width = 110, Height = 28 };
        // For a window opened with ShowDialog, setting DialogResult also closes it.
        ok.Click += (_, _) => DialogResult = true;
        // With no title bar and no close button, Escape is the only way to close the window
        // without applying.
        KeyDown += (_, e) => { if (e.Key == Key.Escape) DialogResult = false; };

        Content = new Border {
            BorderBrush = System.Windows.Media.Brushes.Silver, BorderThickness = new Thickness(1),
            Background = System.Windows.Media.Brushes.White,
            Child = new StackPanel { Margin = new Thickness(22), Children = {
            new TextBlock { Text = "Подключение", FontWeight = FontWeights.SemiBold, FontSize = 15, Margin = new Thickness(0, 0, 0, 6) },
            new TextBlock { Text = eps.Count == 1
                    ? "Тип и отказные символы на плане: поз. " + PlanLinker.PositionOf(eps[0]) + "  «" + eps[0].Name + "»"
                    : "Тип и отказные символы для " + eps.Count + " ЭП (значки на плане заменятся на месте)",
                Margin = new Thickness(0, 0, 0, 12), Foreground = System.Windows.Media.Brushes.DimGray },
            new TextBlock { Text = "Подключение к сети" },
            _conn,
            new TextBlock { Text = "Условное обозначение на плане (отказной тип)", Margin = new Thickness(0, 12, 0, 0) },
            _sym,
            _socket,
            _result,
            // «Закрыть» не нужна: рамку окна не показываем; Escape закрывает окно.
            // «Применить» — по центру.
            new DockPanel { Margin = new Thickness(0, 14, 0, 0),
                Children = { new Border { HorizontalAlignment = HorizontalAlignment.Center, Child = ok } } },
        } },
        };
        Refresh();
    }

    /// <summary>
    /// Falls back to ViaSocket when nothing is selected in the combo box.
    /// </summary>
    PlanConnection Connection => (_conn.SelectedItem as ConnItem)?.Value ?? PlanConnection.ViaSocket;

    void Refresh()
    {
        var c = Connection;
        // The symbol override can only be changed for ViaSocket and Motor; for the other
        // connections Apply clears it.
        _sym.IsEnabled = c == PlanConnection.ViaSocket || c == PlanConnection.Motor;
        // The IP44 and surface-wiring checkboxes only matter for connections that end in a socket,
        // here ViaSocket and Permanent, so they are hidden otherwise.
        _socket.Visibility = c is PlanConnection.ViaSocket or PlanConnection.Permanent ? Visibility.Visible : Visibility.Collapsed;
        // The preview writes into the object returned by CopyWith rather than into _eps[0], so the
        // selected receivers stay untouched until the caller applies.
        var shown = _eps[0].CopyWith(1, _eps[0].Id);
        Apply(shown);
        // The effective symbol is computed from the applied settings, so a null override shows the
        // default that PlanLinker derives from type and connection.
        var eff = PlanLinker.SymbolFor(shown);
        _result.Text = "На плане: " + PlanLinker.Text(eff)
            + (eff == PlanSymbol.Socket ? " — " + PlanLinker.SocketText(shown) + " (фазность — по ЭП)" : "")
            + (_eps.Count > 1 ? ". Применится ко всем выбранным ЭП; значки на плане заменятся на месте." : ". Значок на плане заменится на месте.");
    }

    /// <summary>Пишет подключение, отказной символ и параметры розетки в ЭП.</summary>
    public void Apply(ElectricalReceiver ep)
    {
        ep.Connection = Connection;
        // A disabled combo yields null even if it still shows a symbol, e.g. switching from Motor
        // to Board drops a chosen override.
        ep.PlanSymbolOverride = _sym.IsEnabled ? (_sym.SelectedItem as SymItem)?.Value : null;
        // IsChecked is a nullable bool; comparing with true turns both null and false into false.
        ep.SocketIp44 = _ip44.IsChecked == true;
        ep.SocketSurface = _surface.IsChecked == true;
    }

    /// <summary>
    /// Each combo box item pairs an enum value with its label; DisplayMemberPath shows Label, and
    /// the First lookups compare Value.
    /// </summary>
    sealed record ConnItem(PlanConnection Value, string Label);
    sealed record SymItem(PlanSymbol? Value, string Label);
}
