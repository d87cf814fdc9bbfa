/*
 * Collects the room, luminaire and calculation inputs for an illuminance calculation, runs layout
 * calculations on a background task, lists the resulting options, checks the chosen one and draws
 * it on a preview canvas. On confirmation it packs the chosen option into a LightingDesign. The
 * constructor fills the fields from the room frame and lighting data and restores the saved
 * luminaire or a single favourite. Once loaded, it recalculates either from the positions already
 * on the plan or from the saved grid. Inputs() must succeed before _room and _photometry are used,
 * because it rebuilds _room on each call. Results come back through Done, which fills the options
 * grid; selecting a row sets Option, runs the checks and redraws the preview.
 */
namespace Elrotia.WPF.Views;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using Elrotia.Domain.Lighting;
using Elrotia.Domain.Models;
using Elrotia.Domain.Calculators;
using global::Obvovio.Core.Lighting;

/// <summary>«Расчёт освещённости» программы «освещение»: помещение, светильник, норма, отражения,
/// высота подвеса, сетка; подбор вариантов; проверки; «расставить на плане» — задача светильников
/// без точек калькулятора.</summary>
public partial class LightingCalcDialog
{
    /// <summary>
    /// Shared culture for every number shown or written to the text fields, so values use the comma
    /// decimal separator that FloorDialog.ParseNum reads back.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Ru = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");
    private readonly RoomFrame _frame;
    private readonly double _heightM;
    private readonly RoomLighting _light;
    private readonly LuminaireStore _store;
    /// <summary>
    /// Set only by SetLuminaire after the file is read successfully; stays null until a luminaire
    /// is chosen.
    /// </summary>
    private global::Obvovio.Core.Lighting.Photometry? _photometry;
    /// <summary>
    /// Rebuilt on every successful Inputs() call from the current work-plane height, so it always
    /// matches the last validated inputs.
    /// </summary>
    private LightRoom? _room;

    /// <summary>Выбранный светильник.</summary>
    public LuminaireEntry? Entry { get; private set; }

    /// <summary>Выбранный вариант расчёта.</summary>
    public LayoutOption? Option { get; private set; }

    /// <summary>Светильники по реальным размерам, мм.</summary>
    public bool RealSize => ChkRealSize.IsChecked == true;

    /// <summary>Итог для схемы; задача светильников — без поля расчёта.</summary>
    public LightingDesign? Design { get; private set; }

    /// <summary>Светильники уже на плане: строку расчёта можно только сохранить (кнопка «Сохранить расчёт»).</summary>
    public bool KeepPlan => Option is { Rows: 0 };

    /// <summary>
    /// onPlan holds positions already placed on the plan; heightKnown only changes the header text.
    /// </summary>
    public LightingCalcDialog(string title, RoomFrame frame, double heightM, bool heightKnown, RoomLighting light, LuminaireStore store,
        IReadOnlyList<(double X, double Y, double RotationDeg)>? onPlan = null)
    {
        InitializeComponent();
        _frame = frame;
        _heightM = heightM;
        _light = light;
        _store = store;
        // A missing list becomes empty, so PlanValid can read Count without a null check.
        _onPlan = onPlan ?? [];
        TxtHeader.Text = title;
        TxtRoom.Text = $"{frame.A.ToString("0.00", Ru)} × {frame.B.ToString("0.00", Ru)} м" + (frame.IsRectangle ? "" : " (описанный прямоугольник; контур сложной формы)") +
            $", S = {frame.AreaM2.ToString("0.0", Ru)} м², высота {heightM.ToString("0.0#", Ru)} м" + (heightKnown ? "" : " (не задана — принято; задайте в помещении или этаже)") +
            $"\nНорма: {light.NormText}" +
            $"\nОтражения: потолок {light.RhoCeiling.ToString("0.00", Ru)}, стены {light.RhoWalls.ToString("0.00", Ru)}, пол {light.RhoFloor.ToString("0.00", Ru)}";
        // With no required level the field stays empty, and Inputs rejects it until the user types
        // a positive number.
        TxtNorm.Text = light.RequiredLx is { } ne ? ne.ToString("0", Ru) : "";
        // Falls back to a 0.8 m work plane when the norm gives no plane height.
        TxtWork.Text = (light.Norm?.PlaneHeightM ?? 0.8).ToString("0.0#", Ru);
        // Default Kz is the MF value for the room environment; a restored design overrides it
        // below.
        TxtKz.Text = LightingNorms.MaintenanceFactor(light.Environment, 1, true).MF.ToString("0.00", Ru);
        TxtMount.Text = heightM.ToString("0.0#", Ru);
        TxtLegend.Text = "Точки расчёта — поддерживаемая освещенность на рабочей плоскости (отступ 0,5 м от стен): " +
            "розовые — ниже нормы, от зелёного к жёлтому — от нормы до максимума. ▲ — точка Emin.";
        // A saved design is restored only if its file name is non-empty and matches a store item;
        // keepMount stops SetLuminaire from replacing the saved mounting height.
        if (light.Design is { LuminaireFile: { Length: > 0 } sv } d && store.Items.FirstOrDefault(x => x.File == sv) is { } keep)
        {
            SetLuminaire(keep, true);
            TxtMount.Text = d.MountingM.ToString("0.0#", Ru);
            TxtKz.Text = d.Kz.ToString("0.00", Ru);
            TxtRows.Text = d.Rows.ToString(Ru);
            TxtPer.Text = d.PerRow.ToString(Ru);
            ChkRealSize.IsChecked = d.RealSize;
        }
        else if (store.Items.Where(x => x.Favorite && x.Usable).Take(2).ToList() is [{ } only])
            SetLuminaire(only);
        UpdatePlanButton();
        // Runs after layout because Draw needs the canvas's actual size. Plan positions take
        // precedence over the saved grid, and passing this as sender keeps Manual_Click from
        // showing a message for an empty or invalid grid.
        Loaded += (_, _) => { if (PlanValid) { Plan_Click(this, new()); } else if (Entry is not null && TxtRows.Text.Length > 0 && TxtRows.Text != "0") { Manual_Click(this, new()); } Draw(); };
    }

