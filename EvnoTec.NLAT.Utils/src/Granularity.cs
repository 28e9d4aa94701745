/*
 * Enumerates four time buckets, year through hour, coarsest first.
 */
namespace EvnoTec.NLAT.Utils
{
    public enum Granularity
    {
        ByYear = 0,
        ByMonth = 1,
        ByDay = 2,
        ByHour = 3,
    }
}
