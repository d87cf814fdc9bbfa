using Elrotia.Domain.Lighting;
using Obvovio.Core.Lighting;

namespace Elrotia.Tests.Domain;

/// <summary>Lighting of a room as 005 LightingCalcDialog and 004 LightingPlanCommands run it.</summary>
public sealed class LightingTests
{
    /// <summary>A Lambertian 4000 lm luminaire: I(γ) = 1000/π·cos γ cd/klm.</summary>
    private static Photometry Lambert(double sizeMm = 0)
    {
        var gamma = new double[] { 0, 15, 30, 45, 60, 75, 90 };
        var i = new double[1, gamma.Length];
        for (int k = 0; k < gamma.Length; k++) i[0, k] = 1000 / Math.PI * Math.Cos(gamma[k] * Math.PI / 180);
        return new Photometry
        {
            Isym = 1, Mc = 1, Ng = gamma.Length, Dg = 15, Lorl = 100, Dff = 100, StoredC = [0], Gamma = gamma,
            Intensity = i, Lamps = [new LampSet(1, "LED", 4000, "4000", "80", 40)], LengthMm = sizeMm, WidthMm = sizeMm,
        };
    }

    [Fact]
    public void Evaluate_gives_the_hand_calculated_illuminance_under_a_luminaire()
    {
        // Black room 6×6×3 m, work plane 0.8 m: E = I0·Φ/h² = (1000/π·4)/2.2² under the luminaire.
        var room = new LightRoom(6, 6, 3, 0.8, 0, 0, 0);
        var r = LightingCalc.Evaluate(room, Lambert(), [new LuminairePlace(3, 3, 3)], 1.0, 0.5, 0.5);
        double e0 = 4000 / Math.PI / (2.2 * 2.2);
        Assert.Equal(e0, r.EMax, 1);
        Assert.Equal(0, r.IndirectLx, 6);
        Assert.True(r.EMin < r.EAvg && r.EAvg < r.EMax);

        // The maintenance factor divides every value; reflecting surfaces add indirect light.
        var kz = LightingCalc.Evaluate(room, Lambert(), [new LuminairePlace(3, 3, 3)], 1.25, 0.5, 0.5);
        Assert.Equal(e0 / 1.25, kz.EMax, 1);
        var white = LightingCalc.Evaluate(room with { RhoCeiling = 0.7, RhoWalls = 0.5, RhoFloor = 0.2 }, Lambert(),
            [new LuminairePlace(3, 3, 3)], 1.0, 0.5, 0.5);
        Assert.True(white.IndirectLx > 0 && white.EAvg > r.EAvg);
    }

    [Fact]
    public void Norm_picked_by_the_room_name_gives_the_required_illuminance()
    {
        // As 005 NormPickerDialog: the rows found (shown by their short text), the chosen one set on the room.
        var rows = LightingNorms.Search("кабинеты").ToList();
        Assert.Equal([1, 5, 6], rows.Select(r => r.No));
        Assert.All(rows, r => Assert.EndsWith(r.Plane, r.Short));
        var room = new RoomLighting { NoDaylight = true };
        room.SetNorm(rows[1]);
        Assert.Equal(rows[1], room.Norm);
        Assert.Equal(400, room.RequiredLx);   // 300 lx, one step up the scale for a room without daylight
        Assert.Contains("M_≤40", room.NormText);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void AutoLayout_offers_grids_that_meet_the_norm(bool averageNorm)
    {
        var room = new LightRoom(12, 6, 3, 0.8, 0.7, 0.5, 0.2);
        var options = LightingCalc.AutoLayout(room, Lambert(600), 300, 1.4, 3, averageNorm);
        Assert.NotEmpty(options);
        var best = options[0];
        Assert.Equal(best.Rows * best.PerRow, best.Places.Count);
        Assert.True((averageNorm ? best.Result.EAvg : best.Result.EMin) >= 300);
        Assert.All(best.Places, pl => Assert.True(pl.X > 0 && pl.X < 12 && pl.Y > 0 && pl.Y < 6));
        Assert.True(options.Zip(options.Skip(1)).All(t => t.First.Places.Count <= t.Second.Places.Count));
        // The grid's result is what Evaluate gives for its places.
        Assert.Equal(best.Result.EAvg, LightingCalc.Evaluate(room, Lambert(600), best.Places, 1.4).EAvg, 6);
    }
}
