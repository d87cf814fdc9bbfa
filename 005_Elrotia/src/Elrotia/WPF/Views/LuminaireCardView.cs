/*
 * Shows one luminaire entry as a card: photo, series and key figures, plus, in full view, a
 * light-distribution plot and a button for the catalogue sheet. Setting Entry or Compact, and the
 * constructor, all rebuild the card through Fill. Fill loads photometry from the store, looks up
 * the matching LuminaireCard and fills each named element. Sheet_Click downloads the sheet through
 * LuminaireCards and opens it with OpenFile. _busy allows one download at a time, and the Entry
 * check drops results for an entry that has changed since the click.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Elrotia.Data;
using Elrotia.WPF.Help;
using Obvovio.Core.Lighting;

namespace Elrotia.WPF.Views;

public partial class LuminaireCardView : UserControl
{
    public const string PhotoCaption = "фото серии, исполнения могут отличаться · belintegra.by";
    public const string AbsentText = "на сайте изготовителя серии нет";

    private static readonly System.Globalization.CultureInfo Ru = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>Открывает файл программой, связанной с ним в Windows; можно подменить.</summary>
    public static Action<string> OpenFile { get; set; } = path =>
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });

    public static readonly DependencyProperty EntryProperty =
        DependencyProperty.Register(nameof(Entry), typeof(LuminaireEntry), typeof(LuminaireCardView),
            new PropertyMetadata(null, (d, _) => ((LuminaireCardView)d).Fill()));

    public LuminaireEntry? Entry { get => (LuminaireEntry?)GetValue(EntryProperty); set => SetValue(EntryProperty, value); }
    /// <summary>
    /// When null, Fill reads photometry from LuminaireStore.Shared.
    /// </summary>
    public LuminaireStore? Store { get; set; }

    private bool _compact;
    /// <summary>Компактный вид: без названия и КСС, факты одной строкой. Полный вид — все факты построчно.</summary>
    public bool Compact
    {
        get => _compact;
        set
        {
            _compact = value;
            // Compact also hides the name and the plot panel, and Fill then rebuilds the facts
            // text in the matching form.
            PhotoBox.Height = value ? 110 : 140;
            PnlKss.Visibility = TxtName.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
            Fill();
        }
    }

    public LuminaireCardView()
    {
        InitializeComponent();
        Loaded += (_, _) => CommandHelp.Apply(BtnSheet);
        Fill();
    }

    private LuminaireCard? _card;
    /// <summary>
    /// Set while a sheet download runs; further clicks are ignored until it ends.
    /// </summary>
    private bool _busy;

    private void Fill()
    {
        // Named elements are null until InitializeComponent assigns them, so earlier calls are
        // skipped; the constructor calls Fill again once they exist.
        if (TxtName == null) return;
        var e = Entry;
        Visibility = e == null ? Visibility.Collapsed : Visibility.Visible;
        TxtSheet.Text = "";
        // With no entry the card is hidden and the photo and plot are cleared.
        if (e == null) { _card = null; Photo.Source = null; Kss.Set(null); return; }

        Photometry? ph = null;
        // Any error leaves ph null: the card still fills, the plot shows its no-data message, and
        // the card lookup uses an empty manufacturer.
        try { ph = (Store ?? LuminaireStore.Shared).Photometry(e); } catch { }   // битый LDT — карточка без КСС, не падать
        _card = LuminaireCards.Find(e, ph?.Manufacturer ?? "");

        Photo.Source = _card?.PhotoPath is { } p ? Load(p) : null;
        var has = Photo.Source != null;
        PhotoBox.Background = has ? Brushes.White : (TryFindResource("B.Surface2") as Brush ?? Brushes.DimGray);
        // Without a photo, the box says either that the site lacks the series or that there is no
        // photo.
        NoPhoto.Text = has ? "" : _card?.Absent == true ? AbsentText : "фото нет";
        Caption.Text = has ? PhotoCaption : "";
        Caption.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
        // Compact view drops the photo area when no card matched; full view keeps it so the
        // placeholder text is visible.
        PhotoBox.Visibility = Compact && _card == null ? Visibility.Collapsed : Visibility.Visible;

        TxtName.Text = e.Name;
        TxtSeries.Text = "Серия " + (_card?.Series ?? e.Series) + (e.Variant is { Length: > 0 } v ? " · " + v : "");
        var facts = $"{e.PowerW.ToString("0.#", Ru)} Вт · {e.FluxLm:0} лм";
        // Compact view puts the entry's Size text on one line; full view builds one line per fact
        // and also feeds the plot.
        if (Compact)
        {
            TxtFacts.Text = facts + " · " + e.Size + " мм";
        }
        else
        {
            var lines = new List<string> { facts + " · " + e.EfficacyLmPerW.ToString("0", Ru) + " лм/Вт" };
            lines.Add("Габариты по LDT: " + SizeText(e) + " мм");
            // Colour temperature and colour rendering are included only when present; when both
            // are empty the line is skipped.
            var quality = string.Join(" · ", new[]
            {
                e.ColourTemperature.Length > 0 ? "Tц " + e.ColourTemperature : "",
                e.ColourRendering.Length > 0 ? "Ra " + e.ColourRendering : "",
            }.Where(s => s.Length > 0));
            if (quality.Length > 0) lines.Add(quality);
            if (e.CosPhi is { } cph) lines.Add("cos φ " + cph.ToString("0.##", Ru));
            TxtFacts.Text = string.Join("\n", lines);
            Kss.Set(ph);
        }

        BtnSheet.Visibility = _card?.SheetUrl == null ? Visibility.Collapsed : Visibility.Visible;
        // The note is shown up front when the sheet for this series is already cached.
        if (_card?.SheetUrl != null && LuminaireCards.CachedSheet(_card.Series) != null)
            TxtSheet.Text = "Лист скачан — открывается и без интернета.";
    }

    /// <summary>
    /// A zero width means a round body: 1200, 0, 60 gives "Ø 1200 × 60"; otherwise the text is "L ×
    /// W × H".
    /// </summary>
    private static string SizeText(LuminaireEntry e)
        => e.WidthMm > 0 ? $"{e.LengthMm:0} × {e.WidthMm:0} × {e.HeightMm:0}" : $"Ø {e.LengthMm:0} × {e.HeightMm:0}";

    /// <summary>Битый файл — пустая фотозона, карточка целая.</summary>
    private static BitmapImage? Load(string path)
    {
        try
        {
            var img = new BitmapImage();
            img.BeginInit();
            // OnLoad reads the whole file during EndInit, so the file is not kept open; Freeze
            // makes the image read-only and usable across threads.
            img.CacheOption = BitmapCacheOption.OnLoad;   // отпустить файл
            img.UriSource = new Uri(path, UriKind.Absolute);
            img.EndInit();
            img.Freeze();
            return img;
        }
        catch { return null; }
    }

    private async void Sheet_Click(object sender, RoutedEventArgs e)
    {
        // Needs an entry and a card with a sheet URL; the entry is captured so it can be compared
        // after the await.
        if (_busy || Entry is not { } entry || _card is not { SheetUrl: { } url } card) return;
        _busy = true;
        BtnSheet.IsEnabled = false;
        // Progress text appears only when the sheet is not cached yet.
        TxtSheet.Text = LuminaireCards.CachedSheet(card.Series) == null ? "Скачиваю лист каталога с belintegra.by…" : "";
        try
        {
            var r = await LuminaireCards.GetSheetAsync(card.Series, url);
            // UserControl переиспользуется под другую позицию — результат пришёл уже не к тому светильнику.
            if (!ReferenceEquals(Entry, entry)) return;
            // A null Path means the download failed, so its message is shown instead.
            if (r.Path == null) { TxtSheet.Text = r.Message; return; }
            TxtSheet.Text = "Лист скачан — открывается и без интернета.";
            try { OpenFile(r.Path); }
            catch (Exception ex) { TxtSheet.Text = "Лист скачан, но не открылся (нет программы для PDF?): " + ex.Message + "\n" + r.Path; }
        }
        finally { _busy = false; BtnSheet.IsEnabled = true; }
    }
}
