/*
 * Runs both programs' DB_Ora classes through the Oracle client stub, whose queries go to
 * PostgreSQL database orcl. The tests check which rows a read returns and how a wrong password is
 * handled.
 */
using System.Data;
using Xunit;
using Q = Ora_To_MSSQL_QUALENIA;

namespace Ora_To_MSSQL.Tests;

public class DB_OraTests
{
    [Fact]
    public void Read_FuelTankersData_gives_the_vehicles_newer_rows_in_order_at_most_max_read_with_fuel_scaled()
    {
        var vehicle = Env.NewVehicle();
        var start = new DateTime(2020, 1, 1, 10, 0, 0);
        // Of these rows, only those after start are expected (+1 min, fuel 200 and +2 min, fuel
        // 100); +3 min is cut off by db_message_max_read 2, and the vehicle+1 row is not this
        // vehicle's.
        Env.OracleRow(start.AddMinutes(3), vehicle, 50);
        Env.OracleRow(start.AddMinutes(1), vehicle, 200);
        Env.OracleRow(start.AddHours(-1), vehicle, 10);
        Env.OracleRow(start, vehicle, 20);
        Env.OracleRow(start.AddMinutes(2), vehicle, 100);
        Env.OracleRow(start.AddMinutes(1), vehicle + 1, 400);
        var setting = new SettingXML(Env.Setting("Ora_To_MSSQL", Env.Folder(), ("Database_Ora.db_message_max_read", "2")));

        var ora = new DB_Ora(setting, Env.OraSetting());
        Assert.Equal(ConnectionState.Open, ora._Status_Connect);
        var rows = ora.Read_FuelTankersData(Env.Time(start), new Tanker_Setting(vehicle, 1.5));

        Assert.Equal(new object[] { Env.Time(start.AddMinutes(1)), Env.Time(start.AddMinutes(2)) }, rows.Select(row => row["@v1"]));
        // Fuel is multiplied by the tanker's factor 1.5: 200 gives 300 and 100 gives 150.
        Assert.Equal(new object[] { 300.0, 150.0 }, rows.Select(row => row["@v6"]));
        Assert.All(rows, row => Assert.Equal(new object[] { vehicle, 55.5, 37.5, 40.0 }, new[] { row["@v2"], row["@v3"], row["@v4"], row["@v5"] }));
    }

    [Fact]
    public void A_wrong_password_fails_the_check_cleanly_and_QUALENIA_reads_nothing()
    {
        var refused = Assert.Throws<Exception>(() => new DB_Ora(new SettingXML(Env.Setting("Ora_To_MSSQL", Env.Folder())), Env.OraSetting("wrong")));
        Assert.Equal("ORA Connection not successful", refused.Message);

        var lines = Env.Log(out var stop);
        using (stop)
        {
            var setting = new Q.SettingXML(Env.Setting("Ora_To_MSSQL_QUALENIA", Env.Folder()));
            var ora = new Q.DB_Ora(setting, Env.QOraSetting("wrong"));

            Assert.Contains("Error Connection:", lines);
            // This message is PostgreSQL's own, passed on through the Oracle client stub into
            // QUALENIA's log.
            Assert.Contains(lines, line => line.Contains("password authentication failed"));
            Assert.Empty(ora.Read_FuelTankersData("01/01/2020 00:00:00", new Q.Tanker_Setting(102, 1)));
        }
    }
}
