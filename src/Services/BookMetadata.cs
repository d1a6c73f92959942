/*
 * Carries the bibliographic data found for an ISBN, and the outcome of a lookup: a success flag,
 * the data when found and a message for the user.
 */
namespace Galrenia.Core.Services;

public sealed class BookMetadata
{
    public string Isbn { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Author { get; set; } = string.Empty;
    public string Publisher { get; set; } = string.Empty;
}

public sealed class BookMetadataLookupResult
{
    public bool Succeeded { get; set; }
    public BookMetadata? Metadata { get; set; }
    public string Message { get; set; } = string.Empty;
}
