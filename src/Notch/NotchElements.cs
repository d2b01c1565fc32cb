/*
 * Gives the island two building blocks: a spring that eases a value toward a target, and a builder
 * that turns a LiquidShape into an outline geometry centred on a canvas. Callers step the spring
 * with elapsed seconds, and Step reports whether it still moved. The path is rebuilt from the
 * current shape values on each call and returned frozen.
 */
using System.Windows;
using System.Windows.Media;
using Notchy.Core;
using Notchy.UI;

namespace Notchy.Notch;

/// <summary>Damped spring toward a target value.</summary>
public class Spring
{
    public double Value, Velocity, Target;
    public double Stiffness, Damping;
    public Spring(double v, double k, double c) { Value = Target = v; Stiffness = k; Damping = c; }
    public bool Step(double dt)
    {
        // Once the spring is within 0.001 of the target and nearly still, the value is pinned to
        // the target and false tells the caller nothing moved.
        var settled = Math.Abs(Value - Target) < 0.001 && Math.Abs(Velocity) < 0.001;
        if (settled) { Value = Target; Velocity = 0; return false; }
        // Splits dt into substeps of at most 4 ms so a long frame gap can't destabilise the
        // integration; e.g. dt 0.015 gives 4 substeps of 3.75 ms.
        var steps = Math.Max(1, (int)Math.Ceiling(dt / 0.004));
        var h = dt / steps;
        for (var i = 0; i < steps; i++)
        {
            var acc = -Stiffness * (Value - Target) - Damping * Velocity;
            // Velocity is updated before position, and the new velocity moves the value in the
            // same substep.
            Velocity += acc * h;
            Value += Velocity * h;
        }
        return true;
    }
    /// <summary>
    /// Jumps straight to v with no motion, so the next Step reports the spring as settled.
    /// </summary>
    public void Snap(double v) { Value = Target = v; Velocity = 0; }
}

/// <summary>Outline of the island: a rectangle with rounded, flared top corners and rounded bottom corners,
/// which can grow a teardrop-shaped drip along its bottom edge.</summary>
public static class LiquidPath
{
    public static Geometry Build(LiquidShape s, double canvasWidth)
    {
        var w = Math.Max(s.Width, 20);
        var h = Math.Max(s.Height, 10);
        var left = (canvasWidth - w) / 2;
        // Clamps keep the shape drawable. E.g. width 200, height 32, top 12 and bottom 20 give tr
        // = min(12, 16) = 12 and br = min(20, 88, 20) = 20.
        var tr = Math.Max(0, Math.Min(s.TopRadius, h / 2));
        var br = Math.Max(0, Math.Min(Math.Min(s.BottomRadius, (w - 2 * tr) / 2), h - tr));

        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            // The figure starts tr to the left of the body, so the top corners curve outward
            // before running down the sides.
            ctx.BeginFigure(new Point(left - tr, 0), isFilled: true, isClosed: true);
            ctx.QuadraticBezierTo(new Point(left, 0), new Point(left, tr), true, true);
            ctx.LineTo(new Point(left, h - br), true, true);
            ctx.QuadraticBezierTo(new Point(left, h), new Point(left + br, h), true, true);

            var drip = s.Drip;
            // Drip half-width grows 2.4 per unit of depth from 44 but stays 2 px inside the flat
            // bottom; below 0.3 depth or a 10 px half-width no drip is drawn.
            var maxHalf = (w - 2 * br) / 2 - 2;
            var half = Math.Min(44 + drip * 2.4, maxHalf);
            if (drip > 0.3 && half > 10)
            {
                var minCx = left + br + half;
                var maxCx = left + w - br - half;
                // The drip centre follows DripX from the canvas centre but is clamped so the drip
                // stays on the flat bottom edge.
                var cx = Math.Max(minCx, Math.Min(maxCx, canvasWidth / 2 + s.DripX));
                ctx.LineTo(new Point(cx - half, h), true, true);
                // Two cubic curves form the teardrop, dipping drip pixels below the bottom edge at
                // cx.
                ctx.BezierTo(new Point(cx - half * 0.5, h), new Point(cx - half * 0.64, h + drip), new Point(cx, h + drip), true, true);
                ctx.BezierTo(new Point(cx + half * 0.64, h + drip), new Point(cx + half * 0.5, h), new Point(cx + half, h), true, true);
            }
            ctx.LineTo(new Point(left + w - br, h), true, true);
            ctx.QuadraticBezierTo(new Point(left + w, h), new Point(left + w, h - br), true, true);
            ctx.LineTo(new Point(left + w, tr), true, true);
            ctx.QuadraticBezierTo(new Point(left + w, 0), new Point(left + w + tr, 0), true, true);
        }
        g.Freeze();
        return g;
    }
}
