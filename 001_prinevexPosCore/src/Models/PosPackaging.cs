namespace prinevex.Pos.Core.Models;

/// <summary>Способ фасовки товара.</summary>
public enum PosPackaging
{
    /// <summary>Поштучный товар.</summary>
    Piece = 1,
    /// <summary>Весовой товар.</summary>
    Weight = 2,
    /// <summary>Жидкость (объём).</summary>
    Liquid = 3,
}
