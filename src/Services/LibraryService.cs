/*
 * Keeps an in-memory library catalogue of books, readers, loans, reservations and acquisition
 * proposals, loaded once from a LibraryDataStore and written back after every successful change.
 * Each public operation validates its input against the current Data, mutates the affected records
 * and their BookStatus, then calls Save. Save first runs RepairRelationsAndStates, which expires
 * overdue pickups, rebinds the Book and Reader references of loans and reservations by Id, and
 * recomputes dunning values, and only then persists. Operations report outcomes through
 * OperationResult with German user-facing messages instead of throwing.
 */
using Galrenia.Core.Models;

namespace Galrenia.Core.Services;

public sealed class LibraryService
{
    /// <summary>
    /// The store both loads and persists the data. DataFilePath and the backup export and import
    /// also go through it.
    /// </summary>
    private readonly LibraryDataStore _store;

    public LibraryService(LibraryDataStore store)
    {
        _store = store;
        // Data is repaired right after loading so that expired pickups, navigation references and
        // dunning fees are current before any caller reads them, but nothing is written back until
        // the first Save.
        Data = store.Load();
        RepairRelationsAndStates();
    }

    /// <summary>
    /// Replaced as a whole only by ImportBackup. Every other operation mutates the lists inside it
    /// in place.
    /// </summary>
    public LibraryData Data { get; private set; }

    public string DataFilePath => _store.FilePath;

    public OperationResult AddBook(Book book)
    {
        var validation = ValidateBook(book);
        if (validation.Length > 0)
        {
            return OperationResult.Fail(validation);
        }

        // A caller-supplied Id is kept. Only an empty Guid gets a fresh one, so the same instance
        // added twice would share an Id.
        book.Id = book.Id == Guid.Empty ? Guid.NewGuid() : book.Id;
        book.InventoryNumber = book.InventoryNumber.Trim();
        book.Title = book.Title.Trim();
        // New books always start as Available, whatever status the caller set.
        book.Status = BookStatus.Available;
        Data.Books.Add(book);
        Save();
        return OperationResult.Ok($"„{book.Title}“ wurde in den Buchkatalog aufgenommen.");
    }

    public OperationResult UpdateBook(Book book)
    {
        var existing = Data.Books.FirstOrDefault(item => item.Id == book.Id);
        if (existing is null)
        {
            return OperationResult.Fail("Das ausgewählte Buch wurde nicht gefunden.");
        }

        // Passing the book's own Id lets it keep its current inventory number without being
        // reported as a duplicate of itself.
        var validation = ValidateBook(book, book.Id);
        if (validation.Length > 0)
        {
            return OperationResult.Fail(validation);
        }

        // The stored status is carried over because loan and reservation state, not the edit form,
        // decides whether a book is loaned, reserved or awaiting pickup.
        var status = existing.Status;
        var index = Data.Books.IndexOf(existing);
        book.InventoryNumber = book.InventoryNumber.Trim();
        book.Status = status;
        // The list slot is replaced by the caller's instance. Loans and reservations get rebound
        // to it when Save runs the repair.
        Data.Books[index] = book;
        Save();
        return OperationResult.Ok("Die Buchdaten wurden gespeichert.");
    }

    public OperationResult RetireBook(Guid bookId)
    {
        var book = Data.Books.FirstOrDefault(item => item.Id == bookId);
        if (book is null)
        {
            return OperationResult.Fail("Das ausgewählte Buch wurde nicht gefunden.");
        }

        // Retiring is blocked while the book is on loan or held for someone, so no active loan or
        // reservation ever points at a retired book.
        if (Data.Loans.Any(loan => loan.BookId == bookId && loan.IsActive))
        {
            return OperationResult.Fail("Ein ausgeliehenes Buch kann nicht ausgesondert werden.");
        }

        if (Data.Reservations.Any(reservation => reservation.BookId == bookId &&
                                                 reservation.Status is ReservationStatus.Active or ReservationStatus.AwaitingPickup))
        {
            return OperationResult.Fail("Für dieses Buch besteht noch eine aktive Vorbestellung.");
        }

        book.Status = BookStatus.Retired;
        Save();
        return OperationResult.Ok($"„{book.Title}“ wurde ausgesondert.");
    }

