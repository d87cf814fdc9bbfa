using Obvovio.Acad;

namespace Elrotia.AcadPlugin;

/// <summary>The plug-in's part in the first start (see <see cref="FirstRun"/>): its ribbon tab, its palette and the licence window.</summary>
internal static class FirstRunSetup
{
    public static void Run() => FirstRun.Start(ObvovioRibbon.ActivatePlan, () => ObvovioPalette.ShowTab(null), LicenseGuard.RequireLicense);
}
