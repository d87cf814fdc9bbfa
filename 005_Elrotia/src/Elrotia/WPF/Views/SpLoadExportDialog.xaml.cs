/*
 * Lets the user tick which demand-factor panels of the current model to export, then writes their
 * load calculation to an .xlsx file through the view model. Panels are listed as PanelPick
 * wrappers, all ticked at start, and All and None set every tick at once. Export_Click builds a
 * label, asks for a path, exports, and offers to open the file.
 */
using System.IO;
using System.Windows;
using Elrotia.WPF.ViewModels;

namespace Elrotia.WPF.Views;

public partial class SpLoadExportDialog : Window
{
    private readonly MainViewModel _vm;
    private readonly System.Collections.ObjectModel.ObservableCollection<PanelPick> _picks = new();

    public SpLoadExportDialog(MainViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        foreach (var p in vm.Panels.Where(p => p.Method == Elrotia.Domain.Models.CalculationMethod.DemandFactor))
            _picks.Add(new PanelPick(p));
        PanelList.ItemsSource = _picks;
    }

    /// <summary>
    /// Raises PropertyChanged on IsChecked so that checkboxes bound to it refresh when All or None
    /// set the value in code.
    /// </summary>
    public sealed class PanelPick : System.ComponentModel.INotifyPropertyChanged
    {
        public PanelViewModel Panel { get; }
        public string Name => Panel.Name;
        private bool _isChecked = true;
        public PanelPick(PanelViewModel p) { Panel = p; }
        public bool IsChecked { get => _isChecked; set { _isChecked = value; OnPropertyChanged(); } }
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? n = null) =>
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
    }

    private void All_Click(object sender, RoutedEventArgs e) { foreach (var p in _picks) p.IsChecked = true; }
    private void None_Click(object sender, RoutedEventArgs e) { foreach (var p in _picks) p.IsChecked = false; }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        var chosen = _picks.Where(p => p.IsChecked).Select(p => p.Panel).ToList();
        if (chosen.Count == 0)
        {
            MessageBox.Show(this, "Отметьте хотя бы один щит.", "Расчёт нагрузок",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The label below compares the tick count with every panel of the model, not only the
        // listed demand-factor ones. With three panels of which two use Кс and both are ticked,
        // the count is 2 against 3, so the label lists the two names joined by "+".
        var combined = ChkCombined.IsChecked == true;
        // Свод пишет в одну таблицу уже отмеченные щиты: "ОБЪЕКТ (свод)", если отмечены все, иначе
        // список выбранных.
        var label = chosen.Count == _vm.Panels.Count
            ? "ОБЪЕКТ (свод)"
            : "Магистраль (" + string.Join("+", chosen.Select(p => p.Name)) + ")";
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Сохранить расчёт нагрузок по Кс",
            FileName = SafeName("Расчёт_нагрузок_Кс_" + _vm.DisplayName),
            DefaultExt = ".xlsx",
            Filter = "Excel (*.xlsx)|*.xlsx"
        };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            _vm.ExportSpLoadToFile(chosen, combined, label, dlg.FileName);
            // Reached only after a successful export. If the export throws, the dialog stays open
            // and shows the error instead.
            DialogResult = true;
            if (MessageBox.Show(this, "Сохранено:\n" + dlg.FileName + "\n\nОткрыть?", "Расчёт нагрузок",
                    MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Ошибка экспорта:\n" + ex.Message, "Расчёт нагрузок",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Replaces each character not allowed in file names with '_', so "Объект 1/2" becomes "Объект
    /// 1_2".
    /// </summary>
    private static string SafeName(string s)
    {
        foreach (var c in System.IO.Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        return s;
    }
}
