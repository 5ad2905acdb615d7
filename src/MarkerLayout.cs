/*
 * Screen-space placement math for badges, tooltips and edge arrows, using MarkerPoint centers and
 * MarkerBounds rectangles in which Y grows upward, so Bottom is below Top. Every size starts from
 * a 32-unit badge multiplied by the caller's scale. TryPlaceAbove and TryKeepClear put a badge
 * over its target and move it off reserved rectangles. TryReserve and TryPlaceEdge add to a shared
 * list of occupied centers that blocks later markers, and TryPlaceTooltip reads that list to keep
 * tooltips off badges. CompareEdgePriority orders edge candidates.
 */
namespace ScoutsMap;

internal readonly struct MarkerPoint
{
    internal readonly float X, Y;
    internal MarkerPoint(float x, float y) { X = x; Y = y; }
}

internal readonly struct MarkerBounds
{
    internal readonly float Left, Bottom, Right, Top;
    internal MarkerBounds(float left, float bottom, float right, float top)
    {
        Left = left; Bottom = bottom; Right = right; Top = top;
    }
    /// <summary>
    /// Edges count as inside, while Overlaps uses strict comparisons, so a box that only touches an
    /// area does not overlap it.
    /// </summary>
    internal bool Contains(MarkerPoint point) => point.X >= Left && point.X <= Right
        && point.Y >= Bottom && point.Y <= Top;
    internal bool Overlaps(MarkerPoint center, float halfWidth, float halfHeight)
        => center.X + halfWidth > Left && center.X - halfWidth < Right
        && center.Y + halfHeight > Bottom && center.Y - halfHeight < Top;
}

internal static class MarkerLayout
{
    internal const float BadgeSize = 32f;

    internal static bool TryPlaceAbove(MarkerBounds frame, MarkerPoint top, float scale, out MarkerPoint result)
    {
        var half = BadgeSize * scale / 2f;
        // Centers the badge half its size plus 4*scale above the target. At scale 1, a top of
        // (100,200) gives (100,220). The result is set even when the method returns false.
        result = new MarkerPoint(top.X, top.Y + half + 4f * scale);
        return result.X - half >= frame.Left && result.X + half <= frame.Right
            && result.Y - half >= frame.Bottom && result.Y + half <= frame.Top;
    }

    internal static bool TryKeepClear(MarkerBounds frame, MarkerPoint preferred, float scale,
        System.Collections.Generic.IReadOnlyList<MarkerBounds> reserved, out MarkerPoint result)
    {
        var half = BadgeSize * scale / 2f;
        // Half a badge plus 3*scale, which is 19 at scale 1, applied on both axes.
        float clearance = half + 3f * scale;
        if (ClearsReservedAreas(preferred, clearance, clearance, reserved))
        {
            result = preferred;
            return true;
        }

        MarkerPoint closest = default;
        // Candidates whose moved distance is more than 48*scale are rejected.
        var best = 48f * scale;
        var found = false;
        void Consider(MarkerPoint point)
        {
            // A candidate never sits below the preferred point and must fit inside the frame.
            if (point.Y < preferred.Y || point.X - half < frame.Left || point.X + half > frame.Right
                || point.Y - half < frame.Bottom || point.Y + half > frame.Top) return;
            // Horizontal shift plus upward shift; the earlier check keeps the second term from
            // going negative.
            var distance = System.Math.Abs(point.X - preferred.X) + point.Y - preferred.Y;
            // On equal distances the first candidate found is kept.
            if (distance > best || (found && distance == best)
                || !ClearsReservedAreas(point, clearance, clearance, reserved)) return;
            best = distance;
            closest = point;
            found = true;
        }
        // Each reserved area gives three candidates: just above it at the preferred X, and just
        // left and right of it at the preferred Y.
        foreach (var area in reserved)
        {
            Consider(new(preferred.X, area.Top + clearance));
            Consider(new(area.Left - clearance, preferred.Y));
            Consider(new(area.Right + clearance, preferred.Y));
        }
        result = closest;
        return found;
    }

    private static bool ClearsReservedAreas(MarkerPoint point, float halfWidth, float halfHeight,
        System.Collections.Generic.IReadOnlyList<MarkerBounds> reserved)
    {
        // A null list means there is nothing to avoid.
        if (reserved is null) return true;
        foreach (var area in reserved)
            if (area.Overlaps(point, halfWidth, halfHeight)) return false;
        return true;
    }

    internal static bool TryReserve(MarkerPoint candidate, float scale, System.Collections.Generic.List<MarkerPoint> occupied)
    {
        var minimumGap = 36f * scale;
        foreach (var point in occupied)
        {
            // A box test rather than a true distance: a point is blocked only when it is within
            // the gap on both axes.
            if (System.Math.Abs(point.X - candidate.X) < minimumGap
                && System.Math.Abs(point.Y - candidate.Y) < minimumGap) return false;
        }
        // Mutates the caller's list, so a point that succeeds blocks every later candidate.
        occupied.Add(candidate);
        return true;
    }

