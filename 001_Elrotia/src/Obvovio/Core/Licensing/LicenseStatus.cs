/*
 * Holds an immutable snapshot of one license check: state, message, holder, dates, key and opened
 * modules. Allowed and IsOpen derive access from State, and a Valid state opens only the modules
 * it lists. WithMessage copies the snapshot with new text, and Same compares two snapshots while
 * ignoring the check time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Text;

namespace Obvovio.Core.Licensing;

/// <summary>Etat de licence constate, avec ses modules ouverts.</summary>
public sealed class LicenseStatus
{
    private static readonly string[] NoModules = [];

    public LicenseStatus(LicenseState state, string message, string? holder = null,
        DateTime? expires = null, DateTime? checkedUtc = null,
        IEnumerable<string>? modules = null, string? key = null)
    {
        State = state;
        Message = message ?? StringTable.Text002();
        Holder = holder;
        Expires = expires;
        CheckedUtc = checkedUtc;
        // ToArray takes a private copy, so later changes to the caller's sequence do not reach the
        // snapshot; null shares one empty array.
        Modules = modules is null ? NoModules : modules.ToArray();
        Key = key;
    }

    public LicenseState State { get; }

    public string Message { get; }

    public string? Holder { get; }

    public DateTime? Expires { get; }

    public DateTime? CheckedUtc { get; }

    public IReadOnlyList<string> Modules { get; }

    public string? Key { get; }

    public bool Allowed => State == LicenseState.NotRequired || State == LicenseState.Valid;

    /// <summary>
    /// NotRequired opens every module; Valid opens only listed ones, compared after trim and
    /// lower-case, so " KV10 " matches kv10.
    /// </summary>
    public bool IsOpen(string module)
        => State == LicenseState.NotRequired
           || State == LicenseState.Valid && LicenseModules.Has(Modules, module);

    public LicenseStatus WithMessage(string message)
        => new LicenseStatus(State, message, Holder, Expires, CheckedUtc, Modules, Key);

    /// <summary>Meme etat, meme message, memes modules (la date de controle est ignoree).</summary>
    public bool Same(LicenseStatus? o)
    {
        // Module order counts: ["in","out"] and ["out","in"] are not the same.
        return o is not null
               && State == o.State
               && Message == o.Message
               && Holder == o.Holder
               && Expires == o.Expires
               && Key == o.Key
               && Modules.SequenceEqual(o.Modules);
    }
}
