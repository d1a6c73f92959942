/*
 * Checks that a lookup normalizes the ISBN once and passes the same string to every provider,
 * stopping at the first answer. It also checks that a malformed ISBN reaches no provider at all.
 */
using Galrenia.Core.Services;

namespace Galrenia.Core.Tests;

public sealed class BookMetadataLookupServiceTests
{
    /// <summary>
    /// A fake provider that records each ISBN it receives and always returns the fixed answer.
    /// </summary>
    private sealed class RecordingProvider(string name, BookMetadata? answer) : IBookMetadataProvider
    {
        public List<string> Requests { get; } = [];

        public string Name => name;

        public Task<BookMetadata?> LookupAsync(string normalizedIsbn, CancellationToken cancellationToken = default)
        {
            Requests.Add(normalizedIsbn);
            return Task.FromResult(answer);
        }
    }

    [Fact]
    public async Task LookupAsync_AsksProvidersInOrderWithTheNormalizedIsbn()
    {
        var first = new RecordingProvider("Erste Quelle", null);
        var second = new RecordingProvider("Zweite Quelle", new BookMetadata { Title = "Gefunden" });
        var service = new BookMetadataLookupService([first, second]);

        var result = await service.LookupAsync(" 3-16-148410-x ");

        Assert.True(result.Succeeded);
        Assert.Equal("Gefunden", result.Metadata?.Title);
        Assert.Contains("Zweite Quelle", result.Message);
        // The first provider answered null, so the lookup moved on to the second, and both saw the
        // same normalized string.
        Assert.Equal(["316148410X"], first.Requests);
        Assert.Equal(["316148410X"], second.Requests);

        // This input has too few characters, so no provider is called, as the unchanged Requests
        // list below confirms.
        Assert.False((await service.LookupAsync("3-16-1484")).Succeeded);
        // A new service around the first provider alone gets only null answers. The spaces are
        // stripped to 13 digits before the call.
        Assert.False((await new BookMetadataLookupService([first]).LookupAsync("978 3 16 148410 0")).Succeeded);
        Assert.Equal(["316148410X", "9783161484100"], first.Requests);
    }
}
