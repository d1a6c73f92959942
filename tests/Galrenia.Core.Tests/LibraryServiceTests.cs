/*
 * Exercises LibraryService end to end against a JSON data file: cataloguing, readers, lending,
 * renewals, reservations, dunning, acquisitions, import, backup and damaged files. Persistence is
 * checked by building a second LibraryService on the same path and reading its Data. Each such
 * assertion therefore expects the first service to have written its change already.
 */
using Galrenia.Core.Models;
using Galrenia.Core.Services;

namespace Galrenia.Core.Tests;

public sealed class LibraryServiceTests : IDisposable
{
    /// <summary>
    /// xUnit creates a fresh class instance for each test, so each test gets its own temporary
    /// folder.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("galrenia-").FullName;

    /// <summary>
    /// A recursive delete removes the data file together with any backup files written into the
    /// folder.
    /// </summary>
    public void Dispose() => Directory.Delete(_directory, recursive: true);

    /// <summary>
    /// With the default name, all services in a test share one file. Another name gives a separate
    /// data file, as the backup test needs.
    /// </summary>
    private LibraryDataStore Store(string name = "daten.json") => new(Path.Combine(_directory, name));

    /// <summary>
    /// The helper asserts success, so a broken setup fails right here. The title is filled in
    /// because a book without a title is refused.
    /// </summary>
    private static Book AddBook(LibraryService service, string inventoryNumber)
    {
        var book = new Book { InventoryNumber = inventoryNumber, Title = "Titel " + inventoryNumber };
        Assert.True(service.AddBook(book).Succeeded);
        return book;
    }

    private static Reader AddReader(LibraryService service, string readerNumber)
    {
        // A last name is required, as the reader test below shows.
        var reader = new Reader { ReaderNumber = readerNumber, FirstName = "Anna", LastName = "Leser " + readerNumber };
        Assert.True(service.AddReader(reader).Succeeded);
        return reader;
    }

    [Fact]
    public void Books_AreCataloguedEditedAndRetired()
    {
        var service = new LibraryService(Store());
        var book = AddBook(service, "B-1");
        // A blank inventory number is refused, and so is a missing title on the next line.
        Assert.False(service.AddBook(new Book { InventoryNumber = " ", Title = "Ohne Nummer" }).Succeeded);
        Assert.False(service.AddBook(new Book { InventoryNumber = "B-2" }).Succeeded);
        // The duplicate check ignores case and surrounding spaces, yet the message repeats the raw
        // input "b-1 ".
        Assert.Equal("Die Buchnummer „b-1 “ ist bereits vergeben.",
            service.AddBook(new Book { InventoryNumber = "b-1 ", Title = "Doppelt" }).Message);

        var loan = service.Checkout(book.Id, AddReader(service, "L-1").Id).Value!;
        // The update object carries a default Status, but the stored book stays Loaned, so an
        // update does not overwrite the lending state.
        Assert.True(service.UpdateBook(new Book { Id = book.Id, InventoryNumber = "B-1", Title = "Neu" }).Succeeded);
        Assert.Equal(BookStatus.Loaned, service.Data.Books.Single().Status);
        // A book on loan cannot be retired.
        Assert.False(service.RetireBook(book.Id).Succeeded);

        service.Reserve(book.Id, AddReader(service, "L-2").Id);
        service.Return(loan.Id);
        // After the return, the open reservation still blocks retirement.
        Assert.Equal("Für dieses Buch besteht noch eine aktive Vorbestellung.", service.RetireBook(book.Id).Message);

        service.CancelReservation(service.Data.Reservations.Single().Id);
        Assert.True(service.RetireBook(book.Id).Succeeded);
        Assert.Equal(BookStatus.Retired, service.Data.Books.Single().Status);
    }

