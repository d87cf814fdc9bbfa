/*
 * View model for one library drawing; it wraps a LibraryItem together with the group view model
 * that holds it. The tooltip text comes from the item's name, file name and modification time. The
 * thumbnail is read lazily with DwgThumbnail.Read, decoded once and cached, and a failed read is
 * cached too. LibraryViewModel sets IsSelected to highlight the current drawing.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using Elrotia.Data;

namespace Elrotia.WPF.ViewModels;

/// <summary>Один чертёж библиотеки.</summary>
public partial class LibraryItemVm : ObservableObject
{
    public LibraryItemVm(LibraryItem item, LibraryGroupVm group)
    {
        Item = item;
        Group = group;
    }

    public LibraryItem Item { get; }
    public LibraryGroupVm Group { get; }

    public string Name => Item.Name;
    public string Path => Item.Path;

    public string Tip =>
        $"{Item.Name}\nфайл {System.IO.Path.GetFileName(Item.Path)}, изменён {Item.Modified:dd.MM.yyyy HH:mm}\n"
        + "\nДвойной щелчок — вставить в чертёж; можно перетащить на чертёж."
        + "\nГде лежит файл — правой кнопкой, «Показать файл в проводнике»";

    /// <summary>
    /// Together these make loading a one-time step per instance: success and failure are both
    /// remembered, and the file is never read again.
    /// </summary>
    private bool _thumbTried;
    private ImageSource? _thumb;

    /// <summary>
    /// Превью — растровая копия, встроенная в DWG. Читается один раз;
    /// если её нет или она не читается, превью нет.
    /// </summary>
    public ImageSource? Thumb
    {
        get
        {
            if (_thumbTried) return _thumb;
            _thumbTried = true;
            // Any exception while reading or decoding leaves _thumb null, so there is no preview.
            try
            {
                var bytes = DwgThumbnail.Read(Item.Path);
                // With no embedded preview the flag stays set and null is returned from then on.
                if (bytes is null) return null;

                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad decodes the whole image at EndInit, so the memory stream is not needed
                // afterwards; Freeze makes the image immutable and usable from any thread.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = new MemoryStream(bytes);
                image.EndInit();
                image.Freeze();
                _thumb = image;
            }
            catch { _thumb = null; }
            return _thumb;
        }
    }

    /// <summary>
    /// Reading this also triggers the lazy load.
    /// </summary>
    public bool NoThumb => Thumb is null;

    [ObservableProperty] private bool _isSelected;
}
