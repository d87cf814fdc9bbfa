/*
 * Keeps a registry of object-menu lines, start lines and object-kind providers in a dictionary
 * stored in AppDomain data, so any code in the domain that reads the same slot shares one set of
 * registrations. Each change to the registry runs the registered rebuild callbacks. Once Start has
 * added Rebuild as one of them, a change schedules a single Build on AutoCAD's next idle. Build
 * turns a snapshot into an entity context menu and an empty-screen menu. At popup time, visibility
 * is filtered by the kind the owners report for the current object, and a double-click near a
 * single selected object runs that owner's main line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using Exception = System.Exception;
using Resources;
using Obvovio.Core.Support;
using acadApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace Obvovio.Acad;

/// <summary>
/// Контекстное меню объекта по его виду: каждый модуль регистрирует свои команды сам,
/// а адаптер определяет текущий вид объекта и выполняет выбранную строку.
/// </summary>
public static class ObjectActions
{
	/// <summary>
	/// Indexed by group number; groups 0 and 1 go straight into the top menu, so they need no
	/// submenu title.
	/// </summary>
	private static readonly string[] GroupTitles =
		{ "", "", "Обозначения", "Счётчики", "Файлы", "Модель", "Проверки" };

	/// <summary>
	/// Every line of the entity menu in build order, top-level and submenu lines alike; OnMenu
	/// walks this list on each popup.
	/// </summary>
	private static readonly List<MenuEntry> Lines = new();
	/// <summary>
	/// One submenu for each non-empty group from Change upward, paired with its lines so the
	/// submenu can be hidden when none of them is visible.
	/// </summary>
	private static readonly List<(MenuItem Item, List<MenuEntry> Lines)> Groups = new();
	/// <summary>
	/// Empty-screen menu lines paired with the section they were registered under.
	/// </summary>
	private static readonly List<(MenuItem Item, string Section)> StartLines = new();

	/// <summary>
	/// Group numbers; Build only places groups 0 through GroupTitles.Length - 1, so an item with
	/// any other group never appears in a menu.
	/// </summary>
	public const int Properties = 0;
	public const int Frequent = 1;
	public const int Change = 2;
	public const int Draw = 3;
	public const int Calc = 4;
	public const int Docs = 5;
	public const int Look = 6;

	/// <summary>The most lines of the Frequent group shown at once.</summary>
	public const int MaxFrequent = 5;

	private const string Slot = "OBVOVIO.ObjectActions.v1";
	/// <summary>
	/// _started makes Start run once; _pending collapses several refreshes before the next idle
	/// into one Build.
	/// </summary>
	private static bool _started, _pending;
	/// <summary>
	/// The extensions currently added to AutoCAD, kept so the next Build can remove them first.
	/// </summary>
	private static ContextMenuExtension? _objects, _empty;

	/// <summary>WM_LBUTTONDBLCLK.</summary>
	private const int WmLButtonDblClk = 515;

	/// <summary>
	/// The hub is created lazily with four entries, and later reads return the same object; callers
	/// lock on the returned dictionary.
	/// </summary>
	private static Dictionary<string, object> Store
	{
		get
		{
			lock (typeof(AppDomain))
			{
				var hub = AppDomain.CurrentDomain.GetData(Slot) as Dictionary<string, object>;

				if (hub != null)
					return hub;

				hub = new Dictionary<string, object>
				{
					["kinds"] = new Dictionary<string, Func<string>>(),
					["items"] = new List<Dictionary<string, object>>(),
					["start"] = new Dictionary<string, List<string[]>>(),
					["rebuilds"] = new List<Action>(),
				};

				AppDomain.CurrentDomain.SetData(Slot, hub);
				return hub;
			}
		}
	}

	/// <summary>An owner registers a way to learn the current object's kind.</summary>
	public static void SetKind(string owner, Func<string> kind)
	{
		// Replaces any earlier provider of the same owner.
		lock (Store)
			((Dictionary<string, Func<string>>)Store["kinds"])[owner] = kind;

		Refresh();
	}

	/// <summary>
	/// A null kinds array is stored as empty, so the item never matches a kind; a null command
	/// becomes an empty string, which RunCommand ignores.
	/// </summary>
	public static void Add(string owner, string[] kinds, int group, string text,
		string command, Func<bool>? show = null, Action? run = null, bool main = false, object? icon = null)
	{
		var f = new Dictionary<string, object>
		{
			["owner"] = owner,
			["kinds"] = kinds ?? Array.Empty<string>(),
			["group"] = group,
			["text"] = text,
			["cmd"] = command ?? "",
			["main"] = main,
		};

		// The optional entries are stored only when given; every reader uses TryGetValue for them.
		if (show != null)
			f["show"] = show;

		if (run != null)
			f["run"] = run;

		if (icon != null)
			f["icon"] = icon;

		lock (Store)
			((List<Dictionary<string, object>>)Store["items"]).Add(f);

		Refresh();
	}

	/// <summary>
	/// Removes the owner's items and kind provider; start sections are keyed by section, not owner,
	/// so they stay.
	/// </summary>
	public static void Clear(string owner)
	{
		lock (Store)
		{
			((List<Dictionary<string, object>>)Store["items"]).RemoveAll(f => (string)f["owner"] == owner);
			((Dictionary<string, Func<string>>)Store["kinds"]).Remove(owner);
		}

		Refresh();
	}

	/// <summary>An owner replaces the start lines of a named section.</summary>
	public static void SetStart(string section, IEnumerable<(string Text, string Command)> items)
	{
		// The whole list for the section is replaced, each line as a two-element array of text and
		// command.
		lock (Store)
			((Dictionary<string, List<string[]>>)Store["start"])[section] =
				items.Select(x => new[] { x.Text, x.Command }).ToList();

		Refresh();
	}

	/// <summary>
	/// Before Start the rebuild list is empty, so registrations are only stored.
	/// </summary>
	private static void Refresh()
	{
		List<Action> rebuilds;

		lock (Store)
		{
			// Callbacks run on a copy outside the lock, and a failing one is reported without
			// stopping the rest.
			rebuilds = new List<Action>((List<Action>)Store["rebuilds"]);
		}

		foreach (Action build in rebuilds)
		{
			try
			{
				build();
			}
			catch (Exception ex)
			{
				Obvovio.Core.Support.ErrorJournal.Report("контекстное меню", ex);
			}
		}
	}

	public static bool Any
	{
		get
		{
			lock (Store)
				return ((List<Dictionary<string, object>>)Store["items"]).Count > 0
					|| ((Dictionary<string, List<string[]>>)Store["start"]).Count > 0;
		}
	}

	/// <summary>
	/// The index is taken after filtering, so lines within a group keep their registration order.
	/// </summary>
	public static List<(int Group, string Text, string Command)> For(string owner, string kind)
	{
		lock (Store)
			return ((List<Dictionary<string, object>>)Store["items"])
				.Where(f => (string)f["owner"] == owner && ((string[])f["kinds"]).Contains(kind))
				.Select((f, i) => (Group: (int)f["group"], Index: i, Item: f))
				.OrderBy(x => x.Group).ThenBy(x => x.Index)
				.Select(x => (Group: (int)x.Item["group"], Text: (string)x.Item["text"], Command: (string)x.Item["cmd"]))
				.ToList();
	}

	/// <summary>Items of every owner for a kind: text, command and icon.</summary>
	public static List<(string Text, string Command, object? Icon)> ForKind(string kind)
	{
		// OrderBy is stable, so items of equal group stay in registration order.
		lock (Store)
			return ((List<Dictionary<string, object>>)Store["items"]).Where(f => ((string[])f["kinds"]).Contains(kind)).OrderBy(f => (int)f["group"])
				.Select(f => ((string)f["text"], (string)f["cmd"], f.TryGetValue("icon", out var i) ? i : null)).ToList();
	}

	/// <summary>Registers the rebuild and builds the menus once AutoCAD is idle.</summary>
	internal static void Start()
	{
		// Nothing is built when FirstRun.IsConsole is true.
		if (_started || FirstRun.IsConsole)
			return;

		_started = true;

		lock (Store)
		{
			((List<Action>)Store["rebuilds"]).Add(Rebuild);
		}

		Rebuild();
	}

	private static void Rebuild()
	{
		// Only subscribes to Idle once until that idle fires.
		if (!_started || _pending)
			return;

		_pending = true;
		Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += Idle;
	}

	private static void Idle(object? sender, EventArgs e)
	{
		// Unsubscribing first makes each scheduling fire once; clearing _pending lets the next
		// change schedule again.
		Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= Idle;
		_pending = false;

		if (!Any)
			return;

		try
		{
			Build();
		}
		catch (Exception ex)
		{
			ErrorJournal.Report("контекстное меню", ex);
		}
	}

	/// <summary>
	/// Old extensions are removed before new ones are added, so repeated builds do not stack menus.
	/// </summary>
	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	private static void Build()
	{
		if (_objects != null)
			try
			{ acadApp.RemoveObjectContextMenuExtension(RXObject.GetClass(typeof(Entity)), _objects); }
			catch { }

		if (_empty != null)
			try
			{ acadApp.RemoveDefaultContextMenuExtension(_empty); }
			catch { }

		Lines.Clear();
		Groups.Clear();
		StartLines.Clear();

		List<Dictionary<string, object>> items;
		Dictionary<string, List<string[]>> start;

		// Snapshots are taken under the lock so menu construction does not hold it.
		lock (Store)
		{
			items = new List<Dictionary<string, object>>((List<Dictionary<string, object>>)Store["items"]);
			start = new Dictionary<string, List<string[]>>((Dictionary<string, List<string[]>>)Store["start"]);
		}

		_objects = new ContextMenuExtension { Title = "Шина" };

		// Properties lines come first, then Frequent, both at top level.
		foreach (int group in new[] { ObjectActions.Properties, ObjectActions.Frequent })
			foreach (Dictionary<string, object> f in items.Where(f => (int)f["group"] == group))
			{
				MenuEntry m = item(f);
				((Menu)_objects).MenuItems.Add(m.Menu);
				Lines.Add(m);
			}

		for (var group = ObjectActions.Change; group < GroupTitles.Length; group++)
		{
			List<MenuEntry> lines = new();
			var sub = new MenuItem(GroupTitles[group]);

			foreach (Dictionary<string, object> f in items.Where(f => (int)f["group"] == group))
			{
				MenuEntry m = item(f);
				((Menu)sub).MenuItems.Add(m.Menu);
				lines.Add(m);
				Lines.Add(m);
			}

			// A group with no items gets no submenu.
			if (lines.Count == 0)
				continue;

			((Menu)_objects).MenuItems.Add(sub);
			Groups.Add((sub, lines));
		}

		// Visibility is decided per popup in OnMenu, not at build time.
		_objects.Popup += OnMenu;
		acadApp.AddObjectContextMenuExtension(RXObject.GetClass(typeof(Entity)), _objects);

		// Empty screen menu: the start lines of every section and the section palette.
		_empty = new ContextMenuExtension { Title = "Шина" };

		// Every section's start lines are added; OnEmptyMenu hides those of other sections.
		foreach (var pair in start)
			foreach (string[] line in pair.Value)
			{
				var cmd = line[1];
				MenuItem m = new(line[0]);
				// Start lines are sent with the prefix, object lines without it.
				m.Click += (_, _) => RunCommand(cmd, true);
				((Menu)_empty).MenuItems.Add(m);
				StartLines.Add((m, pair.Key));
			}

		// The palette line is not in StartLines, so OnEmptyMenu never hides it.
		var trm = new MenuItem("Транспорт на полотне…");
		trm.Click += (_, _) => SectionPalette.Toggle();
		((Menu)_empty).MenuItems.Add(trm);

		_empty.Popup += OnEmptyMenu;
		acadApp.AddDefaultContextMenuExtension(_empty);

		// The double-click of an own object runs its main line.
		if (!_dblHooked)
		{
			// The flag keeps one PreTranslateMessage handler across rebuilds.
			_dblHooked = true;
			Autodesk.AutoCAD.ApplicationServices.Core.Application.PreTranslateMessage += OnDoubleClick;
		}
	}

	private static MenuEntry item(Dictionary<string, object> f)
	{
		string key = (string)f["text"];
		var m = new MenuItem(key);

		// The icon is applied only when it is a System.Drawing.Icon; other objects are ignored
		// here.
		if (f.TryGetValue("icon", out var ico) && ico is System.Drawing.Icon icon)
			m.Icon = icon;

		// A run action takes precedence over the command; errors are reported with the line's text
		// appended.
		var run = f.TryGetValue("run", out var r) ? r as Action : null;
		var cmd = (string)f["cmd"];

		m.Click += (_, _) =>
		{
			try
			{
				if (run != null)
					run();
				else
					RunCommand(cmd, false);
			}
			catch (Exception ex)
			{
				ErrorJournal.Report("контекстное меню" + " · " + key, ex);
			}
		};

		return new ObjectActions.MenuEntry
		{
			Menu = m,
			Owner = (string)f["owner"],
			Kinds = (string[])f["kinds"],
			Group = (int)f["group"],
			Show = f.TryGetValue("show", out var s) ? s as Func<bool> : null,
		};
	}

	/// <summary>Sends the command to the active document's command line.</summary>
	private static void RunCommand(string command, bool prefixed)
	{
		// An empty command sends nothing, and with no active document nothing is sent either.
		if (string.IsNullOrEmpty(command))
			return;

		// Arguments after the string: activate the document, don't wrap up an inactive one, don't
		// echo the command.
		acadApp.DocumentManager.MdiActiveDocument?.SendStringToExecute(
			string.Concat(prefixed ? StringTable.StringAt45() : "", command, StringTable.StringAt46()),
			true, false, false);
	}

	/// <summary>The first owner that reports a non-empty kind of the current object.</summary>
	private static (string Owner, string Kind) CurrentKind()
	{
		Dictionary<string, Func<string>> kinds;

		// Providers run outside the lock on a copy; the first non-empty kind in enumeration order
		// wins.
		lock (Store)
			kinds = new Dictionary<string, Func<string>>((Dictionary<string, Func<string>>)Store["kinds"]);

		foreach (KeyValuePair<string, Func<string>> p in kinds)
		{
			var kind = "";

			try
			{
				// A throwing or null provider counts as an empty kind.
				kind = p.Value() ?? "";
			}
			catch { }

			if (kind.Length > 0)
				return (p.Key, kind);
		}

		return ("", "");
	}

	private static void OnMenu(object? sender, EventArgs e)
	{
		(var owner, var kind) = CurrentKind();
		// Counts Frequent lines that passed the other checks; with seven such lines, the sixth and
		// seventh are hidden.
		var shown = 0;

		foreach (MenuEntry line in Lines)
		{
			// A line shows only for the owner that reported the kind and only if its kinds include
			// that kind; its own Show predicate can then only hide it.
			var show = owner.Length > 0 && line.Owner == owner
				&& line.Kinds.Contains(kind);

			if (show && line.Show != null)
				try
				{
					show = line.Show();
				}
				catch
				{
					show = false;
				}

			// No more than MaxFrequent lines of the Frequent group.
			if (show && line.Group == ObjectActions.Frequent && ++shown > ObjectActions.MaxFrequent)
				show = false;

			line.Menu.Visible = show;
		}

		// A submenu shows only if at least one of its lines is visible.
		foreach ((MenuItem item, List<MenuEntry> lines) in Groups)
			item.Visible = lines.Any(ml => ml.Menu.Visible);
	}

	/// <summary>WM_LBUTTONDBLCLK over an own object runs its main line even if AutoCAD
	/// would switch to navigation; a non-own object switches normally.</summary>
	private static void OnDoubleClick(object? sender, PreTranslateMessageEventArgs e)
	{
		// Any other message passes through untouched.
		if (e.Message.message != WmLButtonDblClk)
			return;

		try
		{
			Document? doc = acadApp.DocumentManager.MdiActiveDocument;

			if (doc == null || !doc.Editor.IsQuiescent)
				return;

			// Acts only when exactly one object is already selected.
			PromptSelectionResult sel = doc.Editor.SelectImplied();

			if (sel.Status != PromptStatus.OK || sel.Value.Count != 1)
				return;

			(var owner, var kind) = CurrentKind();

			if (owner.Length == 0)
				return;

			Dictionary<string, object>? main;

			// A main line whose Show entry is missing or not a Func<bool> counts as shown.
			lock (Store)
				main = ((List<Dictionary<string, object>>)Store["items"]).FirstOrDefault(f =>
					(string)f["owner"] == owner && (bool)f["main"] &&
					((string[])f["kinds"]).Contains(kind) &&
					(!f.TryGetValue("show", out var s) || s is not Func<bool> fn || fn()));

			if (main == null)
				return;

			// The low and high 16 bits are cast to short so negative coordinates keep their sign;
			// lParam 0x00C8012C gives x 300 and y 200.
			long lParam = e.Message.lParam.ToInt64();
			var near = IsNear(doc, sel.Value.GetObjectIds()[0], (short)(lParam & 0xFFFF), (short)((lParam >> 16) & 0xFFFF));

			if (!near)
				return;

			// Marked handled before running, so AutoCAD does not also process the click.
			e.Handled = true;

			if (main.TryGetValue("run", out var r) && r is Action act)
				act();
			else
				RunCommand((string)main["cmd"], false);
		}
		catch (Exception ex)
		{
			// Errors are reported only once the click was taken over; earlier failures leave the
			// click to AutoCAD silently.
			if (e.Handled)
				ErrorJournal.Report("контекстное меню", ex);
		}
	}

	private static bool _dblHooked;

	/// <summary>True when the screen point lies within the pick distance of the object.</summary>
	private static bool IsNear(Document doc, ObjectId id, int screenX, int screenY)
	{
		// The tolerance comes from system variables; the divisor is at least 1, so it can't divide
		// by zero.
		Point3d mouse = doc.Editor.PointToWorld(new System.Windows.Point(screenX, screenY));
		var prepoint = Convert.ToDouble(acadApp.GetSystemVariable("PREPOINT"));
		var scale = (Point2d)acadApp.GetSystemVariable("WMF1600");
		var slop = (Convert.ToInt32(acadApp.GetSystemVariable("SNAPANG")) + 4) * prepoint
			/ System.Math.Max(1d, scale.Y);

		using var tr = doc.Database.TransactionManager.StartOpenCloseTransaction();

		DBObject o = tr.GetObject(id, OpenMode.ForRead);

		var near = false;

		// For curves the distance is measured in XY to the closest point at the curve's start Z;
		// other entities test their extents box grown by slop, and non-entities are never near.
		if (o is Curve c)
		{
			Point3d p = c.GetClosestPointTo(new Point3d(mouse.X, mouse.Y, c.StartPoint.Z), false);
			near = System.Math.Sqrt((p.X - mouse.X) * (p.X - mouse.X) + (p.Y - mouse.Y) * (p.Y - mouse.Y)) <= slop;
		}
		else if (o is Entity ent)
		{
			try
			{
				// Extents that throw count as not near.
				Extents3d eb = ent.GeometricExtents;

				near = mouse.X >= eb.MinPoint.X - slop && mouse.X <= eb.MaxPoint.X + slop &&
					mouse.Y >= eb.MinPoint.Y - slop && mouse.Y <= eb.MaxPoint.Y + slop;
			}
			catch
			{
				near = false;
			}
		}

		tr.Commit();

		return near;
	}

	/// <summary>Empty screen menu: only the start lines of the current section are shown.</summary>
	private static void OnEmptyMenu(object? sender, EventArgs e)
	{
		// If the current section has no start lines, every start line is hidden.
		var cur = Obvovio.Core.Support.Sections.Current;
		var visible = StartLines.Any(s => s.Section == cur);

		foreach ((MenuItem item, var section) in StartLines)
			item.Visible = visible && section == cur;
	}

	/// <summary>
	/// Per-line data OnMenu needs to decide visibility without going back to the store.
	/// </summary>
	private sealed class MenuEntry
	{
		public MenuItem Menu = null!;
		public string Owner = "";
		public string[] Kinds = Array.Empty<string>();
		public int Group;
		public Func<bool>? Show;
	}
}
