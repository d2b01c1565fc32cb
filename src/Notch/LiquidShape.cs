namespace Notchy.Notch;

/// <summary>Geometry-only description of the notch shape.</summary>
public struct LiquidShape
{
    /// <summary>
    /// A plain value struct: copies are independent and default leaves every field zero.
    /// </summary>
    public double Width, Height, TopRadius, BottomRadius, Drip, DripX;
}
