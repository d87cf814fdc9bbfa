/*
 * Code-behind for a dialog that edits a floor's name, level mark and ceiling height, and can also
 * delete the floor. The four-argument constructor chains to the basic one and, when given a master
 * plan name, switches the dialog into a mode for a copy of another floor's plan, where level and
 * height are locked. After DialogResult is true, the caller reads FloorName, the checkbox flags,
 * DeleteRequested, and LevelM and HeightM, which only Ok_Click sets after validation.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Elrotia.Domain.Models;

namespace Elrotia.WPF.Views;

public partial class FloorDialog : Window
{
    /// <summary>
    /// Used only to display the height with a comma decimal separator; input is parsed invariantly
    /// after ParseNum turns commas into dots.
    /// </summary>
    static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>«Забыть этаж» (только в редакторе).</summary>
    public bool DeleteRequested { get; private set; }

    readonly bool _copy;

    /// <summary>Копия плана другого этажа: отметка и высота — как у ведущего плана.</summary>
    public FloorDialog(Floor floor, string info, bool edit, string? masterName = null) : this(floor, info, edit)
    {
        // Without a master name the dialog behaves exactly like the basic constructor.
        if (masterName == null) return;
        // Selects the copy wording in Delete_Click.
        _copy = true;
        TxtHeader.Text = "Копия плана «" + masterName + "»: " + floor.Name;
        ChkRooms.Visibility = Visibility.Visible;        // для ведущего плана галочка «Помещения» не показывается
        ChkRooms.IsChecked = floor.Rooms;
        TxtLevel.IsEnabled = TxtHeight.IsEnabled = false; // у копии как у ведущего
        TxtLevel.ToolTip = TxtHeight.ToolTip = "Как у ведущего плана — меняется в нём";
        // A copy's name offers no suggestions, only free text.
        CmbName.ItemsSource = null;
        BtnDelete.Content = "Удалить копию";
        BtnDelete.ToolTip = "Забыть копию плана: рамка удаляется, повторы ЭП и помещений убираются; подложка, щиты, светильники и линии остаются";
    }

    public FloorDialog(Floor floor, string info, bool edit)
    {
        InitializeComponent();
        // имя — список, но новое можно вписать
        CmbName.ItemsSource = new[] { "Подвал", "Цокольный этаж", "1 этаж", "2 этаж", "3 этаж",
            "4 этаж", "5 этаж", "Техэтаж", "Мансарда", "Кровля" };
        CmbName.Text = floor.Name;
        TxtLevel.Text = Floor.Level(floor.LevelM);
        TxtHeight.Text = floor.CeilingHeightM.ToString("0.0##", Ru);
        TxtInfo.Text = info;
        if (edit)
        {
            TxtHeader.Text = "Этаж: " + floor.Name;
            BtnDelete.Visibility = Visibility.Visible;
            ChkGray.Visibility = ChkLock.Visibility = Visibility.Collapsed; // в редакторе плана нет
        }
        Loaded += (_, _) => CmbName.Focus();
    }

    /// <summary>
    /// An empty or whitespace name falls back to "1 этаж".
    /// </summary>
    public string FloorName => string.IsNullOrWhiteSpace(CmbName.Text) ? "1 этаж" : CmbName.Text.Trim();

    /// <summary>
    /// Both stay 0 until Ok_Click validates the inputs.
    /// </summary>
    public double LevelM { get; private set; }
    public double HeightM { get; private set; }

    public bool Gray => ChkGray.IsChecked == true;
    public bool Lock => ChkLock.IsChecked == true;
    public bool ShowRooms => ChkRooms.IsChecked == true;

    public static double? ParseNum(string s)
    {
        // Examples: "+3,300" becomes "+3.300" and parses as 3.3, and "−1 200" becomes "-1200";
        // only ordinary spaces are removed.
        s = (s ?? "").Trim().Replace('−', '-').Replace(',', '.').Replace(" ", "");
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : null;
    }

    void Ok_Click(object sender, RoutedEventArgs e)
    {
        var lvl = ParseNum(TxtLevel.Text);
        if (lvl == null) { MessageBox.Show(this, "Отметка — число, например 0.000 или +3.300.", Title); return; }
        var h = ParseNum(TxtHeight.Text);
        // Both bounds are inclusive, so 1 and 30 pass and 0.9 fails.
        if (h == null || h < 1 || h > 30) { MessageBox.Show(this, "Высота помещений — от 1 до 30 м, например 3,0.", Title); return; }
        LevelM = lvl.Value; HeightM = h.Value;
        DialogResult = true;
    }

    void Delete_Click(object sender, RoutedEventArgs e)
    {
        string what = _copy ? "Забыть копию плана? Рамка удаляется; повторы электроприёмников и помещений с неё убираются (вместе с расчётом освещения в этих помещениях). Подложка, щиты, светильники и линии остаются."
            : "Забыть этаж? Рамка и высота удаляются; объекты плана остаются на слое подложки.";
        if (MessageBox.Show(this, what, Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // Deletion also closes with true, but LevelM and HeightM are not set on this path, so the
        // caller must check DeleteRequested first.
        DeleteRequested = true;
        DialogResult = true;
    }
}
