using System;
using System.Collections.Generic;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;
using Resources;
using Obvovio.Acad.Sheets;

namespace Obvovio.Acad.Drawing;

/// <summary>
/// Единый визуальный стиль чертежа: текстовый стиль, размерный стиль, стиль таблиц.
/// </summary>
public static class DrawingStyle
{
    /// <summary>Имя стиля во всех таблицах — одно на текст, размеры и таблицы.</summary>
    public const string Name = "OBVOVIO";

    /// <summary>Шрифт — ISOCPEUR.</summary>
    public const string Font = "ISOCPEUR";

    private static readonly RowType[] RowTypes = { RowType.DataRow, RowType.HeaderRow, RowType.TitleRow };

    /// <summary>Текстовый стиль: без наклона и растяжки, старый стиль из legacy переименовывается. Возвращает его id.</summary>
    public static ObjectId EnsureTextStyle(Transaction tr, Database db, params string[] legacy)
    {
        TextStyleTable tst = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
        FontDescriptor want = new FontDescriptor(StringTable.CachedString440(), false, false, 0, 34);
        ObjectId id = tst.Has(StringTable.StringAt43()) ? tst[StringTable.StringAt43()] : FirstName(tr, tst, legacy);
        if (!id.IsNull)
        {
            TextStyleTableRecord have = (TextStyleTableRecord)tr.GetObject(id, OpenMode.ForRead);
            if (have.Font.TypeFace != StringTable.CachedString440() || have.Font.Italic || have.Font.Bold
                || have.ObliquingAngle != 0 || have.TextSize != 0 || have.XScale != 1)
            {
                have.UpgradeOpen();
                have.Font = want;
                have.ObliquingAngle = 0;   // без наклона
                have.TextSize = 0;         // высота задаётся в самом тексте
                have.XScale = 1;           // без растяжки
            }
            return have.ObjectId;
        }
        tst.UpgradeOpen();
        TextStyleTableRecord created = new TextStyleTableRecord();
        created.Name = StringTable.StringAt43();
        created.Font = want;
        created.ObliquingAngle = 0;
        created.TextSize = 0;
        created.XScale = 1;
        ObjectId newId = tst.Add(created);
        tr.AddNewlyCreatedDBObject(created, true);
        return newId;
    }

    private static ObjectId FirstName(Transaction tr, SymbolTable table, string[] legacy)
    {
        foreach (string old in legacy ?? new string[0])
        {
            if (string.IsNullOrEmpty(old) || !table.Has(old)) continue;
            SymbolTableRecord rec = (SymbolTableRecord)tr.GetObject(table[old], OpenMode.ForWrite);
            rec.Name = StringTable.StringAt43();
            return rec.ObjectId;
        }
        return ObjectId.Null;
    }

    /// <summary>
    /// Размерный стиль: высота текста и стрелок — из spec, засечка — заданного размера или блоком стрелки,
    /// если он есть. Уже существующий стиль (в том числе переименованный старый) обновляется только
    /// при spec.RefreshHeights; зазоры, выносные линии и формат чисел задаются лишь новому стилю.
    /// </summary>
    public static ObjectId EnsureDimStyle(Transaction tr, Database db, ObjectId textStyle, DimSpec spec,
                                          params string[] legacy)
    {
        DimStyleTable dst = (DimStyleTable)tr.GetObject(db.DimStyleTableId, OpenMode.ForRead);
        ObjectId id = dst.Has(StringTable.StringAt43()) ? dst[StringTable.StringAt43()] : FirstName(tr, dst, legacy);
        bool fresh = id.IsNull;
        DimStyleTableRecord rec;
        if (fresh)
        {
            dst.UpgradeOpen();
            rec = new DimStyleTableRecord();
            rec.Name = StringTable.StringAt43();
            dst.Add(rec);
            tr.AddNewlyCreatedDBObject(rec, true);
        }
        else
        {
            rec = (DimStyleTableRecord)tr.GetObject(id, OpenMode.ForRead);
            if (!spec.RefreshHeights) return rec.ObjectId;
            rec.UpgradeOpen();
        }

        double h = spec.TextHeight;
        rec.Dimtxsty = textStyle;          // весь текст размеров — заданным текстовым стилем
        rec.Dimscale = 1.0;
        rec.Dimtxt = h;
        rec.Dimasz = h;
        if (spec.TickSize > 0)
        {
            // Засечка заданного размера.
            rec.Dimtsz = spec.TickSize;
        }
        else
        {
            ObjectId tick = LookupArrow(db, tr, StringTable.CachedString441());
            if (!tick.IsNull)
            {
                // Стрелки рисуются блоком.
                rec.Dimsah = false;
                rec.Dimblk = tick;
                rec.Dimtsz = 0;
            }
            else
            {
                rec.Dimtsz = h / 2;
            }
        }
        rec.Dimlfac = spec.LinearFactor;   // масштаб измерения

        if (fresh)
        {
            rec.Dimgap = spec.Gap * h;
            rec.Dimexe = spec.ExtensionBeyond * h;
            rec.Dimexo = spec.ExtensionOffset * h;
            rec.Dimdle = spec.DimLineBeyond * h;
            rec.Dimtad = 1;                        // текст над размерной линией
            rec.Dimtih = false;                    // текст по направлению размерной линии
            rec.Dimtoh = false;
            rec.Dimdec = spec.Decimals;
            rec.Dimdsep = ',';                     // десятичный разделитель — запятая
            rec.Dimzin = 8;                        // 3.0 → 3
            rec.Dimadec = 0;                       // углы без десятичных
            rec.Dimtix = false;                    // текст не принуждается внутрь выносных
            rec.Dimtofl = true;                    // размерная линия между выносными всегда
        }

        return rec.ObjectId;
    }

