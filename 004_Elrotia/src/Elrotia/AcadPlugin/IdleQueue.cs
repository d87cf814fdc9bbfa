using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Elrotia.WPF;
using Resources;

namespace Elrotia.AcadPlugin
{
	public class AfterCommands
	{
		[CommandMethod("EL_OBVOVIO_AFTER", CommandFlags.NoHistory | CommandFlags.NoUndoMarker)]
		public void Run() => global::AcadPropertyBridge.IdleQueue.RunPending(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument);
	}
}

namespace AcadPropertyBridge
{
	/// <summary>
	/// Follow-up processing of a drawing: queued through the command line and
	/// run once the command has had time to start; stale entries are run directly.
	/// </summary>
	internal static class IdleQueue
	{
		public const string Name = "EL_OBVOVIO_AFTER";

		private static readonly Dictionary<nint, DateTime> Queued = new();

		private const double LostAfterSeconds = 1.5;

		/// <summary>A destroyed database withdraws what is still queued for it.</summary>
		static IdleQueue() =>
			DatabaseRegistry.Destroyed += db =>
			{
				try { Queued.Remove(db.UnmanagedObject); } catch { }
			};

		private static nint KeyOf(Document doc) {
			try { return doc.Database.UnmanagedObject; } catch { return nint.Zero; }
		}

		public static void TryQueue(Document? doc)
		{
			if (doc is null || doc.IsDisposed || doc.Database is null) return;
			if (Elrotia.AcadPlugin.ElrotiaPlugin.CoreConsole) { RunPending(doc); return; }
			if (InputCapture.DeferUntilIdle(doc, TryQueue)) return;
			var key = KeyOf(doc);
			if (Queued.TryGetValue(key, out var waiting))
			{
				// a command is still in progress or the entry is fresh: leave it
				if ((DateTime.UtcNow - waiting).TotalSeconds < LostAfterSeconds
					|| !string.IsNullOrEmpty(doc.CommandInProgress))
					return;
				Dbg.Log(StringTable.GetString758());
				RunPending(doc);
				return;
			}
			Queued[key] = DateTime.UtcNow;
			try { doc.SendStringToExecute(StringTable.GetString759(), false, false, false); }
			catch (System.Exception ex) { Queued.Remove(key); Dbg.Error(StringTable.GetString760(), ex); RunPending(doc); return; }
			var handle = DatabaseRegistry.HandleOf(doc);
			void OnIdle(object? _, EventArgs __)
			{
				try
				{
					// already run elsewhere — the queue entry is gone
					if (!Queued.TryGetValue(key, out var since)) { Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdle; return; }
					var live = DatabaseRegistry.DocumentOf(handle);
					if (live is null) { Queued.Remove(key); Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdle; return; }
					if ((DateTime.UtcNow - since).TotalSeconds < LostAfterSeconds) return;
					if (!live.IsActive || !string.IsNullOrEmpty(live.CommandInProgress) || InputCapture.IsInputCaptured())
						return; // the user switched drawings, or a command/input is in progress
					Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdle; Dbg.Log(StringTable.IdleFollowUpLog()); RunPending(live);
				}
				catch (System.Exception ex)
				{
					Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdle; Queued.Remove(key);
					Dbg.Error(StringTable.IdleFollowUpError(), ex);
				}
			}
			Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnIdle;
		}

		public static void RunPending(Document? doc)
		{
			if (doc is not null && !Elrotia.AcadPlugin.ElrotiaPlugin.CoreConsole && string.IsNullOrEmpty(doc.CommandInProgress) && InputCapture.DeferUntilIdle(doc, RunPending))
				return;
			if (doc is null || doc.IsDisposed || doc.Database is null) return;
			Queued.Remove(KeyOf(doc));
			// repeat while any step still contributes changes
			for (int cycle = 0; cycle < 3; cycle++)
			{
				bool synced = false, flushed = false;
				try { synced = LeaderLabelSync.TryProcess(doc); } catch (System.Exception ex) { Dbg.Error(StringTable.GetString761(), ex); }
				try { flushed = LeaderLayout.TryFlushChanges(doc); } catch (System.Exception ex) { Dbg.Error(StringTable.GetString762(), ex); }
				if (!synced && !flushed) break;
			}
		}
	}

	/// <summary>
	/// While the mouse or a window holds input capture, work is deferred to Idle.
	/// </summary>
	internal static class InputCapture
	{
		public static bool IsInputCaptured()
		{
			if (Elrotia.AcadPlugin.ElrotiaPlugin.CoreConsole) return false; // headless host
			try { if (GetCapture() != nint.Zero) return true; } catch { }
			try { if (System.Windows.Input.Mouse.Captured is not null) return true; } catch { }
			return false;
		}

		[DllImport("user32.dll")] private static extern nint GetCapture();

		/// <summary>
		/// Actions already waiting at Idle — the same request may arrive twice.
		/// </summary>
		private static readonly HashSet<(nint Doc, string What)> Waiting = new();

		public static bool DeferUntilIdle(Document doc, Action<Document> action)
		{
			if (!IsInputCaptured()) return false;
			var handle = DatabaseRegistry.HandleOf(doc);
			if (handle.Key == nint.Zero) return false;
			var key = handle.Key;
			var id = (key, action.Method.Name);
			if (!Waiting.Add(id)) return true; // already waiting
			void OnIdle(object? s, EventArgs e)
			{
				var live = DatabaseRegistry.DocumentOf(handle);
				if (live is null) { Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdle; Waiting.Remove(id); return; }
				if (IsInputCaptured()) return; // input is still captured
				Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdle;
				Waiting.Remove(id);
				try { action(live); }
				catch (System.Exception ex) { Dbg.Error(StringTable.DeferredActionError(), ex); }
			}
			Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnIdle;
			return true;
		}
	}
}