    /// <summary>Светильники уже на плане и выбран тот же вариант, что был в заданиях: освещённость считается по реальным точкам.</summary>
    private readonly IReadOnlyList<(double X, double Y, double RotationDeg)> _onPlan;

    /// <summary>
    /// Plan positions belong to the saved design, so they are offered only while the selected
    /// luminaire file equals that design's file.
    /// </summary>
    private bool PlanValid => _onPlan.Count > 0 && Entry is not null && Entry.File == _light.Design?.LuminaireFile;

    private void UpdatePlanButton()
    {
        BtnPlan.Visibility = PlanValid ? Visibility.Visible : Visibility.Collapsed;
        // The count is written even while the button is collapsed, so it is correct as soon as the
        // button becomes visible.
        BtnPlan.Content = $"Как на плане ({_onPlan.Count} шт.)";
    }

    /// <summary>Освещённость по положениям светильников со плана (выбранного варианта), с учётом кривых сил света.</summary>
    private void Plan_Click(object sender, RoutedEventArgs e)
    {
        // Inputs both validates and builds _room, which is why the null-forgiving reads below
        // hold. Values are copied to locals so the background calculation uses the state at click
        // time.
        if (!PlanValid || Inputs() is not var (norm, work, mount, kz)) { return; }
        var room = _room!;
        var p = _photometry!;
        var axis = LengthAxisC;
        // Plan rotation is stored relative to the luminaire's length axis. Draw adds LengthAxisC
        // back, so a plan angle of 90 with an axis of 90 becomes 0 here and is drawn at −90.
        var places = _onPlan.Select(t => new LuminairePlace(t.X, t.Y, mount, t.RotationDeg - axis)).ToList();
        // A single option with zero rows, per-row count and steps marks the "as on plan" result;
        // Done labels it accordingly and KeepPlan becomes true when it is selected.
        _ = Run(() => [new LayoutOption(0, 0, 0, 0, places, LightingCalc.Evaluate(room, p, places, kz, 0, DesignSettings.Current.LightingWallMarginM))], norm, "");
    }

    /// <summary>Угол между продольной осью (с0°) и осью симметрии фотометрии (с180°), для схемы.</summary>
    public double LengthAxisC { get; private set; } = 90;

