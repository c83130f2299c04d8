namespace RalmeRen.Levels;

public static class GmapCollision
{
    /// <summary>
    /// Tests a world-space rect against the solid tiles of a gmap. The test
    /// fans out over the cells the rect touches; out-of-bounds cells and
    /// holes (no member) count as solid, so the rect is confined to formed
    /// land. Each member is tested in its own local space with the rect
    /// clipped to that cell. Non-finite coordinates count as blocked.
    /// </summary>
    public static bool RectBlocked(
        float x, float y, float w, float h,
        int segWidth, int segHeight,
        int gridWidth, int gridHeight,
        Func<int, int, LevelData?> memberAt)
    {
        if (!float.IsFinite(x) || !float.IsFinite(y) || !float.IsFinite(w) || !float.IsFinite(h))
        {
            return true;
        }

        // The 0.001 inset keeps an edge lying exactly on a cell border from pulling in the
        // neighbour. With segWidth 64, x 0 and w 64, (64 - 0.001) / 64 floors to 0, so only column
        // 0 is tested.
        var minCol = (int)MathF.Floor((x + LevelData.CollisionEpsilon) / segWidth);
        var minRow = (int)MathF.Floor((y + LevelData.CollisionEpsilon) / segHeight);
        // Math.Max keeps max ≥ min when w or h is zero or under 0.002 and the insets cross.
        var maxCol = Math.Max(minCol, (int)MathF.Floor((x + w - LevelData.CollisionEpsilon) / segWidth));
        var maxRow = Math.Max(minRow, (int)MathF.Floor((y + h - LevelData.CollisionEpsilon) / segHeight));
        // The whole rect is blocked if any part of it lies off the grid.
        if (minCol < 0 || minRow < 0 || maxCol >= gridWidth || maxRow >= gridHeight)
        {
            return true; // off the gmap edge
        }

        for (var row = minRow; row <= maxRow; row++)
        {
            for (var col = minCol; col <= maxCol; col++)
            {
                var member = memberAt(col, row);
                if (member is null)
                {
                    return true; // hole
                }
                float segX = col * segWidth;
                float segY = row * segHeight;
                // Clips to this cell and shifts into member-local space. With segWidth 64, x 60, w
                // 8 and col 1, the member tests x 0 with width 4.
                var clipX = Math.Max(x, segX);
                var clipY = Math.Max(y, segY);
                var localW = Math.Min(x + w, segX + segWidth) - clipX;
                var localH = Math.Min(y + h, segY + segHeight) - clipY;
                if (member.RectBlocked(clipX - segX, clipY - segY, localW, localH))
                {
                    return true;
                }
            }
        }
        return false;
    }
}