    internal static bool TryPlaceTooltip(MarkerBounds frame, MarkerPoint badge, float width, float height,
        float scale, System.Collections.Generic.IReadOnlyList<MarkerPoint> occupied, out MarkerPoint point,
        System.Collections.Generic.IReadOnlyList<MarkerBounds> reserved = null)
    {
        point = default;
        float halfW = width / 2f, halfH = height / 2f;
        // These are the limits for the tooltip center that keep the whole tooltip inside the
        // frame. If the tooltip is larger than the frame, the range is empty and placement fails.
        float left = frame.Left + halfW, right = frame.Right - halfW;
        float bottom = frame.Bottom + halfH, top = frame.Top - halfH;
        if (left > right || bottom > top) return false;
        float gap = (BadgeSize / 2f + 7f) * scale, clearance = (BadgeSize / 2f + 4f) * scale;
        // The sign points toward the frame's middle, so a badge left of center tries the right
        // side first.
        float side = (halfW + gap) * (badge.X < (left + right) / 2f ? 1f : -1f);
        float vertical = (halfH + gap) * (badge.Y < (bottom + top) / 2f ? 1f : -1f);

        // dx goes 0, 1, -1, so the tooltip is first aligned on the badge and then shifted half its
        // size each way. Each pass tries the side toward the center, then the opposite side, then
        // above or below in the same order.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            float dx = attempt == 2 ? -1f : attempt;
            float cornerX = System.Math.Clamp(badge.X + dx * halfW, left, right);
            float cornerY = System.Math.Clamp(badge.Y + dx * halfH, bottom, top);
            if (TryAt(badge.X + side, cornerY, out point) || TryAt(badge.X - side, cornerY, out point)
                || TryAt(cornerX, badge.Y + vertical, out point) || TryAt(cornerX, badge.Y - vertical, out point))
                return true;
        }
        return false;

        bool TryAt(float x, float y, out MarkerPoint candidate)
        {
            candidate = default;
            if (x < left || x > right || y < bottom || y > top) return false;
            var center = new MarkerPoint(x, y);
            var clearHalfWidth = halfW + 3f * scale;
            var clearHalfHeight = halfH + 3f * scale;
            if (!ClearsReservedAreas(center, clearHalfWidth, clearHalfHeight, reserved))
                return false;
            // Occupied entries are badge centers, so the tooltip keeps its half size plus half a
            // badge and 4*scale away from each one.
            foreach (var occupiedPoint in occupied)
                if (System.Math.Abs(x - occupiedPoint.X) < halfW + clearance
                    && System.Math.Abs(y - occupiedPoint.Y) < halfH + clearance) return false;
            candidate = center;
            return true;
        }
    }

    internal static int CompareEdgePriority(bool available, float distanceSquared,
        bool otherAvailable, float otherDistanceSquared)
    {
        // Since true compares greater than false, available targets sort first; ties then go to
        // the smaller squared distance.
        var comparison = otherAvailable.CompareTo(available);
        return comparison != 0 ? comparison : distanceSquared.CompareTo(otherDistanceSquared);
    }

    internal static bool TryPlaceEdge(MarkerBounds frame, float targetX, float targetY,
        float centerX, float centerY, float scale, System.Collections.Generic.List<MarkerPoint> occupied,
        out MarkerPoint result, System.Collections.Generic.IReadOnlyList<MarkerBounds> reserved = null)
    {
        result = default;
        float arrow = BadgeSize * scale / 2f;
        float left = frame.Left + arrow, right = frame.Right - arrow;
        float bottom = frame.Bottom + arrow, top = frame.Top - arrow;
        if (left > right || bottom > top) return false;
        float frameCenterX = (left + right) * 0.5f;
        float frameCenterY = (bottom + top) * 0.5f;
        // The offset from centerX/centerY to the target, enlarged by 1.2 and applied from the
        // frame center, is clamped onto the inset frame to find the edge anchor.
        float dx = 1.2f * (targetX - centerX);
        float dy = 1.2f * (targetY - centerY);
        float anchorX = System.Math.Clamp(frameCenterX + dx, left, right);
        float anchorY = System.Math.Clamp(frameCenterY + dy, bottom, top);
        // True when the arrow sits on a left or right side and so slides vertically. That holds
        // when X is clamped, or when Y is not clamped and the horizontal offset is larger.
        bool horizontal = anchorX == left || anchorX == right || anchorY != bottom && anchorY != top
            && System.Math.Abs(anchorX - frameCenterX) > System.Math.Abs(anchorY - frameCenterY);
        float minimumGap = 36f * scale;
        float clearance = arrow + 3f * scale;
        // The number of arrow gaps that fit along the side the arrow slides on.
        int steps = (int)System.Math.Ceiling((horizontal ? top - bottom : right - left) / minimumGap);
        for (var step = 0; step <= steps * 2; step++)
        {
            // Integer division makes offsets 0, +1, -1, +2, -2 gaps, so the search moves outward
            // from the anchor.
            float adjustment = (step + 1) / 2 * (step % 2 == 0 ? -1 : 1) * minimumGap;
            var point = horizontal ? new MarkerPoint(anchorX, anchorY + adjustment)
                : new MarkerPoint(anchorX + adjustment, anchorY);
            // Offsets past the frame are skipped, not ended, so the other direction can still be
            // tried.
            if (point.X < left || point.X > right || point.Y < bottom || point.Y > top) continue;
            if (!ClearsReservedAreas(point, clearance, clearance, reserved)) continue;
            if (!TryReserve(point, scale, occupied)) continue;
            result = point;
            return true;
        }
        return false;
    }
}
