namespace Elrotia.AcadPlugin;

/// <summary>Texts and fixed keys of the main palette (PaletteCommands, ObjectPropsCommands).</summary>
internal static class ElrotiaStrings
{
    public const string AppName = "Электрик";
    public const string PaletteSetGuid = "5d3c1e0a-8f27-4b6e-9a41-2c7e0b9f6d13";
    public const string Pick1Object = "\nВыберите один блок или выноску.";
    public const string OpenProjectFirst = "\nСначала откройте проект в палитре «Электрик».";
    public const string TempFolderName = "Elrotia";
    public const string TempProjectFilePrefix = "palette_";
    public const string TempProjectFileExt = ".json";
    // WPF reports a dialog that cannot be resized to fit with this text; such an error is caught and shown.
    public const string DialogNotResizableMarker = "SizeToContent";
    public const string DialogFitErrorKind = "открытие окна";
    public const string DialogOpenError = "Окно не открылось: ";
    public const string DialogOpenErrorSuffix = "\n\n";
    public const string ErrorContactDeveloper = "Сообщите разработчику через «Замечания и идеи».";
    public const string ErrorLogLocatedAt = "Журнал ошибок: ";
    public const string ProjectCardSectionCalcSettings = "SecNorms";
    public const string PaletteUsedOnceProp = "ElrotiaPalette";
    public const string LabelTimerErrorKind = "обновление подписей";
    public const string RenameNoProject = "Нет открытого проекта.";
    public const string PlanPushTriggerProperty1 = "SelectedPanel";
    public const string PlanPushTriggerProperty2 = "SelectedGroup";
    public const string LabelsUpdatedPrefix = "подписей обновлено: ";
    public const string LabelsScaledPrefix = "масштаб изменён: ";
    public const string LabelsStatusPrefix = "План: ";
    public const string FirstDictionaryUri = "pack://application:,,,/Elrotia.UI;component/Styles/Dark.xaml";
    public const string SecondDictionaryUri = "pack://application:,,,/Elrotia.UI;component/Styles/Dark.xaml";
    public const string NotBoolConverterKey = "NotBool";
    public const string NullToVisibilityConverterKey = "NullToVis";
    public const string BoolToVisibilityConverterKey = "BoolToVis";
    public const string FlexibleNumberConverterKey = "FlexNum";
}