    [Fact]
    public void Readers_AreRegisteredEditedAndDeactivated()
    {
        var service = new LibraryService(Store());
        var reader = AddReader(service, "L-1");
        Assert.False(service.AddReader(new Reader { ReaderNumber = "", LastName = "Ohne" }).Succeeded);
        Assert.False(service.AddReader(new Reader { ReaderNumber = "L-2" }).Succeeded);
        Assert.False(service.AddReader(new Reader { ReaderNumber = "l-1", LastName = "Doppelt" }).Succeeded);

        Assert.True(service.UpdateReader(new Reader { Id = reader.Id, ReaderNumber = "L-1", FirstName = "Berta", LastName = "Neu" }).Succeeded);
        // A second service reads the change back from the file, which proves the update was saved.
        Assert.Equal("Berta Neu", new LibraryService(Store()).Data.Readers.Single().FullName);

        var loan = service.Checkout(AddBook(service, "B-1").Id, reader.Id).Value!;
        // A reader with an open loan cannot be deactivated.
        Assert.False(service.DeactivateReader(reader.Id).Succeeded);
        service.Return(loan.Id);
        Assert.True(service.DeactivateReader(reader.Id).Succeeded);
        Assert.False(service.Data.Readers.Single().IsActive);
    }

    [Fact]
    public void Checkout_LendsForTheLoanPeriodAndRefusesWhatIsNotLendable()
    {
        var service = new LibraryService(Store());
        var book = AddBook(service, "B-1");
        var reader = AddReader(service, "L-1");
        var other = AddReader(service, "L-2");

        // The third argument is the due date. It must fall after the checkout day, so today is
        // refused.
        Assert.Equal("Das Rückgabedatum muss nach dem Ausleihtag liegen.",
            service.Checkout(book.Id, reader.Id, DateTime.Today).Message);
        var loan = service.Checkout(book.Id, reader.Id).Value!;
        // The default loan period is 28 days.
        Assert.Equal(DateTime.Today.AddDays(28), loan.DueDate);
        // The caller's own Book instance changes status, so the service keeps the object it was
        // given rather than a copy.
        Assert.Equal(BookStatus.Loaned, book.Status);
        Assert.Equal("Das Buch ist bereits ausgeliehen.", service.Checkout(book.Id, other.Id).Message);

        service.Reserve(book.Id, other.Id);
        service.Return(loan.Id);
        // Once the book is returned, only the person holding the reservation may borrow it, and
        // that checkout fulfils the reservation.
        Assert.Equal("Das Buch ist für eine andere Person vorbestellt.", service.Checkout(book.Id, reader.Id).Message);
        Assert.True(service.Checkout(book.Id, other.Id).Succeeded);
        Assert.Equal(ReservationStatus.Fulfilled, service.Data.Reservations.Single().Status);

        var retired = AddBook(service, "B-2");
        service.RetireBook(retired.Id);
        Assert.Equal("Ein ausgesondertes Buch kann nicht ausgeliehen werden.", service.Checkout(retired.Id, reader.Id).Message);
        service.DeactivateReader(reader.Id);
        // An inactive reader cannot borrow even an available book.
        Assert.Equal("Die ausgewählte Person ist nicht aktiv.", service.Checkout(AddBook(service, "B-3").Id, reader.Id).Message);
    }

    [Fact]
    public void RenewAndReturn_FollowTheSettingsAndKeepTheDunningFee()
    {
        var service = new LibraryService(Store());
        var reader = AddReader(service, "L-1");
        var other = AddReader(service, "L-2");
        var loan = service.Checkout(AddBook(service, "B-1").Id, reader.Id).Value!;

        Assert.True(service.Renew(loan.Id).Succeeded);
        Assert.True(service.Renew(loan.Id).Succeeded);
        // Each renewal adds 28 days to the current due date: today+28, then +56, then +84, which
        // is 3×28.
        Assert.Equal(DateTime.Today.AddDays(3 * 28), loan.DueDate);
        Assert.Equal("Die maximale Anzahl von 2 Verlängerungen ist erreicht.", service.Renew(loan.Id).Message);

        var book = AddBook(service, "B-2");
        var reservedLoan = service.Checkout(book.Id, reader.Id).Value!;
        service.Reserve(book.Id, other.Id);
        // Renewal is refused while another reader has reserved the book.
        Assert.Equal("Ein vorbestelltes Buch darf nicht verlängert werden.", service.Renew(reservedLoan.Id).Message);

        // Moving the due date 3 days into the past on the returned instance works because the
        // service holds the same object.
        reservedLoan.DueDate = DateTime.Today.AddDays(-3);
        Assert.True(service.Return(reservedLoan.Id).Succeeded);
        // A second return of the same loan fails.
        Assert.False(service.Return(reservedLoan.Id).Succeeded);

        var saved = new LibraryService(Store()).Data;
        var returned = saved.Loans.Single(item => item.Id == reservedLoan.Id);
        Assert.Equal((DateTime?)DateTime.Today, returned.ReturnedAt);
        // A loan 3 days overdue gets dunning level 1 and a 2.50 fee, and both are kept after the
        // return.
        Assert.Equal((1, 2.50m), (returned.DunningLevel, returned.DunningFee));
        var reservation = saved.Reservations.Single();
        Assert.Equal(ReservationStatus.AwaitingPickup, reservation.Status);
        // A return of a reserved book starts a 7-day pickup window and marks both the reservation
        // and the book as awaiting pickup.
        Assert.Equal(DateTime.Today.AddDays(7), reservation.PickupUntil);
        Assert.Equal(BookStatus.AwaitingPickup, saved.Books.Single(item => item.Id == book.Id).Status);
    }