    /// <summary>
    /// Блок стрелки по имени. Если в рабочем чертеже его нет, он подгружается через системную
    /// переменную, после чего её прежнее значение возвращается.
    /// </summary>
    private static ObjectId LookupArrow(Database db, Transaction tr, string name)
    {
        try
        {
            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            if (!bt.Has(name) && Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase == db)
            {
                object prev = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable(StringTable.CachedString442());
                Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable(StringTable.CachedString442(), name);
                string prevName = prev as string;
                Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable(StringTable.CachedString442(),
                    !string.IsNullOrEmpty(prevName) ? prevName : StringTable.StringAt196());
            }
            return bt.Has(name) ? bt[name] : ObjectId.Null;
        }
        catch
        {
            return ObjectId.Null;
        }
    }

    /// <summary>
    /// Стиль таблицы: текстовый стиль во всех строках и заданный отступ в клетках.
    /// При ошибке возвращается текущий стиль таблиц чертежа.
    /// </summary>
    public static ObjectId EnsureTableStyle(Database db, ObjectId textStyle, double cellMargin,
                                            params string[] legacy)
    {
        try
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                DBDictionary dict = (DBDictionary)tr.GetObject(db.TableStyleDictionaryId, OpenMode.ForRead);
                if (!dict.Contains(StringTable.StringAt43()))
                {
                    foreach (string old in legacy ?? new string[0])
                    {
                        if (string.IsNullOrEmpty(old) || !dict.Contains(old)) continue;
                        dict.UpgradeOpen();
                        dict.SetName(old, StringTable.StringAt43());
                        break;
                    }
                }
                if (dict.Contains(StringTable.StringAt43()))
                {
                    ObjectId foundId = dict.GetAt(StringTable.StringAt43());
                    ObjectId result = EnsureCurrentTableStyle(db, tr, dict, foundId, textStyle, cellMargin);
                    tr.Commit();
                    return result;
                }
                TableStyle ts = new TableStyle();
                ObjectId id = ts.PostTableStyleToDatabase(db, StringTable.StringAt43());
                tr.AddNewlyCreatedDBObject(ts, true);
                ApplyTableParameters(ts, tr, dict, textStyle, cellMargin);
                tr.Commit();
                return id;
            }
        }
        catch (Exception ex)
        {
            SheetHost.ReportError(StringTable.CachedString443(), ex);   // таблица построится и со
            return db.Tablestyle;                                      // штатным стилем
        }
    }

    /// <summary>
    /// Стиль уже лежит в чертеже. Если в какой-либо его строке текстовый стиль потерян, создаётся
    /// новый стиль под временным именем, таблицы и текущий стиль чертежа переводятся на него, а старый
    /// удаляется и новый получает его имя — если все таблицы удалось перевести.
    /// </summary>
    private static ObjectId EnsureCurrentTableStyle(Database db, Transaction tr, DBDictionary dict, ObjectId found, ObjectId textStyle, double cellMargin)
    {
        TableStyle ts = (TableStyle)tr.GetObject(found, OpenMode.ForRead);
        bool foreign = false;
        foreach (RowType row in RowTypes)
        {
            ObjectId id;
            try { id = ts.TextStyle(row); } catch { id = ObjectId.Null; }
            if (id.IsNull || !id.IsValid || id.IsErased) foreign = true;
        }
        if (!foreign) return found;

        string clean = StringTable.CachedString446();
        if (dict.Contains(clean)) return found;     // замена уже есть — не множим
        TableStyle fixedTs = new TableStyle();
        ObjectId fixedId = fixedTs.PostTableStyleToDatabase(db, clean);
        tr.AddNewlyCreatedDBObject(fixedTs, true);
        ApplyTableParameters(fixedTs, tr, dict, textStyle, cellMargin);

        int fix = 0;
        foreach (ObjectId spaceId in (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
        {
            BlockTableRecord space = (BlockTableRecord)tr.GetObject(spaceId, OpenMode.ForRead);
            if (space.IsFromExternalReference) continue;
            foreach (ObjectId entId in space)
            {
                if (entId.ObjectClass.DxfName != StringTable.CachedString447()) continue;
                try
                {
                    Table t = tr.GetObject(entId, OpenMode.ForRead) as Table;
                    if (t != null && t.TableStyle == found)
                        ((Table)tr.GetObject(entId, OpenMode.ForWrite)).TableStyle = fixedId;
                }
                catch { fix++; }   // таблицу не удалось перевести на новый стиль
            }
        }
        if (db.Tablestyle == found) db.Tablestyle = fixedId;
        if (fix > 0) return fixedId;     // старый стиль ещё используется — не удаляем
        DBDictionary sdict = (DBDictionary)tr.GetObject(db.TableStyleDictionaryId, OpenMode.ForWrite);
        sdict.Remove(found);
        ((TableStyle)tr.GetObject(found, OpenMode.ForWrite)).Erase();
        sdict.SetName(clean, StringTable.StringAt43());
        return fixedId;
    }

    /// <summary>Заполняет описание, отступы и текстовый стиль строк; высоты текста берутся из образца, если он есть.</summary>
    private static void ApplyTableParameters(TableStyle ts, Transaction tr, DBDictionary dict, ObjectId textStyle, double cellMargin)
    {
        ts.Description = StringTable.CachedString444();
        ts.HorizontalCellMargin = cellMargin;
        ts.VerticalCellMargin = cellMargin;
        TableStyle template = dict.Contains(StringTable.CachedString445())
            ? tr.GetObject(dict.GetAt(StringTable.CachedString445()), OpenMode.ForRead) as TableStyle : null;
        foreach (RowType row in RowTypes)
        {
            try
            {
                ts.SetTextStyle(textStyle, (int)row);
                if (template != null && template.TextHeight(row) > 0)
                    ts.SetTextHeight(template.TextHeight(row), (int)row);
            }
            catch { /* строка недоступна — остаётся как есть */ }
        }
    }

    /// <summary>
    /// Временно делает текущие тип, масштаб типа, вес и цвет линий «по слою». Возвращает объект,
    /// который вернёт прежние настройки, или null, если менять нечего.
    /// </summary>
    public static IDisposable Scope(Database db)
    {
        if (db == null) return null;
        try
        {
            ObjectId linetype = db.Celtype;
            double scale = db.Celtscale;
            LineWeight weight = db.Celweight;
            Autodesk.AutoCAD.Colors.Color color = db.Cecolor;
            if (linetype == db.ByLayerLinetype && Math.Abs(scale - 1) < 1e-9 && weight == LineWeight.ByLayer && color.IsByLayer)
                return null;
            db.Celtype = db.ByLayerLinetype;
            db.Celtscale = 1;
            db.Celweight = LineWeight.ByLayer;
            db.Cecolor = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByLayer, 256);
            return new ScopeRestorer(db, linetype, scale, weight, color);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Возвращает сохранённые текущие настройки линий.</summary>
    private sealed class ScopeRestorer : IDisposable
    {
        private readonly Database _db;
        private readonly ObjectId _linetype;
        private readonly double _scale;
        private readonly LineWeight _weight;
        private readonly Autodesk.AutoCAD.Colors.Color _color;

        /// <summary>Сохранить текущие настройки линий, чтобы потом восстановить их.</summary>
        public ScopeRestorer(Database db, ObjectId linetype, double scale, LineWeight weight, Autodesk.AutoCAD.Colors.Color color)
        {
            _db = db;
            _linetype = linetype;
            _scale = scale;
            _weight = weight;
            _color = color;
        }

        /// <summary>Вернуть старые настройки линий.</summary>
        public void Dispose()
        {
            try
            {
                if (_db.IsDisposed) return;
                if (_linetype.IsValid && !_linetype.IsErased) _db.Celtype = _linetype;
                _db.Celtscale = _scale;
                _db.Celweight = _weight;
                _db.Cecolor = _color;
            }
            catch { }
        }
    }
}
