/*
 * Numeric helpers for climb progress, route direction and a box around the local origin.
 */
using System;

namespace CrowsNest
{
 internal static class ClimbRules
 {
  internal static float Progress(float elapsed,float duration)
  {
   // Zero or negative duration counts as done; elapsed 1 of 4 gives 0.25.
   if(duration<=0)return 1;
   return Math.Max(0,Math.Min(1,elapsed/duration));
  }
  internal static float RouteFraction(float progress,bool down)
  {
   return down ? 1-progress : progress;
  }
  internal static bool InCorridor(float x,float y,float z,float deckY)
  {
   return Math.Abs(x) < 3&&z > -3&&z < 4&&y > deckY-2&&y < 3;
  }
 }
}