    public OperationResult AddReader(Reader reader)
    {
        var validation = ValidateReader(reader);
        if (validation.Length > 0)
        {
            return OperationResult.Fail(validation);
        }

        reader.Id = reader.Id == Guid.Empty ? Guid.NewGuid() : reader.Id;
        reader.ReaderNumber = reader.ReaderNumber.Trim();
        // New readers are always activated regardless of the flag passed in.
        reader.IsActive = true;
        Data.Readers.Add(reader);
        Save();
        return OperationResult.Ok($"{reader.FullName} wurde in den Leserkatalog aufgenommen.");
    }

    public OperationResult UpdateReader(Reader reader)
    {
        var existing = Data.Readers.FirstOrDefault(item => item.Id == reader.Id);
        if (existing is null)
        {
            return OperationResult.Fail("Die ausgewählte Person wurde nicht gefunden.");
        }

        var validation = ValidateReader(reader, reader.Id);
        if (validation.Length > 0)
        {
            return OperationResult.Fail(validation);
        }

        var index = Data.Readers.IndexOf(existing);
        reader.ReaderNumber = reader.ReaderNumber.Trim();
        Data.Readers[index] = reader;
        Save();
        return OperationResult.Ok("Die Personendaten wurden gespeichert.");
    }

    public OperationResult DeactivateReader(Guid readerId)
    {
        var reader = Data.Readers.FirstOrDefault(item => item.Id == readerId);
        if (reader is null)
        {
            return OperationResult.Fail("Die ausgewählte Person wurde nicht gefunden.");
        }

        // Deactivation requires the reader to have no running loan and no Active or AwaitingPickup
        // reservation, mirroring the rule for retiring books.
        if (Data.Loans.Any(loan => loan.ReaderId == readerId && loan.IsActive))
        {
            return OperationResult.Fail("Eine Person mit laufenden Ausleihen kann nicht deaktiviert werden.");
        }

        if (Data.Reservations.Any(item => item.ReaderId == readerId &&
                                          item.Status is ReservationStatus.Active or ReservationStatus.AwaitingPickup))
        {
            return OperationResult.Fail("Eine Person mit aktiven Vorbestellungen kann nicht deaktiviert werden.");
        }

        reader.IsActive = false;
        Save();
        return OperationResult.Ok($"{reader.FullName} wurde deaktiviert.");
    }

    public OperationResult<Loan> Checkout(Guid bookId, Guid readerId, DateTime? dueDate = null)
    {
        var book = Data.Books.FirstOrDefault(item => item.Id == bookId);
        var reader = Data.Readers.FirstOrDefault(item => item.Id == readerId);
        if (book is null || reader is null)
        {
            return OperationResult<Loan>.Fail("Buch oder ausleihende Person wurde nicht gefunden.");
        }

        if (!reader.IsActive)
        {
            return OperationResult<Loan>.Fail("Die ausgewählte Person ist nicht aktiv.");
        }

        // Any active loan on the book blocks checkout, so a book has at most one active loan at a
        // time.
        if (Data.Loans.Any(loan => loan.BookId == bookId && loan.IsActive))
        {
            return OperationResult<Loan>.Fail("Das Buch ist bereits ausgeliehen.");
        }

        // Only the holder of the book's open reservation may borrow it. If that reader is the
        // borrower, the reservation is fulfilled below.
        var reservation = Data.Reservations.FirstOrDefault(item =>
            item.BookId == bookId && item.Status is ReservationStatus.Active or ReservationStatus.AwaitingPickup);
        if (reservation is not null && reservation.ReaderId != readerId)
        {
            return OperationResult<Loan>.Fail("Das Buch ist für eine andere Person vorbestellt.");
        }

        if (book.Status == BookStatus.Retired)
        {
            return OperationResult<Loan>.Fail("Ein ausgesondertes Buch kann nicht ausgeliehen werden.");
        }

        // Checkout is dated to today at midnight, and the due date is reduced to a date as well.
        // With LoanPeriodDays 28 and checkout on the 1st, the default due date is the 29th.
        var checkoutDate = DateTime.Today;
        var returnDate = (dueDate ?? checkoutDate.AddDays(Data.Settings.LoanPeriodDays)).Date;
        // An explicit dueDate of today or earlier is rejected, so every loan runs at least one
        // day.
        if (returnDate <= checkoutDate)
        {
            return OperationResult<Loan>.Fail("Das Rückgabedatum muss nach dem Ausleihtag liegen.");
        }

        var loan = new Loan
        {
            BookId = book.Id,
            ReaderId = reader.Id,
            CheckoutDate = checkoutDate,
            DueDate = returnDate,
            Book = book,
            Reader = reader
        };
        Data.Loans.Add(loan);
        // Loaned overrides Reserved or AwaitingPickup, because any matching reservation is closed
        // in the same step.
        book.Status = BookStatus.Loaned;
        if (reservation is not null)
        {
            reservation.Status = ReservationStatus.Fulfilled;
            reservation.CompletedAt = DateTime.Now;
        }

        Save();
        return OperationResult<Loan>.Ok(loan,
            $"„{book.Title}“ wurde bis {loan.DueDate:dd.MM.yyyy} an {reader.FullName} ausgeliehen.");
    }

