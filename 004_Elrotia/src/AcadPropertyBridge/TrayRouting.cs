/*
 * Reads and writes one application's xdata record on drawing objects, and keeps box-carrying
 * curves aligned with tray curves in model space. The record holds either a laying key or a link
 * marker followed by a tray handle. ProcessTrayLayout runs in its own transaction, which it
 * commits. It sorts model space into trays, layings and route blocks, then works through four
 * stages in order: split, snap, re-snap ends, and link or reset plus labels. JoinTraySegments
 * instead works inside the caller's transaction and merges touching straight polylines that share
 * a key. Both rely on the shared split helpers and the point and curve tests below.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App.Transactions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Elrotia.AcadPlugin;
using Elrotia.Domain.Plan;
using Elrotia.WPF;
using Resources;

namespace AcadPropertyBridge;

internal static class TrayRouting
{
	public const string RegApp = "OBVOVIO_RLAY";

	public const string PipeLinetype = "OBVOVIO_ТРУБА";

	public const string DuctLinetype = "OBVOVIO_КОРОБ";

	public const string WireLinetype = "OBVOVIO_ТРОС";

	/// <summary>
	/// Returns the first 1000 string in this application's xdata, passed through
	/// LayingMethods.Normalize, or null when there is no record or no string. In a linked record
	/// the first string is the marker, so the marker itself is what gets normalized.
	/// </summary>
	public static string? ReadNormalizedLayingKey(DBObject obj)
	{
		using ResultBuffer resultBuffer = obj.GetXDataForApplication(StringTable.aIX());
		if (resultBuffer == null)
		{
			return null;
		}
		TypedValue[] array = resultBuffer.AsArray();
		foreach (TypedValue val in array)
		{
			if (val.TypeCode == 1000)
			{
				return LayingMethods.Normalize(val.Value as string);
			}
		}
		return null;
	}

	/// <summary>
	/// Same scan as ReadNormalizedLayingKey but returns the raw string. ProcessTrayLayout treats
	/// null as a laying that has never been classified.
	/// </summary>
	public static string? ReadLayingKey(DBObject obj)
	{
		using ResultBuffer resultBuffer = obj.GetXDataForApplication(StringTable.aIX());
		if (resultBuffer == null)
		{
			return null;
		}
		TypedValue[] array = resultBuffer.AsArray();
		foreach (TypedValue val in array)
		{
			if (val.TypeCode == 1000)
			{
				return val.Value as string;
			}
		}
		return null;
	}

	/// <summary>
	/// A 1000 string sets whether later 1005 entries belong to a link, by comparing it with
	/// StringTable.qN(). The 1005 text is parsed as hexadecimal, so "1A3" gives 419. A handle
	/// before any marker, or one that fails to parse, is skipped.
	/// </summary>
	public static long? ReadLinkedHandle(DBObject obj)
	{
		using ResultBuffer resultBuffer = obj.GetXDataForApplication(StringTable.aIX());
		if (resultBuffer == null)
		{
			return null;
		}
		bool linked = false;
		TypedValue[] array = resultBuffer.AsArray();
		foreach (TypedValue val in array)
		{
			switch (val.TypeCode)
			{
			case 1000:
				linked = val.Value as string == StringTable.qN();
				break;
			case 1005:
				if (linked && val.Value is string s && long.TryParse(s, NumberStyles.HexNumber, null, out var result))
				{
					return result;
				}
				break;
			}
		}
		return null;
	}

	/// <summary>
	/// WriteLayingKey uses this to keep the StringTable.aIx() marker on an object when its key is
	/// cleared.
	/// </summary>
	public static bool HasNoLayingKey(DBObject obj)
	{
		return ReadLayingKey(obj) == StringTable.aIx();
	}

	public static void WriteLinkedHandle(Transaction transaction, Database database, DBObject obj, long handle)
	{
		DrawingScale.RegisterApp(transaction, database, StringTable.aIX());
		// The marker comes before the handle because ReadLinkedHandle only accepts a 1005 entry
		// after a matching marker. That reader parses hexadecimal, so the two stay in step only
		// while CachedString523 yields hex text.
		obj.XData = new ResultBuffer(new TypedValue(1001, StringTable.aIX()), new TypedValue(1000, StringTable.qN()), new TypedValue(1005, handle.ToString(StringTable.CachedString523())));
		if (obj is Entity entity)
		{
			ApplyTrayLinetype(transaction, database, entity, null);
		}
	}

	/// <summary>
	/// Leaves only the application name, so ReadLayingKey and ReadLinkedHandle both return null
	/// afterwards.
	/// </summary>
	public static void ResetXData(Transaction transaction, Database database, DBObject obj)
	{
		DrawingScale.RegisterApp(transaction, database, StringTable.aIX());
		obj.XData = new ResultBuffer(new TypedValue(1001, StringTable.aIX()));
	}

	/// <summary>
	/// The target is changed only when the source has a record for this application.
	/// </summary>
	public static void CopyXData(Transaction transaction, Database database, DBObject source, DBObject target)
	{
		using ResultBuffer resultBuffer = source.GetXDataForApplication(StringTable.aIX());
		if (resultBuffer != null)
		{
			DrawingScale.RegisterApp(transaction, database, StringTable.aIX());
			target.XData = resultBuffer;
		}
	}

	/// <summary>
	/// A null key on an object that was linked, or already carried the aIx marker, becomes that
	/// marker rather than an empty record. Stored elevation follows the method as traced: it is
	/// filled from the new method only when none is stored. It is cleared only when the new method
	/// has no elevation and the stored value still equals the old method's value within 1e-6. For
	/// example, old 2.5 and stored 2.5 is cleared, while stored 3.0 is kept.
	/// </summary>
	public static void WriteLayingKey(Transaction transaction, Database database, DBObject obj, string? key)
	{
		string? normalized = LayingMethods.Normalize(key);
		string? previous = ReadNormalizedLayingKey(obj);
		if (normalized == null && (ReadLinkedHandle(obj).HasValue || HasNoLayingKey(obj)))
		{
			normalized = StringTable.aIx();
		}
		DrawingScale.RegisterApp(transaction, database, StringTable.aIX());
		obj.XData = ((normalized != null) ? new ResultBuffer(new TypedValue(1001, StringTable.aIX()), new TypedValue(1000, normalized)) : new ResultBuffer(new TypedValue(1001, StringTable.aIX())));
		double? storedElevation = CadEntityHelpers.ReadDoubleXData(obj);
		double? previousElevation = LayingMethods.Get(previous).ElevationM;
		double? newElevation = LayingMethods.Get(normalized).ElevationM;
		if (newElevation.HasValue)
		{
			if (!storedElevation.HasValue)
			{
				CadEntityHelpers.WriteDoubleXData(transaction, database, obj, newElevation.GetValueOrDefault());
			}
		}
		else if (!newElevation.HasValue && previousElevation.HasValue && storedElevation.HasValue && Math.Abs(storedElevation.GetValueOrDefault() - previousElevation.GetValueOrDefault()) < 1E-06)
		{
			CadEntityHelpers.WriteDoubleXData(transaction, database, obj, null);
		}
		if (obj is Entity entity)
		{
			ApplyTrayLinetype(transaction, database, entity, normalized);
		}
	}

	/// <summary>
	/// Scans every string, not just the first. It skips the link marker and returns the first
	/// string that exactly equals a LayingWay.Key, with no normalization.
	/// </summary>
	public static string? ReadValidLayingKey(DBObject obj)
	{
		using ResultBuffer resultBuffer = obj.GetXDataForApplication(StringTable.aIX());
		if (resultBuffer == null)
		{
			return null;
		}
		TypedValue[] array = resultBuffer.AsArray();
		foreach (TypedValue typedValue in array)
		{
			if (typedValue.TypeCode == 1000 && typedValue.Value is string s && s != StringTable.qN() && LayingMethods.All.Any((LayingWay way) => way.Key == s))
			{
				return s;
			}
		}
		return null;
	}

	public static void WriteKeyIfValid(Transaction transaction, Database database, DBObject obj, string? key)
	{
		DrawingScale.RegisterApp(transaction, database, StringTable.aIX());
		// An unknown key, a null key or the link marker leaves a bare record, which also drops any
		// existing link.
		obj.XData = ((key != null && key != StringTable.qN() && LayingMethods.All.Any((LayingWay way) => way.Key == key)) ? new ResultBuffer(new TypedValue(1001, StringTable.aIX()), new TypedValue(1000, key)) : new ResultBuffer(new TypedValue(1001, StringTable.aIX())));
	}

	private static bool HasLayingLinetype(Entity entity)
	{
		string linetype = entity.Linetype;
		return linetype == StringTable.aIY() || linetype == StringTable.aIy() || linetype == StringTable.aIZ();
	}

	/// <summary>
	/// Candidates are gathered once: non-erased curves with box ids that are not trays. Each queued
	/// straight open polyline tries its end point first (i = 0), then its start. It joins a
	/// neighbour only if exactly one candidate has a vertex within tol of that point. That
	/// candidate must also be a straight open polyline with the same BuildTrayKey. The guard caps
	/// the loop at 1000 dequeues.
	/// </summary>
	public static int JoinTraySegments(Transaction transaction, Database database, IEnumerable<ObjectId> ids)
	{
		double scale = PlanRouteBuilder.GetDrawingUnitScale(database);
		// For example, scale 1 gives tol 0.002 and scale 0.001 gives tol 2 drawing units.
		double tol = 0.002 / scale;
		BlockTableRecord modelSpace = (BlockTableRecord)transaction.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForRead);
		List<Curve> candidates = new List<Curve>();
		foreach (ObjectId objectId in modelSpace)
		{
			if (!objectId.IsErased && transaction.GetObject(objectId, OpenMode.ForRead) is Curve curve && !TrayData.IsTrayCurve(curve) && RouteCommands.ReadBoxIds(curve).Any())
			{
				candidates.Add(curve);
			}
		}
		int joined = 0;
		Queue<ObjectId> queue = new Queue<ObjectId>(ids);
		int guard = 0;
		while (queue.Count > 0 && guard++ < 1000)
		{
			ObjectId currentId = queue.Dequeue();
			if (currentId.IsErased)
			{
				continue;
			}
			DBObject dBObject = transaction.GetObject(currentId, OpenMode.ForRead);
			if (!(dBObject is Polyline polyline) || !IsStraightOpenPolyline(polyline))
			{
				continue;
			}
			for (int i = 0; i < 2; i++)
			{
				bool start = i == 1;
				Point3d joint = (start ? polyline.StartPoint : polyline.EndPoint);
				List<Curve> touching = candidates.Where(delegate(Curve other)
				{
					if (!other.IsErased && other.ObjectId != polyline.ObjectId)
					{
						return PlanRouteBuilder.EnumerateCurvePoints(other).Any((Point3d p) => IsNearPoint(p, joint, tol));
					}
					return false;
				}).ToList();
				if (touching.Count == 1 && touching[0] is Polyline neighbour && IsStraightOpenPolyline(neighbour) && BuildTrayKey(polyline) == BuildTrayKey(neighbour))
				{
					bool neighbourStartsAtJoint = IsNearPoint(neighbour.StartPoint, joint, tol);
					bool neighbourEndsAtJoint = IsNearPoint(neighbour.EndPoint, joint, tol);
					// A joint touching both ends of the neighbour, or neither end (a touch at a
					// middle vertex), gives no clear direction, so that end is skipped.
					if (neighbourStartsAtJoint == neighbourEndsAtJoint)
					{
						continue;
					}
					List<Point2d> ownPoints = Enumerable.Range(0, polyline.NumberOfVertices).Select(polyline.GetPoint2dAt).ToList();
					List<Point2d> neighbourPoints = Enumerable.Range(0, neighbour.NumberOfVertices).Select(neighbour.GetPoint2dAt).ToList();
					// Orients the own path so it ends at the joint and the neighbour path so it
					// starts there. Skip(1) then drops the duplicated joint. For example,
					// (0,0)-(5,0) followed by (5,0)-(9,0) gives (0,0),(5,0),(9,0).
					if (start)
					{
						ownPoints.Reverse();
					}
					if (!neighbourStartsAtJoint)
					{
						neighbourPoints.Reverse();
					}
					List<Point2d> merged = ownPoints.Concat(neighbourPoints.Skip(1)).ToList();
					int jointIndex = ownPoints.Count - 1;
					// The joint vertex is dropped when the two segments are parallel (cross
					// product within 1e-6 relative) and point the same way (positive dot product).
					// In the example, before (5,0) and after (4,0) give cross 0 and dot 20,
					// leaving (0,0),(9,0).
					if (jointIndex > 0 && jointIndex < merged.Count - 1)
					{
						Vector2d before = merged[jointIndex] - merged[jointIndex - 1];
						Vector2d after = merged[jointIndex + 1] - merged[jointIndex];
						if (before.Length > tol && after.Length > tol && Math.Abs(before.X * after.Y - before.Y * after.X) <= 1E-06 * before.Length * after.Length && before.DotProduct(after) > 0.0)
						{
							merged.RemoveAt(jointIndex);
						}
					}
					// The lower handle survives whichever side was dequeued. The merged list is
					// reversed if needed so the survivor keeps its own first vertex.
					bool keepOwn = polyline.Handle.Value < neighbour.Handle.Value;
					Polyline kept = (keepOwn ? polyline : neighbour);
					Polyline removed = (keepOwn ? neighbour : polyline);
					Point2d keptStart = kept.GetPoint2dAt(0);
					if (!(Math.Abs(merged[0].X - keptStart.X) <= tol) || !(Math.Abs(merged[0].Y - keptStart.Y) <= tol))
					{
						merged.Reverse();
					}
					// Existing vertices are trimmed or overwritten in place, and extra ones are
					// added with the first vertex's width and zero bulge.
					double width = kept.GetStartWidthAt(0);
					if (!kept.IsWriteEnabled)
					{
						kept.UpgradeOpen();
					}
					while (kept.NumberOfVertices > merged.Count)
					{
						kept.RemoveVertexAt(kept.NumberOfVertices - 1);
					}
					for (int j = 0; j < merged.Count; j++)
					{
						if (j < kept.NumberOfVertices)
						{
							kept.SetPointAt(j, merged[j]);
						}
						else
						{
							kept.AddVertexAt(j, merged[j], 0.0, width, width);
						}
					}
					if (!removed.IsWriteEnabled)
					{
						removed.UpgradeOpen();
					}
					removed.Erase();
					// Dropping the erased polyline from candidates keeps later touch counts
					// correct. Re-queuing the survivor lets chains of three or more merge, and the
					// break is needed because the geometry just changed.
					candidates.Remove(removed);
					joined++;
					queue.Enqueue(kept.ObjectId);
					break;
				}
			}
		}
		return joined;
	}

	/// <summary>
	/// touched and traysWas are optional, and the two stages that use them run only when they are
	/// supplied. tolerance (0.2 / scale) is the distance used by the local IsNearCurve.
	/// </summary>
	public static int ProcessTrayLayout(Database database, ISet<ObjectId>? touched = null, IReadOnlyDictionary<ObjectId, List<Point3d>>? traysWas = null)
	{
		int changed = 0;
		double scale = PlanRouteBuilder.GetDrawingUnitScale(database);
		double tolerance = 0.2 / scale;
		Transaction transaction = database.TransactionManager.StartTransaction();
		try
		{
			BlockTableRecord modelSpace = (BlockTableRecord)transaction.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForRead);
			List<Curve> trays = new List<Curve>();
			List<Curve> layings = new List<Curve>();
			List<BlockReference> routeBlocks = new List<BlockReference>();
			RXClass curveClass = RXObject.GetClass(typeof(Curve));
			foreach (ObjectId objectId in modelSpace)
			{
				// Route blocks are recognised by DXF name plus route xdata. Every other entity is
				// kept only if its class derives from Curve.
				if (objectId.ObjectClass.DxfName == StringTable.CachedString592())
				{
					if (transaction.GetObject(objectId, OpenMode.ForRead) is BlockReference blockReference && RouteLayout.ReadRouteXData(blockReference).HasValue)
					{
						routeBlocks.Add(blockReference);
					}
				}
				else
				{
					if (!objectId.ObjectClass.IsDerivedFrom(curveClass) || !(transaction.GetObject(objectId, OpenMode.ForRead) is Curve curve))
					{
						continue;
					}
					if (TrayData.IsTrayCurve(curve))
					{
						trays.Add(curve);
					}
					else if (RouteCommands.ReadBoxIds(curve).Any())
					{
						layings.Add(curve);
					}
				}
			}
			// Trays alone trigger nothing, so a drawing with no layings and no route blocks
			// returns 0.
			if (layings.Count == 0 && routeBlocks.Count == 0)
			{
				transaction.Commit();
				return 0;
			}
			if (trays.Count > 0)
			{
				foreach (Curve laying in layings.ToList())
				{
					// Split stage: only unclassified, straight, non-light layings with at least
					// three points qualify. A laying is split only when some segments run along a
					// tray and others do not.
					if (ReadLayingKey(laying) != null || !IsStraightTray(laying) || LightControlCommands.ReadLightKey(laying) != null)
					{
						continue;
					}
					List<Point3d> pts = PlanRouteBuilder.EnumerateCurvePoints(laying).ToList();
					if (pts.Count < 3)
					{
						continue;
					}
					List<bool> onTray = Enumerable.Range(1, pts.Count - 1).Select((int i) => trays.Any((Curve tray) => IsAlongCurve(tray, pts[i - 1], pts[i]))).ToList();
					if (onTray.All((bool v) => v) || !onTray.Any((bool v) => v))
					{
						continue;
					}
					try
					{
						if (IsLayerLocked(laying))
						{
							continue;
						}
						// distances[j] is the cumulative length up to point j. Splits go from the
						// last change back to the first: SplitCurveAt keeps the head in the
						// source, so earlier distances still measure from the same start. For
						// example, onTray [F,T,T] gives one split at distances[1].
						double[] distances = new double[pts.Count];
						for (int j = 1; j < pts.Count; j++)
						{
							distances[j] = distances[j - 1] + pts[j - 1].DistanceTo(pts[j]);
						}
						for (int k = onTray.Count - 1; k >= 1; k--)
						{
							if (onTray[k] != onTray[k - 1])
							{
								Curve? piece = SplitCurveAt(transaction, database, laying, distances[k], 0.002 / scale);
								if (piece != null)
								{
									// New pieces join layings so the later stages see them.
									layings.Add(piece);
									changed++;
								}
							}
						}
					}
					catch (System.Exception ex)
					{
						Dbg.Error(StringTable.aIz(), ex);
					}
				}
			}
			// Snap stage: a laying linked to a tray that was touched, while the laying itself was
			// not, is rerouted along the tray. This happens only if some segment no longer lies
			// along that tray.
			if (touched != null && touched.Count > 0 && trays.Count > 0)
			{
				foreach (Curve laying in layings)
				{
					if (!(ReadLinkedHandle(laying) is long handle) || touched.Contains(laying.ObjectId))
					{
						continue;
					}
					Curve? tray = trays.FirstOrDefault((Curve c) => c.Handle.Value == handle);
					if (tray == null || !touched.Contains(tray.ObjectId))
					{
						continue;
					}
					List<Point3d> was = PlanRouteBuilder.EnumerateCurvePoints(laying).ToList();
					if (was.Count < 2 || Enumerable.Range(1, was.Count - 1).All((int i) => IsAlongCurve(tray, was[i - 1], was[i])))
					{
						continue;
					}
					try
					{
						if (!IsLayerLocked(laying) && SnapLayingToTray(transaction, laying, tray, was, layings, 0.005 / scale))
						{
							changed++;
						}
					}
					catch (System.Exception ex)
					{
						Dbg.Error(StringTable.aiA(), ex);
					}
				}
			}
			// End stage: for each tray with a previous path, the end of any untouched laying is
			// handled here. If it lay within 0.02 / scale of the old path but is no longer near
			// the tray, it moves onto the tray and keeps its own Z.
			if (touched != null && touched.Count > 0 && traysWas != null && traysWas.Count > 0)
			{
				foreach (Curve tray in trays)
				{
					if (!traysWas.TryGetValue(tray.ObjectId, out var was) || was.Count < 2)
					{
						continue;
					}
					// The tray's elevation is passed so GetClosestPointTo works in the tray's
					// plane.
					double trayZ = ((tray is Polyline trayPolyline) ? trayPolyline.Elevation : tray.StartPoint.Z);
					foreach (Curve laying in layings)
					{
						if (touched.Contains(laying.ObjectId) || laying.IsErased)
						{
							continue;
						}
						try
						{
							if (laying is Line line && FindSnapPoint(line.StartPoint, tray, was, trayZ) is Point3d newStart)
							{
								// A locked layer ends work on this laying. For polylines the break
								// below only stops the vertex loop.
								if (IsLayerLocked(laying))
								{
									continue;
								}
								if (!line.IsWriteEnabled)
								{
									line.UpgradeOpen();
								}
								line.StartPoint = newStart;
								changed++;
							}
							if (laying is Line line2 && FindSnapPoint(line2.EndPoint, tray, was, trayZ) is Point3d newEnd)
							{
								if (IsLayerLocked(laying))
								{
									continue;
								}
								if (!line2.IsWriteEnabled)
								{
									line2.UpgradeOpen();
								}
								line2.EndPoint = newEnd;
								changed++;
							}
							if (laying is Polyline polyline && !polyline.Closed)
							{
								int[] ends = new int[2] { 0, polyline.NumberOfVertices - 1 };
								foreach (int index in ends)
								{
									if (FindSnapPoint(polyline.GetPoint3dAt(index), tray, was, trayZ) is Point3d snapped)
									{
										if (IsLayerLocked(laying))
										{
											break;
										}
										if (!polyline.IsWriteEnabled)
										{
											polyline.UpgradeOpen();
										}
										polyline.SetPointAt(index, new Point2d(snapped.X, snapped.Y));
										changed++;
									}
								}
							}
						}
						catch (System.Exception ex)
						{
							Dbg.Error(StringTable.aia(), ex);
						}
					}
				}
			}
			// Link stage: carrying lists the trays that lie along every segment. Light-keyed
			// layings and layings with fewer than two points get none.
			Dictionary<ObjectId, string> methods = new Dictionary<ObjectId, string>();
			foreach (Curve laying in layings)
			{
				List<Point3d> pts = PlanRouteBuilder.EnumerateCurvePoints(laying).ToList();
				List<Curve> carrying = ((pts.Count >= 2 && LightControlCommands.ReadLightKey(laying) == null) ? trays.Where((Curve tray) => Enumerable.Range(1, pts.Count - 1).All((int i) => IsAlongCurve(tray, pts[i - 1], pts[i]))).ToList() : new List<Curve>());
				string? key = ReadLayingKey(laying);
				long? handle = ReadLinkedHandle(laying);
				try
				{
					if (carrying.Count > 0)
					{
						// A link is made only when the laying is not already linked to a carrying
						// tray, is unclassified or already marked as linked, and its layer is
						// unlocked.
						if (!(handle is long linked && carrying.Any((Curve c) => c.Handle.Value == linked)) && (key == null || key == StringTable.qN()) && !IsLayerLocked(laying))
						{
							double? own = CadEntityHelpers.ReadDoubleXData(laying);
							// With a stored elevation, the tray closest to it wins: own 2.0 and
							// trays at 1.5 and 3.0 pick 1.5. Without one, the negated value picks
							// the highest tray. Missing tray data counts as 0.
							Curve nearest = carrying.OrderBy((Curve tray) => own.HasValue ? Math.Abs((TrayData.ReadTrayData(tray)?.ElevationM ?? 0.0) - own.GetValueOrDefault()) : (-(TrayData.ReadTrayData(tray)?.ElevationM ?? 0.0))).First();
							if (!laying.IsWriteEnabled)
							{
								laying.UpgradeOpen();
							}
							WriteLinkedHandle(transaction, database, laying, nearest.Handle.Value);
							changed++;
						}
					}
					else if ((handle.HasValue || key == StringTable.qN() || key == StringTable.aIx()) && !IsLayerLocked(laying))
					{
						if (!laying.IsWriteEnabled)
						{
							laying.UpgradeOpen();
						}
						ResetXData(transaction, database, laying);
						changed++;
					}
				}
				catch (System.Exception ex)
				{
					Dbg.Error(StringTable.aiB(), ex);
				}
				// Records the method used for labels. Linked layings report the link marker, and
				// others report the key LayingMethods.Get returns for their normalized key.
				methods[laying.ObjectId] = (ReadLinkedHandle(laying).HasValue ? StringTable.qN() : LayingMethods.Get(ReadNormalizedLayingKey(laying)).Key);
				if (!HasLayingLinetype(laying))
				{
					continue;
				}
				// Linetype failures are ignored so the remaining layings are still processed.
				try
				{
					if (!laying.IsWriteEnabled)
					{
						laying.UpgradeOpen();
					}
					ApplyTrayLinetype(transaction, database, laying, null);
					changed++;
				}
				catch
				{
				}
			}
			// Labels are placed when route blocks exist, when the layings use more than one
			// method, or when any method is recognised by RouteLayout.NormalizeMethodKey.
			if (routeBlocks.Count > 0 || methods.Values.Distinct().Count() > 1 || methods.Values.Any((string value) => RouteLayout.NormalizeMethodKey(value) != null))
			{
				changed += RouteLayout.PlaceRouteLabels(transaction, database, layings, (Curve c) => methods[c.ObjectId], routeBlocks);
			}
			transaction.Commit();
			return changed;
		}
		finally
		{
			// An exception skips Commit, so disposing the transaction abandons every change made
			// in this pass.
			transaction?.Dispose();
		}

		// Projects the point into the tray's plane and measures only the XY distance to the
		// nearest point on the unextended tray. Any failure counts as not near.
		bool IsNearCurve(Curve tray, Point3d point)
		{
			try
			{
				double z = ((tray is Polyline trayPolyline) ? trayPolyline.Elevation : tray.StartPoint.Z);
				Point3d closest = tray.GetClosestPointTo(new Point3d(point.X, point.Y, z), extend: false);
				return Math.Sqrt((closest.X - point.X) * (closest.X - point.X) + (closest.Y - point.Y) * (closest.Y - point.Y)) <= tolerance;
			}
			catch
			{
				return false;
			}
		}

		// The midpoint check rejects a segment whose ends touch a bent tray but which cuts across
		// the bend. The midpoint's Z of 0 does no harm because IsNearCurve replaces Z.
		bool IsAlongCurve(Curve tray, Point3d start, Point3d end)
		{
			return IsNearCurve(tray, start) && IsNearCurve(tray, end) && IsNearCurve(tray, new Point3d((start.X + end.X) / 2.0, (start.Y + end.Y) / 2.0, 0.0));
		}

		bool IsLayerLocked(Entity entity)
		{
			return ((LayerTableRecord)transaction.GetObject(entity.LayerId, OpenMode.ForRead)).IsLocked;
		}

		// Returns null when the point was farther than 0.02 / scale from the old tray path, or is
		// still near the tray.
		Point3d? FindSnapPoint(Point3d point, Curve tray, List<Point3d> path, double trayElevation)
		{
			if (DistanceToPath(point, path) > 0.02 / scale || IsNearCurve(tray, point))
			{
				return null;
			}
			Point3d closest = tray.GetClosestPointTo(new Point3d(point.X, point.Y, trayElevation), extend: false);
			return new Point3d(closest.X, closest.Y, point.Z);
		}
	}

	/// <summary>
	/// Projects the old ends onto the tray and refuses when the two projections fall within 10 ×
	/// jointTol of each other. Neighbours sharing a box id whose ends sat at an old end point are
	/// moved to the new point.
	/// </summary>
	private static bool SnapLayingToTray(Transaction transaction, Curve laying, Curve tray, IReadOnlyList<Point3d> was, IReadOnlyList<Curve> layings, double jointTol)
	{
		double z = (tray as Polyline)?.Elevation ?? tray.StartPoint.Z;
		Point3d target = ClosestOnTray(was[0], tray, z);
		Point3d target2 = ClosestOnTray(was[was.Count - 1], tray, z);
		if (target.DistanceTo(target2) < jointTol * 10.0)
		{
			return false;
		}
		List<Point2d> path = new List<Point2d> { new Point2d(target.X, target.Y) };
		if (tray is Polyline polyline)
		{
			// Tray vertices strictly between the two end parameters become inner points, in travel
			// order. For example, parameters 3.4 and 1.2 select vertices 2 and 3, which are then
			// reversed to 3, 2.
			double startParam = polyline.GetParameterAtPoint(target);
			double endParam = polyline.GetParameterAtPoint(target2);
			List<Point2d> inner = (from i in Enumerable.Range(0, polyline.NumberOfVertices)
				where i > Math.Min(startParam, endParam) + 1E-06 && i < Math.Max(startParam, endParam) - 1E-06
				select polyline.GetPoint2dAt(i)).ToList();
			if (startParam > endParam)
			{
				inner.Reverse();
			}
			path.AddRange(inner);
		}
		path.Add(new Point2d(target2.X, target2.Y));
		if (!laying.IsWriteEnabled)
		{
			laying.UpgradeOpen();
		}
		// A line can only take the two new ends, so any inner tray vertices are dropped for it.
		if (laying is Line line)
		{
			line.StartPoint = new Point3d(target.X, target.Y, line.StartPoint.Z);
			line.EndPoint = new Point3d(target2.X, target2.Y, line.EndPoint.Z);
		}
		else
		{
			if (!(laying is Polyline layingPolyline))
			{
				return false;
			}
			// Existing vertices have their bulge set to 0 so the rebuilt laying follows the tray
			// with straight segments.
			double width = layingPolyline.GetStartWidthAt(0);
			while (layingPolyline.NumberOfVertices > path.Count)
			{
				layingPolyline.RemoveVertexAt(layingPolyline.NumberOfVertices - 1);
			}
			for (int j = 0; j < path.Count; j++)
			{
				if (j < layingPolyline.NumberOfVertices)
				{
					layingPolyline.SetPointAt(j, path[j]);
					layingPolyline.SetBulgeAt(j, 0.0);
				}
				else
				{
					layingPolyline.AddVertexAt(j, path[j], 0.0, width, width);
				}
			}
		}
		HashSet<int> cables = new HashSet<int>(RouteCommands.ReadBoxIds(laying));
		foreach ((Point3d, Point3d) item in new (Point3d, Point3d)[2]
		{
			(was[0], target),
			(was[was.Count - 1], target2)
		})
		{
			var (from, other) = item;
			// Ends that did not move need no neighbour update.
			if (Math.Abs(from.X - other.X) + Math.Abs(from.Y - other.Y) < 1E-09)
			{
				continue;
			}
			foreach (Curve neighbour in layings)
			{
				if (neighbour.ObjectId == laying.ObjectId || neighbour.IsErased || !RouteCommands.ReadBoxIds(neighbour).Any(cables.Contains))
				{
					continue;
				}
				try
				{
					if (neighbour is Line neighbourLine)
					{
						if (IsAtJoint(neighbourLine.StartPoint, from, jointTol) || IsAtJoint(neighbourLine.EndPoint, from, jointTol))
						{
							if (!neighbourLine.IsWriteEnabled)
							{
								neighbourLine.UpgradeOpen();
							}
							// A neighbour line with both ends at the old point moves only its
							// start.
							if (IsAtJoint(neighbourLine.StartPoint, from, jointTol))
							{
								neighbourLine.StartPoint = new Point3d(other.X, other.Y, neighbourLine.StartPoint.Z);
								continue;
							}
							neighbourLine.EndPoint = new Point3d(other.X, other.Y, neighbourLine.EndPoint.Z);
						}
					}
					if (!(neighbour is Polyline neighbourPolyline))
					{
						continue;
					}
					int[] ends = new int[2] { 0, neighbourPolyline.NumberOfVertices - 1 };
					foreach (int index in ends)
					{
						if (IsAtJoint(neighbourPolyline.GetPoint3dAt(index), from, jointTol))
						{
							if (!neighbourPolyline.IsWriteEnabled)
							{
								neighbourPolyline.UpgradeOpen();
							}
							neighbourPolyline.SetPointAt(index, new Point2d(other.X, other.Y));
						}
					}
				}
				catch
				{
				}
			}
		}
		return true;
	}

	/// <summary>
	/// key is not read. Only entities carrying one of the three tested linetypes are changed, to
	/// CachedString578 at scale 1.
	/// </summary>
	public static void ApplyTrayLinetype(Transaction transaction, Database database, Entity entity, string? key)
	{
		if (HasLayingLinetype(entity))
		{
			entity.Linetype = StringTable.CachedString578();
			entity.LinetypeScale = 1.0;
		}
	}

	/// <summary>
	/// Sums straight distances between successive points from EnumerateCurvePoints. This equals the
	/// true length only for straight segments, which is all the split code accepts.
	/// </summary>
	public static double MeasureLength(Curve curve)
	{
		List<Point3d> points = PlanRouteBuilder.EnumerateCurvePoints(curve).ToList();
		double length = 0.0;
		for (int i = 1; i < points.Count; i++)
		{
			length += points[i - 1].DistanceTo(points[i]);
		}
		return length;
	}

	/// <summary>
	/// Any xdata reported by CadEntityHelpers.HasXData disqualifies the curve. Open polylines
	/// qualify when every segment bulge is within 1e-9 of zero.
	/// </summary>
	public static bool IsStraightTray(Curve curve)
	{
		if (CadEntityHelpers.HasXData(curve))
		{
			return false;
		}
		if (curve is Line)
		{
			return true;
		}
		if (!(curve is Polyline polyline) || polyline.Closed)
		{
			return false;
		}
		for (int i = 0; i < polyline.NumberOfVertices - 1; i++)
		{
			if (Math.Abs(polyline.GetBulgeAt(i)) > 1E-09)
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Keeps the head in the source and returns a new tail that copies the source's properties and
	/// xdata. Returns null for non-straight curves or a distance within tolerance of either end.
	/// </summary>
	public static Curve? SplitCurveAt(Transaction transaction, Database database, Curve curve, double distance, double tolerance)
	{
		if (!IsStraightTray(curve))
		{
			return null;
		}
		double length = MeasureLength(curve);
		if (distance <= tolerance || distance >= length - tolerance)
		{
			return null;
		}
		BlockTableRecord modelSpace = (BlockTableRecord)transaction.GetObject(curve.OwnerId, OpenMode.ForWrite);
		if (curve is Line sourceLine)
		{
			Vector3d direction = sourceLine.EndPoint - sourceLine.StartPoint;
			Point3d splitPoint = sourceLine.StartPoint + direction * (distance / length);
			Line line = new Line(splitPoint, sourceLine.EndPoint);
			line.SetDatabaseDefaults(database);
			AppendLikeSource(line, curve, modelSpace, transaction);
			if (!sourceLine.IsWriteEnabled)
			{
				sourceLine.UpgradeOpen();
			}
			sourceLine.EndPoint = splitPoint;
			return line;
		}
		Polyline polyline = (Polyline)curve;
		if (!polyline.IsWriteEnabled)
		{
			polyline.UpgradeOpen();
		}
		int numberOfVertices = polyline.NumberOfVertices;
		int splitIndex = -1;
		double travelled = 0.0;
		double width = polyline.GetStartWidthAt(0);
		// A vertex within tolerance of the distance becomes the split point; otherwise a vertex is
		// inserted inside the segment. For example, (0,0),(4,0),(4,3) at distance 6 inserts (4,2)
		// at index 2. The tail is then (4,2),(4,3).
		for (int i = 0; i < numberOfVertices && splitIndex < 0; i++)
		{
			if (Math.Abs(travelled - distance) <= tolerance)
			{
				splitIndex = i;
				break;
			}
			if (i == numberOfVertices - 1)
			{
				break;
			}
			Point2d segmentStart = polyline.GetPoint2dAt(i);
			Point2d segmentEnd = polyline.GetPoint2dAt(i + 1);
			double segmentLength = segmentStart.GetDistanceTo(segmentEnd);
			if (distance < travelled + segmentLength - tolerance)
			{
				polyline.AddVertexAt(i + 1, segmentStart + (segmentEnd - segmentStart) * ((distance - travelled) / segmentLength), 0.0, width, width);
				splitIndex = i + 1;
				break;
			}
			travelled += segmentLength;
		}
		numberOfVertices = polyline.NumberOfVertices;
		// A split at the first or last vertex would leave an empty piece.
		if (splitIndex <= 0 || splitIndex >= numberOfVertices - 1)
		{
			return null;
		}
		Polyline tail = new Polyline();
		tail.SetDatabaseDefaults(database);
		for (int j = splitIndex; j < numberOfVertices; j++)
		{
			tail.AddVertexAt(j - splitIndex, polyline.GetPoint2dAt(j), 0.0, width, width);
		}
		tail.Elevation = polyline.Elevation;
		AppendLikeSource(tail, curve, modelSpace, transaction);
		while (polyline.NumberOfVertices > splitIndex + 1)
		{
			polyline.RemoveVertexAt(polyline.NumberOfVertices - 1);
		}
		return tail;
	}

	/// <summary>
	/// Splits at to first so the head's start is unchanged, then at from, and returns the middle
	/// piece. For example, length 10, from 3 and to 7 give 0–3 and 7–10 and return 3–7. If the
	/// second split fails, the curve itself is returned.
	/// </summary>
	public static Curve? SplitCurveRange(Transaction transaction, Database database, Curve curve, double from, double to, double tolerance)
	{
		if (from > to)
		{
			double swap = to;
			to = from;
			from = swap;
		}
		if (!IsStraightTray(curve))
		{
			return curve;
		}
		SplitCurveAt(transaction, database, curve, to, tolerance);
		return SplitCurveAt(transaction, database, curve, from, tolerance) ?? curve;
	}

	/// <summary>
	/// Uses a square box per axis and ignores Z.
	/// </summary>
	internal static bool IsNearPoint(Point3d first, Point3d second, double tolerance)
	{
		if (Math.Abs(first.X - second.X) <= tolerance)
		{
			return Math.Abs(first.Y - second.Y) <= tolerance;
		}
		return false;
	}

	/// <summary>
	/// Box ids are sorted so their order doesn't matter. Two curves merge only when box ids, stored
	/// elevation, key, linked handle, layer, colour index and linetype all match.
	/// </summary>
	internal static string BuildTrayKey(Curve curve)
	{
		return string.Join(StringTable.StringAt142(), RouteCommands.ReadBoxIds(curve).OrderBy((int id) => id)) + StringTable.StringAt143() + CadEntityHelpers.ReadDoubleXData(curve)?.ToString(StringTable.agL(), CultureInfo.InvariantCulture) + StringTable.StringAt143() + ReadLayingKey(curve) + ReadLinkedHandle(curve)?.ToString(StringTable.CachedString523()) + StringTable.StringAt143() + curve.Layer + StringTable.StringAt143() + curve.ColorIndex + StringTable.StringAt143() + curve.Linetype;
	}

	/// <summary>
	/// Excludes lines and light-keyed curves.
	/// </summary>
	internal static bool IsStraightOpenPolyline(Curve curve)
	{
		if (curve is Polyline { Closed: false } && IsStraightTray(curve))
		{
			return LightControlCommands.ReadLightKey(curve) == null;
		}
		return false;
	}

	/// <summary>
	/// Returns the XY distance to the nearest segment, with the projection clamped to each segment.
	/// A zero-length segment measures to its first point, and fewer than two points give MaxValue.
	/// </summary>
	private static double DistanceToPath(Point3d point, List<Point3d> path)
	{
		double best = double.MaxValue;
		for (int i = 1; i < path.Count; i++)
		{
			double dx = path[i].X - path[i - 1].X;
			double dy = path[i].Y - path[i - 1].Y;
			double lengthSquared = dx * dx + dy * dy;
			double t = ((lengthSquared < 1E-12) ? 0.0 : Math.Max(0.0, Math.Min(1.0, ((point.X - path[i - 1].X) * dx + (point.Y - path[i - 1].Y) * dy) / lengthSquared)));
			best = Math.Min(best, Math.Sqrt(Math.Pow(path[i - 1].X + t * dx - point.X, 2.0) + Math.Pow(path[i - 1].Y + t * dy - point.Y, 2.0)));
		}
		return best;
	}

	private static Point3d ClosestOnTray(Point3d point, Curve tray, double z)
	{
		return tray.GetClosestPointTo(new Point3d(point.X, point.Y, z), extend: false);
	}

	private static bool IsAtJoint(Point3d point, Point3d from, double jointTol)
	{
		if (Math.Abs(point.X - from.X) <= jointTol)
		{
			return Math.Abs(point.Y - from.Y) <= jointTol;
		}
		return false;
	}

	/// <summary>
	/// Copies the source's full XData after appending, so split pieces keep their box ids, keys and
	/// links.
	/// </summary>
	private static void AppendLikeSource(Entity entity, Curve source, BlockTableRecord modelSpace, Transaction transaction)
	{
		entity.Layer = source.Layer;
		entity.Color = source.Color;
		entity.Linetype = source.Linetype;
		entity.LineWeight = source.LineWeight;
		entity.LinetypeScale = source.LinetypeScale;
		modelSpace.AppendEntity(entity);
		transaction.AddNewlyCreatedDBObject(entity, add: true);
		using ResultBuffer resultBuffer = source.XData;
		if (resultBuffer != null)
		{
			entity.XData = resultBuffer;
		}
	}
}
