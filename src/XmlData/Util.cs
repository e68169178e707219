using System;
using System.Diagnostics;

namespace QuataTec
{
    public static class Util
    {
        /// <summary>
        /// Reads the parts in year/month/day order; a null input fails at the Split call after
        /// being traced.
        /// </summary>
        public static DateTime StringToDate(String sValue)
        {
            tsTracer.TraceInformation("[StringToDate] ==> sValue [{0}]", sValue);
            String[] asDate = sValue.Split('/');

            // Two or four slash-separated parts are rejected here, before any number is parsed.
            if (asDate.Length != 3)
            {
                throw new ArgumentException("Invalid date specified: " + sValue);
            }

            // Int32.Parse throws on non-numeric parts.
            int nYear = Int32.Parse(asDate[0]);
            int nMonth = Int32.Parse(asDate[1]);
            int nDay = Int32.Parse(asDate[2]);

            // Out-of-range values such as month 13 throw here.
            DateTime dt = new DateTime(nYear, nMonth, nDay);
            tsTracer.TraceInformation("[StringToDate] <== dt [{0}]", dt);

            return dt;
        }

        private static TraceSource tsTracer = new TraceSource("QuataTec.Util");
    }
}
