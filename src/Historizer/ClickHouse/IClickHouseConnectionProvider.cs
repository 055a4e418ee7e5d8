/*
 * Supplies open ClickHouse connections, optionally with the given setting strings.
 */
using ClickHouse.Client.ADO;

namespace Telvalor.Techno.Historizer.ClickHouse
{
    public interface IClickHouseConnectionProvider
    {
        ClickHouseConnection OpenConnection();
        ClickHouseConnection OpenConnectionWithSettings(params string[] settings);
    }
}
