/*
 * Normalizes an ISBN, then asks each provider in turn and returns the first non-null answer,
 * naming that provider in the message. An ISBN of the wrong length fails before any provider is
 * asked.
 */
namespace Galrenia.Core.Services;

/// <summary>
/// Asks the providers that the calling program hands in, in the order given.
/// </summary>
public sealed class BookMetadataLookupService : IBookMetadataLookupService
{
    private readonly List<IBookMetadataProvider> _providers;

    public BookMetadataLookupService(IEnumerable<IBookMetadataProvider> providers)
    {
        // The providers are copied into a list once, so every lookup walks the same fixed order.
        _providers = providers.ToList();
    }

    public async Task<BookMetadataLookupResult> LookupAsync(
        string isbn,
        CancellationToken cancellationToken = default)
    {
        // Everything except letters and digits is dropped, so " 3-16-148410-x " becomes
        // "316148410x".
        var normalizedIsbn = string.Concat(isbn.Where(char.IsLetterOrDigit));
        if (normalizedIsbn.EndsWith('x'))
        {
            // Only a trailing lowercase x is upper-cased, giving "316148410X". Letters elsewhere
            // are kept as they are.
            normalizedIsbn = normalizedIsbn[..^1] + "X";
        }

        // Only the length is checked, with no checksum. "3-16-1484" leaves 7 characters and is
        // rejected here.
        if (normalizedIsbn.Length is not (10 or 13))
        {
            return new BookMetadataLookupResult { Message = $"„{isbn.Trim()}“ ist keine gültige ISBN." };
        }

        foreach (var provider in _providers)
        {
            var metadata = await provider.LookupAsync(normalizedIsbn, cancellationToken);
            if (metadata is not null)
            {
                return new BookMetadataLookupResult
                {
                    Succeeded = true,
                    Metadata = metadata,
                    Message = $"Die Buchdaten wurden über „{provider.Name}“ gefunden."
                };
            }
        }

        // The failure message shows the normalized form, not the raw input.
        return new BookMetadataLookupResult { Message = $"Zur ISBN „{normalizedIsbn}“ wurden keine Buchdaten gefunden." };
    }
}
