/*
 * Drives the two console programs end to end against live Oracle and SQL Server databases and
 * checks what they copy, log and save. Env supplies temporary folders, settings files, Oracle rows
 * and database queries. Started runs a program as a separate process and collects its output. The
 * small helpers Fuel and Copied read back the FUEL that landed in FuelTankersData for one vehicle
 * and message time. Fuel yields null while no such row exists, so Copied waits through Env.Soon
 * until the row appears or gives up.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;
using Q = Ora_To_MSSQL_QUALENIA;

namespace Ora_To_MSSQL.Tests;

public class ProgramTests
{
    static object? Fuel(int vehicle, DateTime time) =>
        Env.MssqlQuery("SELECT FUEL FROM FuelTankersData WHERE VEHID = $1 AND MESSAGE_TIME = $2", vehicle, time);

    static bool Copied(int vehicle, DateTime time) => Env.Soon(() => Fuel(vehicle, time) != null);

    [Fact]
    public void Normal_mode_start_times_of_the_default_vehicles_come_from_SQL_Server()
    {
        var tankers = new Fuel_Tankers(Path.Combine(Env.Folder(), "Tankers_last_date.xml"));
        Assert.Equal(new[] { "102", "132", "142" }, tankers.GetListVEHID());
        var mssql = new DB_MSSQL(new SettingXML(Env.Setting("Ora_To_MSSQL", Env.Folder())), Env.MssqlSetting());

        // Replaces the default start times with what SQL Server holds; the comparison below is
        // ordered, so the vehicles must come back as 102, 132, 142.
        tankers._Tankers = mssql.Read_LastTankersDateTime(tankers.GetListVEHID());

        // The expected times are each vehicle's MAX(MESSAGE_TIME), formatted as day/month/year
        // text so they can match the _DATETIME strings.
        var last = new[] { 102, 132, 142 }.Select(vehicle => ($"{vehicle}",
            Env.MssqlQuery("SELECT TO_CHAR(MAX(MESSAGE_TIME), 'DD/MM/YYYY HH24:MI:SS') FROM FuelTankersData WHERE VEHID = $1", vehicle)));
        Assert.Equal(last, tankers._Tankers.Select(tanker => (tanker._VEHID, (object?)tanker._DATETIME)));
    }

    [Fact]
    public void Test_mode_start_times_of_the_default_vehicles_are_now_in_the_time_format_whatever_the_culture()
    {
        // A clone of the invariant culture with "." as date separator, so a time built from the
        // current culture would fail ParseExact below.
        var culture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        culture.DateTimeFormat.DateSeparator = ".";
        var current = CultureInfo.CurrentCulture;
        var tankers = new Fuel_Tankers();
        var qTankers = new Q.Fuel_Tankers();
        // The culture is switched only around Create_default, and the finally restores it so later
        // tests on this thread are unaffected.
        CultureInfo.CurrentCulture = culture;
        try
        {
            tankers.Create_default();
            qTankers.Create_default();
        }
        finally
        {
            CultureInfo.CurrentCulture = current;
        }

        var times = tankers._Tankers.Select(tanker => tanker._DATETIME).Concat(qTankers._Tankers.Select(tanker => tanker._DATETIME));
        // Each default start time must parse with Env.TimeFormat and lie between zero and one
        // minute before now.
        Assert.All(times, time => Assert.InRange(DateTime.Now - DateTime.ParseExact(time, Env.TimeFormat, CultureInfo.InvariantCulture), TimeSpan.Zero, TimeSpan.FromMinutes(1)));
    }

    [Fact]
    public void Ora_To_MSSQL_moves_new_Oracle_rows_pass_after_pass_without_restarting()
    {
        var folder = Env.Folder();
        // A restart_time of 1 means any restart would show up quickly, and the last assertion
        // checks the restart message never appears.
        Env.Setting("Ora_To_MSSQL", folder, ("App_Setting.DELAY_TIME_AFTER_INSERT", "500"), ("App_Setting.restart_time", "1"));
        Env.Vehisle_Setting(folder);
        var first = Env.Now();
        Env.OracleRow(first, 132, 100);

        using var program = new Started("Ora_To_MSSQL", folder);
        Assert.True(Copied(132, first));
        Assert.True(program.WaitFor(output => output.Contains("Program is live")));
        var second = Env.Now();
        Env.OracleRow(second, 132, 50);
        Assert.True(Copied(132, second));
        var moved = $"LAST_DATE[{Env.Time(second)}]";
        // The new last date must be logged and then followed by a later "Program is live", which
        // proves the loop came back for another pass.
        Assert.True(program.WaitFor(output => output.Contains(moved) && output.IndexOf("Program is live", output.IndexOf(moved)) > 0));

        // Both rows arrive doubled (100 becomes 200, 50 becomes 100), so the second pass uses the
        // same scaling as the first.
        Assert.Equal((200.0, 100.0), (Fuel(132, first), Fuel(132, second)));
        Assert.Contains(Env.Time(second), File.ReadAllText(Path.Combine(folder, "Tankers_last_date.xml")));
        Assert.DoesNotContain("перезапуск", program.Output);
    }

    [Fact]
    public void Ora_To_MSSQL_without_start_times_waits_restart_time_and_starts_again()
    {
        var folder = Env.Folder();
        Env.Setting("Ora_To_MSSQL", folder, ("App_Setting.restart_time", "1"));
        Env.Vehisle_Setting(folder);
        var vehicle = $"{Env.NewVehicle()}";
        var tankers = new Fuel_Tankers();
        tankers._Tankers.Add(new Tanker(vehicle, "01/01/2020 00:00:00"));
        tankers.Save(Path.Combine(folder, "Tankers_last_date.xml"));

        using var program = new Started("Ora_To_MSSQL", folder);

        // Two "Setting.xml load is OK!" lines mean the program started a second time after the
        // 1-second restart_time.
        Assert.True(program.WaitFor(output => Regex.Matches(output, "Setting.xml load is OK!").Count == 2));
        Assert.Contains("Can`not load Tankers", program.Output);
        Assert.Contains("Что - то не получилось, происходит перезапуск 1сек.", program.Output);
        // The unknown vehicle written before start is still in the file, so the failed load left
        // Tankers_last_date.xml as it was.
        Assert.Contains(vehicle, File.ReadAllText(Path.Combine(folder, "Tankers_last_date.xml")));
    }

    [Theory]
    [InlineData("Ora_To_MSSQL")]
    [InlineData("Ora_To_MSSQL_QUALENIA")]
    public void Edit_mode_changes_a_port_and_a_coefficient_past_a_wrong_key_saves_them_and_the_program_goes_on(string name)
    {
        var folder = Env.Folder();
        Env.Setting(name, folder, ("App_Setting.edit_mode", "true"), ("App_Setting.edit_password", "tanker"));
        var file = Path.Combine(folder, "Properties", "Vehisle_Setting.dat");
        File.Copy(Env.Shipped(name, "Vehisle_Setting.dat"), file);

        // Each Type call waits for the prompt text and then sends keys; the menu choices follow
        // the order the program asks for them.
        using (var program = new Started(name, folder, terminal: true))
        {
            program.Type("User:", "admin\r");
            program.Type("Password:", "tanker\r");
            program.Type("Tankers_POLL", "6");
            program.Type("Enter value", $"{Env.MssqlPort}\r");
            program.Type("Tankers_POLL", "9");
            program.Type("Select N# Tanker or Exit", "7"); // there is no tanker 7
            program.Type("Tankers_POLL", "9");
            program.Type("Select N# Tanker or Exit", "1");
            program.Type("FUEL_COFFICIENT", "2");
            program.Type("Enter value", "3\r");
            program.Type("Select N# Tanker or Exit", "0");
            program.Type("Tankers_POLL", "0");
            // Leaving the menu with 0 lets the program carry on, and it must still open the SQL
            // Server connection with the port typed in.
            Assert.True(program.WaitFor(output => output.Contains("MSSQL Connection Open")));
        }

        // dynamic covers both programs' SettingBin_Serializ, which are separate types with the
        // same members.
        dynamic saved = name == "Ora_To_MSSQL" ? new SettingBin_Serializ { _Config_file = file }.Load() : new Q.SettingBin_Serializ { _Config_file = file }.Load();
        Assert.Equal(Env.MssqlPort, (int)saved.MSSQL.PORT);
        // The shipped tanker list keeps its order, and only one coefficient changes to 3; the
        // wrong key 7 altered nothing.
        Assert.Equal(new[] { (132, 2.0), (142, 1.0), (102, 3.0) },
            ((System.Collections.IEnumerable)saved._tankers).Cast<dynamic>().Select(tanker => ((int)tanker.VEHICLE_ID_ora, (double)tanker.VEHICLE_coefficient)));
    }

    [Fact]
    public void QUALENIA_Init_and_Start_copy_new_Oracle_rows_with_their_fuel_scaled_up_to_a_refused_one_until_Stop()
    {
        var folder = Env.Folder();
        // FUEL goes in as a smallint, so SQL Server refuses the second row's 45000
        Env.Setting("Ora_To_MSSQL_QUALENIA", folder, ("App_Setting.DELAY_TIME_AFTER_INSERT", "500"), ("Database_MSSQL.fuelTankersData_sql",
            "INSERT INTO FuelTankersData (MESSAGE_TIME, VEHID, LATITUDE, LONGITUDE, SPEED, FUEL) VALUES (TO_TIMESTAMP(@v1, 'DD/MM/YYYY HH24:MI:SS'), @v2, @v3, @v4, @v5, CAST(@v6 AS SMALLINT))"));
        Env.QVehisle_Setting(folder);
        var time = Env.Now();
        Env.OracleRow(time, 102, 200);
        // 30000 scaled by the factor seen in the first row (200 becomes 300, so 1.5) gives 45000,
        // above SQL Server's smallint limit of 32767.
        Env.OracleRow(time.AddSeconds(1), 102, 30000);
        Env.OracleRow(time.AddSeconds(2), 102, 100);
        var lines = Env.Log(out var stop);
        using (stop)
        using (Env.WorkIn(folder))
        {
            var app = new Q.App_export();
            app.Init();
            app.Start();
            var copied = Copied(102, time);
            // At least two "NOT INSERT" lines show the refused row was tried again rather than
            // skipped.
            var readAgain = Env.Soon(() => { lock (lines) return lines.Count(line => line.Contains("NOT INSERT")) >= 2; });
            app.Stop();

            Assert.True(copied);
            Assert.True(readAgain);
            Assert.Equal(300.0, Fuel(102, time));
            // The row after the refused one never arrives, so copying does not go past a refused
            // row.
            Assert.Null(Fuel(102, time.AddSeconds(2)));
        }
    }

    [Fact]
    public void QUALENIA_Init_logs_a_missing_Vehisle_Setting_and_stops_and_the_program_ends()
    {
        var folder = Env.Folder();
        Env.Setting("Ora_To_MSSQL_QUALENIA", folder);
        var lines = Env.Log(out var stop);
        using (stop)
        using (Env.WorkIn(folder))
        {
            // Init alone throws before anything is copied; the same folder is then run as a
            // process, which must exit with code 1 within 30.
            var stopped = Assert.Throws<Exception>(() => new Q.App_export().Init());

            Assert.StartsWith("Error Load parameter setting Vehisle_Setting.dat", stopped.Message);
            Assert.Contains(lines, line => line.Contains("Could not find file") && line.Contains("Vehisle_Setting.dat"));
        }

        using var program = new Started("Ora_To_MSSQL_QUALENIA", folder);
        Assert.Equal(1, program.ExitCode(30));
        Assert.Contains("Error Load parameter setting Vehisle_Setting.dat", program.Output);
    }

    [Fact]
    public void QUALENIA_second_copy_logs_ERROR_TOO_MANY_THREADS_and_exits_with_565()
    {
        var folder = Env.Folder();
        Env.Setting("Ora_To_MSSQL_QUALENIA", folder);
        Env.QVehisle_Setting(folder);
        using var first = new Started("Ora_To_MSSQL_QUALENIA", folder);
        Assert.True(first.WaitFor(output => output.Contains("APPLICATION START")));

        using var second = new Started("Ora_To_MSSQL_QUALENIA", folder);

        // 565 is 0x235, so the low byte that remains is 0x35, which is 53.
        Assert.Equal(565 & 0xFF, second.ExitCode(30)); // Linux keeps the exit code's low byte
        Assert.Contains("ERROR_TOO_MANY_THREADS", second.Output);
        // A null exit code means the first copy is still running after the second one was turned
        // away.
        Assert.Null(first.ExitCode(0));
    }
}
