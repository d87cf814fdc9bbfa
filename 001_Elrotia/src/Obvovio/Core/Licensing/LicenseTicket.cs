/*
 * Reads a license payload JSON object into a mutable ticket. Parse walks each property once and
 * fills the field whose name matches a string-table entry; unknown names are skipped. A field
 * whose JSON type is wrong keeps its default (default text, zero or an empty list). Any parse or
 * conversion error makes the whole result null rather than a partial ticket.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using App.Text;

namespace Obvovio.Core.Licensing;

/// <summary>Contenu d'une licence, lu depuis sa charge JSON.</summary>
public sealed class LicenseTicket
{
    public DateTime CheckedUtc { get; set; }

    public int GraceHours { get; set; }

    public string Key { get; set; } = StringTable.Text002();

    public string Status { get; set; } = StringTable.Text002();

    public string Holder { get; set; } = StringTable.Text002();

    public string Expires { get; set; } = StringTable.Text002();

    public string Machine { get; set; } = StringTable.Text002();

    public string Nonce { get; set; } = StringTable.Text002();

    public List<string> Modules { get; set; } = new List<string>();

    /// <summary>Lecture tolerante ; <b>null</b> si la charge n'est pas un objet JSON.</summary>
    public static LicenseTicket? Parse(string? payload)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(payload ?? StringTable.Text002());
            JsonElement root = doc.RootElement;
            // An array, string or number at the root gives null, not an empty ticket.
            if (root.ValueKind != JsonValueKind.Object)
                return null;
            var ticket = new LicenseTicket();
            foreach (JsonProperty property in root.EnumerateObject())
            {
                JsonElement value = property.Value;
                string name = property.Name;
                if (name == StringTable.Text198())
                {
                    // If a name appears twice, the later value wins, since each match overwrites
                    // the field.
                    ticket.Key = ReadString(value);
                }
                else if (name == StringTable.Text199())
                {
                    ticket.Status = ReadString(value);
                }
                else if (name == StringTable.Text200())
                {
                    ticket.Holder = ReadString(value);
                }
                else if (name == StringTable.Text201())
                {
                    ticket.Expires = ReadString(value);
                }
                else if (name == StringTable.Text202())
                {
                    ticket.Machine = ReadString(value);
                }
                else if (name == StringTable.Text204())
                {
                    ticket.Nonce = ReadString(value);
                }
                else if (name == StringTable.Text205())
                {
                    if (value.ValueKind != JsonValueKind.String)
                        continue;
                    // GetDateTime throws on text that is not an ISO 8601 date, and the outer catch
                    // then turns the whole ticket into null.
                    DateTime checkedAt = value.GetDateTime();
                    // A value read as local time is shifted to UTC; any other kind is only
                    // labelled UTC, keeping its clock value.
                    ticket.CheckedUtc = checkedAt.Kind == DateTimeKind.Local
                        ? checkedAt.ToUniversalTime()
                        : DateTime.SpecifyKind(checkedAt, DateTimeKind.Utc);
                }
                else if (name == StringTable.Text206())
                {
                    if (value.ValueKind != JsonValueKind.Number)
                        continue;
                    // GetInt32 throws on a fractional or out-of-range number such as 2.5, and the
                    // catch then discards the whole ticket.
                    ticket.GraceHours = value.GetInt32();
                }
                else if (name == StringTable.Text203())
                {
                    if (value.ValueKind != JsonValueKind.Array)
                        continue;
                    // Non-string items are dropped; duplicates and letter case are kept as they
                    // are here.
                    foreach (JsonElement item in value.EnumerateArray())
                    {
                        if (item.ValueKind == JsonValueKind.String)
                            ticket.Modules.Add(item.GetString() ?? StringTable.Text002());
                    }
                }
            }
            return ticket;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Gives the default text for any non-string JSON value, JSON null and numbers included, so
    /// text fields are never null.
    /// </summary>
    private static string ReadString(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.String)
            return StringTable.Text002();
        return value.GetString() ?? StringTable.Text002();
    }
}
