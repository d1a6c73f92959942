/*
 * Defines the library's persisted data model, with LibraryData as the root that holds every
 * collection plus the settings. Loans and reservations refer to books and readers by Guid. Their
 * Book and Reader navigation properties and their computed properties carry JsonIgnore, so
 * System.Text.Json writes only the Ids and the stored fields. After deserialization the navigation
 * properties stay null until something sets them.
 */
using System.Text.Json.Serialization;

namespace Galrenia.Core.Models;

public sealed class LibraryData
{
    /// <summary>
    /// New instances start at 2, and JSON that lacks this property leaves it at 2.
    /// </summary>
    public int DataVersion { get; set; } = 2;
    public List<Book> Books { get; set; } = [];
    public List<Reader> Readers { get; set; } = [];
    public List<Loan> Loans { get; set; } = [];
    public List<Reservation> Reservations { get; set; } = [];
    public List<AcquisitionProposal> AcquisitionProposals { get; set; } = [];
    public LibrarySettings Settings { get; set; } = new();
}

public sealed class LibrarySettings
{
    public int LoanPeriodDays { get; set; } = 28;
    public int MaximumRenewals { get; set; } = 2;
    public int ReservationPickupDays { get; set; } = 7;
}

public enum BookStatus
{
    Available,
    Loaned,
    Reserved,
    AwaitingPickup,
    Retired
}

public enum ReservationStatus
{
    Active,
    AwaitingPickup,
    Fulfilled,
    Cancelled,
    Expired
}

public sealed class Loan
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid BookId { get; set; }
    public Guid ReaderId { get; set; }
    public DateTime CheckoutDate { get; set; } = DateTime.Today;
    /// <summary>
    /// Defaults to today plus 28 days, so a checkout on day 10 is due on day 38.
    /// </summary>
    public DateTime DueDate { get; set; } = DateTime.Today.AddDays(28);
    public DateTime? ReturnedAt { get; set; }
    public int RenewalCount { get; set; }
    public int DunningLevel { get; set; }
    public decimal DunningFee { get; set; }

    [JsonIgnore]
    public Book? Book { get; set; }

    [JsonIgnore]
    public Reader? Reader { get; set; }

    [JsonIgnore]
    public bool IsActive => ReturnedAt is null;

    /// <summary>
    /// Compares whole dates, so a loan due today becomes overdue only tomorrow, and a returned loan
    /// never counts as overdue.
    /// </summary>
    [JsonIgnore]
    public bool IsOverdue => IsActive && DueDate.Date < DateTime.Today;

    /// <summary>
    /// An open loan shows either the overdue text with its dunning level or the running text, and a
    /// returned loan shows its return date as dd.MM.yyyy.
    /// </summary>
    [JsonIgnore]
    public string StatusText => ReturnedAt is null
        ? IsOverdue ? $"Überfällig · Mahnstufe {DunningLevel}" : "Laufend"
        : $"Zurückgegeben am {ReturnedAt:dd.MM.yyyy}";
}

public sealed class Reservation
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid BookId { get; set; }
    public Guid ReaderId { get; set; }
    /// <summary>
    /// Unlike the loan dates, this keeps the time of day.
    /// </summary>
    public DateTime ReservedAt { get; set; } = DateTime.Now;
    public DateTime? PickupUntil { get; set; }
    public DateTime? CompletedAt { get; set; }
    /// <summary>
    /// Defaults to Active, the enum's zero value, so a new reservation starts out waiting.
    /// </summary>
    public ReservationStatus Status { get; set; }

    [JsonIgnore]
    public Book? Book { get; set; }

    [JsonIgnore]
    public Reader? Reader { get; set; }

    [JsonIgnore]
    public string StatusText => Status switch
    {
        ReservationStatus.Active => "Wartet auf Rückgabe",
        ReservationStatus.AwaitingPickup => "Zur Abholung",
        ReservationStatus.Fulfilled => "Erfüllt",
        ReservationStatus.Cancelled => "Storniert",
        ReservationStatus.Expired => "Abgelaufen",
        _ => Status.ToString()
    };
}
