/*
 * Holds a 3D electrical scene as plain lists, with each wire's path stored as a flat array of
 * x,y,z values; WireLengthM walks those arrays to total the length of wires that have no tray
 * info.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Elrotia.Domain.Scene3D;

public sealed record SceneWire(long Handle, int Floor, string Color, string Group, double[] Points, bool Drop, double? Elev = null, double ZMin = 0, double ZMax = 0, bool Edit = false)
{
    public SceneTrayInfo? Tray { get; init; }
    public long? InTray { get; init; }
}

public sealed class Scene
{
    public double OriginX { get; init; }
    public double OriginY { get; init; }
    public string Title { get; init; } = "Electrical Design";
    public List<SceneFloor> Floors { get; } = new();
    public List<SceneRoom> Rooms { get; } = new();
    public List<SceneItem> Items { get; } = new();
    public List<SceneWire> Wires { get; } = new();
    public List<ScenePost> Posts { get; } = new();
    public List<ScenePad> Pads { get; } = new();
    public double[] Bounds { get; set; } = new double[5];
    /// <summary>
    /// Wires with Tray set are left out of this total.
    /// </summary>
    public double WireLengthM => Wires.Where(b => b.Tray is null).Sum(b => Length(b.Points));
    private static double Length(double[] pts)
    {
        double sum = 0;
        // Each step measures the segment from the previous triplet, so [0,0,0,3,4,0] gives 5;
        // fewer than six values give 0, and a trailing partial triplet is ignored.
        for (int i = 3; i + 2 < pts.Length; i += 3)
        {
            sum += Math.Sqrt(Math.Pow(pts[i] - pts[i - 3], 2) + Math.Pow(pts[i + 1] - pts[i - 2], 2) + Math.Pow(pts[i + 2] - pts[i - 1], 2));
        }
        return sum;
    }
}