    public OperationResult Renew(Guid loanId)
    {
        var loan = Data.Loans.FirstOrDefault(item => item.Id == loanId && item.IsActive);
        if (loan is null)
        {
            return OperationResult.Fail("Die laufende Ausleihe wurde nicht gefunden.");
        }

        // RenewalCount counts completed renewals. With MaximumRenewals 2, counts 0 and 1 pass and
        // the third attempt fails.
        if (loan.RenewalCount >= Data.Settings.MaximumRenewals)
        {
            return OperationResult.Fail($"Die maximale Anzahl von {Data.Settings.MaximumRenewals} Verlängerungen ist erreicht.");
        }

        // Any open reservation on the book blocks renewal, so the waiting reader is not delayed.
        if (Data.Reservations.Any(item => item.BookId == loan.BookId && item.Status is ReservationStatus.Active or ReservationStatus.AwaitingPickup))
        {
            return OperationResult.Fail("Ein vorbestelltes Buch darf nicht verlängert werden.");
        }

        // The extension runs from the old due date, not from today. A loan due on the 10th with a
        // 28-day period becomes due on the 7th of the following month, even if renewed late.
        loan.DueDate = loan.DueDate.AddDays(Data.Settings.LoanPeriodDays);
        loan.RenewalCount++;
        // Recomputing after the due date moves can lower an overdue loan back to level 0 with no
        // fee.
        UpdateDunningValues(loan);
        Save();
        return OperationResult.Ok($"Die Ausleihe wurde bis {loan.DueDate:dd.MM.yyyy} verlängert.");
    }

    public OperationResult Return(Guid loanId)
    {
        var loan = Data.Loans.FirstOrDefault(item => item.Id == loanId && item.IsActive);
        if (loan is null)
        {
            return OperationResult.Fail("Die laufende Ausleihe wurde nicht gefunden.");
        }

        var book = Data.Books.FirstOrDefault(item => item.Id == loan.BookId);
        if (book is null)
        {
            return OperationResult.Fail("Das zugehörige Buch wurde nicht gefunden.");
        }

        // ReturnedAt is set before the dunning update, so the fee is frozen at the level reached
        // on the return day and stops growing afterwards.
        loan.ReturnedAt = DateTime.Today;
        UpdateDunningValues(loan);

        // Only Active reservations qualify, and the earliest ReservedAt wins. An AwaitingPickup
        // reservation is not promoted again.
        var nextReservation = Data.Reservations
            .Where(item => item.BookId == book.Id && item.Status == ReservationStatus.Active)
            .OrderBy(item => item.ReservedAt)
            .FirstOrDefault();
        if (nextReservation is null)
        {
            book.Status = BookStatus.Available;
        }
        else
        {
            nextReservation.Status = ReservationStatus.AwaitingPickup;
            // The pickup deadline is inclusive. ProcessExpiredReservations expires a reservation
            // only once PickupUntil is before today. With ReservationPickupDays 7 and a return on
            // the 1st, pickup is possible through the 8th.
            nextReservation.PickupUntil = DateTime.Today.AddDays(Data.Settings.ReservationPickupDays);
            book.Status = BookStatus.AwaitingPickup;
        }

        Save();
        return OperationResult.Ok(nextReservation is null
            ? $"„{book.Title}“ wurde zurückgegeben und ist wieder verfügbar."
            : $"„{book.Title}“ wurde zurückgegeben und liegt bis {nextReservation.PickupUntil:dd.MM.yyyy} zur Abholung bereit.");
    }

