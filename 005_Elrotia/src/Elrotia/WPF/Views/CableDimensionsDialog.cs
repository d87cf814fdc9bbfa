/*
 * Shows a power-cable reference table of outer diameters and masses, combining the manufacturers'
 * catalogue rows for a cable mark with rows calculated by the standard. It also lets the user
 * choose which of these sources the tray calculations use. Rows filters and sorts both sets of
 * data into display-ready Row objects, with the numbers already formatted. Show builds the dialog,
 * re-runs Rows whenever the mark, voltage or source filter changes, and writes the chosen source
 * to CableManufacturerStore as soon as the selection changes.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

using Binding = System.Windows.Data.Binding;

namespace Elrotia.WPF.Views;

/// <summary>Справочник наружных диаметров и масс силовых кабелей: строки заводских каталогов и расчёт по ГОСТ 31996-2012 — один просмотр, выбор источника на расчёты</summary>
public static class CableDimensionsDialog
{
    /// <summary>
    /// All numbers in the table are formatted with this culture, so decimals use a comma and
    /// thousands are separated by a space-like group separator.
    /// </summary>
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>Одна строка таблицы: числа уже записаны по-русски (запятая, пробелы между разрядами)</summary>
    public sealed class Row
    {
        /// <summary>
        /// Every property is a preformatted string, so the grid binds them directly and needs no
        /// converters.
        /// </summary>
        public string Construction { get; init; } = "";
        public string Voltage { get; init; } = "";
        public string Diameter { get; init; } = "";
        public string Mass { get; init; } = "";
        public string Page { get; init; } = "";
        public string Note { get; init; } = "";
        public string Manufacturer { get; init; } = "";
    }

    /// <summary>Обозначение конструкции по справочнику: «3×4 ож», «2×6 мг», «11×10 мг + 5×2,5», «…, экран 0.75»</summary>
    public static string Construction(Elrotia.Domain.Reference.CableDimension d)
    {
        // For example, 3 cores of 2.5 mm² with form "ож" gives "3×2,5 ож". With no form, the
        // trailing space is omitted.
        string text = $"{d.Cores}×{d.SectionMm2.ToString("0.##", Ru)}" + (d.Form.Length > 0 ? " " + d.Form : "");
        // Extra cores are appended only when present, so "11×10 мг" becomes "11×10 мг + 5×2,5".
        if (d.ExtraCores > 0) text += $" + {d.ExtraCores}×{d.ExtraSectionMm2.ToString("0.##", Ru)}";
        if (d.ScreenMm2 > 0) text += $", экран {d.ScreenMm2}";
        return text;
    }

    /// <summary>Строки таблицы по марке, напряжению и источнику: строки каталогов и расчёт по стандарту вместе</summary>
    public static List<Row> Rows(string mark, double? voltageKv = null, string? manufacturer = null)
    {
        // Catalogue rows and calculated rows are merged before filtering. Voltage is compared with
        // a 1e-6 tolerance because it is a double, while the source must match exactly. A null
        // argument disables that filter.
        IEnumerable<Elrotia.Domain.Reference.CableDimension> rows = Elrotia.Domain.Reference.CableDimensions.ForMark(mark)
            .Concat(ByGost(mark))
            .Where(d => !voltageKv.HasValue || Math.Abs(d.VoltageKv - voltageKv.Value) < 1e-6)
            .Where(d => manufacturer is null || d.Manufacturer == manufacturer);
        // источник — после сечения и напряжения, чтобы строки одного сечения и напряжения стояли одна под другой
        return rows.OrderBy(d => d.Cores).ThenBy(d => d.SectionMm2).ThenBy(d => d.ExtraSectionMm2).ThenBy(d => d.VoltageKv)
            .ThenBy(d => d.Manufacturer == "ГОСТ 31996-2012" ? 0 : d.Manufacturer == "Энергокомплект" ? 1 : 2).ThenBy(d => d.Form, StringComparer.Ordinal)
            .Select(d => new Row
            {
                Construction = Construction(d),
                Voltage = d.VoltageKv.ToString("0.##", Ru),
                Diameter = d.DiameterMm.ToString("0.0", Ru),
                Mass = d.MassKgPerKm.ToString("#,0.#", Ru),
                Page = d.Page > 0 ? d.Page.ToString(Ru) : "",
                Note = d.TwoValues ? "в каталоге два значения — взято большее" : d.Note,
                Manufacturer = d.Manufacturer
            }).ToList();
    }

    /// <summary>Расчётные строки по стандарту: от 1 до 5 жил, стандартные сечения, оба напряжения — там, где расчёт для марки возможен</summary>
    public static IEnumerable<Elrotia.Domain.Reference.CableDimension> ByGost(string mark)
    {
        // A lazy iterator tries every combination of 1–5 cores, each standard section and both
        // voltages. Combinations for which CableDimensions.ByGost returns null are skipped. The
        // whole loop runs again each time the result is enumerated.
        for (int cores = 1; cores <= 5; cores++)
            foreach (double section in Elrotia.Domain.Reference.GostCable.StandardSections)
                foreach (double? voltage in new double?[] { 0.66, 1.0 })
                {
                    Elrotia.Domain.Reference.CableDimension? d = Elrotia.Domain.Reference.CableDimensions.ByGost(mark, cores, section, voltage);
                    if (d is not null) yield return d;
                }
    }

    /// <summary>Источник, которым расчёт лотков берёт диаметры и массы: подпись для списка и ключ для хранения</summary>
    private static readonly (string Label, string Key)[] Preferences =
    {
        ("расчёт по ГОСТ 31996-2012; секторные жилы от 70 мм² — по каталогам", "ГОСТ"),
        ("каталог «Энергокомплекта» (Витебск), чего нет — «Кабельный Альянс»", "Энергокомплект"),
        ("каталог «Кабельного Альянса», чего нет — «Энергокомплект»", "Кабельный Альянс"),
        ("наибольший диаметр из расчёта по ГОСТ и каталогов (запас)", "*")
    };

    /// <summary>
    /// Builds the dialog in code, wires the filters and shows it modally. The source choice made
    /// here is saved globally, not per project.
    /// </summary>
    public static void Show(string mark, Window? owner = null)
    {
        string? saved = Elrotia.Data.CableManufacturerStore.Get();
        // If the saved key is null or unknown, FindIndex returns -1. Math.Max then turns that into
        // 0, which is the standard-based option. The list order must stay aligned with
        // Preferences, because the selected index is mapped straight back to a key.
        ComboBox pref = new() { Width = 460, ItemsSource = Preferences.Select(p => p.Label).ToList(), SelectedIndex = Math.Max(0, Array.FindIndex(Preferences, p => p.Key == saved)), ToolTip = "Откуда брать диаметры и массы кабелей в расчёте лотков: расчёт по стандарту или каталог завода-поставщика. Действует сразу и на все проекты." };
        // The handler is attached after SelectedIndex is set in the initializer, so opening the
        // dialog never writes to the store. Only a user change does.
        pref.SelectionChanged += (_, _) => { if (pref.SelectedIndex >= 0) Elrotia.Data.CableManufacturerStore.Set(Preferences[pref.SelectedIndex].Key); };

        var grid = new GridView();
        // Each path string must match a Row property name exactly. A typo leaves that column empty
        // without raising an error.
        void Column(string header, string path, double width) => grid.Columns.Add(new GridViewColumn { Header = header, Width = width, DisplayMemberBinding = new Binding(path) });
        var list = new ListView { Height = 420, View = grid };
        var count = new TextBlock { Opacity = .75, Margin = new Thickness(0, 0, 0, 6) };
        // Refresh maps these index positions to voltages: 1 to 0.66, 2 to 1.0, and 0 to no filter.
        // Reordering the items would break that mapping.
        ComboBox kv = new() { Width = 110, ItemsSource = new[] { "все", "0,66 кВ", "1 кВ" }, SelectedIndex = 0 };
        // Index 0 means no source filter. The other items are passed as-is, so they must equal the
        // Manufacturer strings on the data rows.
        ComboBox maker = new() { Width = 170, ItemsSource = new[] { "все", "ГОСТ 31996-2012", "Энергокомплект", "Кабельный Альянс" }, SelectedIndex = 0 };
        // все марки в порядке строк: ВВГ, ВВГнг(А), ВВГнг(А)-FRLS, ВВГнг(А)-LSLTx…
        var marks = new ComboBox { Width = 230, ItemsSource = Elrotia.Domain.Reference.CableDimensions.Marks.OrderBy(m => m, StringComparer.Ordinal).ToList() };
        void Refresh()
        {
            // With "1 кВ" selected (index 2), v is 1.0, and only rows within 1e-6 of 1 kV remain.
            double? v = kv.SelectedIndex == 1 ? 0.66 : kv.SelectedIndex == 2 ? 1.0 : null;
            var rows = Rows((marks.SelectedItem as string)!, v, maker.SelectedIndex > 0 ? maker.SelectedItem as string : null);
            list.ItemsSource = rows;
            // The first number is the filtered row count. The other two describe the whole
            // reference, whatever filter is applied.
            count.Text = $"Строк: {rows.Count} · марок в справочнике: {Elrotia.Domain.Reference.CableDimensions.Marks.Count}, строк всего: {Elrotia.Domain.Reference.CableDimensions.All.Count}";
        }
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        // Top-docked children stack in the order they are added, so the intro, filters, preference
        // and counter appear top to bottom.
        DockPanel.SetDock(panel, Dock.Top);
        panel.Children.Add(new TextBlock { Text = "Марка", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        panel.Children.Add(marks);
        panel.Children.Add(new TextBlock { Text = "Напряжение", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 6, 0) });
        panel.Children.Add(kv);
        panel.Children.Add(new TextBlock { Text = "Источник", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 6, 0) });
        panel.Children.Add(maker);

        var prefPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(prefPanel, Dock.Top);
        prefPanel.Children.Add(new TextBlock { Text = "В расчётах брать", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        prefPanel.Children.Add(pref);

        // LastChildFill makes the list, which is added last, take the remaining space. For that
        // reason the close button must be docked and added before the list.
        var p = new DockPanel { LastChildFill = true };
        var intro = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8), Text = "Наружные диаметры и массы силовых кабелей до 1 кВ. Строки «ГОСТ 31996-2012» — расчёт по слоям конструкции, которую задаёт стандарт (жила — ГОСТ 22483, изоляция — таблица 3, внутренняя оболочка — таблица 6, наружная — Обп-2 по ГОСТ 23286, броня и шланг — таблицы 7 и 9); расчёт показан в примечании. Готовых диаметров стандарт не даёт — отсылает к ТУ заводов, поэтому рядом стоят каталоги изготовителей: «Энергокомплект» (Витебск) и холдинг «Кабельный Альянс» (Кольчугинский завод «Электрокабель»): кабели одной марки у заводов отличаются на 1–2 мм, и оба соответствуют стандарту. По выбранному ниже источнику считаются заполнение лотков и нагрузка на опоры. Кабели от 70 мм² с секторными жилами и при выборе «по ГОСТ» берутся из каталога: расчёт по приложению А стандарта на 4–12 % меньше заводских диаметров." };
        DockPanel.SetDock(intro, Dock.Top);
        p.Children.Add(intro);
        p.Children.Add(panel);
        p.Children.Add(prefPanel);
        DockPanel.SetDock(count, Dock.Top);
        p.Children.Add(count);
        Button close = Ask.Btn("Закрыть", true);
        close.IsCancel = true;
        // The button is both cancel and default, so Esc and Enter each close the dialog.
        close.IsDefault = true;
        close.HorizontalAlignment = HorizontalAlignment.Right;
        close.Margin = new Thickness(0, 10, 0, 0);
        DockPanel.SetDock(close, Dock.Bottom);
        p.Children.Add(close);
        Column("Число и сечение жил, мм²", "Construction", 180);
        Column("U, кВ", "Voltage", 55);
        Column("Наружный диаметр, мм", "Diameter", 140);
        Column("Масса, кг/км", "Mass", 95);
        Column("Источник", "Manufacturer", 130);
        Column("Стр. каталога", "Page", 85);
        Column("Примечание", "Note", 420);
        list.View = grid;
        p.Children.Add(list);
        // Handlers are attached before the initial mark is assigned, so that assignment already
        // triggers a Refresh.
        marks.SelectionChanged += (_, _) => Refresh();
        kv.SelectionChanged += (_, _) => Refresh();
        maker.SelectionChanged += (_, _) => Refresh();
        // The passed mark is first mapped through Canonical. If it is not found, "ВВГнг(А)-LS" is
        // used, then the first mark in the list.
        marks.SelectedItem = Elrotia.Domain.Reference.CableDimensions.Canonical(mark)
            ?? ((marks.ItemsSource as List<string>)?.FirstOrDefault(m => m == "ВВГнг(А)-LS")
            ?? (marks.ItemsSource as List<string>)?.FirstOrDefault());
        // This explicit Refresh fills the table even when the selection assignment above raised no
        // change event.
        Refresh();

        Window w = Ask.Frame("Справочник кабелей — диаметры и массы", p, 1180);

        // Setting DialogResult closes a window shown with ShowDialog.
        close.Click += (_, _) => w.DialogResult = true;

        if (owner is not null)
        {
            // If setting the owner or showing the window throws, the catch shows the same window
            // through Ask.ShowModal instead.
            try { w.Owner = owner; w.WindowStartupLocation = WindowStartupLocation.CenterOwner; w.ShowDialog(); }
            catch { Ask.ShowModal(w); }
        }
        else Ask.ShowModal(w);
    }
}
