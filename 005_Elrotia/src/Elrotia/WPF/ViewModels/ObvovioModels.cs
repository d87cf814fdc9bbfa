namespace Elrotia.WPF.ViewModels;

/// <summary>Вид узла дерева плана.</summary>
public enum PlanNodeKind { Panel, Group, Pool, Unassigned, Receiver, Category, Header }

/// <summary>Вкладки окна.</summary>
public enum ObvovioTab { Ep, Panels, Plan, Routes, Rooms, Docs, Checks, Bases, Service, Library, Power, Kit, Light, Devices, Insert, Lines, Mech, Schedule, Schemes, Rating }
