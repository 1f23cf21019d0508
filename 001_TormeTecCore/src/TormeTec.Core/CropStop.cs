namespace TormeTec.Core;

/// <summary>
/// Keeps a crop view's camera movement against a stop. <see cref="Want"/> is
/// where the region should be and <see cref="Got"/> where it is; an axis takes
/// part only when it moves.
/// </summary>
public record struct CropStop(Pt Want, Pt Got, bool MovesX, bool MovesY)
{
	/// <summary>How far inside the view's edges the region is kept, in units.</summary>
	public const double Margin = 40;

	/// <summary>
	/// How far the region may sit off the wanted place on an axis before that
	/// axis pulls at the stop, in units.
	/// </summary>
	public const double Pull = 12;

	/// <summary>A pan step shorter than this is no step at all.</summary>
	private const double LeastStep = 0.5;

	/// <summary>How close to the wanted place counts as resting at the stop.</summary>
	private const double AtStopReach = 4;

	/// <summary>The slack allowed at the view's edges.</summary>
	private const double EdgeSlack = 1;

	/// <summary>What drives one axis's pull.</summary>
	private enum Kind { None, AtStop, OutOfSight, Past }

	/// <summary>
	/// Whether each axis may still give a jolt. An axis is spent by its jolt and
	/// armed again once it rests at the stop; the caller keeps this across frames.
	/// </summary>
	public struct Armed
	{
		public bool X = true;
		public bool Y = true;

		public Armed() { }
	}

	/// <summary>
	/// One step of a pan by <paramref name="wanted"/>, cut short on an axis
	/// where it would carry the region past the view's margin. Axes that do not
	/// move give zero.
	/// </summary>
	public readonly Pt Pan(Pt wanted, Rct view)
	{
		return new Pt(MovesX ? PanAxis(wanted.X, Want.X, Got.X, view.MinX, view.MaxX) : 0,
			MovesY ? PanAxis(wanted.Y, Want.Y, Got.Y, view.MinY, view.MaxY) : 0);
	}

	private static double PanAxis(double d, double want, double got, double low, double high)
	{
		// Only a step away from the wanted place is limited, and then by the
		// room left up to the margin.
		double overshoot;
		// A step is limited only when it heads away from the wanted place. Within EdgeSlack of the
		// wanted place, any step passes whole.
		if (d > 0 && want < got - EdgeSlack)
		{
			// This is the room left before the margin. With high 500 and got 450 it is 10, so a
			// step of 25 is cut to 10.
			overshoot = high - Margin - got;
		}
		else if (d < 0 && want > got + EdgeSlack)
		{
			overshoot = got - (low + Margin);
		}
		else
		{
			return d;
		}

		var pull = System.Math.Min(System.Math.Abs(d), overshoot);
		// Anything under LeastStep becomes no step, including a negative room when the region is
		// already past the margin. The sign of d is then put back.
		return pull < LeastStep ? 0 : (d > 0 ? pull : -pull);
	}

	/// <summary>
	/// A one-unit nudge toward the wanted place on each axis that is past it
	/// and still armed; the nudge spends that axis's arm. An axis resting at the
	/// stop is armed again. Nothing is given while panning, or when either axis
	/// has the region out of sight.
	/// </summary>
	public readonly Pt Jolt(Rct view, ref Armed armed, bool panning = false)
	{
		// An axis that does not move reads as None, so its arm is never touched.
		var (kindX, pullX) = MovesX ? PullOf(Want.X, Got.X, view.MinX, view.MaxX) : (Kind.None, 0d);
		var (kindY, pullY) = MovesY ? PullOf(Want.Y, Got.Y, view.MinY, view.MaxY) : (Kind.None, 0d);

		// Re-armed before the pan checks, so resting at the stop counts even
		// while a pan owns the frame.
		if (kindX == Kind.AtStop) { armed.X = true; }
		if (kindY == Kind.AtStop) { armed.Y = true; }

		if (panning || kindX == Kind.OutOfSight || kindY == Kind.OutOfSight)
		{
			return Pt.Zero;
		}

		var dx = 0d;
		var dy = 0d;

		// An armed axis past the stop gives one unit and disarms. A region held away from the stop
		// therefore gives one jolt until it rests there again.
		if (kindX == Kind.Past && armed.X)
		{
			dx = pullX;
			armed.X = false;
		}
		if (kindY == Kind.Past && armed.Y)
		{
			dy = pullY;
			armed.Y = false;
		}

		return new Pt(dx, dy);
	}

	private static (Kind What, double Dir) PullOf(double want, double got, double low, double high)
	{
		var off = want - got;
		if (System.Math.Abs(off) < AtStopReach)
		{
			return (Kind.AtStop, 0);
		}
		// Offsets from AtStopReach to Pull (4 to 12) give None, which means no jolt and no re-arm.
		// The test is negated so a NaN offset also lands here.
		if (!(System.Math.Abs(off) > Pull))
		{
			return (Kind.None, 0);
		}
		// The region is past the view's margin on the side it would move to.
		if (off < 0 ? got < low + Margin - EdgeSlack : got > high - Margin + EdgeSlack)
		{
			return (Kind.OutOfSight, 0);
		}
		// Dir points from got toward want.
		return (Kind.Past, off < 0 ? -1 : 1);
	}
}