    /// <summary>Выбран светильник: проверка годности (битые данные — ошибка), высота подвеса по светильнику, угол оси.</summary>
    private void SetLuminaire(LuminaireEntry e, bool keepMount = false)
    {
        // If the file cannot be read, the previous Entry, photometry and results remain as they
        // were.
        try { _photometry = _store.Photometry(e); }
        catch (Exception ex) { MessageBox.Show(this, "Файл фотометрии не читается: " + ex.Message, Title); return; }
        Entry = e;
        LengthAxisC = LightingCalc.LengthAxisC(_photometry);
        TxtLum.Text = e.Name;
        TxtLumInfo.Text = $"{e.Series} · {e.Size} мм · {e.PowerW.ToString("0.#", Ru)} Вт · {e.FluxLm.ToString("0", Ru)} лм · {e.EfficacyLmPerW.ToString("0", Ru)} лм/Вт" +
            (e.ColourTemperature.Length > 0 ? " · " + e.ColourTemperature : "") + (e.Warnings.Count > 0 ? "\n⚠ " + string.Join("; ", e.Warnings) : "");
        // Mounting height is the room height minus the luminaire height, converted from mm, but
        // never below 1 m; it is skipped when restoring a saved design or when the height is
        // unknown.
        if (!keepMount && e.HeightMm > 0) { TxtMount.Text = Math.Max(1, _heightM - e.HeightMm / 1000).ToString("0.0##", Ru); }
        // Options, checks and the place button belong to the previous luminaire, so they are
        // cleared.
        Option = null;
        GridOptions.ItemsSource = null;
        ListChecks.ItemsSource = null;
        BtnPlace.IsEnabled = false;
        // Skips the update when the window is not yet initialized; the constructor calls
        // UpdatePlanButton itself afterwards.
        if (IsInitialized && BtnPlan is not null) { UpdatePlanButton(); }
        Draw();
    }

