// Stand-in for AutoCAD's plotting API (Autodesk.AutoCAD.PlottingServices and the DatabaseServices plot settings): a plot writes blank PDF pages of the page's paper size.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum PlotType { Window = 4, Layout = 5 }
    public enum PlotPaperUnit { Millimeters = 1 }
    public enum PlotRotation { Degrees000 = 0, Degrees090 = 1, Degrees270 = 3 }
    public enum StdScaleType { StdScale1To1 = 16 }

    public struct CustomScale
    {
        public CustomScale(double numerator, double denominator) { Numerator = numerator; Denominator = denominator; }
        internal double Numerator { get; }
        internal double Denominator { get; }
    }

    /// Devices offer the ISO A sizes (both orientations) and their common multiples, named "W.00mm x H.00mm" as the PDF driver names them;
    /// the DWF6 ePlot device names them canonically, "ISO_full_bleed_(W.00_x_H.00_MM)".
    public sealed class PlotSettingsValidator
    {
        public static PlotSettingsValidator Current { get; } = new();
        private static readonly (double W, double H)[] Sizes = { (841, 1189), (594, 841), (420, 594), (297, 420), (210, 297), (420, 891), (420, 1189), (297, 630), (297, 841), (297, 1051), (594, 1261), (594, 1682), (841, 1783) };
        internal static Point2d? MediaSize(string media)
        {
            var m = Regex.Match(media ?? "", @"(\d+(?:\.\d+)?)(?:mm\s+x\s+|_x_)(\d+(?:\.\d+)?)");
            return m.Success ? new Point2d(double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture)) : null;
        }
        public void SetPlotConfigurationName(PlotSettings ps, string device, string media) { ps.PlotConfigurationName = device; if (media != null) ps.CanonicalMediaName = media; }
        /// <summary>
        /// Does nothing here, unlike AutoCAD, which reloads the device's media and style sheet
        /// lists.
        /// </summary>
        public void RefreshLists(PlotSettings ps) { }
        public System.Collections.Specialized.StringCollection GetCanonicalMediaNameList(PlotSettings ps)
        {
            var list = new System.Collections.Specialized.StringCollection();
            // Every device gets the same fixed list, in one of two name formats. AutoCAD asks the
            // configured device for the media it supports.
            var format = ps.PlotConfigurationName == "DWF6 ePlot" ? "ISO_full_bleed_({0:0.00}_x_{1:0.00}_MM)" : "{0:0.00}mm x {1:0.00}mm";
            foreach (var (w, h) in Sizes) { list.Add(string.Format(CultureInfo.InvariantCulture, format, w, h)); list.Add(string.Format(CultureInfo.InvariantCulture, format, h, w)); }
            return list;
        }
        public void SetCanonicalMediaName(PlotSettings ps, string media) => ps.CanonicalMediaName = media;
        public void SetPlotWindowArea(PlotSettings ps, Extents2d area) => ps.PlotWindowArea = area;
        public void SetPlotType(PlotSettings ps, PlotType t) => ps.PlotType = t;
        public void SetPlotPaperUnits(PlotSettings ps, PlotPaperUnit u) => ps.PlotPaperUnits = u;
        public void SetUseStandardScale(PlotSettings ps, bool b) => ps.UseStandardScale = b;
        public void SetStdScaleType(PlotSettings ps, StdScaleType t) => ps.StdScaleType = t;
        public void SetCustomPrintScale(PlotSettings ps, CustomScale s) => ps.CustomPrintScale = s;
        public void SetPlotRotation(PlotSettings ps, PlotRotation r) => ps.PlotRotation = r;
        public void SetPlotCentered(PlotSettings ps, bool b) => ps.PlotCentered = b;
        public void SetPlotOrigin(PlotSettings ps, Point2d p) => ps.PlotOrigin = p;
        public void SetCurrentStyleSheet(PlotSettings ps, string name) => ps.CurrentStyleSheet = name;
    }
}

namespace Autodesk.AutoCAD.PlottingServices
{
    public enum ProcessPlotState { NotPlotting = 0, ForegroundPlotting = 1 }
    public enum MatchingPolicy { MatchEnabled = 2 }
    public enum PlotMessageIndex { DialogTitle = 0, CancelJobButtonMessage = 1, CancelSheetButtonMessage = 2, SheetSetProgressCaption = 3, SheetProgressCaption = 4 }

    public sealed class PlotInfo : IDisposable
    {
        public ObjectId Layout { get; set; }
        public PlotSettings OverrideSettings { get; set; }
        internal bool Validated;
        public void Dispose() { }
    }
    public sealed class PlotInfoValidator
    {
        public MatchingPolicy MediaMatchingPolicy { get; set; }
        /// <summary>
        /// Only checks that the layout id opens a Layout and marks the info as validated. AutoCAD
        /// also checks the plot settings against the device. MediaMatchingPolicy has no effect in
        /// this stub.
        /// </summary>
        public void Validate(PlotInfo info)
        {
            if (info.Layout.Obj is not Layout) throw new Runtime.Exception(ErrorStatus.InvalidInput, "plot layout");
            info.Validated = true;
        }
    }
    public sealed class PlotPageInfo : IDisposable { public void Dispose() { } }

