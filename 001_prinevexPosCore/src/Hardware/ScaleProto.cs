namespace prinevex.Pos.Core.Hardware;

/// <summary>Протоколы весов: МассаК (два варианта) и CAS.</summary>
public enum ScaleProto
{
    /// <summary>МассаК: кадровый (бинарный) обмен.</summary>
    MassaKFrame,
    /// <summary>МассаК: ASCII-обмен.</summary>
    MassaKAscii,
    /// <summary>CAS.</summary>
    Cas,
}