    public OperationResult<Reservation> Reserve(Guid bookId, Guid readerId)
    {
        var book = Data.Books.FirstOrDefault(item => item.Id == bookId);
        var reader = Data.Readers.FirstOrDefault(item => item.Id == readerId);
        if (book is null || reader is null)
        {
            return OperationResult<Reservation>.Fail("Buch oder vorbestellende Person wurde nicht gefunden.");
        }

        if (!reader.IsActive)
        {
            return OperationResult<Reservation>.Fail("Die ausgewählte Person ist nicht aktiv.");
        }

        // Reservations are accepted only for books that are currently lent out. An available book
        // is meant to be borrowed directly.
        if (!Data.Loans.Any(loan => loan.BookId == bookId && loan.IsActive))
        {
            return OperationResult<Reservation>.Fail("Das Buch ist verfügbar und kann direkt ausgeliehen werden.");
        }

        // At most one Active or AwaitingPickup reservation exists per book, so there is no waiting
        // queue beyond a single reader.
        if (Data.Reservations.Any(item => item.BookId == bookId && item.Status is ReservationStatus.Active or ReservationStatus.AwaitingPickup))
        {
            return OperationResult<Reservation>.Fail("Für das Buch besteht bereits eine Vorbestellung.");
        }

        var reservation = new Reservation
        {
            BookId = bookId,
            ReaderId = readerId,
            Book = book,
            Reader = reader
        };
        Data.Reservations.Add(reservation);
        // Reserved marks a book that is still on loan but already claimed. Checkout and Return
        // overwrite it.
        book.Status = BookStatus.Reserved;
        Save();
        return OperationResult<Reservation>.Ok(reservation, $"„{book.Title}“ wurde für {reader.FullName} vorbestellt.");
    }

    public OperationResult CancelReservation(Guid reservationId)
    {
        var reservation = Data.Reservations.FirstOrDefault(item =>
            item.Id == reservationId && item.Status is ReservationStatus.Active or ReservationStatus.AwaitingPickup);
        if (reservation is null)
        {
            return OperationResult.Fail("Die aktive Vorbestellung wurde nicht gefunden.");
        }

        reservation.Status = ReservationStatus.Cancelled;
        reservation.CompletedAt = DateTime.Now;
        var book = Data.Books.FirstOrDefault(item => item.Id == reservation.BookId);
        if (book is not null)
        {
            var hasLoan = Data.Loans.Any(item => item.BookId == book.Id && item.IsActive);
            // The status is recomputed from the loans instead of being restored, so cancelling an
            // AwaitingPickup reservation frees the book immediately.
            book.Status = hasLoan ? BookStatus.Loaned : BookStatus.Available;
        }

        Save();
        return OperationResult.Ok("Die Vorbestellung wurde storniert.");
    }

    public OperationResult AddProposal(AcquisitionProposal proposal)
    {
        // The title is the only required field. Other fields, including the initial Status, stay
        // as the caller set them.
        if (string.IsNullOrWhiteSpace(proposal.Title))
        {
            return OperationResult.Fail("Bitte einen Buchtitel angeben.");
        }

        proposal.Id = proposal.Id == Guid.Empty ? Guid.NewGuid() : proposal.Id;
        Data.AcquisitionProposals.Add(proposal);
        Save();
        return OperationResult.Ok($"Der Vorschlag „{proposal.Title}“ wurde aufgenommen.");
    }

    public OperationResult AdvanceProposal(Guid proposalId)
    {
        var proposal = Data.AcquisitionProposals.FirstOrDefault(item => item.Id == proposalId);
        if (proposal is null)
        {
            return OperationResult.Fail("Der Anschaffungsvorschlag wurde nicht gefunden.");
        }

        // Proposals advance one step per call: Proposed to Approved, then Approved to Ordered.
        // Leaving Ordered needs DeliverProposal because an inventory number must be supplied.
        switch (proposal.Status)
        {
            case AcquisitionStatus.Proposed:
                proposal.Status = AcquisitionStatus.Approved;
                proposal.ApprovedAt = DateTime.Today;
                break;
            case AcquisitionStatus.Approved:
                proposal.Status = AcquisitionStatus.Ordered;
                proposal.OrderedAt = DateTime.Today;
                break;
            case AcquisitionStatus.Ordered:
                return OperationResult.Fail("Bei Lieferung muss eine eindeutige Buchnummer vergeben werden.");
            default:
                return OperationResult.Fail("Dieser Vorgang kann nicht weitergeführt werden.");
        }

        Save();
        return OperationResult.Ok($"Der Status lautet jetzt „{proposal.StatusText}“.");
    }

