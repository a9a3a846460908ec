/*
 * Packs a DateTime into a double in the form yyyyMMdd.hhmmss and turns such a double back into a
 * "month-day-year hour:minute:second" string. Out-of-range fields are clamped instead of rejected.
 */
using System;

namespace Agilent.ObtPhysics
{
  internal static class DateUtil
  {
    internal static double DateToDouble(System.DateTime time)
    {
      // Year, month and day fill the integer digits as yyyyMMdd. Hour, minute and second take
      // successive pairs of decimal places, so 14:05:09 adds 0.140509.
      return time.Year * 10000 +
        time.Month * 100 +
        time.Day +
        time.Hour / 100.0 +
        time.Minute / 10000.0 +
        time.Second / 1000000.0;
    }

    internal static string DoubleToDateString(double value)
    {
      decimal packed = (decimal)Math.Abs(value);
      int dateDigits = (int)packed;
      // The fraction times 1000000 gives hhmmss as an integer, so 0.140509 becomes 140509, which
      // splits into hour 14, minute 5 and second 9. The int cast truncates.
      int timeDigits = (int)((packed - dateDigits) * 1000000);

      int year = dateDigits / 10000;
      dateDigits = dateDigits - (year * 10000);
      int month = dateDigits / 100;
      dateDigits = dateDigits - (month * 100);
      int day = dateDigits;

      int hour = timeDigits / 10000;
      int tempMinute = timeDigits - (hour * 10000);
      int minute = tempMinute / 100;
      int second = tempMinute - (minute * 100);

      // Year has only an upper bound. Day is capped at 31 whatever the month.
      if (year > 9999)
      {
        year = 9999;
      }
      if (month < 1)
      {
        month = 1;
      }
      else if (month > 12)
      {
        month = 12;
      }

      if (day < 1)
      {
        day = 1;
      }
      else if (day > 31)
      {
        day = 31;
      }
      if (hour > 23)
      {
        hour = 23;
      }
      if (minute > 59)
      {
        minute = 59;
      }
      if (second > 59)
      {
        second = 59;
      }

      // No field is zero-padded, so the result looks like "4-7-2000 9:5:3".
      string datePart = String.Format("{0}-{1}-{2}", month, day, year);
      string timePart = String.Format("{0}:{1}:{2}", hour, minute, second);
      return datePart + " " + timePart;
    }
  }
}
