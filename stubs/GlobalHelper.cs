// Stand-in for DRALAVAN.Lib.Core's GlobalHelper, which cannot be had here: only the date
// difference that Infant.AgeInMonth reads.
namespace DRALAVAN.Lib.Core
{
    public static class GlobalHelper
    {
        public enum diffResultFormat
        {
            Format4,
        }

        public static class DateTimeDiff
        {
            /// <summary>
            /// Format4: item [0] is the whole months from <paramref name="to"/> to <paramref name="from"/>.
            /// </summary>
            public static int[] toResult(DateTime from, DateTime to, diffResultFormat format)
            {
                var months = (from.Year - to.Year) * 12 + from.Month - to.Month;
                if (from.Day < to.Day)
                {
                    months--;
                }
                return new[] { months };
            }
        }
    }
}
