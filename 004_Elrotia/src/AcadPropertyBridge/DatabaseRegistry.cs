/*
 * Tracks AutoCAD drawing databases and gives each one an identity made of its unmanaged pointer
 * plus a generation count. The identity is kept in a static dictionary shared by all methods here.
 * Hook must run first: only then does destroying a document call OnDestroying, which raises the
 * pointer's generation and raises Destroyed. After that, handles taken earlier no longer resolve
 * through FindDocument. LayoutContext separately shows a modeless button bar over a drawing window
 * and sends each pressed key into that document.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Resources;

namespace AcadPropertyBridge;

/// <summary>
/// Отслеживает уничтожение Database (подписка на DocumentToBeDestroyed)
/// и выдаёт идентификацию Database: unmanaged-указатель + счётчик поколений,
/// чтобы переиспользованный указатель не принимался за прежний чертёж.
/// </summary>
internal static class DatabaseRegistry
{
    /// <summary>
    /// Counts how often a database at each pointer has been destroyed; a missing key means
    /// generation 0. Example: pointer P is first handed out as (P,0); after OnDestroying, Gen[P] is
    /// 1, so (P,0) stops matching and a new database reusing P gets (P,1).
    /// </summary>
    readonly static Dictionary<IntPtr, int> Gen = new Dictionary<IntPtr, int>();
    /// <summary>
    /// Set before subscribing, so repeated Hook calls never add a second handler; it stays true
    /// even if subscription throws, so a failure is not retried.
    /// </summary>
    static bool _hooked;
    /// <summary>
    /// Разослано при начале уничтожения документа, пока его Database ещё жива.
    /// </summary>
    public static event Action<Database> Destroyed;
    /// <summary>Подписка на DocumentToBeDestroyed; _hooked предотвращает двойную подписку.</summary>
    public static void Hook()
    {
        if (_hooked) return;
        _hooked = true;
        try
        {
            Application.DocumentManager.DocumentToBeDestroyed += static (_, e) =>
            {
                Database db = null;
                // Reading the Database of a document being torn down may throw; db then stays
                // null, the generation is not advanced and Destroyed is not raised.
                try { db = e.Document?.Database; } catch { }
                if (db != null)
                    OnDestroying(db);
            };
        }
        catch (Exception ex)
        {
            Elrotia.WPF.Dbg.Error(StringTable.HookFailed(), ex);
        }
    }
    // The forms the callers use for Hook, GetHandle, FindDocument and OnDestroying.
    public static DocumentHandle KeyOf(Database db) => GetHandle(db);
    public static DocumentHandle HandleFor(Database db) => GetHandle(db);
    public static DocumentHandle HandleFor(Autodesk.AutoCAD.ApplicationServices.Document doc) => GetHandle(doc);
    public static DocumentHandle HandleOf(Autodesk.AutoCAD.ApplicationServices.Document doc) => GetHandle(doc);
    public static Autodesk.AutoCAD.ApplicationServices.Document DocumentOf(DocumentHandle handle) => FindDocument(handle);
    public static Autodesk.AutoCAD.ApplicationServices.Document Resolve(DocumentHandle handle) => FindDocument(handle);
    public static void Forget(Database db) => OnDestroying(db);
    public static DocumentHandle GetHandle(Autodesk.AutoCAD.ApplicationServices.Document doc)
    {
        try
        {
            // A null or disposed document, or any exception, yields the default handle, whose zero
            // Key FindDocument rejects.
            return doc == null || doc.IsDisposed ? default : GetHandle(doc.Database);
        }
        catch
        {
            return default;
        }
    }
    public static Autodesk.AutoCAD.ApplicationServices.Document FindDocument(DocumentHandle handle)
    {
        if (handle.Key == IntPtr.Zero) return null;
        // A handle taken before OnDestroying ran for this pointer carries a lower Gen than the
        // stored count, so it returns null even if a new database now sits at the same address.
        if ((Gen.TryGetValue(handle.Key, out int g) ? g : 0) != handle.Gen) return null; // reuse указателя
        try
        {
            // Linear scan of open documents; a failure on one document is swallowed so the search
            // continues, and a failing enumeration ends in null.
            foreach (Autodesk.AutoCAD.ApplicationServices.Document d in Application.DocumentManager)
            {
                try
                {
                    if (d.IsDisposed) continue;
                    Database db = d.Database;
                    if (db != null && !db.IsDisposed && db.UnmanagedObject == handle.Key)
                        return d;
                }
                catch { }
            }
        }
        catch { }
        return null;
    }
    /// <summary>
    /// Увеличивает поколение указателя и рассылает <see cref="Destroyed"/>.
    /// </summary>
    internal static void OnDestroying(Database db)
    {
        try
        {
            IntPtr k = db.UnmanagedObject;
            // Bumped before Destroyed is raised, so handlers calling GetHandle on the dying
            // database already get the new generation; if reading the pointer throws, the event
            // still fires without a bump.
            Gen[k] = (Gen.TryGetValue(k, out int g) ? g : 0) + 1;
        }
        catch { }
        // Handler exceptions are logged and not passed back to the DocumentToBeDestroyed caller.
        try { Destroyed?.Invoke(db); }
        catch (Exception ex) { Elrotia.WPF.Dbg.Error(StringTable.DestroyedHandlerFailed(), ex); }
    }

    /// <summary>Снимок Database.</summary>
    public static DocumentHandle GetHandle(Database db)
    {
        try
        {
            if (db == null || db.IsDisposed) return default;
            IntPtr k = db.UnmanagedObject;
            // The snapshot stays valid until OnDestroying next runs for the same pointer.
            return new DocumentHandle(k, Gen.TryGetValue(k, out int g) ? g : 0);
        }
        catch { return default; }
    }
}
/// <summary>
/// Идентификация Database: unmanaged-указатель + счётчик поколений.
/// </summary>
internal readonly struct DocumentHandle
{
    public IntPtr Key { get; }
    /// <summary>Счётчик поколений</summary>
    public int Gen { get; }
    public DocumentHandle(IntPtr key, int gen) { Key = key; Gen = gen; }
}
/// <summary>
/// Немодальная панель кнопок над окном чертежа; нажатие кнопки отправляет ввод в документ.
/// </summary>
internal sealed class LayoutContext : IDisposable
{
    public const string Enter = "";
    public const string Esc = "\x03";
    readonly Elrotia.WPF.Views.CommandBar _bar;
    LayoutContext(Elrotia.WPF.Views.CommandBar bar) { _bar = bar; }
    public static LayoutContext Open(Autodesk.AutoCAD.ApplicationServices.Document doc, string title, params (string, string, string, bool)[] buttons) => Show(doc, title, buttons);
    public static LayoutContext Show(Autodesk.AutoCAD.ApplicationServices.Document doc, string title, params (string, string, string, bool)[] buttons)
    {
        // No panel in core console mode; callers must accept a null result here and on failure.
        if (Elrotia.AcadPlugin.ElrotiaPlugin.CoreConsole) return null;
        try
        {
            Elrotia.WPF.Views.CommandBar panel = new Elrotia.WPF.Views.CommandBar(title);
            panel.SetText(title, StringTable.StringAt23());
            foreach ((string text, string key, string tip, bool primary) in buttons)
                panel.Add(text, key, tip, primary);
            // The handler keeps a reference to doc, so presses always go to the document the bar
            // was opened for.
            panel.Pressed += key => SendKey(doc, key);
            // Positioned before it is shown.
            PlaceBar(doc, panel);
            Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModelessWindow(
                Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle, panel, false);
            // The caller owns the returned context; disposing it closes the panel.
            return new LayoutContext(panel);
        }
        catch (Exception ex)
        {
            Elrotia.WPF.Dbg.Error(StringTable.PanelOpenFailed() + title, ex);
            return null;
        }
    }
    /// <summary>Отправить ввод в документ и вернуть фокус на вид чертежа.</summary>
    public static void SendKey(Autodesk.AutoCAD.ApplicationServices.Document doc, string key)
    {
        try
        {
            // UnterminatedKey is sent unchanged; every other key gets StringAt56 appended.
            string input = key == StringTable.UnterminatedKey()
                ? StringTable.UnterminatedKey()
                : key + StringTable.StringAt56();
            // Queues the input, activates the document, does not wrap up an inactive document and
            // does not echo the command.
            doc.SendStringToExecute(input, true, false, false);
            // Returns keyboard focus to the drawing so typing continues there instead of in the
            // panel.
            Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView();
        }
        catch { }
    }
    /// <summary>
    /// Разместить панель над окном чертежа.
    /// </summary>
    public static void PlaceBar(Autodesk.AutoCAD.ApplicationServices.Document doc, Elrotia.WPF.Views.CommandBar bar)
    {
        var w = doc.Window;
        System.Windows.Point i = w.DeviceIndependentLocation;
        // Example: a window at (100,200) with width 800 puts the bar at (100,206), 800 wide.
        bar.PlaceOver(i.X, i.Y + 6, w.DeviceIndependentSize.Width);
    }
    public void SetStage(string text, string detail = "") => SetText(text, detail);
    public void SetText(string text, string detail = "")
    {
        // Exceptions are swallowed so calls on a closed or broken bar do not throw.
        try { _bar.SetText(text, detail); } catch { }
    }
    /// <summary>Управлять доступностью кнопок панели</summary>
    public void SetEnabled(bool enabled, params string[] keys)
    {
        try { _bar.SetEnabled(enabled, keys); } catch { }
    }
    public void Dispose()
    {
        // Closing twice or after a failed open is harmless because errors are swallowed.
        try { _bar.Close(); } catch { }
    }
}
