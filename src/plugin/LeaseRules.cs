/*
 * Lease deadlines in ticks: Renew sets one 10 seconds ahead, and Live accepts it only while it is
 * ahead and at most 15 seconds away.
 */
using System;

namespace CrowsNest
{
 internal static class LeaseRules
 {
  internal static readonly long Duration=TimeSpan.FromSeconds(10).Ticks;
  internal static readonly long ClockTolerance=TimeSpan.FromSeconds(5).Ticks;
  internal static bool Live(long deadline,long now)
  {
   return deadline>now&&deadline-now<=Duration+ClockTolerance;
  }
  internal static long Renew(long now)
  {
   return now+Duration;
  }
 }
}
