/*
 * Declares a named source that looks up a normalized ISBN and returns nullable metadata.
 */
namespace Galrenia.Core.Services;

public interface IBookMetadataProvider
{
    string Name { get; }

    Task<BookMetadata?> LookupAsync(
        string normalizedIsbn,
        CancellationToken cancellationToken = default);
}
