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

		/// <summary>
		/// A left click on the slot lever pulls it; on the roulette table a click on zero, a number
		/// cell or a colour bet picks that bet.
		/// </summary>
		public override void _GuiInput(InputEvent @event)
		{
			if (@event is not InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } click) return;
			var point = click.Position;
			if (!Roulette)
			{
				if (!Lever.HasPoint(point)) return;
				AcceptEvent();
				LeverPulled?.Invoke();
				return;
			}
			CasinoRouletteBet? bet = null;
			if (GreenCell.HasPoint(point)) bet = new(CasinoRouletteBetKind.Number, 0);
			else if (RedBet.HasPoint(point)) bet = new(CasinoRouletteBetKind.Red);
			else if (BlackBet.HasPoint(point)) bet = new(CasinoRouletteBetKind.Black);
			else if (new Rect2(GridLeft, GridTop, CellWidth * 12, CellHeight * 3).HasPoint(point))
			{
				int column = (int)((point.X - GridLeft) / CellWidth), row = (int)((point.Y - GridTop) / CellHeight);
				bet = new(CasinoRouletteBetKind.Number, GridNumber(column, row));
			}
			if (bet is not { } picked) return;
			AcceptEvent();
			BetPicked?.Invoke(picked);
		}

		/// <summary>
		/// The grid has 12 columns of three numbers with the highest of each column on top, so
		/// column 0 reads 3, 2, 1 from top to bottom.
		/// </summary>
		private static int GridNumber(int column, int row) => column * 3 + 3 - row;

		/// <summary>
		/// Draws the tilted wheel with its 37 pockets in WheelOrder turned by WheelAngle and the ball
		/// at BallAngle, then zero, the number grid and the two colour bets on the felt.
		/// </summary>
		private void DrawRoulette()
		{
			DrawStyleBox(_felt, new Rect2(47, 12, 616, 470));
			// Everything on the wheel is drawn around its centre with Y squashed by WheelYScale.
			DrawSetTransform(WheelCenter, 0, new Vector2(1, WheelYScale));
			DrawCircle(Vector2.Zero, 158, DarkBrass, true, -1, true);
			DrawCircle(Vector2.Zero, 151, new Color("#3b2a1e"), true, -1, true);
			DrawArc(Vector2.Zero, 141, 0, Mathf.Tau, 96, Brass, 1.5f, true);
			var order = CasinoRules.WheelOrder;
			for (int index = 0; index < order.Count; index++)
			{
				// Pocket index is centred at -π/2 + WheelAngle + index × PocketArc, so the angle from
				// RouletteTargetAngle brings it to the top, under the resting ball.
				var start = -MathF.PI / 2 + WheelAngle + (index - .5f) * PocketArc;
				DrawColoredPolygon([Polar(start, 84), Polar(start, 133), Polar(start + PocketArc, 133), Polar(start + PocketArc, 84)], PocketColor(order[index]));
				DrawLine(Polar(start, 84), Polar(start, 133), Brass, 1, true);
				var won = !Rolling && WinningNumber == order[index];
				DrawCentered(order[index].ToString(), Polar(start + PocketArc * .5f, 121), 11, won ? BrightBrass : Bone);
			}
			DrawCircle(Vector2.Zero, 84, new Color("#2a1e16"), true, -1, true);
			DrawCircle(Vector2.Zero, 46, Brass, true, -1, true);
			// The turret's four spokes turn with the wheel.
			for (int spoke = 0; spoke < 4; spoke++)
				DrawLine(Polar(WheelAngle + spoke * MathF.PI / 2, 9), Polar(WheelAngle + spoke * MathF.PI / 2, 40), DarkBrass, 4, true);
			DrawCircle(Vector2.Zero, 10, BrightBrass, true, -1, true);
			// The ball runs on the outer track while the wheel turns and drops into the pocket ring
			// as the spin ends.
			var ballRadius = Rolling ? Mathf.Lerp(146f, 102f, Progress * Progress) : 102f;
			DrawCircle(Polar(BallAngle, ballRadius), 6, Bone, true, -1, true);
			DrawSetTransform(Vector2.Zero);
			if (!Rolling && WinningNumber is int winner)
				DrawCentered(winner.ToString(), WheelCenter + new Vector2(0, 142), 20, BrightBrass);
			DrawBoxNumber(GreenCell, 0);
			for (int column = 0; column < 12; column++)
				for (int row = 0; row < 3; row++)
					DrawBoxNumber(new Rect2(GridLeft + column * CellWidth, GridTop + row * CellHeight, CellWidth, CellHeight), GridNumber(column, row));
			DrawColorBet(RedBet, "RED", CasinoRouletteBetKind.Red, PocketColor(1));
			DrawColorBet(BlackBet, "BLACK", CasinoRouletteBetKind.Black, PocketColor(2));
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
