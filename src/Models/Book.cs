/*
 * Holds one catalogued book. A new instance gets a fresh random Id and today's date as AcquiredAt,
 * and its text fields start empty rather than null.
 */
namespace Galrenia.Core.Models;

public sealed class Book
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string InventoryNumber { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Author { get; set; } = string.Empty;
    public string Publisher { get; set; } = string.Empty;
    public string Isbn { get; set; } = string.Empty;
    public decimal Price { get; set; }
    public string Department { get; set; } = string.Empty;
    public DateTime AcquiredAt { get; set; } = DateTime.Today;
    public BookStatus Status { get; set; }
}
