using CommunityToolkit.Mvvm.ComponentModel;
using Elrotia.Domain.Calc.ShortCircuit;
using Elrotia.Domain.Models;

namespace Elrotia.WPF.ViewModels;

/// <summary>Группа щита для списков и полосок: номер, описание, аппарат, кабель, ЭП группы,
/// ток КЗ в конце линии и падение напряжения с учётом питающей сети.</summary>
public partial class PanelGroupViewModel(PanelGroup model) : ObservableObject
{
    public PanelGroup Model { get; } = model;

    [ObservableProperty] private bool _isOpen;

    public int GroupNumber => Model.GroupNumber;

    public string Name
    {
        get => Model.Description ?? "";
        set { if (value != Model.Description) { Model.Description = value; OnPropertyChanged(); } }
    }

    public int BreakerPoles
    {
        get => Model.BreakerPoles;
        set { if (value != Model.BreakerPoles) { Model.BreakerPoles = value; OnPropertyChanged(); } }
    }

    public string CableType => Model.CableType;

    public IReadOnlyList<ReceiverItemViewModel> Receivers => Model.Receivers.Select(r => new ReceiverItemViewModel(r)).ToList();

    public string PowerText => $"{Model.InstalledPowerKw:0.##} кВт · Iр {Model.CalculatedCurrentA:0.#} А";

    public string BreakerText => Model.BreakerCurrentA is { } a ? $"{TripCurves.Letter(Model.BreakerCurve)}{a} {Model.BreakerPoles}P" : "—";

    public string CableText => Model.CableSectionMm2 is { } s
        ? $"{Model.CableType} {(Model.CableParallel > 1 ? Model.CableParallel + "×" : "")}{s:0.##} мм²{(Model.CableLengthM is { } l ? $", {l:0.#} м" : "")}" : Model.CableType;

    /// <summary>Iк1 в конце линии группы; null — КЗ не считался.</summary>
    public string? ScText { get; private set; }

    /// <summary>ΔU от источника до конца линии группы: до щита + своя.</summary>
    public string? DuText { get; private set; }

    public void SetScBus(ScPoint? bus, string panelName)
    {
        var end = bus is null ? null : ScNetwork.EndOf(bus, Model, panelName);
        ScText = end is null ? null : end.Ik1Min is double k ? $"Iк1 в конце {k:0.###} кА" : "Iк1 в конце — нет данных";
        OnPropertyChanged(nameof(ScText));
    }

    public void SetUpstreamDu(double upstreamPercent, TpDrop? external)
    {
        double total = upstreamPercent + (Model.VoltageDropPercent ?? 0);
        DuText = Model.VoltageDropPercent is null && upstreamPercent <= 0 ? null
            : $"ΔU {total:0.##} %" + (upstreamPercent > 0 ? $" (до щита {upstreamPercent:0.##} %{(external is null ? "" : $", сеть до ТП {external.Total:0.##} %")})" : "");
        OnPropertyChanged(nameof(DuText));
    }

    /// <summary>Модель изменилась вне этой обёртки — перечитать все показания.</summary>
    public void RefreshFromModel() => OnPropertyChanged(string.Empty);
}
