using System;
using Godot;
using HorrorTag.Core;
using FileAccess = Godot.FileAccess;

namespace HorrorTag.Godot;

public partial class GameRoot
{
	private sealed partial class CasinoTableView : Control
	{
		/// <summary>
		/// The wheel is flattened on Y to give a tilted perspective.
		/// </summary>
		private const float WheelYScale = 0.78f;
		/// <summary>
		/// There are 37 pockets, each taking Tau/37 of the wheel, which is about 0.17 radians.
		/// </summary>
		private const float PocketArc = Mathf.Tau / 37f;
		private const float GridLeft = 116f;
		private const float GridTop = 336f;
		private const float CellWidth = 42.5f;
		private const float CellHeight = 30f;
		public event Action? LeverPulled;
		public event Action<CasinoRouletteBet>? BetPicked;
		public Texture2D? WoodGrain { get; init; }
		public bool Roulette { get; set; }
		public bool Rolling { get; set; }
		public float Progress { get; set; }
		public float WheelAngle { get; set; }
		public int? WinningNumber { get; set; }

		public override void _Draw()
		{
			if (Roulette) DrawRoulette();
			else DrawSlotCabinet();
		}

		public void SetSlots(CasinoSlotsResult result)
		{
			Reels[0] = result.First;
			Reels[1] = result.Second;
			Reels[2] = result.Third;
		}

		/// <summary>
		/// Rotates the wheel so the pocket holding the number lands at angle zero. The third pocket
		/// in WheelOrder, at index 2, gives -2 × Tau/37. A number not on the wheel returns 0.
		/// </summary>
		public float RouletteTargetAngle(int number)
		{
			var order = CasinoRules.WheelOrder;
			for (int index = 0; index < order.Count; index++)
				if (order[index] == number) return -index * PocketArc;
			return 0;
		}

		private static StyleBoxFlat Surface(string color, string border, int radius, int borderWidth)
		{
			var box = new StyleBoxFlat { BgColor = new Color(color), BorderColor = new Color(border), CornerDetail = 8, AntiAliasing = true };
			box.SetCornerRadiusAll(radius);
			box.SetBorderWidthAll(borderWidth);
			return box;
		}

		private void DrawCentered(string value, Vector2 center, int size, Color color)
		{
			var font = ThemeDB.FallbackFont;
			var measured = font.GetStringSize(value, HorizontalAlignment.Left, -1, size);
			// The string is drawn left-aligned and shifted by half its measured width. The 0.37 ×
			// size offset on Y centres the glyphs vertically around the baseline.
			DrawString(font, new(center.X - measured.X * .5f, center.Y + size * .37f), value, HorizontalAlignment.Left, -1, size, color);
		}

		private void Rivet(Vector2 point, float radius = 3.8f)
		{
			DrawCircle(point, radius + 1.2f, DarkBrass, true, -1, true);
			DrawCircle(point, radius, Brass, true, -1, true);
			// The diagonal slot runs 0.57 of the radius each way from the centre, so it stays
			// inside the head.
			DrawLine(point - Vector2.One * radius * .57f, point + Vector2.One * radius * .57f, DarkBrass, 1.2f, true);
		}

		private void DrawBoxNumber(Rect2 area, int number)
		{
			bool selected = Bet.Kind == CasinoRouletteBetKind.Number && Bet.Number == number;
			var color = PocketColor(number);
			// Shrinking by 1.2 leaves a gap between neighbouring cells so their borders don't
			// overlap.
			DrawRect(area.Grow(-1.2f), selected ? color.Lightened(.12f) : color, true);
			DrawRect(area.Grow(-1.2f), selected ? BrightBrass : DarkBrass, false, selected ? 2 : 1, true);
			DrawCentered(number.ToString(), area.GetCenter(), 16, Bone);
		}

		private void DrawColorBet(Rect2 area, string title, CasinoRouletteBetKind kind, Color color)
		{
			bool selected = Bet.Kind == kind;
			DrawRect(area.Grow(-1.2f), selected ? color.Lightened(.15f) : color, true);
			DrawRect(area.Grow(-1.2f), selected ? BrightBrass : DarkBrass, false, selected ? 2 : 1, true);
			DrawCentered(title, area.GetCenter(), 16, Bone);
		}

		/// <summary>
		/// Any colour that is neither red nor black, such as the zero pocket, is drawn green.
		/// </summary>
		private static Color PocketColor(int number) => CasinoRules.RouletteColor(number) switch
		{
			CasinoWheelColor.Red => new Color("#702e2b"),
			CasinoWheelColor.Black => new Color("#242827"),
			_ => new Color("#315b38")
		};

		private static Vector2 Polar(float angle, float radius)
			=> new(MathF.Cos(angle) * radius, MathF.Sin(angle) * radius);
	}
}
