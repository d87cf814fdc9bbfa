using Elrotia.Domain.Plan;

namespace Elrotia.Tests.Domain;

/// <summary>Group auto-route through rooms (004 GroupAutoRouteCommands) and route graph lengths
/// (004 PlanRouteBuilder.BuildPanelRoutes).</summary>
public sealed class RouteTests
{
    // Two 4×4 m rooms with a 0.2 m wall between them at x = 4…4.2 and a door at y = 0.5…1.5.
    private static readonly AutoRoom A = new(1, "1", [new(0, 0), new(4, 0), new(4, 4), new(0, 4)],
        [new RoomOpening(new P2(4, 0.5), new P2(4.2, 1.5), false)], false, false);
    private static readonly AutoRoom B = new(2, "2", [new(4.2, 0), new(8.2, 0), new(8.2, 4), new(4.2, 4)], [], false, false);
    private static readonly AutoRoom C = new(3, "3", [new(8.4, 0), new(12.4, 0), new(12.4, 4), new(8.4, 4)], [], false, false);

    [Fact]
    public void Route_goes_through_the_wall_beside_the_door_to_the_point()
    {
        var res = GroupAutoRoute.Route(new P2(0.5, 0.5), [(7, new P2(7.5, 3.5))], [A, B], new AutoRouteOptions(AutoRouteMode.Direct));

        Assert.Empty(res.Unreached);
        Assert.Empty(res.Outside);
        var pts = res.Lines.SelectMany(l => l).ToList();
        Assert.Equal(new P2(0.5, 0.5), res.Lines[0][0]);
        Assert.Contains(new P2(7.5, 3.5), pts);
        // The passage lies in the middle of the wall's longest free stretch: y = (1.5 + 0.2 + 4 − 0.25)/2,
        // from 0.2 m before the wall to 0.2 m past it.
        var cross = pts.Zip(pts.Skip(1)).Single(s => s.First.X < 4 && s.Second.X > 4.2);
        Assert.Equal((new P2(3.8, 2.725), new P2(4.4, 2.725)), cross);
        Assert.Equal(3.3 + 2.225 + 0.6 + 0.775 + 3.1, res.LengthM, 6);   // orthogonal legs
        // Along the walls the line keeps the wall offset and is longer.
        var walls = GroupAutoRoute.Route(new P2(0.5, 0.5), [(7, new P2(7.5, 3.5))], [A, B], new AutoRouteOptions(AutoRouteMode.Walls));
        Assert.True(walls.LengthM > res.LengthM);
    }

    [Fact]
    public void Route_reports_points_outside_rooms_and_points_behind_a_forbidden_room()
    {
        var outside = GroupAutoRoute.Route(new P2(0.5, 0.5), [(9, new P2(20, 20))], [A, B], new AutoRouteOptions(AutoRouteMode.Direct));
        Assert.Equal([9], outside.Outside);

        var through = GroupAutoRoute.Route(new P2(0.5, 0.5), [(5, new P2(11, 2))], [A, B, C], new AutoRouteOptions(AutoRouteMode.Direct));
        Assert.Empty(through.Unreached);
        var blocked = GroupAutoRoute.Route(new P2(0.5, 0.5), [(5, new P2(11, 2))], [A, B with { Forbidden = true }, C],
            new AutoRouteOptions(AutoRouteMode.Direct));
        Assert.Equal([5], blocked.Unreached);
        Assert.Empty(blocked.Lines);
    }

    [Fact]
    public void BuildPanel_gives_the_cable_length_of_each_group_from_the_route_lines()
    {
        var s = new RouteSettings();                 // K = 1.02, floor 3 m, panel at 1.5 m, cut 1.5 m / 0.5 m
        var panel = new RoutePanel(1, 1, new P2(0, 0));
        var route = new RoutePolyline(10, [new P2(0, 0), new P2(10, 0), new P2(10, 5)], [11]);
        var far = new RouteEp(20, 1, 1, new P2(10, 5), 1.0);
        var near = new RouteEp(21, 2, 1, new P2(10, 0), 0.5);

        var res = RouteGraph.BuildPanel([new RouteGraph.GroupInput(11, [far, near], null)], panel, [route], s, null).Single();

        // Lmax = (15 + panel drop 1.5)·K + panel cut + drop 1.0·K + receiver cut.
        double lmax = (15 + 1.5) * 1.02 + 1.5 + 1.0 * 1.02 + 0.5;
        Assert.Equal(15, res.PlanLengthM, 6);
        Assert.Equal(lmax, res.LmaxM, 6);
        Assert.Equal(1, res.FarthestReceiverId);
        Assert.Equal(lmax + 0.5 * 1.02 + 0.5, res.TotalCableM, 6);   // the near receiver adds its drop and cut
        Assert.True(res.PanelReached);
        Assert.Empty(res.Unreached);
        Assert.Equal(res.TotalCableM, res.Tree.Sum(t => t.LengthM), 6);
    }

    [Fact]
    public void Build_reports_a_receiver_off_the_routes_as_unreached()
    {
        var res = RouteGraph.Build(11, new RoutePanel(1, 1, new P2(0, 0)),
            [new RoutePolyline(10, [new P2(0, 0), new P2(10, 0)], [11])],
            [new RouteEp(22, 3, 1, new P2(30, 30), 0.5)], new RouteSettings());
        Assert.Equal([(3, 1)], res.Unreached);
        Assert.Equal(0, res.LmaxM);
    }
}