    [Fact]
    public void Reservations_AreTakenCancelledAndExpireWhenNotPickedUp()
    {
        var store = Store();
        var service = new LibraryService(store);
        var book = AddBook(service, "B-1");
        var reader = AddReader(service, "L-1");
        var other = AddReader(service, "L-2");
        // An available book cannot be reserved, since it can simply be borrowed.
        Assert.Equal("Das Buch ist verfügbar und kann direkt ausgeliehen werden.", service.Reserve(book.Id, other.Id).Message);

        var loan = service.Checkout(book.Id, reader.Id).Value!;
        var reservation = service.Reserve(book.Id, other.Id).Value!;
        // Reserving a lent book changes its status from Loaned to Reserved. Cancelling the
        // reservation switches it back, as checked below.
        Assert.Equal(BookStatus.Reserved, book.Status);
        // Only one active reservation per book is allowed.
        Assert.False(service.Reserve(book.Id, AddReader(service, "L-3").Id).Succeeded);
        Assert.True(service.CancelReservation(reservation.Id).Succeeded);
        Assert.Equal((ReservationStatus.Cancelled, BookStatus.Loaned), (reservation.Status, book.Status));

        service.Reserve(book.Id, other.Id);
        service.Return(loan.Id);
        // The file is edited directly through the store to set the pickup deadline to yesterday.
        var data = store.Load();
        data.Reservations.Single(item => item.Status == ReservationStatus.AwaitingPickup).PickupUntil = DateTime.Today.AddDays(-1);
        store.Save(data);

        // Building a new service expires the uncollected reservation and makes the book available
        // again. Last() skips the reservation cancelled earlier.
        var reloaded = new LibraryService(store).Data;
        Assert.Equal(ReservationStatus.Expired, reloaded.Reservations.Last().Status);
        Assert.Equal(BookStatus.Available, reloaded.Books.Single().Status);
    }

    [Fact]
    public void Proposals_AreApprovedOrderedDeliveredOrRejected()
    {
        var service = new LibraryService(Store());
        AddBook(service, "B-1");
        // A blank title is refused.
        Assert.False(service.AddProposal(new AcquisitionProposal { Title = " " }).Succeeded);
        var proposal = new AcquisitionProposal { Title = "Neues Buch", Author = "Autorin", Isbn = "9783161484100", EstimatedPrice = 19.90m };
        Assert.True(service.AddProposal(proposal).Succeeded);

        Assert.Equal("Der Status lautet jetzt „Genehmigt“.", service.AdvanceProposal(proposal.Id).Message);
        Assert.Equal("Der Status lautet jetzt „Bestellt“.", service.AdvanceProposal(proposal.Id).Message);
        // AdvanceProposal only moves Proposed to Approved to Ordered. Delivery needs
        // DeliverProposal with an inventory number.
        Assert.False(service.AdvanceProposal(proposal.Id).Succeeded);
        // Delivery applies the same duplicate check on inventory numbers as AddBook.
        Assert.Equal("Die Buchnummer „B-1“ ist bereits vergeben.", service.DeliverProposal(proposal.Id, "B-1").Message);

        var book = service.DeliverProposal(proposal.Id, " B-2 ").Value!;
        // The inventory number is trimmed, and the new book takes the title and uses the estimated
        // price as its price.
        Assert.Equal(("B-2", "Neues Buch", 19.90m), (book.InventoryNumber, book.Title, book.Price));
        Assert.Equal(AcquisitionStatus.Delivered, proposal.Status);
        // A delivered proposal can no longer be rejected.
        Assert.False(service.RejectProposal(proposal.Id).Succeeded);

        var rejected = new AcquisitionProposal { Title = "Abgelehnt" };
        service.AddProposal(rejected);
        Assert.True(service.RejectProposal(rejected.Id).Succeeded);
        Assert.Equal(AcquisitionStatus.Rejected, new LibraryService(Store()).Data.AcquisitionProposals.Last().Status);
    }

