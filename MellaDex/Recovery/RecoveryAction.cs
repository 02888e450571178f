/*
 * Outcomes a recovery step can report, from nothing needed to manual review.
 */
namespace MellaDex.Recovery;

public enum RecoveryAction
{
    NoneNeeded,
    Completed,
    VoidAndRequeue,
    VoidOrphaned,
    Reconciled,
    ManualReview,
    Error,
}
