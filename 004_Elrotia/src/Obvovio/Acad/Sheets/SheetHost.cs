using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Strings = Resources.StringTable;

namespace Obvovio.Acad.Sheets;

/// <summary>
/// Host hooks the host program assigns once before any sheet runs. Functions
/// rather than values where the host may change the answer between runs; a
/// sharable host binary serves many sessions in one process.
/// </summary>
public static class SheetHost
{
	// One static slot per process is wrong here: a sharable host binary serves
	// many sessions in one process, so each hook set lives with the current
	// section. A section with nothing bound falls back to the static fields,
	// so one-DWG hosts work unchanged.
	private const string Slot = "OBVOVIO.Sheets.Hosts.v1";

	private static System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, object>> Hosts {
		get {
			lock (typeof(System.AppDomain))
			{
				var hosts = System.AppDomain.CurrentDomain.GetData(Strings.CachedString679()) as System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, object>>;
				if (hosts != null)
					return hosts;
				hosts = new();
				System.AppDomain.CurrentDomain.SetData(Strings.CachedString679(), hosts);
				return hosts;
			}
		}
	}

	private static System.Collections.Generic.Dictionary<string, object> Active {
		get {
			var s = Strings.StringAt23();
			try { s = Obvovio.Core.Support.Sections.Current; } catch { }
			if (string.IsNullOrEmpty(s))
				return null;
			lock (typeof(System.AppDomain))
			{
				return (Hosts.TryGetValue(s, out var h)) ? h : null;
			}
		}
	}

	private static T P<T>(string key, T own) where T : class
	{
		var hosts = Active;
		return (hosts != null && hosts.TryGetValue(key, out var v)) ? v as T : own;
	}

	/// <summary>
	/// Register the live hook set for a session.
	/// </summary>
	public static void Register(string section)
	{
		var hooks = new System.Collections.Generic.Dictionary<string, object>
		{
			[Strings.CachedString671()] = UnitsPerMm,
			[Strings.CachedString672()] = AttributeStyle,
			[Strings.StringAt35()] = TextStyle,
			[Strings.CachedString673()] = TableStyle,
			[Strings.CachedString451()] = TableLayer,
			[Strings.CachedString674()] = Report,
			[Strings.StringAt227()] = Card,
			[Strings.CachedString675()] = EditCard,
			[Strings.CachedString676()] = SaveCard,
			[Strings.CachedString677()] = References,
			[Strings.CachedString406()] = FindFrameLibraryPath(),
			[Strings.CachedString678()] = MetersPerUnit,
			[Strings.CachedString421()] = GeneralNotes
		};
		lock (typeof(System.AppDomain))
		{
			Hosts[section] = hooks;
		}
	}

	/// <summary>
	/// Denominator 1:100 is this many drawing units per millimetre. The default
	/// reads the drawing's insert units; a host programs its own.
	/// </summary>
	public static Func<Database, double> UnitsPerMm { get; set; } = Default;

	/// <summary>
	/// The style attributes use; resolve an id shipped in a layout. Null
	/// returns a null id.
	/// </summary>
	public static Func<Transaction, Database, ObjectId> AttributeStyle { get; set; }

	/// <summary>
	/// The text style text uses; resolve an id shipped in a layout. Null keeps
	/// the drawing's current style, read at run time.
	/// </summary>
	public static Func<Transaction, Database, ObjectId> TextStyle { get; set; }

	/// <summary>
	/// The table style tables use, given the drawing's current one.
	/// Null keeps the drawing's.
	/// </summary>
	public static Func<Transaction, Database, ObjectId, ObjectId> TableStyle { get; set; }

	/// <summary>Receives the errors hooks raise.</summary>
	public static Action<string, Exception> Report { get; set; }

	internal static double GetUnitsPerMm(Database d)
	{
		try { return (P(Strings.CachedString671(), UnitsPerMm) ?? Default)(d); }
		catch (Exception e) { ReportError(Strings.CachedString680(), e); return Default(d); }
	}

	internal static ObjectId GetAttributeStyle(Transaction tr, Database d)
		=> P(P(Strings.CachedString672(), AttributeStyle), tr, d, ObjectId.Null);
	internal static ObjectId GetTextStyle(Transaction tr, Database d)
		=> P(P(Strings.StringAt35(), TextStyle), tr, d, d.Textstyle);
	internal static ObjectId GetTableStyle(Transaction tr, Database d, ObjectId current)
	{
		var fn = P(Strings.CachedString673(), TableStyle);
		try { return fn != null ? fn(tr, d, current) : d.Tablestyle; }
		catch (Exception e) { ReportError(Strings.CachedString681(), e); return d.Tablestyle; }
	}

	/// <summary>
	/// The host's project card reader.
	/// </summary>
	public static Func<Database, System.Collections.Generic.Dictionary<string, string>> Card { get; set; }

