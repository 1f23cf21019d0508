namespace TormeTec.Core;

// A damped spring: its unit-step response against time in seconds, for the
// given mass, stiffness and damping.
public readonly record struct Spring(double Mass, double Stiffness, double Damping)
{
	// The offset below which the response counts as at rest.
	public const double Rest = 0.0005;

	/// <summary>
	/// Natural frequency in radians per second; about 33.17 for Slide.
	/// </summary>
	public double Omega => Math.Sqrt(Stiffness / Mass);

	/// <summary>
	/// Slide gives 57 / (2 × √1100) ≈ 0.86. That is under 1, so it overshoots before settling.
	/// </summary>
	public double Ratio => Damping / (2 * Math.Sqrt(Stiffness * Mass));

	// The offset from rest at t seconds, 1 at 0, for under-, critically and
	// over-damped springs.
	public double Offset(double t)
	{
		if(t <= 0) return 1;
		var w = Omega;
		switch(Ratio)
		{
			case < 1:
			{
				var wd = w * Math.Sqrt(1 - Ratio * Ratio);
				return Math.Exp(-Ratio * w * t) * (Math.Cos(wd * t) + Ratio * w / wd * Math.Sin(wd * t));
			}
			// Only an exact 1 lands here. Ratios close to it take the formulas on either side.
			case 1:
				return Math.Exp(-w * t) * (1 + w * t);
			default:
			{
				var wd = w * Math.Sqrt(Ratio * Ratio - 1);
				var (r1, r2) = (-Ratio * w + wd, -Ratio * w - wd);
				return (r2 * Math.Exp(r1 * t) - r1 * Math.Exp(r2 * t)) / (r2 - r1);
			}
		}
	}

	// First 1 ms step, within ten seconds, from which the response never leaves
	// Rest, rounded on the millisecond grid.
	public double Settling
	{
		get
		{
			var last = 0.0;
			// Each sample still outside Rest moves last forward, so a late swing back out pushes
			// settling later. A response that never settles yields about 10.
			for(var t = 0.0; t < 10; t += 0.001) if(Math.Abs(Offset(t)) >= Rest) last = t;
			return Math.Round(last + 0.001, 3);
		}
	}

	// The offset at time t, exactly 0 once t reaches settling.
	public double At(double t, double settling) => t >= settling ? 0.0 : Offset(t);

	// Peak excursion past the target, sampled over the first two seconds.
	public double Overshoot
	{
		get
		{
			var peak = 0.0;
			// Rest doubles as the time step here, sampling every half millisecond. A negative
			// offset is past the target, and its size is the overshoot.
			for(var t = 0.0; t < 2; t += Rest) peak = Math.Max(peak, -Offset(t));
			return peak;
		}
	}
}

// The glide: the selected project sliding from its dot up to its row, and the
// fades that go with it.
public static class RailGlide
{
	// The spring that carries it: mass 1, stiffness 1100, damping 57.
	public static readonly Spring Slide = new(1, 1100, 57);

	// Settling of Slide, where Shown reports fully arrived.
	public static readonly double Duration = Slide.Settling;

	// The fades' cubic curves, in and out.
	public static readonly (double a, double b, double c, double d) FadeInCurve = (0.25, 1, 0.5, 1);
	public static readonly (double a, double b, double c, double d) FadeOutCurve = (0.4, 0, 1, 1);

	public const double FadeIn = 0.15;
	public const double FadeOut = 0.1;

	public const int FadeAtMost = 24;

	// At least half a point of travel on an axis counts as movement.
	public const double Least = 0.5;

	// Whether two points are far enough apart on either axis to animate.
	public static bool Moved(Pt from, Pt to) => Math.Abs(from.X - to.X) > Least || Math.Abs(from.Y - to.Y) > Least;

	// The shown position at time t, as a scale of start: start itself at 0,
	// the origin once Duration has passed.
	public static Pt Shown(Pt start, double t)
	{
		// Start is the offset from the destination. The underdamped Slide carries the point
		// briefly past the origin before it comes back.
		var a = Slide.At(t, Duration);
		return new(start.X * a, start.Y * a);
	}
}
