using System.Text.Json.Serialization;

namespace VelraRa;

/// <summary>/api/v1/account. EndsAt is in unix seconds; 0 or less means no known expiry.</summary>
record AccountInfo(
    bool active,
    string? plan_name,
    [property: JsonPropertyName("ends_at")] long EndsAt,
    [property: JsonPropertyName("speed_remaining_bytes")] long SpeedRemainingBytes);

/// <summary>A line. unmetered is true for every ordinary line and false for the metered "speed" line.</summary>
record NodeItem(string code, string name, string description, bool unmetered);

/// <summary>/api/v1/nodes.</summary>
record NodeDirectory(List<NodeItem>? nodes);

/// <summary>/api/v1/login.</summary>
record Auth(string token);

/// <summary>/api/v1/client-update.</summary>
record ClientUpdateInfo(string? version, string? notes, string url, string? sha256, long size);
