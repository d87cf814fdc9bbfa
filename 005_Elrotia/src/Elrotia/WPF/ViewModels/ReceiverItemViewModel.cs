using CommunityToolkit.Mvvm.ComponentModel;
using Elrotia.Domain.Models;

namespace Elrotia.WPF.ViewModels
{
    /// <summary>
    /// Строка списка потребителей
    /// </summary>
    public partial class ReceiverItemViewModel(ElectricalReceiver model) : ObservableObject
    {
        public ElectricalReceiver Model { get; } = model;

        // === ПРОКСИ-СВОЙСТВА ДЛЯ БИНДИНГА ===

        public string Position => Model.Position ?? string.Empty;
        public string Name => Model.Name;

        /// <summary>Имя с количеством: «ВРУ Т — 10  ×3».</summary>
        public string NameWithQty => Model.Quantity > 1 ? $"{Model.Name}  ×{Model.Quantity}" : Model.Name;
        public double Cos
        {
            // Заданный у ЭП cos φ; иначе — по категории и мощности; иначе 0.85.
            get => Model.PowerFactor ?? Model.Category?.PowerFactorFor(Model.PowerKw) ?? 0.85;
            set
            {
                Model.PowerFactor = value is > 0 and <= 1 ? value : null;
                OnPropertyChanged(nameof(Cos));
                OnPropertyChanged(nameof(CurrentA));
                OnPropertyChanged(nameof(CurrentText));
            }
        }

        public double PowerKw
        {
            get => Model.PowerKw;
            set
            {
                if (value < 0 || Math.Abs(value - Model.PowerKw) < 1e-9) return;
                Model.PowerKw = value;
                OnPropertyChanged(nameof(PowerKw));
                OnPropertyChanged(nameof(TotalPowerKw));
                OnPropertyChanged(nameof(CurrentA));
                OnPropertyChanged(nameof(CurrentText));
            }
        }

        public int Quantity => Model.Quantity;

        public string BranchText
        {
            get => Model.BranchLengthM.HasValue
                ? Model.BranchLengthM.Value.ToString("0.#", System.Globalization.CultureInfo.GetCultureInfo("ru-RU"))
                : "";
            set
            {
                var t = (value ?? "").Trim().Replace(',', '.');
                double? v = double.TryParse(t, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var d) && d > 0 ? d : null;
                if (v == Model.BranchLengthM) return;
                Model.BranchLengthM = v;
                OnPropertyChanged(nameof(BranchText));
            }
        }

        /// <summary>Путь до ЭП по НАРИСОВАННОЙ трассе группы — если схема трассирована. Тогда
        /// ручную «длину ответвления» вводить не надо: она перекрыта чертежом, строка её скрывает.</summary>
        public double? PlanPathM { get; private set; }
        public bool ShowBranchInput => PlanPathM == null;   // путь считается по чертежу — ручной нет
        public string PlanPathText => PlanPathM is double m
            ? "путь " + m.ToString("0.#", System.Globalization.CultureInfo.GetCultureInfo("ru-RU")) + " м"
            : "";
        public void SetPlanPath(double? m)
        {
            if (Nullable.Equals(PlanPathM, m)) return;
            PlanPathM = m;
            OnPropertyChanged(nameof(PlanPathM));
            OnPropertyChanged("HasPlanPath");
            OnPropertyChanged(nameof(ShowBranchInput));
            OnPropertyChanged(nameof(PlanPathText));
        }

        /// <summary>Сколько штук позиции разложено по трассе. null — на схеме нет ни одного. <c>part</c> —
        /// часть, <c>ok</c> — все на месте: поштучная раскладка наконец видна в журнале цветом и счётом.</summary>
        public int? PlanPlaced { get; private set; }
        public string PlanText => PlanPlaced is int n ? $"{n}/{Math.Max(1, Model.Quantity)}" : "";
        public string PlanState => PlanPlaced is int n
            ? (n < Math.Max(1, Model.Quantity) ? (n > 0 ? "part" : "none") : "ok") : "";
        public void SetPlanPlaced(int? n)
        {
            if (PlanPlaced == n) return;
            PlanPlaced = n;
            OnPropertyChanged(nameof(PlanPlaced));
            OnPropertyChanged(nameof(PlanText));
            OnPropertyChanged(nameof(PlanState));
        }

        public double? Ki
        {
            get => Model.UtilizationFactor;
            set { Model.UtilizationFactor = value is < 0 or > 1 ? null : value; OnPropertyChanged(nameof(Ki)); OnPropertyChanged(nameof(KiText)); }
        }
        public string KiText => Model.UtilizationFactor?.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) ?? "—";

