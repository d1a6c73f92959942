/*
 * Runs one lending cycle: it catalogues a book and a reader, lends the book and returns it. Each
 * result message is printed, and the program exits with 1 at the first failure and 0 when all
 * steps succeed.
 */
using Galrenia.Core.Models;
using Galrenia.Core.Services;

var service = new LibraryService(new LibraryDataStore(args.FirstOrDefault()));
var book = new Book { InventoryNumber = "B-0001", Title = "Der Zauberberg", Author = "Thomas Mann" };
var reader = new Reader { ReaderNumber = "L-0001", FirstName = "Anna", LastName = "Berger" };

// Because || short-circuits, the reader is not added when adding the book fails.
if (!Print(service.AddBook(book)) || !Print(service.AddReader(reader)))
{
    return 1;
}

var checkout = service.Checkout(book.Id, reader.Id);
Console.WriteLine(checkout.Message);
if (!checkout.Succeeded)
{
    return 1;
}

// Value is set here because a failed checkout already returned above.
return Print(service.Return(checkout.Value!.Id)) ? 0 : 1;

static bool Print(OperationResult result)
{
    Console.WriteLine(result.Message);
    return result.Succeeded;
}