	/// <summary>
	/// The host's modal card editor; returns the card after editing.
	/// </summary>
	public static Func<Database, System.Collections.Generic.Dictionary<string, string>> EditCard { get; set; }

	/// <summary>Persist the edited card.</summary>
	public static Action<Database, System.Collections.Generic.Dictionary<string, string>> SaveCard { get; set; }

	/// <summary>The references a drawing prints.</summary>
	public static Func<Database, System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>> References { get; set; }

	/// <summary>
	/// General notes for a drawing. Returns null when not supplied.
	/// </summary>
	public static Func<Database, System.Collections.Generic.List<string>> GeneralNotes { get; set; }

	/// <summary>The frame library file the host ships.</summary>
	public static string FrameLibrary { get; set; }

	internal static System.Collections.Generic.Dictionary<string, string> GetCard(Database d)
		=> ProjectCard.Get(d);

	/// <summary>Opens the card editor, then reads the saved card.</summary>
	internal static Func<Database, System.Collections.Generic.Dictionary<string, string>> EditCardOf => Edit;

	static System.Collections.Generic.Dictionary<string, string> Edit(Database d)
	{
		ProjectCard.Edit(d);
		return ProjectCard.Get(d);
	}

	/// <summary>
	/// Persist a card, reporting a failure.
	/// </summary>
	internal static void SetCard(Database d, System.Collections.Generic.Dictionary<string, string> card)
	{
		try { ProjectCard.Set(d, card); }
		catch (Exception e) { ReportError(Strings.CachedString682(), e); }
	}

	/// <summary> Every host's projected card for one drawing. </summary>
	internal static System.Collections.Generic.List<(string Title, System.Collections.Generic.Dictionary<string, string> Card)> GetSectionCards(Database d)
	{
		var current = Strings.StringAt23();
		try { current = Obvovio.Core.Support.Sections.Current; } catch { }
		var out_ = new System.Collections.Generic.List<(string Title, System.Collections.Generic.Dictionary<string, string> Card)>();
		// The current section first, then section order. Several sections
		// behind one reader share one block: the reader runs once and their
		// titles are joined.
		List<KeyValuePair<string, Dictionary<string, object>>> sessions;
		lock (typeof(AppDomain)) { sessions = Hosts.ToList(); }
		var seen = new Dictionary<object, int>();
		foreach (var s in sessions.OrderBy(s => s.Key == current ? 0 : 1).ThenBy(s => SectionOrder(s.Key)))
		{
			var card = s.Value.TryGetValue(Strings.StringAt227(), out var c) ? c as Func<Database, Dictionary<string, string>> : null;
			if (card == null) continue;
			if (seen.TryGetValue(card, out var at))
			{
				out_[at] = (out_[at].Title + Strings.StringAt216() + Title(s.Key), out_[at].Card);
				continue;
			}
			var fields = Read(card, d, Strings.CachedString683() + s.Key);
			if (fields != null)
			{
				seen[card] = out_.Count;
				out_.Add((Title(s.Key), fields));
			}
		}
		// With no section registered, the static Card stands in.
		if (sessions.Count == 0)
		{
			var fields = Read(Card, d, Strings.CachedString684());
			if (fields != null)
				out_.Add((Strings.CachedString685(), fields));
		}
		return out_;
	}

	/// <summary>Every registered host's card writer, once per distinct
	/// writer; with none registered, the static SaveCard.</summary>
	internal static void PublishCard(Database d, System.Collections.Generic.Dictionary<string, string> card)
	{
		// Registered hosts only, deduped by writer.
		List<Dictionary<string, object>> snapshot;
		lock (typeof(AppDomain)) { snapshot = Hosts.Values.ToList(); }
		var seen = new HashSet<object>();
		foreach (var hosts in snapshot)
		{
			if (!hosts.TryGetValue(Strings.CachedString676(), out var o) || o is not Action<Database, Dictionary<string, string>> save) continue;
			if (!seen.Add(save)) continue;
			try { save(d, new Dictionary<string, string>(card, System.StringComparer.OrdinalIgnoreCase)); }
			catch (Exception e) { ReportError(Strings.CachedString686(), e); }
		}
		// With no section registered, the static SaveCard covers the one-DWG case.
		if (snapshot.Count == 0)
		{
			try { SaveCard?.Invoke(d, card); }
			catch (Exception e) { ReportError(Strings.CachedString682(), e); }
		}
	}

	static int SectionOrder(string section)
	{
		var index = -1;
		try { index = Obvovio.Core.Support.Sections.Ids.ToList().IndexOf(section); } catch { }
		return index >= 0 ? index : 100;
	}

	static string Title(string section)
	{
		try { return Obvovio.Core.Support.Sections.Title(section); }
		catch { return section; }
	}

