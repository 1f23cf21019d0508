using System;
using System.Collections.Generic;
using System.Windows;
using TormeTec.App.Talk;

namespace TormeTec.App.Canvas;

sealed partial class CanvasWindow : Window, ITalkView
{
	/// <summary>One step of the guided tour: a title and body, and the stages the user works through.</summary>
	public sealed record TourStep(string Title, string Body)
	{
		/// <summary>
		/// When null, Id falls back to Title, so steps sharing a title need keys to stay distinct.
		/// </summary>
		public string? Key { get; init; }

		/// <summary>The key when there is one, else the title.</summary>
		public string Id => Key ?? Title;

		public IReadOnlyList<TourStage>? Task { get; init; }
		public bool Above { get; init; }
		public Action? OnEnter { get; init; }
		/// <summary>
		/// Resolved when called, not when the step is built.
		/// </summary>
		public Func<UIElement>? Aim { get; init; }
		public bool WaitsForNext { get; init; }
		public string? Again { get; init; }
	}

	/// <summary>One stage of a tour step: what to read, what to point at, and when it is done.</summary>
	public sealed record TourStage(string Body, Func<UIElement> Target, Func<bool> Done);
}
