/*
 * Abstraction over reading the current UTC time; implementations choose the clock.
 */
namespace Telvalor.Techno.DateTimeProvider
{
    public interface IDateTimeProvider
    {
        DateTime GetUtcDateTime();
    }
}
