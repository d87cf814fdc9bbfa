/*
 * Defines ImportedZone, which pairs a zone name with the electrical receivers listed under it.
 */
using System.Collections.Generic;
using ClosedXML.Excel;
using Elrotia.Domain.Models;

namespace Elrotia.Excel;

public record ImportedZone(string ZoneName, List<ElectricalReceiver> Receivers);
