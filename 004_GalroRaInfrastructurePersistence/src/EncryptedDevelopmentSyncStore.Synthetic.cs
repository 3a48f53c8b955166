/*
 * Decides whether a sync payload is a synthetic marker for one particular entity, and treats
 * malformed JSON as not synthetic.
 */
using System.Text.Json;

namespace GalroRa.Infrastructure.Persistence;

public sealed partial class EncryptedDevelopmentSyncStore
{
    /// <summary>
    /// True only for a JSON object marked "synthetic": true whose "entityId" names this entity.
    /// </summary>
    private static bool IsSynthetic(string payloadJson, Guid entityId)
    {
        // JsonDocument.Parse throws JsonException on malformed text, which is caught and reported
        // as false.
        try
        {
            using JsonDocument document = JsonDocument.Parse(payloadJson);
            JsonElement root = document.RootElement;
            // Kinds must match exactly, so "synthetic": "true" written as a string fails.
            return root.ValueKind == JsonValueKind.Object &&
                root.TryGetProperty("synthetic", out JsonElement synthetic) && synthetic.ValueKind == JsonValueKind.True &&
                root.TryGetProperty("entityId", out JsonElement id) && id.ValueKind == JsonValueKind.String &&
                Guid.TryParse(id.GetString(), out Guid parsed) && parsed == entityId;
        }
        catch (JsonException) { return false; }
    }
}
