namespace prinevex.Pos.Core.Auth;

/// <summary>Решает, может ли кассир работать на этом устройстве.</summary>
public static class DeviceRegistration
{
    /// <param name="devicePoint">Касса, к которой привязано устройство.</param>
    /// <param name="canManagePoints">Может ли пользователь управлять кассами.</param>
    /// <param name="assignedPoints">Кассы, назначенные пользователю.</param>
    public static Decision Evaluate(Guid? devicePoint, bool canManagePoints,
        IReadOnlyCollection<Guid> assignedPoints)
    {
        // An unbound device is only bindable by someone who can manage points; others are stopped
        // outright.
        if (devicePoint is null)
            return canManagePoints ? Decision.NeedSelection : Decision.NotRegistered;
        // Managers may work on any bound point, even one not assigned to them.
        if (canManagePoints) return Decision.Proceed;
        return assignedPoints.Contains(devicePoint.Value) ? Decision.Proceed : Decision.NotAssigned;
    }

    public enum Decision
    {
        /// <summary>Можно работать.</summary>
        Proceed,

        /// <summary>Устройство не привязано — пользователь выбирает кассу.</summary>
        NeedSelection,

        /// <summary>Устройство не привязано, а выбрать кассу пользователь не вправе.</summary>
        NotRegistered,

        /// <summary>Касса устройства не назначена этому пользователю.</summary>
        NotAssigned,
    }
}
