using System;
using System.Collections.Generic;

namespace Elrotia.Domain.Plan;

/// <summary>Одна строка чте́ния таблички — ровно то, что написано на щите, по строке из PDF.</summary>
public sealed record TxTaskItem
{
    /// <summary>строка таблички как есть, до разбора</summary>
    public required string Raw { get; init; }
    /// <summary>вид прибора = то, что написано; пусто, если табличка только на IMG и названия не прочесть</summary>
    public string Name { get; init; } = "";
    public int Quantity { get; init; } = 1;
    public int PhaseCount { get; init; } = 1;
    public int? VoltageV { get; init; }
    /// <summary>мощность «на Р - N кВт»; null = не указана, см. <see cref="IsReceiver"/></summary>
    public double? PowerKw { get; init; }
    public TxConnect Connect { get; init; } = TxConnect.Unknown;
    /// <summary>с какой высоты его заводят нижним выводом (она же высота трубчатой части); null = не указана</summary>
    public double? HeightM { get; init; }
    /// <summary>длина трубки внизу, метры</summary>
    public double? TailM { get; init; }
    public string Note { get; init; } = "";
    /// <summary>куда поставить щит: «НН.Св.4ВА подст (с ТП № 2)»</summary>
    public string Position { get; init; } = "";
    /// <summary>true = вид прибора взят из УГО (написанного), false = « - ИМЧ» по букве</summary>
    public bool NameFromSpec { get; init; }
    /// <summary>сомнения по строке (не разобралась буква, неясно, куда щит): показывать архитектору</summary>
    public IReadOnlyList<string> Doubts { get; init; } = Array.Empty<string>();

    /// <summary>щит-приёмник: указана мощность больше нуля</summary>
    public bool IsReceiver => PowerKw is > 0;
    public double TotalKw => (PowerKw ?? 0) * Math.Max(1, Quantity);
}
