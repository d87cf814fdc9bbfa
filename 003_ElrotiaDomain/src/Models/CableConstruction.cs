namespace Elrotia.Domain.Models;

/// <summary>Конструкция кабеля для таблиц допустимых токов.</summary>
public enum CableConstruction { MultiCore, SingleCore, Multicore = MultiCore, Single = SingleCore }
