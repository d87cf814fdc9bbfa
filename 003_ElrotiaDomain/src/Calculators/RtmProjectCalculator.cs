/*
 * Builds RTM load forms for a panel, for the whole object and for every panel and group in a
 * project, all through RtmFormBuilder. Recalculate first runs ProjectCalculator under the chosen
 * default method, then makes one HierarchicalLoads for the panel tree. Totals are kept only for
 * nodes whose resolved method is Rtm361832.
 */
using Elrotia.Domain.Models;

namespace Elrotia.Domain.Calculators
{
    public static class RtmProjectCalculator
    {
        public sealed record Result(
            IReadOnlyDictionary<int, RtmFormTotal> Groups,
            IReadOnlyDictionary<int, RtmFormTotal> Panels)
        {
            public IReadOnlyDictionary<int, string> PanelNotes { get; init; } = new Dictionary<int, string>();
            public ProjectCalculator.Result Calc { get; init; }
        }

        /// <summary>
        /// Matches receivers by direct PanelId only, unlike the overload below, which takes them
        /// from the panel tree.
        /// </summary>
        public static List<ElectricalReceiver> NodeReceivers(Panel panel,
            IEnumerable<ElectricalReceiver> receivers)
            => receivers.Where(r => r.PanelId == panel.Id).ToList();

        public static RtmFormResult Form(Panel panel, IEnumerable<ElectricalReceiver> receivers)
            => RtmFormBuilder.Build(panel.Name, NodeReceivers(panel, receivers),
                threePhase: panel.IsThreePhase);

        public static RtmFormResult Form(Panel panel, IReadOnlyList<Panel> panels,
            IEnumerable<ElectricalReceiver> receivers)
        {
            var loads = new HierarchicalLoads(panels, receivers);
            return RtmFormBuilder.Build(panel.Name, loads.NodeReceivers(panel),
                threePhase: panel.IsThreePhase, phaseOf: loads.PhaseOf);
        }

        /// <summary>Форма РТМ по всем потребителям объекта — панели и группы давали бы дубли.</summary>
        public static RtmFormResult ObjectForm(IEnumerable<ElectricalReceiver> receivers,
            string name = "СВОД ПО ОБЪЕКТУ", IReadOnlyList<Panel> panels = null)
            => RtmFormBuilder.Build(name, receivers.ToList(), autoSixPlaces: true, threePhase: true,
                phaseOf: panels == null ? null : new HierarchicalLoads(panels, null).PhaseOf);

        public static Result Recalculate(IReadOnlyList<Panel> panels,
            IReadOnlyList<ElectricalReceiver> receivers,
            bool selectEquipment = true,
            SupplyData supply = null,
            CalculationMethod defaultMethod = CalculationMethod.Rtm361832)
        {
            var groups = new Dictionary<int, RtmFormTotal>();
            var panelTotals = new Dictionary<int, RtmFormTotal>();
            // When the gate is closed, both dictionaries come back empty and Calc is left unset.
            if (!CalcGate.Allowed)
                return new Result(groups, panelTotals);
            // The method scope covers both the project calculation and every form build, and ends
            // on return.
            using (LoadMethod.Use(defaultMethod))
            {
                var calc = ProjectCalculator.Recalculate(panels, selectEquipment, supply, receivers);
                var loads = new HierarchicalLoads(panels, receivers);

                var notes = new Dictionary<int, string>();
                foreach (var panel in panels)
                {
                    // Group totals are keyed by group Id across all panels, so a repeated Id
                    // overwrites the earlier one.
                    foreach (var g in panel.Groups.Where(g => loads.NodeMethod(g) == CalculationMethod.Rtm361832))
                        groups[g.Id] = RtmFormBuilder.Build($"ГРУППА {g.GroupNumber}", loads.NodeReceivers(g),
                            threePhase: loads.IsThreePhase(g), phaseOf: loads.PhaseOf).Total;
                    // Groups are handled before this check, so a group can get a total while its
                    // panel does not.
                    if (loads.NodeMethod(panel) != CalculationMethod.Rtm361832) continue;
                    var rtm = RtmFormBuilder.Build(panel.Name, loads.NodeReceivers(panel),
                        threePhase: panel.IsThreePhase, phaseOf: loads.PhaseOf);
                    panelTotals[panel.Id] = rtm.Total;
                    // Only panels with a non-null note get an entry.
                    if (rtm.Note != null) notes[panel.Id] = rtm.Note;
                }

                return new Result(groups, panelTotals) { Calc = calc, PanelNotes = notes };
            }
        }

        public static Result Recalculate(Project project, bool selectEquipment = true)
        {
            // The project context stays active for the whole inner Recalculate.
            using var _ = CalcContext.Of(project).Use();
            return Recalculate(project.Panels, project.Receivers, selectEquipment, project.Supply,
                project.CalculationMethod);
        }
    }
}
