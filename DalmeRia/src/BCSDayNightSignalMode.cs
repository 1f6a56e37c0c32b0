/*
 * Three signal modes, Day, Night and Daylight, with Day as zero.
 */
namespace DalmeRia
{
    public enum BCSDayNightSignalMode
    {
        Day,
        Night,
        Daylight
    }
}
