/*
 * Registers five service rows under three groups in a palette section. Each row's id is the
 * section name plus a fixed suffix. Its click either sends a command name through the command
 * callback, passes a key through the action callback, or shows a dialog listing the keyboard
 * commands.
 */
using Obvovio.Ui;

namespace Elrotia.WPF.Views.Obvovio;

/// <summary>
/// Общие сервисные строки раздела: «Чертёж и объект», «Окна», «Справка».
/// </summary>
public static class ServiceRows
{
    public static void Register(string section, Action<string> action, Action<string> command)
    {
        // The section string is used twice per row: as the prefix of the row id and as the section
        // it belongs to.
        var sec = section;
        PalettePages.AddService(sec + ".standard", sec, "Чертёж и объект", "Стандарт чертежа",
            "слои, стили, блоки OBVOVIO — только недостающее", 11, () => command("EL_STANDARD"));
        PalettePages.AddService(sec + ".info", sec, "Чертёж и объект", "Что в чертеже",
            "диагностика: группы OBVOVIO, формулы таблиц", 13, () => command("EL_INFO"));
        PalettePages.AddService(sec + ".wide", sec, "Окна", "Широкий режим (ЭП и щиты)",
            "две колонки с перетаскиванием — для массового распределения", 20, () => action("wide"));
        // global:: is required here: inside the Elrotia.WPF.Views.Obvovio namespace, a bare
        // Obvovio would resolve to that nested namespace rather than the root one. The dialog is
        // built only when the row is clicked.
        PalettePages.AddService(sec + ".keys", sec, "Справка", "Клавиши",
            "SHI — палитра, SHV — вставить ЭП, SHT — трассы, SHR — помещение, SHL — лист щита, SHC — проверить план, SHP — протокол", 30,
            () => global::Obvovio.Ui.Ask.Info("OBVOVIO — клавиши раздела ЭОМ",
                "Набрать в командной строке AutoCAD и нажать Enter:\n\n" +
                "SHI — палитра OBVOVIO\nSHV — вставить ЭП\nSHT — трассы и длины\nSHR — помещение\n" +
                "SHL — лист щита\nSHC — проверить план\nSHP — протокол проверок"));
        PalettePages.AddService(sec + ".mail", sec, "Справка", "Написать на почту",
            "письмо автору из почтовой программы", 31, () => action("mail"));
    }
}
