/*
 * Groups one route session's group edits on the main view model into a single undo step. The first
 * call to NewGroup, AddUngrouped or BeforeMoves opens the undo batch, and later calls reuse it.
 * NewGroup records each group it creates, and AddUngrouped records each receiver that actually
 * landed in a group. Finish deletes recorded groups that are still empty, closes the batch, can
 * attach a plan change, and returns a summary with one entry per line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elrotia.Domain.Models;
using Elrotia.Domain.Plan;

namespace Elrotia.WPF.ViewModels
{
    public sealed class RouteSessionLedger
    {
        private readonly MainViewModel _vm;
        /// <summary>
        /// Set by the first Begin and cleared by Finish, so Changed only means that an undo batch
        /// is currently open.
        /// </summary>
        private bool _batch;
        private readonly List<(Panel Panel, PanelGroup Group)> _created = new();
        private readonly Dictionary<PanelGroup, List<ElectricalReceiver>> _added = new();

        public RouteSessionLedger(MainViewModel vm) => _vm = vm;

        public bool Changed => _batch;
        public IReadOnlyList<(Panel Panel, PanelGroup Group)> Created => _created;

        private void Begin()
        {
            // Every public entry point calls Begin, and this guard makes sure BeginUndoBatch runs
            // only once per session.
            if (_batch) return;
            _vm.BeginUndoBatch();
            _batch = true;
        }

        /// <summary>Новая линия из ЭП без группы: группа создаётся сразу, к ней допишутся стартовый и ведомые.</summary>
        public PanelGroup NewGroup(Panel panel)
        {
            Begin();
            var g = _vm.CreateGroup(panel);
            // A null result is returned but not recorded, so Finish neither deletes nor reports
            // it.
            if (g != null) _created.Add((panel, g));
            return g;
        }

        /// <summary>ЭП без группы подключается к готовой группе на щите.</summary>
        public bool AddUngrouped(ElectricalReceiver ep, PanelGroup group)
        {
            Begin();
            _vm.ApplyRedistribution(new[] { new EpMove(ep, group, $"подключён линией гр.{group.GroupNumber}") },
                undoBatch: false, recalc: true);
            // The receiver is checked after the move; if it did not end up in the group, it is not
            // counted and the method returns false.
            if (!group.Receivers.Contains(ep)) return false;
            if (!_added.TryGetValue(group, out var l)) _added[group] = l = new List<ElectricalReceiver>();
            l.Add(ep);
            return true;
        }

        /// <summary>Перед переносами и отключениями: открыть скобку, чтобы вся сессия — один шаг отмены.</summary>
        public void BeforeMoves() => Begin();

        /// <summary>
        /// Завершить сессию одним шагом отмены. Маршрут начался с одной точки — значит пустая группа
        /// (куда не шли линии) никогда не нужна: стартовая выбрана случайно — удаляется.
        /// </summary>
        public string Finish(object planChange = null)
        {
            // With no batch open there is nothing to close, so the view model is left untouched.
            if (!_batch) return "";
            var info = new List<string>();
            try
            {
                // Loops over a copy, because matching entries are removed from _created inside the
                // loop.
                foreach (var (panel, g) in _created.ToList())
                    if (g.Receivers.Count == 0 && panel.Groups.Contains(g))
                    {
                        var pvm = _vm.Panels.FirstOrDefault(p => p.Model == panel);
                        var gvm = pvm?.Groups.FirstOrDefault(x => x.Model == g);
                        // The entry is dropped from the ledger even when no matching panel or
                        // group view model exists.
                        if (pvm != null && gvm != null) _vm.DeleteGroup(pvm, gvm);
                        _created.Remove((panel, g));
                        info.Add($"{panel.Name} гр.{g.GroupNumber} — пустая, удалена");
                    }
                // Only groups still present on their panel are counted and listed.
                var created = _created.Where(x => x.Panel.Groups.Contains(x.Group)).ToList();
                if (created.Count > 0)
                {
                    info.Insert(0, $"Создано групп: {created.Count}");
                    foreach (var (panel, g) in created)
                        info.Insert(1 + created.IndexOf((panel, g)), "  " + panel.Name + " " + GroupTally.Text(g) +
                            (g.Receivers.Count > 0 ? ": поз. " + string.Join(", ", g.Receivers.Take(6).Select(r => r.Position ?? r.Name)) + (g.Receivers.Count > 6 ? " …" : "") : ""));
                }
                var nAdded = _added.Values.Sum(l => l.Count);
                if (nAdded > 0) info.Add($"ЭП без группы добавлено в группы: {nAdded}");
            }
            finally
            {
                // Runs even if the summary throws, so the batch is always closed and the next
                // session opens a new one.
                _vm.EndUndoBatch();
                if (planChange != null) _vm.AttachPlanChange(planChange);
                _batch = false;
            }
            return string.Join("\n", info);
        }
    }

    public sealed record PowerLinkView(string Title, string Sub, string Result, bool First);
    public sealed record PowerIntakeView(string Header, IReadOnlyList<PowerLinkView> Links, string Summary);
}
