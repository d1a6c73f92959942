/*
 * Enumerates five acquisition states; Proposed is zero, so it is the default.
 */
namespace Galrenia.Core.Models;

public enum AcquisitionStatus
{
    Proposed,
    Approved,
    Ordered,
    Delivered,
    Rejected
}
