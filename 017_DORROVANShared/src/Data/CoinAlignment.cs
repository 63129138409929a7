namespace DORROVAN.Shared.Data;

/// <summary>
/// Controls how a FreePlacement landing pad aligns its coin-stack piles.
/// Medal positions piles along a 45 degree diagonal, alternating left and right by
/// stack-slot parity. Coin rests every pile on the pad's bottom edge, with a 180 degree
/// toggle between piles that the landing pad's AlternatingItems option controls.
/// </summary>
public enum CoinAlignment
{
    /// <summary>
    /// Medal is 0, so an unset alignment means Medal.
    /// </summary>
    Medal,
    Coin
}
