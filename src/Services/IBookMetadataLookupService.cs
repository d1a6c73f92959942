/*
 * Declares a cancellable asynchronous ISBN lookup that returns a result object.
 */
namespace Galrenia.Core.Services;

public interface IBookMetadataLookupService
{
    Task<BookMetadataLookupResult> LookupAsync(
        string isbn,
        CancellationToken cancellationToken = default);
}