    private void PickLuminaire_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new LuminaireCatalogDialog(_store, true) { Owner = this };
        if (dialog.ShowDialog() == true && dialog.Selected is { } sel)
        {
            // Unusable catalog entries are refused here; the constructor's favourite choice
            // already filters on Usable.
            if (!sel.Usable) { MessageBox.Show(this, "У светильника неполные или противоречивые данные фотометрии — расчёт по нему недостоверен. Выберите другой.", Title); return; }
            SetLuminaire(sel);
        }
    }

    /// <summary>
    /// Returns null after showing a message for the first invalid field, checked in the order norm,
    /// work plane, mount, Kz. The mount must exceed the work plane by more than 0.1 m (0.8 → over
    /// 0.9) and not exceed the room height beyond a 1e-6 tolerance.
    /// </summary>
    private (double norm, double work, double mount, double kz)? Inputs()
    {
        if (Entry is null || _photometry is null) { MessageBox.Show(this, "Выберите светильник.", Title); return null; }
        if (FloorDialog.ParseNum(TxtNorm.Text) is not { } norm || norm <= 0) { MessageBox.Show(this, "Норма, лк — положительное число.", Title); return null; }
        if (FloorDialog.ParseNum(TxtWork.Text) is not { } work || work < 0) { MessageBox.Show(this, "Высота рабочей плоскости — число ≥ 0.", Title); return null; }
        if (FloorDialog.ParseNum(TxtMount.Text) is not { } mount || mount <= work + 0.1 || mount > _heightM + 1e-6) { MessageBox.Show(this, $"Высота светильника — выше рабочей плоскости и не выше помещения ({_heightM.ToString("0.0#", Ru)} м).", Title); return null; }
        if (FloorDialog.ParseNum(TxtKz.Text) is not { } kz || kz < 1 || kz > 3) { MessageBox.Show(this, "Kз — от 1 до 3.", Title); return null; }
        _room = _frame.Room(_heightM, work, _light.RhoCeiling, _light.RhoWalls, _light.RhoFloor);
        return (norm, work, mount, kz);
    }

    private void Auto_Click(object sender, RoutedEventArgs e)
    {
        if (Inputs() is not var (norm, _, mount, kz)) { return; }
        var room = _room!;
        var p = _photometry!;
        var axis = LengthAxisC;
        // Decides whether the automatic search targets average or minimum illuminance, the same
        // rule Done uses to mark options.
        var avg = LightingCriterion.ByAverage(_light.Norm);
        // The count is capped at 3000; the message repeats that cap and the room size when no
        // option is found.
        _ = Run(() => LightingCalc.AutoLayout(room, p, norm, kz, mount, avg, 3000, axis, DesignSettings.Current.LightingWallMarginM), norm,
            $"Норма не достигается и при {3000} светильниках — проверьте светильник, высоты и размеры помещения " +
            $"({_frame.A.ToString("0.#", Ru)} × {_frame.B.ToString("0.#", Ru)} м).");
    }

    private void Manual_Click(object sender, RoutedEventArgs e)
    {
        // The grid is checked before Inputs; rows × per-row is limited to 3000, so 50 × 61 = 3050
        // is refused.
        if (!int.TryParse(TxtRows.Text.Trim(), out var rows) || !int.TryParse(TxtPer.Text.Trim(), out var per) || rows < 1 || per < 1 || rows * per > 3000)
        {
            // The message appears only for user clicks; the Loaded handler passes the dialog
            // itself as sender.
            if (sender != this) { MessageBox.Show(this, $"Рядов и в ряду — целые числа от 1 (всего не более {3000}).", Title); }
            return;
        }
        if (Inputs() is not var (norm, _, mount, kz)) { return; }
        var room = _room!;
        var p = _photometry!;
        var axis = LengthAxisC;
        _ = Run(() =>
        {
            var layout = LightingCalc.Layout(room, p, rows, per, kz, mount, axis, null, DesignSettings.Current.LightingWallMarginM);
            // A null layout becomes an empty list, so Done shows the message about no grid place
            // fitting the contour.
            return layout is null ? Array.Empty<LayoutOption>() : [layout];
        }, norm, "Ни одно место сетки не попало в контур помещения.");
    }

    /// <summary>Расчёт в фоне, кнопки заняты.</summary>
    private Task Run(Func<IReadOnlyList<LayoutOption>> calc, double req, string empty)
    {
        // Disables the buttons so a second calculation cannot start while this one runs; Done or
        // the stale branch re-enables them.
        BtnAuto.IsEnabled = BtnManual.IsEnabled = BtnPlan.IsEnabled = false;
        TxtBusy.Text = "Расчёт…";
        // Captured so a result can be recognised as stale if the luminaire changes during the
        // calculation.
        var entry = Entry;
        return Task.Run(() =>
        {
            IReadOnlyList<LayoutOption>? list = null;
            Exception? error = null;
            // Exceptions are caught on the worker thread and handed to the UI thread rather than
            // lost in the discarded task.
            try { list = calc(); }
            catch (Exception ex) { error = ex; }
            // UI controls may only be touched on the dispatcher thread.
            _ = Dispatcher.BeginInvoke(() =>
            {
                // SetLuminaire replaces Entry, so a result computed for the old luminaire is
                // dropped and only the busy state is reset.
                if (ReferenceEquals(entry, Entry)) { Done(list, error, req, empty); }
                else { TxtBusy.Text = ""; BtnAuto.IsEnabled = BtnManual.IsEnabled = BtnPlan.IsEnabled = true; }
            });
        });
    }

    private void Done(IReadOnlyList<LayoutOption>? list, Exception? error, double req, string empty)
    {
        try
        {
            // Throwing here routes both failure cases into the single catch that writes the error
            // text.
            if (error is not null || list is null) { throw error ?? new InvalidOperationException("нет результата"); }
            var avg = LightingCriterion.ByAverage(_light.Norm);
            var rows = list.Select(o =>
            {
                // An option meets the norm when the chosen criterion reaches the required level,
                // allowing a 1e-6 tolerance.
                var ok = (avg ? o.Result.EAvg : o.Result.EMin) >= req - 1e-6;
                // Power density is count × power / area; for example, 12 × 36 W over 72 m² gives
                // 6.0 W/m².
                return new Row(o, o.Rows == 0 ? "на плане" : $"{o.Rows} × {o.PerRow}", o.Rows == 0 ? "—" : o.StepX.ToString("0.00", Ru) + " / " + o.StepY.ToString("0.00", Ru), o.Result.EMin.ToString("0", Ru), o.Result.EAvg.ToString("0", Ru),
                    (o.Count * Entry!.PowerW / _frame.AreaM2).ToString("0.0", Ru), ok ? "✓ норма" : "ниже нормы");
            }).ToList();
            GridOptions.ItemsSource = rows;
            TxtBusy.Text = rows.Count == 0 ? empty : "";
            // Selecting the first row raises Options_SelectionChanged, which sets Option, runs the
            // checks and redraws.
            if (rows.Count > 0) { GridOptions.SelectedIndex = 0; }
        }
        catch (Exception ex) { TxtBusy.Text = "Ошибка расчёта: " + ex.Message; }
        finally { BtnAuto.IsEnabled = BtnManual.IsEnabled = BtnPlan.IsEnabled = true; }
    }

    private void Options_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection leaves Option null, which disables placing and hides the option in
        // the preview.
        Option = (GridOptions.SelectedItem as Row)?.O;
        BtnPlace.IsEnabled = Option is not null;
        // A plan-based option can only be saved, not placed again.
        BtnPlace.Content = KeepPlan ? "Сохранить расчёт" : "Расставить на плане";
        ListChecks.ItemsSource = null;
        // Inputs runs again, so invalid fields show a message and leave the checks empty; Draw
        // still runs.
        if (Option is { } o && Inputs() is var (norm, work, mount, kz))
        {
            // Plan-based options have no grid, so the row and per-row fields keep their values.
            if (o.Rows > 0)
            {
                TxtRows.Text = o.Rows.ToString(Ru);
                TxtPer.Text = o.PerRow.ToString(Ru);
            }
            // The height above the work plane is mount − work; the wall-band minimum is computed
            // only when room and photometry exist. Each status maps to an icon and theme brush,
            // and any other status gets a muted dot.
            ListChecks.ItemsSource = LightingChecks.Check(_light, norm, o, Entry!.PowerW, Entry.EfficacyLmPerW, _frame.AreaM2, _frame.PerimeterM, mount - work, true, _room is null || _photometry is null ? null : LightingChecks.WallBandEMin(_room, _photometry, o, kz))
                .Select(c => c.Status switch
                {
                    CheckStatus.Ok => new CheckRow("✓", ObvovioTheme.Brush("B.Ok"), c.Text),
                    CheckStatus.Warning => new CheckRow("!", ObvovioTheme.Brush("B.Warn"), c.Text),
                    CheckStatus.Error => new CheckRow("✗", ObvovioTheme.Brush("B.Err"), c.Text),
                    _ => new CheckRow("·", ObvovioTheme.Brush("B.Muted"), c.Text),
                }).ToList();
        }
        Draw();
    }

    /// <summary>
    /// The scale depends on canvas size, so every resize redraws.
    /// </summary>
    private void Preview_SizeChanged(object sender, SizeChangedEventArgs e) => Draw();

    /// <summary>Помещение, точки расчёта варианта (цвет по освещённости, ▲ — Emin) и светильники.</summary>
    private void Draw()
    {
        Preview.Children.Clear();
        var w = Preview.ActualWidth;
        var h = Preview.ActualHeight;
        // A canvas under 50 px in either dimension is left empty, which also covers the zero size
        // before layout.
        if (w < 50 || h < 50) { return; }
        // Pixels per metre: the room fits both dimensions with a 15 px margin per side. A 430 ×
        // 330 canvas and a 6 × 4 m room give min(400/6, 300/4) ≈ 66.7.
        var k = Math.Min((w - 30) / _frame.A, (h - 30) / _frame.B);
        var ox = (w - _frame.A * k) / 2;
        // The origin sits at the room's bottom edge, and P subtracts y so plan Y points up on
        // screen.
        var oy = (h + _frame.B * k) / 2;
        Point P(double x, double y) => new(ox + x * k, oy - y * k);
        // An unreadable norm counts as 0, so no point is coloured as below the norm.
        var req = FloorDialog.ParseNum(TxtNorm.Text) ?? 0;
        var outline = new Polygon { Stroke = ObvovioTheme.Brush("B.Text"), StrokeThickness = 1.5, Fill = System.Windows.Media.Brushes.Transparent };
        foreach (var (x, y) in _frame.Outline) { outline.Points.Add(P(x, y)); }
        if (Option is { } o)
        {
            var res = o.Result;
            // Each cell spans one calculation step in pixels, at least 3 px so sparse grids stay
            // visible.
            var size = Math.Max(3, res.StepM * k);
            foreach (var (px, py, vv) in res.Points)
            {
                // Points below the norm get one fixed colour. Others blend by (E − norm)/(Emax −
                // norm): norm 300, Emax 500 and E 400 give 0.5; if Emax does not exceed the norm,
                // the factor is 0.
                var color = vv < req - 1e-6 ? System.Windows.Media.Color.FromRgb(0xF4, 0xA6, 0xA6)
                    : Lerp(System.Windows.Media.Color.FromRgb(0xCF, 0xEE, 0xC4), System.Windows.Media.Color.FromRgb(0xFF, 0xDD, 0x55), res.EMax > req ? (vv - req) / (res.EMax - req) : 0);
                var cell = new Rectangle { Width = size, Height = size, Fill = new System.Windows.Media.SolidColorBrush(color), ToolTip = $"{vv:0} лк" };
                var pt = P(px, py);
                Canvas.SetLeft(cell, pt.X - size / 2);
                Canvas.SetTop(cell, pt.Y - size / 2);
                Preview.Children.Add(cell);
            }
            // минимум — отдельной меткой
            if (res.Points.Count > 0)
            {
                // The lowest point gets a triangle with its value in the tooltip, drawn over the
                // cells.
                var worst = res.Points.OrderBy(t => t.E).First();
                var mark = P(worst.X, worst.Y);
                var peak = new Polygon { Fill = ObvovioTheme.Brush("B.Err"), Points = [new(mark.X, mark.Y - 6), new(mark.X - 5, mark.Y + 4), new(mark.X + 5, mark.Y + 4)], ToolTip = $"Emin = {worst.E:0} лк" };
                Preview.Children.Add(peak);
            }
        }
        // The outline is added after the cells so it is drawn on top of them.
        Preview.Children.Add(outline);
        if (Option is { } lum && Entry is { } en)
        {
            foreach (var p in lum.Places)
            {
                var c = P(p.X, p.Y);
                // Rectangles take the longer side as length; a zero or negative width means a
                // round luminaire drawn as a circle of the length.
                var len = Math.Max(en.LengthMm, en.WidthMm); // длина панели по продольной оси светильника
                var wid = en.WidthMm > 0 ? Math.Min(en.LengthMm, en.WidthMm) : en.LengthMm;
                // Each shape is at least 4 px so small luminaires remain visible.
                var a = Math.Max(4, len / 1000 * k);
                var b = Math.Max(4, wid / 1000 * k);
                Shape shape = en.WidthMm <= 0
                    ? new Ellipse { Width = a, Height = a }
                    : new Rectangle { Width = a, Height = b };
                // угол в плане считаем против часовой → в WPF (Y вниз) — по часовой
                shape.RenderTransform = new System.Windows.Media.RotateTransform(-(p.RotationDeg + LengthAxisC), shape.Width / 2, shape.Height / 2);
                shape.Stroke = ObvovioTheme.Brush("B.Accent");
                shape.StrokeThickness = 1.2;
                shape.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x60, 0xFF, 0xFF, 0xFF));
                // Canvas positions are top-left corners, so half the shape size is subtracted to
                // centre it on the place.
                Canvas.SetLeft(shape, c.X - shape.Width / 2);
                Canvas.SetTop(shape, c.Y - shape.Height / 2);
                Preview.Children.Add(shape);
            }
        }
    }

    private static System.Windows.Media.Color Lerp(System.Windows.Media.Color a, System.Windows.Media.Color b, double t)
    {
        // t is clamped to 0–1 so out-of-range illuminance cannot overflow a colour channel; each
        // channel is truncated by the byte cast.
        t = Math.Max(0, Math.Min(1, t));
        return System.Windows.Media.Color.FromRgb((byte)(a.R + (b.R - a.R) * t), (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t));
    }

    private void Place_Click(object sender, RoutedEventArgs e)
    {
        // Inputs runs again, so mount, work plane, Kz and norm are saved as currently typed in the
        // fields.
        if (Option is not { } o || Entry is not { } en || Inputs() is not var (norm, work, mount, kz)) { return; }
        Design = new LightingDesign
        {
            LuminaireFile = en.File,
            LuminaireName = en.Name,
            Rows = o.Rows,
            PerRow = o.PerRow,
            Count = o.Count,
            MountingM = mount,
            WorkPlaneM = work,
            Kz = kz,
            RequiredLx = norm,
            EMinLx = Math.Round(o.Result.EMin),
            MarginM = DesignSettings.Current.LightingWallMarginM,
            EAvgLx = Math.Round(o.Result.EAvg),
            PowerW = en.PowerW,
            PowerDensityWm2 = Math.Round(o.Count * en.PowerW / _frame.AreaM2, 2),
            RealSize = RealSize,
        };
        // Setting the dialog result closes the window; the caller reads Design, Option, Entry and
        // RealSize.
        DialogResult = true;
    }

    /// <summary>Строка варианта для таблицы.</summary>
    private sealed record Row(LayoutOption O, string Grid, string Step, string EMin, string EAvg, string Density, string Mark)
    {
        /// <summary>Светильников в варианте.</summary>
        public int Count => O.Count;
    }

    /// <summary>Строка проверок.</summary>
    private sealed record CheckRow(string Icon, System.Windows.Media.Brush Brush, string Text);
}
