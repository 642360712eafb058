using System.Data;
using Xunit;
using Q = Ora_To_MSSQL_QUALENIA;

namespace Ora_To_MSSQL.Tests;

public class DB_MSSQLTests
{
    static DB_MSSQL Connect() =>
        new DB_MSSQL(new SettingXML(Env.Setting("Ora_To_MSSQL", Env.Folder())), Env.MssqlSetting());

    static Dictionary<string, object> Row(string time, object vehicle, double latitude) => new Dictionary<string, object>
    { ["@v1"] = time, ["@v2"] = vehicle, ["@v3"] = latitude, ["@v4"] = 37.5, ["@v5"] = 40.0, ["@v6"] = 300.0 };

    [Fact]
    public void Write_FuelTankersData_inserts_the_row_and_returns_its_time_and_a_refused_row_gives_no_time()
    {
        var vehicle = Env.NewVehicle();
        var mssql = Connect();

        var refused = mssql.Write_FuelTankersData(Row("01/01/2020 10:00:00", "not a number", vehicle));
        var time = mssql.Write_FuelTankersData(Row("01/01/2020 10:00:00", vehicle, 55.5));

        Assert.Null(refused);
        Assert.Equal("01/01/2020 10:00:00", time);
        Assert.Equal(0L, Env.MssqlQuery("SELECT COUNT(*) FROM FuelTankersData WHERE LATITUDE = $1", (double)vehicle));
        Assert.Equal("2020-01-01 10:00:00 55.5 37.5 40 300",
            Env.MssqlQuery("SELECT CONCAT_WS(' ', MESSAGE_TIME, LATITUDE, LONGITUDE, SPEED, FUEL) FROM FuelTankersData WHERE VEHID = $1", vehicle));
    }

    [Fact]
    public void Read_LastTankersDateTime_gives_each_vehicles_last_time_leaves_out_one_without_rows_and_refuses_four()
    {
        var vehicle = Env.NewVehicle();
        var start = new DateTime(2021, 5, 6, 7, 8, 9);
        Env.MssqlRow(start.AddDays(1), vehicle);
        Env.MssqlRow(start, vehicle);
        Env.MssqlRow(start, vehicle + 1);
        var mssql = Connect();

        // vehicle has rows at start and start plus one day, vehicle+1 only at start, and vehicle+2
        // none; so two pairs are expected, the later time for vehicle and start for vehicle+1.
        var last = mssql.Read_LastTankersDateTime(new List<string> { $"{vehicle}", $"{vehicle + 1}", $"{vehicle + 2}" });

        Assert.Equal(new[] { ($"{vehicle}", Env.Time(start.AddDays(1))), ($"{vehicle + 1}", Env.Time(start)) }, last.Select(tanker => (tanker._VEHID, tanker._DATETIME)));
        Assert.Throws<InvalidExpressionException>(() => mssql.Read_LastTankersDateTime(new List<string> { "1", "2", "3", "4" }));
    }

    [Fact]
    public void A_wrong_password_fails_the_check_cleanly_and_QUALENIA_reads_no_start_times()
    {
        var refused = Assert.Throws<Exception>(() => new DB_MSSQL(new SettingXML(Env.Setting("Ora_To_MSSQL", Env.Folder())), Env.MssqlSetting("wrong")));
        Assert.Equal("MSSQL Connection not successful", refused.Message);

        var lines = Env.Log(out var stop);
        using (stop)
        {
            var setting = new Q.SettingXML(Env.Setting("Ora_To_MSSQL_QUALENIA", Env.Folder()));
            // Unlike the main program, QUALENIA's constructor is expected not to throw; it logs
            // the failure and reads then give an empty list.
            var mssql = new Q.DB_MSSQL(setting, Env.QMssqlSetting("wrong"));

            Assert.Contains("Error Connection:", lines);
            Assert.Contains(lines, line => line.Contains("Login failed for user 'mssql'"));
            Assert.Empty(mssql.Read_LastTankersDateTime(new List<string> { "102" }));
        }
    }

    [Fact]
    public void QUALENIA_a_last_time_query_that_fails_on_its_row_leaves_the_connection_ready_for_inserts()
    {
        var vehicle = Env.NewVehicle();
        Env.MssqlRow(new DateTime(2021, 5, 6, 7, 8, 9), vehicle);
        // The last-time query is replaced by one that selects only VEHID, so the row it finds
        // cannot be read as expected.
        var setting = new Q.SettingXML(Env.Setting("Ora_To_MSSQL_QUALENIA", Env.Folder(),
            ("Database_MSSQL.fuelTankers_last_DateTime_sql", "SELECT VEHID FROM FuelTankersData WHERE VEHID = CAST(@VEHID AS INTEGER)")));
        var mssql = new Q.DB_MSSQL(setting, Env.QMssqlSetting());

        Assert.Empty(mssql.Read_LastTankersDateTime(new List<string> { $"{vehicle}" }));
        Assert.Equal("01/01/2020 10:00:00", mssql.Write_FuelTankersData(Row("01/01/2020 10:00:00", vehicle, 55.5)));
        // Two rows: the one MssqlRow wrote and the one just inserted through the same connection.
        Assert.Equal(2L, Env.MssqlQuery("SELECT COUNT(*) FROM FuelTankersData WHERE VEHID = $1", vehicle));
    }
}
