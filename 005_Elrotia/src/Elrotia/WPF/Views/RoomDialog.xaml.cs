/*
 * Edits one room's number, name, height, block, category, passage flag and lighting inputs, and
 * hands them back through properties. The constructor fills the controls and keeps edits in
 * Lighting, built by Clone() from the passed object or created new. Checkbox handlers and ShowNorm
 * keep Lighting's flags and the norm text in step. Ok_Click validates height and reflectances,
 * writes them and the environment into Lighting, then closes with DialogResult true.
 */
using System.Windows;
using System.Windows.Controls;
using Elrotia.Domain.Lighting;
using Elrotia.Domain.Plan;

namespace Elrotia.WPF.Views;

public partial class RoomDialog : Window
{
    private static readonly System.Globalization.CultureInfo Ru = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>
    /// Starts equal to the incoming passage flag, so a room already marked as a passage is never
    /// re-derived from its name. Once this is true, FollowName stops touching the checkbox.
    /// </summary>
    private bool _passageSet;

    public string Number => TxtNumber.Text.Trim();

    public string RoomName => (CmbName.Text ?? "").Trim();
    public double? HeightM { get; private set; }
    public string Block => string.IsNullOrWhiteSpace(CmbBlock.Text) ? null : CmbBlock.Text.Trim();
    public string Category => string.IsNullOrWhiteSpace(CmbCategory.Text) ? null : CmbCategory.Text.Trim();
    public bool Passage => ChkPassage.IsChecked == true;
    public RoomLighting Lighting { get; }

    public RoomDialog(string number, string name, double? heightM, string? block, string? category, bool passage, RoomLighting? lighting)
    {
        InitializeComponent();
        Lighting = lighting?.Clone() ?? new RoomLighting();
        TxtNumber.Text = number ?? "";
        CmbName.ItemsSource = Rooms.CommonNames; CmbName.Text = name ?? "";
        TxtHeight.Text = heightM?.ToString("0.##", Ru) ?? "";
        CmbBlock.Text = block ?? "";
        CmbCategory.ItemsSource = Rooms.Categories; CmbCategory.Text = category ?? "";
        ChkPassage.IsChecked = passage; _passageSet = passage;
        ChkNoDaylight.IsChecked = Lighting.NoDaylight; ChkOver40.IsChecked = Lighting.Over40; ChkSanitary.IsChecked = Lighting.Sanitary;
        CmbEnv.SelectedIndex = Lighting.Environment == LightingNorms.Environment.Dusty ? 1 : 0;
        Rho(CmbCeil, Surface.Ceiling, Lighting.RhoCeiling); Rho(CmbWalls, Surface.Walls, Lighting.RhoWalls); Rho(CmbFloor, Surface.Floor, Lighting.RhoFloor);
        ShowNorm();
    }

    /// <summary>
    /// Fills the combo with the finish labels for the surface and shows the label whose reflectance
    /// matches value within 1e-9. Otherwise it shows the bare number, so 0.35 appears as "0,35" in
    /// ru-RU format.
    /// </summary>
    private static void Rho(ComboBox cmb, Surface s, double value)
    {
        var list = Finishes.For(s).ToList();
        cmb.ItemsSource = list.Select(f => f.Label).ToList();
        var hit = list.FirstOrDefault(f => Math.Abs(f.Rho - value) < 1e-9);
        cmb.Text = hit?.Label ?? value.ToString("0.00", Ru);
    }

    private static double? ParseRho(string text, Surface s)
    {
        var f = Finishes.For(s).FirstOrDefault(x => x.Label == (text ?? "").Trim());
        if (f != null) return f.Rho;
        // Free text falls back to its first number, so "0,45 бетон" yields "0,45". The value is
        // accepted only when strictly between 0 and 1; null marks the entry as rejected.
        var m = System.Text.RegularExpressions.Regex.Match(text ?? "", @"\d+[.,]?\d*");
        return m.Success && FloorDialog.ParseNum(m.Value) is { } v && v is > 0 and < 1 ? v : null;
    }

    private void ShowNorm()
    {
        Lighting.NoDaylight = ChkNoDaylight.IsChecked == true;
        Lighting.Over40 = ChkOver40.IsChecked == true;
        Lighting.Sanitary = ChkSanitary.IsChecked == true;
        TxtNorm.Text = Lighting.Norm is { } r ? $"{r.Title}\n{Lighting.NormText}" : "Назначение не выбрано — «Назначение по СН…»";
    }

    private void Lighting_Changed(object sender, RoutedEventArgs e)
    {
        // Setting the checkboxes in the constructor raises this before load. Running ShowNorm then
        // would copy boxes that are still unset into Lighting; for example, it would clear Over40
        // while only NoDaylight had been set.
        if (IsLoaded) ShowNorm();
    }

    // Содержит ли название слово «проезд» — считаем помещение проездом автоматически, пока галочку не поставили вручную
    private void FollowName()
    {
        if (_passageSet) return;
        ChkPassage.IsChecked = Rooms.IsPassageName(RoomName);
    }

    private void Passage_Click(object sender, RoutedEventArgs e) => _passageSet = true;

    private void Name_TextChanged(object sender, TextChangedEventArgs e) => FollowName();

    /// <summary>
    /// During SelectionChanged the combo's Text still holds the previous value, so FollowName is
    /// deferred until the new selection has been applied.
    /// </summary>
    private void Name_SelectionChanged(object sender, SelectionChangedEventArgs e) => Dispatcher.BeginInvoke(new Action(FollowName));

    private void Window_Loaded(object sender, RoutedEventArgs e) => CmbName.Focus();

    private void Norm_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new NormPickerDialog(RoomName, Lighting.Norm) { Owner = this };
        if (dlg.ShowDialog() != true) return;
        Lighting.SetNorm(dlg.Selected);
        ShowNorm();
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (Number.Length == 0) { MessageBox.Show(this, "Укажите номер помещения.", Title); return; }
        if (TxtHeight.Text.Trim().Length > 0
            && (FloorDialog.ParseNum(TxtHeight.Text) is not { } h || h is < 1 or > 30))
        { MessageBox.Show(this, "Высота — от 1 до 30 м или пусто (высота этажа).", Title); return; }
        if (TxtHeight.Text.Trim().Length > 0) HeightM = FloorDialog.ParseNum(TxtHeight.Text);
        foreach (var (cmb, s, name) in new[] { (CmbCeil, Surface.Ceiling, "потолка"), (CmbWalls, Surface.Walls, "стен"), (CmbFloor, Surface.Floor, "пола") })
        {
            // Surfaces are stored one at a time, so a rejected wall value returns after the
            // ceiling value has already been written into Lighting.
            if (ParseRho(cmb.Text, s) is not { } r) { MessageBox.Show(this, $"Коэффициент отражения {name}: число от 0,05 до 0,9 или отделка из списка.", Title); return; }
            if (s == Surface.Ceiling) Lighting.RhoCeiling = r; else if (s == Surface.Walls) Lighting.RhoWalls = r; else Lighting.RhoFloor = r;
        }
        Lighting.Environment = CmbEnv.SelectedIndex == 1 ? LightingNorms.Environment.Dusty : LightingNorms.Environment.Normal;
        ShowNorm();
        DialogResult = true;
    }
}
