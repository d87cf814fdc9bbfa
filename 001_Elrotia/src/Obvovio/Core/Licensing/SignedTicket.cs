/*
 * Pairs a license payload with its signature as stored on disk. Read accepts only a JSON object
 * whose two string properties, matched without regard to case, are both non-empty. ParseText wraps
 * Read for raw text and turns malformed JSON into null, and ToDictionary gives the object shape
 * written back.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using App.Text;

namespace Obvovio.Core.Licensing;

/// <summary>Charge de licence et sa signature, telles que stockees.</summary>
public sealed class SignedTicket
{
    public string Payload { get; set; } = StringTable.Text002();

    public string Signature { get; set; } = StringTable.Text002();

    internal Dictionary<string, string> ToDictionary()
    {
        return new Dictionary<string, string>
        {
            [StringTable.Text207()] = Payload,
            [StringTable.Text208()] = Signature,
        };
    }

    /// <summary>Objet JSON a charge et signature non vides, ou <b>null</b>.</summary>
    internal static SignedTicket? Read(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object)
            return null;
        string payload = StringTable.Text002();
        string signature = StringTable.Text002();
        foreach (JsonProperty property in element.EnumerateObject())
        {
            // Non-string values are ignored, so a numeric signature counts as missing.
            if (property.Value.ValueKind != JsonValueKind.String)
                continue;
            if (string.Equals(property.Name, StringTable.Text207(), StringComparison.OrdinalIgnoreCase))
                payload = property.Value.GetString() ?? StringTable.Text002();
            else if (string.Equals(property.Name, StringTable.Text208(), StringComparison.OrdinalIgnoreCase))
                signature = property.Value.GetString() ?? StringTable.Text002();
        }
        // A ticket with an empty payload or an empty signature is rejected as a whole.
        if (payload.Length <= 0 || signature.Length <= 0)
            return null;
        return new SignedTicket { Payload = payload, Signature = signature };
    }

    internal static SignedTicket? ParseText(string? text)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(text ?? StringTable.Text002());
            // An array or other non-object root gives null here, since Read needs an object.
            return Read(doc.RootElement);
        }
        catch
        {
            return null;
        }
    }
}
