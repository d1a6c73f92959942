/*
 * Holds one registered reader, active by default. FullName is computed and never serialized, and
 * trimming keeps a missing first or last name from leaving a stray space.
 */
using System.Text.Json.Serialization;

namespace Galrenia.Core.Models;

public sealed class Reader
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string ReaderNumber { get; set; } = string.Empty;
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;

    [JsonIgnore]
    public string FullName => $"{FirstName} {LastName}".Trim();
}
