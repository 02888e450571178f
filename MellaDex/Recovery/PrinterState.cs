/*
 * States a printer can be in, from idle through payment to error.
 */
namespace MellaDex.Recovery;

public enum PrinterState
{
    Idle,
    ReceiptOpen,
    StornoOpen,
    ItemsRegistered,
    PaymentStarted,
    Error,
}