    public OperationResult<Book> DeliverProposal(Guid proposalId, string inventoryNumber)
    {
        var proposal = Data.AcquisitionProposals.FirstOrDefault(item =>
            item.Id == proposalId && item.Status == AcquisitionStatus.Ordered);
        if (proposal is null)
        {
            return OperationResult<Book>.Fail("Es wurde keine bestellte Position ausgewählt.");
        }

        // The new book copies the proposal's catalogue data, and the estimated price becomes the
        // book's price.
        var book = new Book
        {
            InventoryNumber = inventoryNumber.Trim(),
            Title = proposal.Title,
            Author = proposal.Author,
            Publisher = proposal.Publisher,
            Isbn = proposal.Isbn,
            Price = proposal.EstimatedPrice,
            Department = proposal.Department,
            AcquiredAt = DateTime.Today
        };
        // AddBook applies the inventory-number and title validation and saves the book. If it
        // fails, the proposal stays Ordered and can be delivered again with another number.
        var result = AddBook(book);
        if (!result.Succeeded)
        {
            return OperationResult<Book>.Fail(result.Message);
        }

        proposal.Status = AcquisitionStatus.Delivered;
        proposal.DeliveredAt = DateTime.Today;
        // A second save persists the proposal's Delivered state. The book itself was already
        // written by AddBook.
        Save();
        return OperationResult<Book>.Ok(book, $"„{book.Title}“ wurde als Lieferung in den Buchkatalog aufgenommen.");
    }

    public OperationResult RejectProposal(Guid proposalId)
    {
        var proposal = Data.AcquisitionProposals.FirstOrDefault(item => item.Id == proposalId);
        if (proposal is null)
        {
            return OperationResult.Fail("Der Anschaffungsvorschlag wurde nicht gefunden.");
        }

        // Any status other than Delivered or Rejected can be rejected, including Ordered.
        if (proposal.Status is AcquisitionStatus.Delivered or AcquisitionStatus.Rejected)
        {
            return OperationResult.Fail("Dieser Vorgang kann nicht abgelehnt werden.");
        }

        proposal.Status = AcquisitionStatus.Rejected;
        Save();
        return OperationResult.Ok($"Der Vorschlag „{proposal.Title}“ wurde abgelehnt.");
    }

    /// <summary>
    /// Returns how many active loans changed level or fee. On the same day, the recomputation
    /// inside Save produces the same values, so the count reflects this call.
    /// </summary>
    public int RefreshDunning()
    {
        var changed = 0;
        foreach (var loan in Data.Loans.Where(item => item.IsActive))
        {
            var previousLevel = loan.DunningLevel;
            var previousFee = loan.DunningFee;
            UpdateDunningValues(loan);
            if (previousLevel != loan.DunningLevel || previousFee != loan.DunningFee)
            {
                changed++;
            }
        }

        Save();
        return changed;
    }

    public void AddImportedBooks(IEnumerable<Book> books)
    {
        foreach (var book in books)
        {
            book.InventoryNumber = book.InventoryNumber.Trim();
            // Duplicates are detected case-insensitively against the catalogue, including books
            // added earlier in the same batch, and skipped silently. No other validation runs, and
            // Id and Status stay as supplied.
            if (!Data.Books.Any(item => item.InventoryNumber.Equals(book.InventoryNumber, StringComparison.OrdinalIgnoreCase)))
            {
                Data.Books.Add(book);
            }
        }

        Save();
    }

    /// <summary>
    /// Writes the current in-memory Data without saving or repairing it first.
    /// </summary>
    public void ExportBackup(string destination) => _store.Export(destination, Data);

    public void ImportBackup(string source)
    {
        // The imported data replaces everything in memory, then is repaired and written to the
        // regular data file.
        Data = _store.ImportBackup(source);
        RepairRelationsAndStates();
        Save();
    }

    /// <summary>
    /// Returns an empty string when valid, otherwise the first failing message, and callers test
    /// Length. existingId excludes the record being edited from the duplicate check.
    /// </summary>
    private string ValidateBook(Book book, Guid? existingId = null)
    {
        if (string.IsNullOrWhiteSpace(book.InventoryNumber))
        {
            return "Bitte eine eindeutige Buchnummer angeben.";
        }

        if (string.IsNullOrWhiteSpace(book.Title))
        {
            return "Bitte einen Buchtitel angeben.";
        }

        // The candidate number is trimmed before comparing, so " A-12 " collides with a stored
        // "a-12".
        var duplicate = Data.Books.Any(item => (!existingId.HasValue || item.Id != existingId.Value) &&
                                               item.InventoryNumber.Equals(book.InventoryNumber.Trim(),
                                                   StringComparison.OrdinalIgnoreCase));
        return duplicate ? $"Die Buchnummer „{book.InventoryNumber}“ ist bereits vergeben." : string.Empty;
    }

