/*
 * Decides which map markers are shown and where their badges and tooltips go. MarkerGroups maps
 * each marker icon to a group and reads a per-group on/off setting from the BepInEx config.
 * MarkerLayout positions badges in frame coordinates where Y grows toward Top. An occupied list,
 * grown by TryReserve and by TryPlaceEdge, keeps badges apart, while TryPlaceTooltip only reads
 * such a list.
 */
namespace ScoutsMap;

internal sealed class MarkerGroups
{
	private readonly BepInEx.Configuration.ConfigEntry<bool>[] entries;

	internal MarkerGroups(BepInEx.Configuration.ConfigFile config)
	{
		// The array is indexed by each group's integer value, so this relies on MarkerGroup values
		// running from zero without gaps. Every group must also be bound below before Enabled is
		// asked about it.
		entries = new BepInEx.Configuration.ConfigEntry<bool>[System.Enum.GetValues(typeof(MarkerGroup)).Length];
		Bind(MarkerGroup.Expansions, "Road, city and water expansions.");
		Bind(MarkerGroup.Shops, "Markets, guild shops and merchant buildings.");
		Bind(MarkerGroup.Trades, "Trading Posts and resource exchanges.");
		Bind(MarkerGroup.OpenQuests, "Discovered unfinished quests and quest boards with open objectives.");
		Bind(MarkerGroup.QuestTurnIns, "Quest sites and quest boards with an objective ready to turn in.");
		Bind(MarkerGroup.Restoration, "Restorable plots, starting-resource sites and camps.");
		Bind(MarkerGroup.Services, "Guest callers, Witch bonfires, hospitals and other world services.");
		Bind(MarkerGroup.Treasure, "Treasure chests and item offers.");
		Bind(MarkerGroup.Encounters, "Hermits and capturable monsters.");
		Bind(MarkerGroup.Monsters, "Monsters available to provoke or temporarily blocked.");
		Bind(MarkerGroup.Recruiting, "Recruit, unit reward and hero encounters.");
		Bind(MarkerGroup.Magic, "Spells and relics.");
		Bind(MarkerGroup.Rewards, "World rewards, pirate expeditions and Wonders.");
		Bind(MarkerGroup.RareFinds, "XP apples, shards, Super Metal and high-value salvage.", enabled: false);
		Bind(MarkerGroup.UnitCages, "Discovered achievement-based unit cages.", enabled: false);
		// Each group becomes a bool key in the Markers section, named after the enum member. All
		// groups default on except the two passed enabled: false.
		void Bind(MarkerGroup group, string description, bool enabled = true) =>
			entries[(int)group] = config.Bind("Markers", group.ToString(), enabled, description);
	}

	internal bool Enabled(MarkerGroup group) => entries[(int)group].Value;

	/// <summary>
	/// Quest icons split on whether an objective is ready to turn in, and any icon not listed falls
	/// into Services.
	/// </summary>
	internal static MarkerGroup Get(MarkerIcon icon, bool questTurnIn) => icon switch
	{
		MarkerIcon.Road => MarkerGroup.Expansions,
		MarkerIcon.Shop => MarkerGroup.Shops,
		MarkerIcon.Trade or MarkerIcon.TradingPost => MarkerGroup.Trades,
		MarkerIcon.Quest => questTurnIn ? MarkerGroup.QuestTurnIns : MarkerGroup.OpenQuests,
		MarkerIcon.Restore => MarkerGroup.Restoration,
		MarkerIcon.Treasure or MarkerIcon.Item => MarkerGroup.Treasure,
		MarkerIcon.Hermit or MarkerIcon.Capture => MarkerGroup.Encounters,
		MarkerIcon.Provoke => MarkerGroup.Monsters,
		MarkerIcon.Recruit or MarkerIcon.Hero => MarkerGroup.Recruiting,
		MarkerIcon.Spell or MarkerIcon.Relic => MarkerGroup.Magic,
		MarkerIcon.Reward or MarkerIcon.Pirate or MarkerIcon.Wonder => MarkerGroup.Rewards,
		MarkerIcon.Apple or MarkerIcon.Rare or MarkerIcon.Salvage => MarkerGroup.RareFinds,
		MarkerIcon.Cage => MarkerGroup.UnitCages,
		_ => MarkerGroup.Services
	};
}

internal readonly struct MarkerPoint(float x, float y)
{
	internal readonly float X = x;
	internal readonly float Y = y;
}

internal readonly struct MarkerBounds(float left, float bottom, float right, float top)
{
	internal readonly float Left = left;
	internal readonly float Bottom = bottom;
	internal readonly float Right = right;
	internal readonly float Top = top;
}

internal static class MarkerLayout
{
	internal const float BadgeSize = 32f;

	internal static bool TryPlaceAbove(MarkerBounds frame, MarkerPoint top, float scale, out MarkerPoint result)
	{
		// r is the badge half-size. At scale 1 it is 16, so a top point at (100, 200) gives a
		// center of (100, 220), leaving a 4-unit gap under the badge, and the frame must contain x
		// 84..116 and y 204..236.
		var r = BadgeSize * scale / 2;
		result = new MarkerPoint(top.X, top.Y + r + 4 * scale);
		return result.X - r >= frame.Left && result.X + r <= frame.Right &&
			result.Y - r >= frame.Bottom && result.Y + r <= frame.Top;
	}

