/*
 * Keeps a grid of editable rows in step with the view model's list of aggregated supply nodes.
 * Each Row wraps one model node and writes edits straight into it, then raises change notices for
 * the derived power and current so the grid refreshes them. Adding and deleting change both the
 * view model list and the grid's own collection and mark the project dirty. Every change ends with
 * UpdateTotal rebuilding the summary line.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Elrotia.Domain.Models;
using Elrotia.WPF.ViewModels;

namespace Elrotia.WPF.Views
{
    /// <summary>Справочник узлов питания (агрегированные нагрузки).</summary>
    public partial class AggregateNodesDialog : Window
    {
        private readonly MainViewModel _vm;
        /// <summary>
        /// Holds one Row per node in _vm.AggregateNodes, in the same order; both lists must be
        /// changed together or the grid and the project drift apart.
        /// </summary>
        private readonly ObservableCollection<Row> _rows = new ObservableCollection<Row>();

        public AggregateNodesDialog(MainViewModel vm)
        {
            InitializeComponent();
            _vm = vm;
            foreach (var n in vm.AggregateNodes) _rows.Add(new Row(n));
            Grid.ItemsSource = _rows;
            UpdateTotal();
        }

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            var form = new SpravochnikPickerDialog(SpravochnikKind.AggregateNode, _vm.ProjectIndustry) { Owner = this };
            if (form.ShowDialog() != true || form.Selected == null) return;
            var r = form.Selected;
            // The new Id is one above the largest in use, so ids 1 and 3 give 4 and an empty list
            // gives 1. Names over 50 characters are cut to 50 plus an ellipsis, while Installation
            // keeps the full text. Missing catalogue factors fall back to Ks 1.0 and cos 0.85.
            var node = new AggregateLoadNode
            {
                Id = _vm.AggregateNodes.Count == 0 ? 1 : _vm.AggregateNodes.Max(x => x.Id) + 1,
                Name = r.Equipment.Length > 50 ? r.Equipment.Substring(0, 50) + "…" : r.Equipment,
                Industry = r.Industry,
                Installation = r.Equipment,
                Ks = r.Kc ?? 1.0,
                Cos = r.Cos ?? 0.85,
                InstalledKw = 0
            };
            _vm.AggregateNodes.Add(node);
            var row = new Row(node);
            _rows.Add(row);
            Grid.SelectedItem = row;
            _vm.IsDirty = true;
            UpdateTotal();
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            // With no row selected, nothing is removed.
            if (!(Grid.SelectedItem is Row row)) return;
            _vm.AggregateNodes.Remove(row.M);
            _rows.Remove(row);
            _vm.IsDirty = true;
            UpdateTotal();
        }

        private void Grid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            if (e.EditAction != DataGridEditAction.Commit) return;
            _vm.IsDirty = true;
            // CellEditEnding fires before the edited value reaches the bound property, so the
            // refresh is queued at Background priority to run after the commit has updated the
            // model.
            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                (e.Row.Item as Row)?.Recalc();
                UpdateTotal();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void UpdateTotal()
        {
            // Totals are plain sums of the rows' Pp and Sp, so apparent power is added
            // arithmetically, not vectorially.
            double sp = _rows.Sum(r => r.Pp), ss = _rows.Sum(r => r.Sp);
            TxtTotal.Text = _rows.Count == 0 ? "Узлов нет"
                : $"Узлов: {_rows.Count}   ΣРр = {sp:0.0} кВт   ΣSр(аддит.) = {ss:0.0} кВА";
        }

        /// <summary>Строка грида. Правки уставок сразу пересчитывают Pp/Sp.</summary>
        public sealed class Row : System.ComponentModel.INotifyPropertyChanged
        {
            public AggregateLoadNode M { get; }
            public Row(AggregateLoadNode m) { M = m; }
            public string Name { get => M.Name; set { M.Name = value; OnPC(nameof(Name)); } }
            public string Industry => M.Industry;
            public string Installation => M.Installation;
            /// <summary>
            /// Input setters write into the model and then notify Pp, Sp and Ip, whose values the
            /// model supplies; Name notifies only itself.
            /// </summary>
            public double InstalledKw { get => M.InstalledKw; set { M.InstalledKw = value; OnPC(nameof(InstalledKw)); Recalc(); } }
            public double Ks { get => M.Ks; set { M.Ks = value; OnPC(nameof(Ks)); Recalc(); } }
            public double Cos { get => M.Cos; set { M.Cos = value; OnPC(nameof(Cos)); Recalc(); } }
            public double Pp => M.Pp;
            public double Sp => M.Sp;
            public double Ip => M.Ip;
            public void Recalc() { OnPC(nameof(Pp)); OnPC(nameof(Sp)); OnPC(nameof(Ip)); }
            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
            void OnPC([System.Runtime.CompilerServices.CallerMemberName] string n = null)
                => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
        }
    }
}
