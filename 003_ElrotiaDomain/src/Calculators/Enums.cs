namespace Elrotia.Domain.Calculators;

/// <summary>Статус проверки протокола; второе имя — синоним из другого представления.</summary>
public enum CheckStatus
{
    Pass, Fail, Warning, NoData, Assumption, NotApplicable, Info,
    Ok = Pass, Error = Fail, Reject = Fail, Watch = Warning, Required = NoData, Skipped = NotApplicable,
}

/// <summary>Норматив допустимых токов: ПУЭ 7 гл. 1.3 или ГОСТ 31996-2012.</summary>
public enum AmpacityStandard { Pue, Gost31996 }

/// <summary>Загрузка кабелей в коробе (ПУЭ табл. 1.3.12): группы ЭП с Ки &gt; 0,7 или отдельные ЭП с Ки ≤ 0,7.</summary>
public enum DuctLoadMode { HighUtilization, LowUtilization, TwoNearest = HighUtilization, SeparateEach = LowUtilization }

/// <summary>Прокладка кабеля для столбца таблицы допустимых токов.</summary>
public enum LayingMethod { Air, Ground }

/// <summary>Происхождение значения: допущение (принято по умолчанию) или отсутствующие данные.</summary>
public enum ValueOrigin { Assumption, Missing, Default = Assumption }

/// <summary>Уровень расчёта СП: групповая линия или узел (щит).</summary>
public enum SpLevel { GroupLine, Node }