	internal static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> GetReferences(Database d)
	{
		try
		{
			var section = Obvovio.Core.Support.Sections.Current;
			if (section.Length > 0 && NotesHost.Has(section))
			{
				var c = Obvovio.Core.Sheets.NoteCatalog.For(Obvovio.Core.Support.Sections.Title(section));
				if (c != null)
					return Obvovio.Core.Sheets.Notes.References(c, NotesStore.Selection(d, section, c, NotesHost.GetNoteFacts(section, d)));
			}
		}
		catch (Exception e) { ReportError(Strings.CachedString687(), e); }
		// An absent reader is nothing to print, and a throw yields an empty list.
		try { return P(Strings.CachedString677(), References)?.Invoke(d) ?? new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>(); }
		catch (Exception e) { ReportError(Strings.CachedString688(), e); return new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>(); }
	}

	internal static System.Collections.Generic.List<string> GetGeneralNotes(Database d)
	{
		try
		{
			// The active section's hook when one is registered; else the static hook.
			var hs = Active;
			var generalNotes = hs != null
				? (hs.TryGetValue(Strings.CachedString421(), out var gn) ? gn as Func<Database, System.Collections.Generic.List<string>> : null)
				: GeneralNotes;
			return generalNotes?.Invoke(d);
		}
		catch (Exception e) { ReportError(Strings.CachedString689(), e); return null; }
	}

	static ObjectId P(Func<Transaction, Database, ObjectId> f, Transaction tr, Database d, ObjectId fallback)
	{
		try { return f != null ? f(tr, d) : fallback; }
		catch (Exception e) { ReportError(Strings.CachedString690(), e); return fallback; }
	}

	static System.Collections.Generic.Dictionary<string, string> Read(Func<Database, System.Collections.Generic.Dictionary<string, string>> f, Database d, string channel)
	{
		try { return f?.Invoke(d); }
		catch (Exception e) { ReportError(channel, e); return null; }
	}

	internal static string FindFrameLibraryPath()
	{
		var dll = Active is { } hs && hs.TryGetValue(Strings.CachedString406(), out var fo) ? fo as string : null;
		if (!string.IsNullOrEmpty(dll) && File.Exists(dll)) return dll;
		if (!string.IsNullOrEmpty(FrameLibrary) && File.Exists(FrameLibrary))
			return FrameLibrary;
		var dir = Path.GetDirectoryName(typeof(SheetHost).Assembly.Location) ?? Strings.StringAt196();
		foreach (var candidate in new[] { dir, Directory.GetParent(dir)?.FullName })
		{
			if (candidate != null && File.Exists(Path.Combine(candidate, Strings.CachedString691())))
				return Path.Combine(candidate, Strings.CachedString691());
		}
		return null;
	}
	/// <summary>
	/// The data folder: the environment's setting when present, else one under
	/// the user's application data.
	/// </summary>
	internal static string DataFolder
	{
		get
		{
			var v = Environment.GetEnvironmentVariable(Strings.CachedString692()) ?? Strings.StringAt23();
			return v.Length > 0 ? v : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Strings.StringAt43());
		}
	}

	/// <summary>
	/// Metres per drawing unit. Null or a non-positive answer falls back to the
	/// drawing's insert units.
	/// </summary>
	public static Func<Database, double> MetersPerUnit { get; set; }

	/// <summary>
	/// The layer tables draw on.
	/// </summary>
	public static string TableLayer { get; set; } = Strings.StringAt23();
	internal static string Layer => P(Strings.CachedString451(), TableLayer) ?? Strings.StringAt23();

	internal static void ReportError(string area, Exception e)
	{
		try { (P(Strings.CachedString674(), Report) ?? Report)?.Invoke(Strings.CachedString693() + area, e); }
		catch { }
	}

	static double Default(Database d) => d.Insunits switch { UnitsValue.Meters => 0.1, UnitsValue.Centimeters => 10, _ => 100 };

	internal static double GetMetersPerUnit(Database d)
	{
		try
		{
			var hook = P(Strings.CachedString678(), MetersPerUnit);
			if (hook != null)
			{
				var meters = hook(d);
				if (meters > 0)
					return meters;
			}
		}
		catch (Exception e) { ReportError(Strings.CachedString694(), e); }

		return d.Insunits switch
		{
			UnitsValue.Meters => 1.0,
			UnitsValue.Centimeters => 0.01,
			_ => 0.001
		};
	}

	/// <summary>
	/// The scale denominator that a number of drawing units per millimetre
	/// stands for.
	/// </summary>
	public static double Denominator(Database db, double unitsPerMm) => unitsPerMm * GetMetersPerUnit(db) * 1000;

	/// <summary>
	/// Drawing units per millimetre for a target denominator.
	/// </summary>
	/// <param name="db">Target drawing database.</param>
	/// <param name="denominator">Target denominator, for example 100 for 1:100.</param>
	/// <returns>Drawing units per millimetre.</returns>
	public static double UnitsFor(Database db, double denominator) => denominator / (GetMetersPerUnit(db) * 1000);
}
