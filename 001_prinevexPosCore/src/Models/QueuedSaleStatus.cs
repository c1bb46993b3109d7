namespace prinevex.Pos.Core.Models;

/// <summary>Состояние продажи в очереди отправки на сервер.</summary>
public enum QueuedSaleStatus
{
    /// <summary>
    /// Values are persisted in the local queue; renumbering would misread saved sales.
    /// </summary>
    Pending = 0,
    Sent = 1,
    Failed = 2,
}
