namespace RalmeRen.Players;

// Projectile angle → facing direction, and spawn velocity.
public static class ProjectileMath
{
  // Quadrant order 0,1,2,3 -> right,up,left,down.
  public static Direction DirectionFor(float angle)
  {
    const float TAU = MathF.PI * 2f;
    // The angle normalized into [0, 2π).
    float a = angle % TAU;
    // C#'s % keeps the sign of the dividend, so a negative angle needs TAU added. For example,
    // -π/2 becomes 3π/2, which gives 3 (Down).
    a = (a + TAU) % TAU;
    // Quarter turns, rounded to the nearest, taken mod 4.
    int dir = (int)MathF.Round(a / MathF.PI * 2f) & 3;
    return dir switch
    {
      0 => Direction.Right,
      1 => Direction.Up,
      2 => Direction.Left,
      _ => Direction.Down,
    };
  }

  // The spawn velocity; the y axis points down, so the sine is negated.
  public static (float XVel, float YVel) VelocityFor(float angle, float speed) =>
    (MathF.Cos(angle) * speed, -MathF.Sin(angle) * speed);
}
