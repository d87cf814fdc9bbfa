using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Obvovio.Core.Sheets;
using Obvovio.Ui;


namespace Obvovio.Acad.Sheets;

/// <summary>Рамка-блок листовки, найденная в конкретном пространстве рисунка.</summary>
public sealed class FoundFrame {
    public SheetFrame Frame { get; set; } = null!;
    public ObjectId Id { get; set; }
    public ObjectId SpaceId { get; set; }

    public string BlockTag(string obvovioTag) => obvovioTag;
    public string Block { get; set; } = "";
}

/// <summary>Габарит, построенный по одной рамке-блоку: пропорции (мм каталога → единицы рисунка), точка
/// вставки, поворот.</summary>
public sealed class FrameBox {
    public Point3d Min { get; set; }
    public double WidthMm { get; set; }
    public double HeightMm { get; set; }
    public double UnitsPerMm { get; set; }
    public double Rotation { get; set; }

    /// <summary>Точка в координатах каталога (слева направо, снизу вверх), повёрнутая вместе с листом.</summary>
    public Point3d At(double xMm, double yMm) =>
        Min + new Vector3d(xMm * UnitsPerMm, yMm * UnitsPerMm, 0).RotateBy(Rotation, Vector3d.ZAxis);
}