    public sealed class PlotProgressDialog : IDisposable
    {
        private readonly Dictionary<PlotMessageIndex, string> _msg = new();
        public PlotProgressDialog(bool isPreview, int sheets, bool showCancelSheetButton) { }
        public PlotMsgStrings PlotMsgString => new(_msg);
        public int LowerPlotProgressRange { get; set; }
        public int UpperPlotProgressRange { get; set; }
        public int PlotProgressPos { get; set; }
        public int LowerSheetProgressRange { get; set; }
        public int UpperSheetProgressRange { get; set; }
        public int SheetProgressPos { get; set; }
        public bool IsVisible { get; set; }
        /// <summary>
        /// Always false here, so a plot can never be cancelled, unlike in AutoCAD.
        /// </summary>
        public bool IsPlotCancelled => false;
        public void OnBeginPlot() { }
        public void OnEndPlot() { }
        public void OnBeginSheet() { }
        public void OnEndSheet() { }
        public void Dispose() { }
    }
    public sealed class PlotMsgStrings
    {
        private readonly Dictionary<PlotMessageIndex, string> _m;
        internal PlotMsgStrings(Dictionary<PlotMessageIndex, string> m) { _m = m; }
        public string this[PlotMessageIndex i] { get => _m.TryGetValue(i, out var s) ? s : ""; set => _m[i] = value; }
    }

    public static class PlotFactory
    {
        internal static ProcessPlotState State = ProcessPlotState.NotPlotting;
        public static ProcessPlotState ProcessPlotState => State;
        public static PlotEngine CreatePublishEngine() => new();
    }

    /// Collects the pages of each document and writes them as a PDF of blank pages, each of its paper size.
    public sealed class PlotEngine : IDisposable
    {
        private string _file; private readonly List<(double W, double H)> _pages = new();
        internal PlotEngine() { PlotFactory.State = ProcessPlotState.ForegroundPlotting; }
        public void BeginPlot(PlotProgressDialog dlg, object parameters) { }
        public void BeginDocument(PlotInfo info, string documentName, object parameters, int copies, bool plotToFile, string fileName)
        {
            if (!info.Validated) throw new Runtime.Exception(ErrorStatus.InvalidInput, "plot info not validated");
            _file = plotToFile ? fileName : null; _pages.Clear();
        }
        public void BeginPage(PlotPageInfo pageInfo, PlotInfo info, bool lastPage, object parameters)
        {
            var ps = info.OverrideSettings ?? (PlotSettings)info.Layout.Obj;
            var s = ps.PlotPaperSize;
            bool turn = ps.PlotRotation is PlotRotation.Degrees090 or PlotRotation.Degrees270;
            _pages.Add(turn ? (s.Y, s.X) : (s.X, s.Y));
        }
        /// <summary>
        /// Empty here, as is EndGenerateGraphics. Nothing of the layout is drawn, whereas AutoCAD
        /// renders the layout into the output.
        /// </summary>
        public void BeginGenerateGraphics(object parameters) { }
        public void EndGenerateGraphics(object parameters) { }
        public void EndPage(object parameters) { }
        public void EndDocument(object parameters) { if (_file != null) WritePdf(_file, _pages); }
        public void EndPlot(object parameters) { }
        public void Dispose() => PlotFactory.State = ProcessPlotState.NotPlotting;

        internal static void WritePdf(string file, IReadOnlyList<(double W, double H)> pagesMm)
        {
            var objs = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", null };
            var kids = new List<string>();
            foreach (var (w, h) in pagesMm)
            {
                objs.Add(string.Format(CultureInfo.InvariantCulture, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {0:0.##} {1:0.##}] /Resources << >> >>", w / 25.4 * 72, h / 25.4 * 72));
                kids.Add(objs.Count + " 0 R");
            }
            objs[1] = "<< /Type /Pages /Kids [" + string.Join(" ", kids) + "] /Count " + kids.Count + " >>";
            var sb = new StringBuilder("%PDF-1.4\n"); var offs = new List<int>();
            for (int i = 0; i < objs.Count; i++) { offs.Add(sb.Length); sb.Append(i + 1).Append(" 0 obj\n").Append(objs[i]).Append("\nendobj\n"); }
            int xref = sb.Length;
            sb.Append("xref\n0 ").Append(objs.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (var o in offs) sb.Append(o.ToString("D10")).Append(" 00000 n \n");
            sb.Append("trailer\n<< /Size ").Append(objs.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            File.WriteAllText(file, sb.ToString(), Encoding.ASCII);
        }
    }
}
