/*
 * Edits the project card in one of two modes: object data with signatures, or calculation
 * settings. The mode comes from the requested section or, without one, from
 * AcadIntegration.IsInProcess. The constructor copies values from MainViewModel into the controls,
 * and nothing is written back until Ok_Click. Ok_Click validates route lengths and voltage losses,
 * asks about a change of object type, builds new Design and RouteSettings records with
 * with-expressions and assigns the project fields. Navigation radio buttons and the scroll viewer
 * keep each other in step through Nav_Checked, Scroll_Changed and the _navScrolling flag.
 * Signature combos draw on PeopleStore lists kept per role.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Elrotia.Data;
using Elrotia.Domain.Calc.ShortCircuit;
using Elrotia.Domain.Models;
using Elrotia.Domain.Plan;
using Elrotia.WPF.ViewModels;

namespace Elrotia.WPF.Views;

public partial class ProjectCardDialog : Window
{
    private readonly MainViewModel _vm;

    /// <summary>Первый раздел настроек расчёта.</summary>
    public const string SettingsPart = "SecNorms";

    /// <summary>
    /// Each entry is both the Tag of a Nav radio button and the name of a section heading found
    /// with FindName; the two arrays decide which buttons and headings stay visible in each mode.
    /// </summary>
    static readonly string[] ObjectSections = new[] { "SecObject", "SecSign" };
    static readonly string[] SettingsSections = new[] { "SecNorms", "SecKz", "SecRoutes", "SecMore" };

    /// <summary>
    /// Fixed culture for all parsing and formatting, so numbers use a comma decimal whatever the
    /// system culture is.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Ru = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>
    /// With no section the mode follows AcadIntegration.IsInProcess: settings when in process,
    /// object data otherwise.
    /// </summary>
    public ProjectCardDialog(MainViewModel vm) : this(vm, null) { }

    public ProjectCardDialog(MainViewModel vm, string? section)
    {
        InitializeComponent();
        DarkChrome.Apply(this);
        _vm = vm;

        // A section outside SettingsSections selects object mode; e.g. "SecKz" gives settings,
        // while "SecObject" or an unknown tag gives object data.
        bool settings = section is not null ? SettingsSections.Contains(section) : AcadIntegration.IsInProcess;
        // Объект или настройки
        string[] wanted = settings ? SettingsSections : ObjectSections;
        foreach (var rb in Nav.Children.OfType<RadioButton>())
        {
            var visibility = wanted.Contains((string)rb.Tag) ? Visibility.Visible : Visibility.Collapsed;
            rb.Visibility = visibility;
            // раздел прячется вместе с пунктом
            if (FindName((string)rb.Tag) is FrameworkElement heading) heading.Visibility = visibility;
        }
        Title = TxtTitle.Text = settings ? "Настройки расчёта" : "Параметры объекта";

        // An unknown or other-mode section falls back to the first section of the mode.
        string first = section is not null && wanted.Contains(section) ? section : wanted[0];
        // The first section is checked at once; another requested section is checked only on
        // Loaded, because Nav_Checked ignores checks made before IsLoaded and could not scroll to
        // it earlier.
        foreach (var rb in Nav.Children.OfType<RadioButton>()) rb.IsChecked = (string)rb.Tag == wanted[0];
        if (first != wanted[0])
            Loaded += (_, _) =>
            {
                var rb = Nav.Children.OfType<RadioButton>().FirstOrDefault(r => r.Tag as string == first);
                if (rb is not null) rb.IsChecked = true;
            };

        TxtName.Text = vm.ProjectName;
        TxtAddress.Text = vm.ProjectAddress;
        TxtCode.Text = vm.ProjectCode;
        TxtStage.Text = vm.ProjectStage;
        TxtCustomer.Text = vm.ProjectCustomer;
        TxtBuilding.Text = vm.ProjectBuilding;
        TxtOrganization.Text = vm.ProjectOrganization;
        TxtStampDate.Text = vm.ProjectStampDate;
        // IsProductionMode is nullable, so null and false both show index 0.
        CmbType.SelectedIndex = vm.IsProductionMode == true ? 1 : 0;
        ShowType();
        // In settings mode the next statement overwrites this note; in object mode in process the
        // note from the markup stays.
        if (!AcadIntegration.IsInProcess)
            TxtFootNote.Text = "Данные — в файле проекта; фамилии подписей запоминаются для следующих проектов";
        if (settings)
            TxtFootNote.Text = AcadIntegration.IsInProcess
                ? "Настройки — в чертеже, сохраняются вместе с ним (Ctrl+S)"
                : "Настройки — в файле проекта";

        // Подписи — помнятся фамилии с прошлых проектов. У каждого поля свой список:
        // фамилия проверяющего в подпись разработчика не вбивается
        var signs = Signs(vm);
        foreach (var (box, role, value) in signs)
        {
            // Each role gets its own name list, so a box only offers names remembered for that
            // role.
            box.ItemsSource = PeopleStore.Shared.For(role);
            box.Text = value;
            // Remembers the last signature box that had focus, which Forget_Click works on.
            box.GotKeyboardFocus += (_, _) => _lastSign = (box, role);
        }
        // Any value other than V660 shows index 0, which Ok_Click saves back as V380.
        CmbMains.SelectedIndex = vm.MainsVoltage == MainsVoltage.V660 ? 1 : 0;

        _drawingFile = vm.ProjectDrawingFile;
        // The drawing panel is hidden in process, which also makes the "more" section empty unless
        // the industry panel is shown.
        PnlDrawing.Visibility = AcadIntegration.IsInProcess ? Visibility.Collapsed : Visibility.Visible;
        ShowDrawing();
        ShowRoutes(vm.RouteSettings);
        CmbAmpacity.SelectedIndex = vm.Design.Ampacity switch
        {
            AmpacitySource.AcadComponent => 0,
            AmpacitySource.TableB513 => 1,
            _ => 2,
        };
        // "0.##" drops trailing zeros; e.g. 2.5 shows as "2,5" and 4.0 as "4".
        TxtDuLight.Text = vm.Design.DuLightingPercent.ToString("0.##", Ru);
        TxtDuOther.Text = vm.Design.DuOtherPercent.ToString("0.##", Ru);
        // Все остальное
        CmbLightCriterion.SelectedIndex = vm.Design.LightingByAverage ? 1 : 0;
        // The margin is shown as one of two choices and saved back as 0.5 or 1.0; e.g. a stored
        // 0.6 shows index 1 and is saved as 0.5 on OK.
        CmbLightMargin.SelectedIndex = vm.Design.LightingWallMarginM < 0.75 ? 1 : 0;
        CmbLiftFloors.SelectedIndex = vm.Design.LiftsOver12Floors ? 1 : 0;
        CmbCeiling.SelectedIndex = (int)vm.Design.Ceiling;
        // Stored cable counts fall into four bands and come back as 3, 5, 7 or 10; e.g. 4 shows
        // index 1 and returns as 5.
        CmbBundleTray.SelectedIndex =
            vm.Design.BundleTrayCables <= 3 ? 0 :
            vm.Design.BundleTrayCables <= 5 ? 1 :
            vm.Design.BundleTrayCables <= 7 ? 2 : 3;
        //Блок КЗ
        CmbKud.SelectedIndex = (int)vm.Design.Kud;
        // Voltages above 410 show index 1, which Ok_Click saves as 420, and anything else is saved
        // as 400.
        CmbIkU.SelectedIndex = vm.Design.Ik3VoltageV > 410 ? 1 : 0;

        // The combo item order must follow the enum order, since Ok_Click casts the index straight
        // back.
        CmbIk1Method.SelectedIndex = (int)vm.Design.Ik1Method;
        ChkIk1Heating.IsChecked = vm.Design.Ik1Heating;
        // The temperature shows as a whole number, and Ik1Temp reads it back within 20–90.
        TxtIk1Temp.Text = vm.Design.Ik1ConductorTempC.ToString("0", Ru);
        ChkIk1Contacts.IsChecked = vm.Design.Ik1Contacts;

        // The empty first entry lets no industry be chosen; a stored industry missing from the
        // list also shows as empty.
        var industryList = new List<string> { "" };
        industryList.AddRange(Elrotia.Domain.Reference.IndustrialReference.Industries(1));
        CmbIndustry.ItemsSource = industryList;
        CmbIndustry.SelectedItem = industryList.Contains(vm.ProjectIndustry)
            ? vm.ProjectIndustry : "";
        // Called again because PnlDrawing visibility is only set above, after the first call, and
        // the empty-section hint depends on it.
        ShowType();
    }

    /// <summary>
    /// Builds fresh tuples on each call; only Box and Role are used after the constructor, and the
    /// values are those of the view model at call time.
    /// </summary>
    private (ComboBox Box, string Role, string Value)[] Signs(MainViewModel vm) => new (ComboBox, string, string)[]
    {
        (CmbDesigner, "designer", vm.ProjectDesigner), (CmbChecker, "checker", vm.ProjectChecker),
        (CmbChief, "chief", vm.ProjectChiefEngineer), (CmbNorm, "norm", vm.ProjectNormController),
        (CmbApprover, "approver", vm.ProjectApprover),
    };

    bool Industrial => CmbType.SelectedIndex == 1;

    void Type_Changed(object sender, SelectionChangedEventArgs e) => ShowType();
    void ShowType()
    {
        // Type_Changed fires while InitializeComponent is still creating controls, so missing
        // elements mean nothing can be updated yet.
        if (TxtTypeNote is null || PnlIndustry is null || TxtMoreEmpty is null) return; // ещё внутри InitializeComponent
        TxtTypeNote.Text = Industrial
            ? "Нагрузки — метод упорядоченных диаграмм (РТМ 36.18.32.4-92), форма Ф636-92"
            : "Нагрузки — метод коэффициента спроса Кс (СП 4.04.04-2023, разд. 7)";
        // Справочник заводов — только для производства
        PnlIndustry.Visibility = Industrial ? Visibility.Visible : Visibility.Collapsed;
        // Раздел пуст, когда спрятаны и справочник, и чертёж
        TxtMoreEmpty.Visibility = PnlIndustry.Visibility == Visibility.Collapsed
            && PnlDrawing.Visibility == Visibility.Collapsed
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Смена типа объекта меняет методику расчёта нагрузок — если ЭП уже есть,
    /// спрашиваем.</summary>
    bool ConfirmTypeChange()
    {
        // No question is needed when the type is unchanged or there are no receivers; with
        // IsProductionMode null the comparison is false, so the user is asked.
        if (Industrial == _vm.IsProductionMode || _vm.Receivers.Count == 0) return true;

        string from = _vm.IsProductionMode == true ? "производство" : "общественное здание";
        string to = Industrial ? "производство" : "общественное здание";
        string[] method = new[]
        {
            $"Тип объекта: {from} → {to}.\n\nЧто изменится:\n",
            Industrial
                ? "• нагрузки — методом упорядоченных диаграмм (РТМ 36.18.32.4-92: Ки, nэ, Кр) вместо коэффициента спроса Кс;\n" +
                  "• «Из базы ЭП» — производственные электроприёмники, справочник М788 и укрупнённые узлы;\n" +
                  "• документ расчёта — форма Ф636-92 вместо таблицы по Кс.\n"
                : "• нагрузки — по коэффициенту спроса Кс (СП 4.04.04-2023) вместо РТМ 36.18.32.4-92;\n" +
                  "• «Из базы ЭП» — типовые электроприёмники зданий;\n" +
                  "• документ расчёта — таблица по Кс вместо формы Ф636-92.\n",
            _vm.Panels.Any(p => p.Model.Method is not null)
                ? "\nЩиты, у которых методика задана в «Свойствах щита», считаются по ней и не меняются; остальные — по типу объекта.\n"
                : "",
            $"\nЭП ({_vm.Receivers.Count}) и щиты остаются как есть; нагрузки щитов будут пересчитаны. " +
            "Данных, которых для новой ",
            "методики у ЭП нет, расчёт не придумывает — проверьте вкладку «Проверки». " +
            "Смену можно отменить кнопкой «Отменить» палитры.",
        };
        // The message is joined from its parts; the panel note is empty when no panel has its own
        // Method.
        return Ask.Confirm("Сменить тип объекта", string.Concat(method), "Сменить",
            "Оставить прежний");
    }
    // Фамилию можно убрать из списка (опечатка или уволился).
    // Берём поле подписи, в котором последним был фокус
    (ComboBox, string)? _lastSign;

    void Forget_Click(object sender, RoutedEventArgs e)
    {
        // Without a focused signature box, or with an empty one, only a hint is shown.
        if (_lastSign is not (ComboBox box, var role) || string.IsNullOrWhiteSpace(box.Text))
        {
            MessageBox.Show(this, "Выберите в поле подписи фамилию, которую убрать из списка, и нажмите кнопку ещё раз.",
                "Подписи", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var name = box.Text.Trim();
        // Trimmed so that a name typed with spaces matches the stored entry.
        PeopleStore.Shared.Forget(role, name);
        // Список обновился и для полей других профилей — обновляем и их
        foreach (var (b, r, _) in Signs(_vm))
        {
            // Replacing ItemsSource can change an editable combo's text, so each box's text is
            // saved first and written back; the box just cleared gets an empty string.
            var keep = ReferenceEquals(b, box) ? "" : b.Text; // забытая фамилия не вернётся в поле
            b.ItemsSource = PeopleStore.Shared.For(r);
            b.Text = keep;
        }
    }

    /// <summary>
    /// Empty means the default drawing; ShowDrawing passes null to ResolveDrawingPath for a blank
    /// value.
    /// </summary>
    private string? _drawingFile = "";

    // Пункты навигации — якоря разделов. При прокрутке их отмечает Scroll_Changed,
    // и тогда Nav_Checked окно не прокручивает.
    bool _navScrolling;

    void Nav_Checked(object sender, RoutedEventArgs e)
    {
        // _navScrolling stops a loop: when Scroll_Changed checks a button, this handler must not
        // scroll the view back.
        if (_navScrolling || !IsLoaded || sender is not RadioButton rb || rb.Tag is not string tag
            || FindName(tag) is not FrameworkElement target) return;
        // Раздел прокручивается к верху панели — положение не зависит от высоты шапки
        double y = target.TransformToAncestor((System.Windows.Media.Visual)Scroll.Content).Transform(new Point(0, 0)).Y;
        Scroll.ScrollToVerticalOffset(Math.Max(0, y - 6));
    }

    void Scroll_Changed(object sender, ScrollChangedEventArgs e)
    {
        // A zero vertical change means horizontal scrolling or resizing, so the checked item stays
        // as it is.
        if (!IsLoaded || e.VerticalChange == 0) return;
        // Отмечается последний видимый раздел, чей верх уже дошёл до верхнего края
        string? current = null;
        // In Nav order, the last visible section whose top is within 40 px of the viewport top
        // wins.
        foreach (var rb in Nav.Children.OfType<RadioButton>())
            if (FindName((string)rb.Tag) is FrameworkElement fe && fe.IsVisible && fe.TransformToAncestor(Scroll).Transform(new Point(0, 0)).Y <= 40)
                current = (string)rb.Tag;
        // Только видимые пункты; в самом низу отмечается последний
        var order = Nav.Children.OfType<RadioButton>().Where(c => c.Visibility == Visibility.Visible).Select(c => (string)c.Tag).ToList();
        // At the bottom, within 1 px, the last visible item is checked even when its heading has
        // not reached the top, which matters for short final sections.
        if (Scroll.VerticalOffset >= Scroll.ScrollableHeight - 1) current = order.LastOrDefault();
        // Above the first heading nothing matches, so the first visible item is checked.
        current ??= order.FirstOrDefault();
        _navScrolling = true;
        foreach (var rb in Nav.Children.OfType<RadioButton>()) rb.IsChecked = (string)rb.Tag == current;
        _navScrolling = false;
    }

    private void ShowDrawing()
    {
        // Both drawing buttons depend on a saved project, because the drawing path is resolved
        // from ProjectFilePath.
        bool saved = !string.IsNullOrEmpty(_vm.ProjectFilePath);
        string? full = Project.ResolveDrawingPath(_vm.ProjectFilePath, string.IsNullOrWhiteSpace(_drawingFile) ? null : _drawingFile);
        TxtDrawing.Text = full is null
            ? "появится рядом с файлом проекта после сохранения"
            : System.IO.Path.GetFileName(full)
              + (System.IO.File.Exists(full) ? "" : " (будет создан из шаблона)")
              + "  —  " + System.IO.Path.GetDirectoryName(full);
        // The tooltip shows the full path, since the text shows only the name and the folder.
        TxtDrawing.ToolTip = full ?? TxtDrawing.Text;
        BtnPickDrawing.IsEnabled = saved;
        BtnDefaultDrawing.IsEnabled = saved && !string.IsNullOrWhiteSpace(_drawingFile);
    }

    void PickDrawing_Click(object sender, RoutedEventArgs e)
    {
        // Without a project file there is no path to store the drawing against.
        if (string.IsNullOrEmpty(_vm.ProjectFilePath)) return;
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Чертёж AutoCAD проекта",
            Filter = "Чертёж AutoCAD (*.dwg)|*.dwg",
            InitialDirectory = MainView.DirOfFile(_vm.ProjectFilePath) ?? "",
        };
        if (dlg.ShowDialog(this) != true) return;
        // StoredDrawingFile turns the chosen file into the form kept in the project, using the
        // project path.
        _drawingFile = Project.StoredDrawingFile(_vm.ProjectFilePath, dlg.FileName);
        ShowDrawing();
    }
    void DefaultDrawing_Click(object sender, RoutedEventArgs e)
    {
        // An empty string switches back to the default drawing next to the project file.
        _drawingFile = "";
        ShowDrawing();
    }

    private double Ik1Temp()
    {
        // Unreadable text or a value outside 20–90 silently becomes 65, with no message, unlike
        // the route and loss fields.
        double? t = Num(TxtIk1Temp.Text);
        return t is >= 20 and <= 90 ? t.Value : 65;
    }

    /// <summary>
    /// Replacing '.' with ',' lets the ru-RU culture accept both decimal separators; e.g. "1.5"
    /// reads as 1.5.
    /// </summary>
    private static double? Num(string s) =>
        double.TryParse(s.Trim().Replace('.', ','), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.GetCultureInfo("ru-RU"), out double r) ? r : null;

    // Параметры прокладки с плана: поле, подпись и допустимый диапазон
    private (TextBox Box, string Name, double Min, double Max)[] RouteFields => new (TextBox, string, double, double)[]
    {
        (TxtReserve, "Запас на укладку", 0, 50),
        (TxtPanelCut, "Разделка у щита", 0, 10),
        (TxtEpCut, "Разделка у ЭП", 0, 10),
        (TxtBoxCut, "Запас в коробке", 0, 2),
        (TxtDropRes, "Запас на опуск", 0, 5),
        (TxtFloor, "Трассы и коробки", 1.5, 20),
        (TxtPanelH, "Высота щита", 0, 20),
        (TxtSocketH, "Розетка", 0, 20),
        (TxtHeaterH, "Обогреватель", 0, 20),
        (TxtOtherH, "Прочие ЭП", 0, 20),
        (TxtWallOff, "Отступ от стены", 0, 50),
        (TxtWallCap, "Значки — к стене ближе", 0, 50),
    };

    /// <summary>
    /// The array order must match RouteFields, because ReadRoutes uses the same indices, 5 for
    /// route height and 6–9 for mounting heights.
    /// </summary>
    private void ShowRoutes(RouteSettings s)
    {
        double[] v = { s.ReservePercent, s.PanelCutM, s.EpCutM, s.BoxCutM, s.DropReserveM,
            s.FloorHeightM, s.PanelHeightM, s.SocketHeightM, s.HeaterHeightM, s.OtherHeightM, s.WallOffsetMm,
            s.SymbolWallCaptureMm };
        var f = RouteFields;
        for (int i = 0; i < f.Length; i++) f[i].Box.Text = v[i].ToString("0.##", Ru);
        ChkLabelHeight.IsChecked = s.LabelHeight;
    }

    private void RoutesDefault_Click(object sender, RoutedEventArgs e)
    {
        // This only refills the boxes through the positional constructor; nothing reaches the view
        // model until OK.
        ShowRoutes(new RouteSettings(2, 1.5, 0.5, 3.0, 1.5, 0,
            0.2, 0.4, 0.6, 0.15, 0.3, 0.3, 1.0, 1.5, 2.0, 10, true));
    }

    private RouteSettings? ReadRoutes()
    {
        // Ranges are inclusive, and the first bad field gets focus and stops the check; e.g. "1,2"
        // in TxtFloor fails against its minimum of 1.5.
        var f = RouteFields;
        var v = new double[f.Length];
        for (int i = 0; i < f.Length; i++)
        {
            if (!double.TryParse(f[i].Box.Text.Trim().Replace('.', ','),
                    System.Globalization.NumberStyles.Float, Ru, out v[i]) || v[i] < f[i].Min || v[i] > f[i].Max)
            {
                MessageBox.Show(this, $"«{f[i].Name}»: число от {f[i].Min.ToString("0.##", Ru)} до {f[i].Max.ToString("0.##", Ru)}.",
                    "Длины с плана", MessageBoxButton.OK, MessageBoxImage.Warning);
                f[i].Box.Focus();
                f[i].Box.SelectAll();
                return null;
            }
        }
        // Высоты установки — не выше высоты трасс
        for (int i = 6; i <= 9; i++)
            if (v[i] > v[5])
            {
                // E.g. a socket at 2.5 with routes at 2.0 is rejected here.
                MessageBox.Show(this, $"«{f[i].Name}» выше высоты трасс ({v[5].ToString("0.##", Ru)} м).",
                    "Длины с плана", MessageBoxButton.OK, MessageBoxImage.Warning);
                f[i].Box.Focus();
                f[i].Box.SelectAll();
                return null;
            }
        // The with-expression keeps any RouteSettings values this form does not edit.
        return _vm.RouteSettings with
        {
            ReservePercent = v[0], PanelCutM = v[1], EpCutM = v[2], BoxCutM = v[3],
            DropReserveM = v[4], FloorHeightM = v[5], PanelHeightM = v[6], SocketHeightM = v[7],
            HeaterHeightM = v[8], OtherHeightM = v[9], WallOffsetMm = v[10],
            SymbolWallCaptureMm = v[11],
            LabelHeight = ChkLabelHeight.IsChecked == true,
        };
    }

    /// <summary>
    /// Order matters: both validations can return before anything changes, and the type change is
    /// applied before Design is assigned.
    /// </summary>
    void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Сначала все проверки ввода — до того, как что-либо применено
        var routes = ReadRoutes();
        if (routes is null) return;
        // Short-circuit evaluation means the second field is checked only after the first passes.
        if (!TryLD(TxtDuLight, "Освещение", out double lightDu) || !TryLD(TxtDuOther, "Остальные", out double otherDu)) return;
        // If the change is declined, the combo reverts and ShowType hides the industry panel
        // again, so a reverted type also keeps the industry unchanged.
        if (ConfirmTypeChange()) _vm.ChangeCalculationMethod(Industrial);
        else { CmbType.SelectedIndex = _vm.IsProductionMode == true ? 1 : 0; ShowType(); }

        // Math.Max(0, …) maps an unselected combo (-1) to the first enum value.
        var design = _vm.Design with
        {
            Ampacity = CmbAmpacity.SelectedIndex switch
            {
                0 => AmpacitySource.AcadComponent,
                1 => AmpacitySource.TableB513,
                _ => AmpacitySource.SystemRecommended,
            },
            DuLightingPercent = lightDu,
            DuOtherPercent = otherDu,
            Kud = (KudMethod)Math.Max(0, CmbKud.SelectedIndex),
            Ik3VoltageV = CmbIkU.SelectedIndex == 1 ? 420 : 400,
            Ik1Method = (Ik1Method)Math.Max(0, CmbIk1Method.SelectedIndex),
            Ik1Heating = ChkIk1Heating.IsChecked == true,
            Ik1ConductorTempC = Ik1Temp(),
            Ik1Contacts = ChkIk1Contacts.IsChecked == true,
            LightingByAverage = CmbLightCriterion.SelectedIndex == 1,
            LightingWallMarginM = CmbLightMargin.SelectedIndex == 1 ? 0.5 : 1.0,
            LiftsOver12Floors = CmbLiftFloors.SelectedIndex == 1,
            Ceiling = (CeilingFire)Math.Max(0, CmbCeiling.SelectedIndex),
            BundleTrayCables = CmbBundleTray.SelectedIndex switch { 0 => 3, 2 => 7, 3 => 10, _ => 5 }
        };
        // Присваиваем только изменённое
        if (design != _vm.Design) _vm.Design = design;
        // Records compare by value, so the setters run only when a field really changed.
        if (routes != _vm.RouteSettings) _vm.RouteSettings = routes;

        _vm.ProjectName = TxtName.Text.Trim();
        _vm.ProjectAddress = TxtAddress.Text.Trim();
        _vm.ProjectCode = TxtCode.Text.Trim();
        _vm.ProjectStage = TxtStage.Text.Trim();
        _vm.ProjectCustomer = TxtCustomer.Text.Trim();
        _vm.ProjectBuilding = TxtBuilding.Text.Trim();
        _vm.ProjectOrganization = TxtOrganization.Text.Trim();
        _vm.ProjectStampDate = TxtStampDate.Text.Trim();
        _vm.ProjectDesigner = CmbDesigner.Text.Trim();
        _vm.ProjectChecker = CmbChecker.Text.Trim();
        _vm.ProjectChiefEngineer = CmbChief.Text.Trim();
        _vm.ProjectNormController = CmbNorm.Text.Trim();
        _vm.ProjectApprover = CmbApprover.Text.Trim();
        // Фамилии — в память каждого поля: прошлые проекты предлагаются по роли
        PeopleStore.Shared.Remember(Signs(_vm).Select(s => (s.Role, s.Box.Text)));
        // Index 0 saves V380 and index 1 saves V660.
        _vm.MainsVoltage = CmbMains.SelectedIndex == 1 ? MainsVoltage.V660 : MainsVoltage.V380;
        // Non-null here, because the field starts as "" and is otherwise set from
        // StoredDrawingFile.
        _vm.ProjectDrawingFile = _drawingFile!;
        // The industry is saved only while the industry panel is visible, that is for the
        // production type.
        if (PnlIndustry.Visibility == Visibility.Visible)
            _vm.ProjectIndustry = CmbIndustry.SelectedItem as string ?? "";
        // The project is marked changed and all loads are recalculated before the dialog closes
        // with a true result.
        _vm.IsDirty = true;
        _vm.RecalculateAllCommand.Execute(null);
        DialogResult = true;
    }

    /// <summary>
    /// Accepts values in (0, 20]; zero is rejected, e.g. "2.5" reads as 2.5 and passes, while "0"
    /// shows the warning and selects the box.
    /// </summary>
    private bool TryLD(TextBox b, string name, out double d)
    {
        if (double.TryParse(b.Text.Trim().Replace('.', ','), System.Globalization.NumberStyles.Float, Ru, out d)
            && d > 0 && d <= 20) return true;
        MessageBox.Show(this, "«" + name + "»: число от 0 до 20 %.", "Потери напряжения", MessageBoxButton.OK, MessageBoxImage.Warning);
        b.Focus();
        b.SelectAll();
        return false;
    }
}
