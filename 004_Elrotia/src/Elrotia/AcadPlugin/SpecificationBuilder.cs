namespace Elrotia.AcadPlugin;

internal static class SpecificationBuilder { }
