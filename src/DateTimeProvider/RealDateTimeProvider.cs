/*
 * Clock implementation that returns the system's current UTC time.
 */
namespace Telvalor.Techno.DateTimeProvider
{
    public class RealDateTimeProvider : IDateTimeProvider
    {
        public DateTime GetUtcDateTime()
        {
            return DateTime.UtcNow;
        }
    }
}
