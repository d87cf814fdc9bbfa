namespace Elrotia.AcadPlugin;

/// <summary>Texts of the receiver commands that work from drawn objects (EL_EP_DEFINE, EL_EP_CONNECTION).</summary>
internal static class EpCommandTexts
{
    public const string EP_SP_Ok = "Понятно";
    public const string EP_DF_NoProject = "\nСначала откройте проект в палитре «Электрик».";
    public const string EP_DF_Prompt = "\nВыберите нарисованные контуры будущего приёмника: ";
    public const string EP_DF_PromptMore = "\nВыберите контуры следующего приёмника (Enter — закончить): ";
    public const string EP_DF_NoProspect = "\nВ выборе нет свободных контуров: всё выбранное уже на плане.";
    public const string EP_DF_LabelPt = "\nТочка выноски (Enter — по центру выбора): ";
    public const string EP_DF_Cancel = "\nОпределение приёмников прервано.";
    public const string EP_DF_Defined1 = "\nПриёмник определён:", EP_DF_Defined2 = ".";
    public const string EP_DF_Total1 = "\nОпределено приёмников: ", EP_DF_Total2 = ".";
    public static string EP_DF_Defining(int objects) => $"Новый приёмник из объектов чертежа: {objects}";
    public const string EP_CN_NoProject = "Подключение приёмников";
    public const string EP_CN_NoProjectQ = "Сначала откройте проект в палитре «Электрик».";
    public const string EP_CN_None = "Среди выбранного нет приёмников проекта.";
    public const string EP_CN_SelectReceivers = "\nВыберите знаки приёмников: ";
    public const string EP_CN_AttachErr = "подключение приёмников";
    public const string EP_CN_Done1 = "\nПриёмников: ", EP_CN_Done2 = ", подключение: ", EP_CN_Done3 = ", знак: ", EP_CN_Done4 = ", знаков обновлено: ", EP_CN_Done5 = ".";
    public const string EP_CN_GctEnsured = "Добавлены группы розеток с УЗО: ", EP_CN_Sep = ", ", EP_CN_GctWhere = " (вкладка «Щиты»).";
}