	internal static bool TryReserve(MarkerPoint candidate, float scale, System.Collections.Generic.List<MarkerPoint> occupied)
	{
		// Spacing is tested per axis, so two badges clash only when both their X and Y gaps are
		// under 36*scale. A candidate that passes is added to the caller's list.
		var minimum = 36 * scale;
		foreach (var other in occupied)
			if (System.Math.Abs(other.X - candidate.X) < minimum && System.Math.Abs(other.Y - candidate.Y) < minimum)
				return false;
		occupied.Add(candidate);
		return true;
	}

	internal static bool TryPlaceTooltip(MarkerBounds frame, MarkerPoint badge, float width, float height, float scale,
		System.Collections.Generic.IReadOnlyList<MarkerPoint> occupied, out MarkerPoint point)
	{
		point = default;
		var halfWidth = width / 2;
		var halfHeight = height / 2;
		var left = frame.Left + halfWidth;
		var right = frame.Right - halfWidth;
		var bottom = frame.Bottom + halfHeight;
		var top = frame.Top - halfHeight;
		// Left through top bound the tooltip's center so the whole box stays inside the frame,
		// which means a box wider or taller than the frame can't be placed.
		if (left > right || bottom > top) return false;

		// offsetX keeps the tooltip's near side 7*scale beyond a 16*scale badge half-width, and
		// clearance pads the gap to each occupied center.
		var edge = 16 * scale;
		var offsetX = edge + 7 * scale;
		var clearance = edge + 4 * scale;
		// The side offsets point toward the frame's middle, so the roomier side is tried first.
		// For example, width 200 at scale 1 gives sideX of plus or minus 123.
		var sideX = (halfWidth + offsetX) * (badge.X < (left + right) / 2 ? 1 : -1);
		var sideY = (halfHeight + offsetX) * (badge.Y < (bottom + top) / 2 ? 1 : -1);
		// The three passes use direction 0, 1 and -1: centered on the badge, then shifted so the
		// box extends forward, then backward. Each pass tries beside toward the middle, beside
		// away, then above or below in the same order.
		for (var axis = 0; axis < 3; axis++)
		{
			var direction = axis == 2 ? -1f : axis;
			var parallelX = Clamp(badge.X + direction * halfWidth);
			var parallelY = System.Math.Clamp(badge.Y + direction * halfHeight, bottom, top);
			if (TryCandidate(badge.X + sideX, parallelY, out point) || TryCandidate(badge.X - sideX, parallelY, out point) ||
				TryCandidate(parallelX, badge.Y + sideY, out point) || TryCandidate(parallelX, badge.Y - sideY, out point))
				return true;
		}
		return false;

		float Clamp(float value) => System.Math.Clamp(value, left, right);
		bool TryCandidate(float x, float y, out MarkerPoint candidate)
		{
			candidate = default;
			// Side positions aren't clamped, so one outside the center range is rejected here.
			if (x < left || x > right || y < bottom || y > top) return false;
			foreach (var other in occupied)
				if (System.Math.Abs(x - other.X) < halfWidth + clearance &&
					System.Math.Abs(y - other.Y) < halfHeight + clearance) return false;
			candidate = new MarkerPoint(x, y);
			return true;
		}
	}

	internal static bool TryPlaceEdge(MarkerBounds frame, float targetX, float targetY, float centerX, float centerY,
		float scale, System.Collections.Generic.List<MarkerPoint> occupied, out MarkerPoint result)
	{
		result = default;
		var r = BadgeSize * scale / 2;
		var left = frame.Left + r;
		var right = frame.Right - r;
		var bottom = frame.Bottom + r;
		var top = frame.Top - r;
		if (left > right || bottom > top) return false;
		var middleX = (left + right) / 2;
		var middleY = (bottom + top) / 2;
		// The target's offset from the view center is stretched by 1.2 from the middle of the
		// badge area and clamped, so distant targets land on the border.
		var perimeterX = System.Math.Clamp(middleX + 1.2f * (targetX - centerX), left, right);
		var perimeterY = System.Math.Clamp(middleY + 1.2f * (targetY - centerY), bottom, top);
		// When the point is on the left or right border, or nearer to it than to top or bottom,
		// candidates slide along Y; otherwise they slide along X.
		var horizontalEdge = perimeterX == left || perimeterX == right ||
			(perimeterY != bottom && perimeterY != top && System.Math.Abs(perimeterX - middleX) > System.Math.Abs(perimeterY - middleY));
		var spacing = 36 * scale;
		// There are 2n+1 candidates spaced exactly the minimum apart, so each occupied point
		// blocks at most two, and failure comes only from candidates leaving the frame.
		for (var step = 0; step <= occupied.Count * 2; step++)
		{
			// Integer halving gives offsets of 0, +1, -1, +2, -2 and so on times spacing,
			// searching outward from the ideal spot.
			var offset = (step + 1) / 2 * (step % 2 == 0 ? -1 : 1) * spacing;
			var candidate = horizontalEdge
				? new MarkerPoint(perimeterX, perimeterY + offset)
				: new MarkerPoint(perimeterX + offset, perimeterY);
			if (candidate.X < left || candidate.X > right || candidate.Y < bottom || candidate.Y > top ||
				!TryReserve(candidate, scale, occupied)) continue;
			// A successful TryReserve has already added this candidate to occupied.
			result = candidate;
			return true;
		}
		return false;
	}
}
