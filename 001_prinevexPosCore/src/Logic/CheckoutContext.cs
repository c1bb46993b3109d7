namespace prinevex.Pos.Core.Logic;

/// <summary>Кто, в какой точке и в какой смене продаёт.</summary>
public sealed record CheckoutContext(Guid? CashierUserId, Guid? RetailPointId, Guid? CashShiftId);