    [Fact]
    public void RefreshDunning_SetsLevelAndFeeByDaysOverdue()
    {
        var service = new LibraryService(Store());
        var reader = AddReader(service, "L-1");
        // Four loans are due 0, 3, 10 and 20 days ago.
        var loans = new[] { 0, 3, 10, 20 }
            .Select(days => (Days: days, Loan: service.Checkout(AddBook(service, "B-" + days).Id, reader.Id).Value!))
            .ToList();
        foreach (var (days, loan) in loans)
        {
            loan.DueDate = DateTime.Today.AddDays(-days);
        }

        // The return value counts the loans that changed. The loan due today is not overdue, so
        // the count is 3.
        Assert.Equal(3, service.RefreshDunning());
        // These four points pin the levels 0 to 3 and the fees 0, 2.50, 5.00 and 10.00. The
        // thresholds between them are not tested here.
        Assert.Equal([(0, 0m), (1, 2.50m), (2, 5.00m), (3, 10.00m)], loans.Select(item => (item.Loan.DunningLevel, item.Loan.DunningFee)));
        // A second call finds nothing new to change and returns 0.
        Assert.Equal(0, service.RefreshDunning());
    }

    [Fact]
    public void AddImportedBooks_SkipsTakenInventoryNumbers()
    {
        var service = new LibraryService(Store());
        AddBook(service, "B-1");
        service.AddImportedBooks([new Book { InventoryNumber = "b-1", Title = "Doppelt" }, new Book { InventoryNumber = "B-2", Title = "Neu" }]);

        // The import skipped the case-insensitive duplicate, kept the rest in order and saved
        // them.
        Assert.Equal(["Titel B-1", "Neu"], new LibraryService(Store()).Data.Books.Select(book => book.Title));
    }

    [Fact]
    public void Backup_RestoresIntoAnotherDataFileWithRelations()
    {
        var service = new LibraryService(Store());
        service.Checkout(AddBook(service, "B-1").Id, AddReader(service, "L-1").Id);
        var backup = Path.Combine(_directory, "sicherung.json");
        service.ExportBackup(backup);

        // The backup is restored into a different data file, not the one it came from.
        new LibraryService(Store("anderer.json")).ImportBackup(backup);

        var loan = new LibraryService(Store("anderer.json")).Data.Loans.Single();
        // After the restore, the loan's Book and Reader references resolve again.
        Assert.Equal(("Titel B-1", "Anna Leser L-1"), (loan.Book?.Title, loan.Reader?.FullName));
    }

    [Fact]
    public void DataFile_KeepsWhatWasSavedAndRejectsDamagedContent()
    {
        var service = new LibraryService(Store());
        var loan = service.Checkout(AddBook(service, "B-1").Id, AddReader(service, "L-1").Id).Value!;

        var data = new LibraryService(Store()).Data;
        var reloaded = data.Loans.Single();
        Assert.Equal((loan.Id, loan.DueDate), (reloaded.Id, reloaded.DueDate));
        // Assert.Same shows that the loaded loan points to the very instances held in the Books
        // and Readers lists.
        Assert.Same(data.Books.Single(), reloaded.Book);
        Assert.Same(data.Readers.Single(), reloaded.Reader);

        File.WriteAllText(Store().FilePath, "{ beschädigt");
        // Malformed JSON makes the constructor throw InvalidDataException.
        Assert.Throws<InvalidDataException>(() => new LibraryService(Store()));
    }
}