    private string ValidateReader(Reader reader, Guid? existingId = null)
    {
        if (string.IsNullOrWhiteSpace(reader.ReaderNumber))
        {
            return "Bitte eine eindeutige Leser- oder Matrikelnummer angeben.";
        }

        if (string.IsNullOrWhiteSpace(reader.LastName))
        {
            return "Bitte einen Nachnamen angeben.";
        }

        // Same uniqueness rule as for books: trimmed and case-insensitive, ignoring the reader
        // being updated.
        var duplicate = Data.Readers.Any(item => (!existingId.HasValue || item.Id != existingId.Value) &&
                                                 item.ReaderNumber.Equals(reader.ReaderNumber.Trim(),
                                                     StringComparison.OrdinalIgnoreCase));
        return duplicate ? $"Die Nummer „{reader.ReaderNumber}“ ist bereits vergeben." : string.Empty;
    }

    /// <summary>
    /// Runs on load, import and before every save. Expiry runs first so that book statuses are
    /// settled before references and fees are refreshed.
    /// </summary>
    private void RepairRelationsAndStates()
    {
        ProcessExpiredReservations();

        foreach (var loan in Data.Loans)
        {
            // A loan whose book or reader Id no longer matches gets a null reference here rather
            // than failing.
            loan.Book = Data.Books.FirstOrDefault(book => book.Id == loan.BookId);
            loan.Reader = Data.Readers.FirstOrDefault(reader => reader.Id == loan.ReaderId);
            UpdateDunningValues(loan);
        }

        foreach (var reservation in Data.Reservations)
        {
            reservation.Book = Data.Books.FirstOrDefault(book => book.Id == reservation.BookId);
            reservation.Reader = Data.Readers.FirstOrDefault(reader => reader.Id == reservation.ReaderId);
        }
    }

    private void ProcessExpiredReservations()
    {
        // Expires pickups whose deadline date lies before today. A reservation due today survives
        // until tomorrow's first repair.
        foreach (var reservation in Data.Reservations.Where(item =>
                     item.Status == ReservationStatus.AwaitingPickup && item.PickupUntil.HasValue &&
                     item.PickupUntil.Value.Date < DateTime.Today))
        {
            reservation.Status = ReservationStatus.Expired;
            reservation.CompletedAt = DateTime.Now;
            var book = Data.Books.FirstOrDefault(item => item.Id == reservation.BookId);
            // The book is freed only if no active loan exists. A book already lent out again keeps
            // its loan-driven status.
            if (book is not null && !Data.Loans.Any(item => item.BookId == book.Id && item.IsActive))
            {
                book.Status = BookStatus.Available;
            }
        }
    }

    /// <summary>
    /// Derives the dunning level and fee from days overdue. It measures up to the return date for
    /// returned loans, and up to today for running ones.
    /// </summary>
    private static void UpdateDunningValues(Loan loan)
    {
        // Inactive loans with no ReturnedAt are skipped, leaving their stored dunning values
        // untouched.
        if (!loan.IsActive && loan.ReturnedAt is null)
        {
            return;
        }

        var comparisonDate = loan.ReturnedAt?.Date ?? DateTime.Today;
        // Days are clamped at zero, so early returns count as on time. Due on the 10th and
        // measured on the 18th gives 8 days, which is level 2 with a 5.00 fee. 7 days gives level
        // 1 with 2.50, and 15 days gives level 3 with 10.00.
        var days = Math.Max(0, (comparisonDate - loan.DueDate.Date).Days);
        (loan.DunningLevel, loan.DunningFee) = days switch
        {
            0 => (0, 0m),
            <= 7 => (1, 2.50m),
            <= 14 => (2, 5.00m),
            _ => (3, 10.00m)
        };
    }

    private void Save()
    {
        // Repairing before writing ensures the persisted file never holds stale expiry or dunning
        // state, whichever operation triggered the save.
        RepairRelationsAndStates();
        _store.Save(Data);
    }
}
