/*
 * Immutable records hold a supply chain calculation's input, panel name, links, summary lines and
 * notes.
 */
using System.Collections.Generic;

namespace Elrotia.Domain.Calculators;

/// <summary>
/// SegmentIndex is null unless a caller passes one.
/// </summary>
public sealed record SupplyChainLink(string Title, string Sub, string Result, int? SegmentIndex = null);

public sealed record SupplyChainResult(
    int Input,
    string PanelName,
    IReadOnlyList<SupplyChainLink> Links,
    IReadOnlyList<string> Summary,
    IReadOnlyList<string> Notes);
