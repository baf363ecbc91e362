using System;
using System.Collections;
using System.Collections.Generic;              
using System.Security.Cryptography;

namespace TelraLin.OutlookPlugin.SyncServices
{

  /// <summary>
  /// компаратор дат, сравнивающий с учетом округления
  /// нужен для сравнения дат из API и Redemption - те округляются по-разному
  /// округление разницы в 5 секунд достаточно (API возвращает даты с точностью до секунд), верается настройка в свойстве MaxDelta
  /// </summary>
  internal class DatesRoundingComparer : IEqualityComparer, IEqualityComparer<DateTime>
  {
    private static readonly DatesRoundingComparer instance = new DatesRoundingComparer();

    public TimeSpan MaxDelta { get; set; } = TimeSpan.FromSeconds(5);

    public bool Equals(object x, object y)
    {
      if (x is DateTime && y is DateTime)
        return Equals((DateTime) x, (DateTime) y);
      return object.Equals(x, y);
    }

    public int GetHashCode(object obj)
    {
      if (obj is DateTime)
        return GetHashCode((DateTime) obj);
      return obj.GetHashCode();
    }

    public bool Equals(DateTime x, DateTime y)
    {
      return Math.Abs(x.Subtract(y).Ticks) <= MaxDelta.Ticks;
    }

    /// <summary>
    /// The hash is constant because dates that differ yet still compare equal must hash the same.
    /// Any time-based hash would break that rule.
    /// </summary>
    public int GetHashCode(DateTime obj)
    {
      return 0;
    }

    public static DatesRoundingComparer Default => instance;
  }
}
