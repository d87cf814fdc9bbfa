/*
 * Looks up Ko in a four-by-four table, picking the row by group Ki and the column by the number of
 * connections.
 */
namespace Elrotia.Domain.Reference;

/// <summary>Коэффициент Ko по среднегрупповому Ки и числу присоединений.</summary>
public static class KoTable
{
    /// <param name="groupKi">Среднегрупповой Ки.</param>
    /// <param name="connections">Nэф.</param>
    public static double Ko(double groupKi, int connections)
    {
        // Ki 0.5 falls in Ki05_08 because 0.8 is inclusive. With 10 connections the column is 2,
        // so Ko is 0.9.
        var row = groupKi < .3 ? KiLt03 : groupKi < .5 ? Ki03_05 : groupKi <= .8 ? Ki05_08 : KiGt08;
        var col = connections <= 4 ? 0 : connections <= 8 ? 1 : connections <= 25 ? 2 : 3;
        return row[col];
    }

    static readonly double[] KiLt03 = { .9, .8, .75, .7 };
    static readonly double[] Ki03_05 = { .95, .9, .85, .8 };
    static readonly double[] Ki05_08 = { 1, .95, .9, .85 };
    static readonly double[] KiGt08 = { 1, 1, .95, .9 };
}