        public double TotalPowerKw => Model.TotalPowerKw;
        public int RemainingQuantity => Model.Quantity;
        public string PhaseText => Model.PhaseCount == 3 ? "3ф" : "1ф";

        public double CurrentA => Model.CurrentA;
        public string CurrentText => Model.CurrentA.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);

        public string CategoryName => Model.Category?.Name ?? "—";
        public string PanelTag => Model.PanelGroup?.Panel?.Name ?? Model.Panel?.Name ?? "—";

        /// <summary>Полный тег: «ВРУ Т/1» — щит/группа</summary>
        public string PlacementTag => Model.PanelGroup != null
            ? $"{Model.PanelGroup.Panel?.Name}/{Model.PanelGroup.GroupNumber}"
            : Model.Panel != null ? Model.Panel.Name : "—";

        /// <summary>Короткий бейдж для строки пула: «ВРУ·1» — щит и № группы, без слова «гр.»</summary>
        public string PlacementBadge => Model.PanelGroup != null
            ? $"{Short(Model.PanelGroup.Panel?.Name)}·{Model.PanelGroup.GroupNumber}"
            : Model.Panel != null ? Short(Model.Panel.Name) : "—";

        private static string Short(string? name) =>
            string.IsNullOrWhiteSpace(name) ? "?" : name.Length > 8 ? name[..7] + "…" : name;

        /// <summary>Распределён — есть группа или щит</summary>
        public bool IsAssigned => Model.PanelGroupId.HasValue || Model.PanelId.HasValue;

        /// <summary>Закинут в щит, но ещё без группы (группу назначат на карте щита)</summary>
        public bool IsInPanelOnly => Model.PanelId.HasValue && !Model.PanelGroupId.HasValue;

        /// <summary>Состояние строки для триггерной подсветки в пуле</summary>
        public string RowState
        {
            get
            {
                if (Model.PanelGroupId.HasValue) return "Assigned";
                if (Model.PanelId.HasValue) return "InPanel";   // в щит закинут — зелёная
                return IsSelected ? "Selected" : "Normal";      // выделен → жёлтая, иначе белая
            }
        }

        /// <summary>Обновить проекции после изменения фактического кол-ва (на лету)</summary>
        public void NotifyQuantityChanged()
        {
            OnPropertyChanged(nameof(Quantity));
            OnPropertyChanged(nameof(TotalPowerKw));
            OnPropertyChanged(nameof(RemainingQuantity));
            OnPropertyChanged(nameof(NameWithQty));
            OnPropertyChanged(nameof(CurrentA));
            OnPropertyChanged(nameof(CurrentText));
            OnPropertyChanged(nameof(PlanText));
            OnPropertyChanged(nameof(PlanState));
        }

        /// <summary>Обновить проекции после inline-правки полей (на лету)</summary>
        public void NotifyEdited()
        {
            OnPropertyChanged(nameof(Name));
            OnPropertyChanged(nameof(NameWithQty));
            OnPropertyChanged(nameof(PowerKw));
            OnPropertyChanged(nameof(Quantity));
            OnPropertyChanged(nameof(RemainingQuantity));
            OnPropertyChanged(nameof(PlanText));
            OnPropertyChanged(nameof(PlanState));
            OnPropertyChanged(nameof(TotalPowerKw));
            OnPropertyChanged(nameof(PhaseText));
            OnPropertyChanged(nameof(Ki));
            OnPropertyChanged(nameof(KiText));
            OnPropertyChanged(nameof(Cos));
            OnPropertyChanged(nameof(CurrentA));
            OnPropertyChanged(nameof(CurrentText));
            OnPropertyChanged(nameof(CategoryName));
        }

        /// <summary>Обновить привязку щита/группы после назначения (на лету)</summary>
        public void NotifyAssigned()
        {
            OnPropertyChanged(nameof(IsAssigned));
            OnPropertyChanged(nameof(IsInPanelOnly));
            OnPropertyChanged(nameof(PanelTag));
            OnPropertyChanged(nameof(PlacementTag));
            OnPropertyChanged(nameof(PlacementBadge));
            OnPropertyChanged(nameof(RowState));
        }

        // Выделение строки (двухцветное)
        [ObservableProperty]
        private bool _isSelected;
        partial void OnIsSelectedChanged(bool value) => OnPropertyChanged(nameof(RowState));

        // Выделение строки в пуле
        [ObservableProperty]
        private bool _isPoolSelected;
    }
}
