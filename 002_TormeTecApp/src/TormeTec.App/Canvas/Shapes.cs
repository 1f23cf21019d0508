/*
 * Turns the outline steps from TormeTec.Core's Squircle into a SkiaSharp path, mapping each point
 * through Renderer.P; the SKRect overload and the AddSquircle extension both build on that
 * conversion.
 */
using TormeTec.Core;
using SkiaSharp;

namespace TormeTec.App.Canvas;

/// <summary>
/// The rectangle's outline, as a path. The shape itself is decided in
/// TormeTec.Core (Squircle).
/// </summary>
static class Shapes {
	public static SKPath Squircle(Rct r, double radius) {
		var path = new SKPath();
		foreach (var step in TormeTec.Core.Squircle.Path(r, radius)) {
			switch (step.Op) {
				case TormeTec.Core.Squircle.Op.Move: path.MoveTo(Renderer.P(step.P)); break;
				case TormeTec.Core.Squircle.Op.Line: path.LineTo(Renderer.P(step.P)); break;
				case TormeTec.Core.Squircle.Op.Cubic: path.CubicTo(Renderer.P(step.C1), Renderer.P(step.C2), Renderer.P(step.P)); break;
				case TormeTec.Core.Squircle.Op.Close: path.Close(); break;
			}
		}
		return path;
	}

	/// <summary>
	/// SKRect(10, 20, 110, 70) becomes Rct(10, 20, 100, 50), since width and height are passed
	/// rather than right and bottom.
	/// </summary>
	public static SKPath Squircle(SKRect r, float radius) => Squircle(new Rct(r.Left, r.Top, r.Width, r.Height), radius);

	public static void AddSquircle(this SKPath path, SKRect r, float radius) {
		// The temporary path is disposed once AddPath has appended its contours.
		using var shape = Squircle(r, radius);
		path.AddPath(shape);
	}
}
