/*
 * Stores dates as an int count of hundredths of a day after 1 January 1900, truncating the
 * fraction (1.5 days after gives 150), and maps results at or below 0 to 0.
 */
using System;

namespace FendaZa
{
    public class DBDate
    {
        static DateTime _excelRef = new DateTime(1900, 1, 1);
        public static int FromDateTime(DateTime t)
        {
            int x = (int)((t - _excelRef).TotalDays * 100);
            
            if (x > 0)
                return x;

            return 0;
        }

        public static DateTime ToDateTime(int v)
        {
            return _excelRef.AddDays(v / 100.0);
        }
    }
}
