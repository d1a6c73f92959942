/*
 * Holds one acquisition proposal with its lifecycle status and the moments it was approved,
 * ordered and delivered. StatusText gives a German display label for the status.
 */
using System.Text.Json.Serialization;

namespace Galrenia.Core.Models;

public sealed class AcquisitionProposal
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Title { get; set; } = string.Empty;
    public string Author { get; set; } = string.Empty;
    public string Publisher { get; set; } = string.Empty;
    public string Isbn { get; set; } = string.Empty;
    public decimal EstimatedPrice { get; set; }
    public string Department { get; set; } = string.Empty;
    public AcquisitionStatus Status { get; set; }
    public DateTime? ApprovedAt { get; set; }
    public DateTime? OrderedAt { get; set; }
    public DateTime? DeliveredAt { get; set; }

    /// <summary>
    /// The label is computed from Status and kept out of the JSON. Any enum value without a case,
    /// such as one read from a newer file, falls back to its enum name.
    /// </summary>
    [JsonIgnore]
    public string StatusText => Status switch
    {
        AcquisitionStatus.Proposed => "Vorgeschlagen",
        AcquisitionStatus.Approved => "Genehmigt",
        AcquisitionStatus.Ordered => "Bestellt",
        AcquisitionStatus.Delivered => "Geliefert",
        AcquisitionStatus.Rejected => "Abgelehnt",
        _ => Status.ToString()
    };
}
