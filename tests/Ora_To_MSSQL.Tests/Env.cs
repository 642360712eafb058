using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Xml.Linq;
using Npgsql;
using Xunit;
using Q = Ora_To_MSSQL_QUALENIA;

// The tests share PostgreSQL, the SQL Server stand-in and the working folder: one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Ora_To_MSSQL.Tests;

/// <summary>
/// What the tests share: the SQL Server stand-in on a free port, PostgreSQL behind both stand-ins,
/// each program's shipped Setting.xml with attributes changed, and the programs run as processes.
/// </summary>
static class Env
{
    public const string TimeFormat = "dd/MM/yyyy HH:mm:ss";
    public static readonly int MssqlPort = SqlServerStandIn.Program.Start(0);
    static readonly string Root = FindRoot();

    public static string Shipped(string program, string file) => Path.Combine(Root, "src", program, "Properties", file);

    static string FindRoot()
    {
        var folder = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(folder, "src", "Ora_To_MSSQL")))
            folder = Path.GetDirectoryName(folder)!;
        return folder;
    }

    /// <summary>
    /// The program's shipped Vehisle_Setting.dat with SQL Server at the stand-in's port, saved by
    /// the program's own SettingBin_Serializ into folder/Properties.
    /// </summary>
    public static void Vehisle_Setting(string folder)
    {
        var setting = new SettingBin_Serializ { _Config_file = Shipped("Ora_To_MSSQL", "Vehisle_Setting.dat") }.Load();
        setting.MSSQL.PORT = MssqlPort;
        setting._Config_file = Path.Combine(folder, "Properties", "Vehisle_Setting.dat");
        setting.Save();
    }

    public static void QVehisle_Setting(string folder)
    {
        var setting = new Q.SettingBin_Serializ { _Config_file = Shipped("Ora_To_MSSQL_QUALENIA", "Vehisle_Setting.dat") }.Load();
        setting.MSSQL.PORT = MssqlPort;
        setting._Config_file = Path.Combine(folder, "Properties", "Vehisle_Setting.dat");
        setting.Save();
    }

    public static string Time(DateTime time) => time.ToString(TimeFormat, CultureInfo.InvariantCulture);

    /// <summary>Now in whole seconds, as the time travels as text.</summary>
    public static DateTime Now()
    {
        var now = DateTime.Now;
        return now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond));
    }

    public static int NewVehicle() => Random.Shared.Next(100000, 999999);

    public static object? OracleQuery(string sql, params object[] values) => Postgres("orcl", "ora", sql, values);

    public static object? MssqlQuery(string sql, params object[] values) => Postgres("fueltankers", "mssql", sql, values);

    static object? Postgres(string database, string user, string sql, object[] values)
    {
        using var connection = new NpgsqlConnection($"Host=127.0.0.1;Port=5432;Database={database};Username={user};Password={user}");
        connection.Open();
        using var command = new NpgsqlCommand(sql, connection);
        foreach (var value in values)
            command.Parameters.Add(new NpgsqlParameter { Value = value });
        return command.ExecuteScalar();
    }

    public static void OracleRow(DateTime time, int vehicle, double fuel) =>
        OracleQuery("INSERT INTO FUEL_TANKERS_DATA VALUES ($1, $2, 55.5, 37.5, 40, $3)", time, vehicle, fuel);

    public static void MssqlRow(DateTime time, int vehicle) =>
        MssqlQuery("INSERT INTO FuelTankersData VALUES ($1, $2, 0, 0, 0, 0)", time, vehicle);

    /// <summary>
    /// The program's shipped Setting.xml, written to folder/Properties with changed attributes
    /// ("Element.attribute", value); returns its path.
    /// </summary>
    public static string Setting(string program, string folder, params (string key, string value)[] changes)
    {
        var setting = XDocument.Load(Shipped(program, "Setting.xml"));
        foreach (var (key, value) in changes)
            setting.Root!.Element(key.Split('.')[0])!.SetAttributeValue(key.Split('.')[1], value);
        var path = Path.Combine(folder, "Properties", "Setting.xml");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        setting.Save(path);
        return path;
    }

    public static string Folder() => Directory.CreateTempSubdirectory("ora_to_mssql").FullName;

    /// <summary>Whether done comes true within the seconds given, asked every 200 ms.</summary>
    public static bool Soon(Func<bool> done, int seconds = 60)
    {
        for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(200))
            if (done())
                return true;
        return false;
    }

    public static DB_Setting OraSetting(string password = "ora") => new DB_Setting
    { HOST = "127.0.0.1".ToCharArray(), PORT = 5432, User = "ora".ToCharArray(), Password = password.ToCharArray() };

    public static DB_Setting MssqlSetting(string password = "mssql") => new DB_Setting
    { HOST = "127.0.0.1".ToCharArray(), PORT = MssqlPort, User = "mssql".ToCharArray(), Password = password.ToCharArray() };

    public static Q.DB_Setting QOraSetting(string password = "ora") => new Q.DB_Setting
    { HOST = "127.0.0.1".ToCharArray(), PORT = 5432, User = "ora".ToCharArray(), Password = password.ToCharArray() };

    public static Q.DB_Setting QMssqlSetting(string password = "mssql") => new Q.DB_Setting
    { HOST = "127.0.0.1".ToCharArray(), PORT = MssqlPort, User = "mssql".ToCharArray(), Password = password.ToCharArray() };

    /// <summary>Collects what QUALENIA's StaticLogger logs until disposed.</summary>
    public static List<string> Log(out IDisposable stop)
    {
        var lines = new List<string>();
        Q.StaticLogger.on_message_log = line => { lock (lines) lines.Add(line); };
        stop = new Stop(() => Q.StaticLogger.on_message_log = null);
        return lines;
    }

    /// <summary>Works in folder, as the programs read their files from there, until disposed.</summary>
    public static IDisposable WorkIn(string folder)
    {
        var workingFolder = Environment.CurrentDirectory;
        Environment.CurrentDirectory = folder;
        return new Stop(() => Environment.CurrentDirectory = workingFolder);
    }

    sealed class Stop(Action action) : IDisposable
    {
        public void Dispose() => action();
    }
}

/// <summary>
/// A program started from the test output folder as its user starts it, in its own working folder;
/// on a terminal of its own (script) where it reads keys.
/// </summary>
sealed class Started : IDisposable
{
    readonly Process _process;
    readonly Thread _reader;
    readonly StringBuilder _output = new StringBuilder();
    int _typed;

    public Started(string program, string folder, bool terminal = false)
    {
        var path = Path.Combine(AppContext.BaseDirectory, program);
        var start = terminal ? new ProcessStartInfo("script", $"-qfec \"stty -icrnl; exec '{path}'\" /dev/null") : new ProcessStartInfo(path);
        start.WorkingDirectory = folder;
        start.RedirectStandardOutput = true;
        start.RedirectStandardInput = true;
        _process = Process.Start(start)!;
        _reader = new Thread(() =>
        {
            var buffer = new char[4096];
            for (int read; (read = _process.StandardOutput.Read(buffer, 0, buffer.Length)) > 0;)
                lock (_output) _output.Append(buffer, 0, read);
        });
        _reader.Start();
    }

    public string Output { get { lock (_output) return _output.ToString(); } }

    public bool WaitFor(Func<string, bool> done, int seconds = 60) => Env.Soon(() => done(Output), seconds);

    /// <summary>Waits for the prompt after the one answered last, then types the keys.</summary>
    public void Type(string prompt, string keys)
    {
        Assert.True(WaitFor(output => output.IndexOf(prompt, _typed) >= 0), "no prompt " + prompt);
        _typed = Output.IndexOf(prompt, _typed) + prompt.Length;
        Thread.Sleep(300);
        _process.StandardInput.Write(keys);
        _process.StandardInput.Flush();
    }

    public int? ExitCode(int seconds)
    {
        if (!_process.WaitForExit(seconds * 1000))
            return null;
        _reader.Join();
        return _process.ExitCode;
    }

    public void Dispose()
    {
        if (!_process.HasExited)
            _process.Kill(true);
        _process.WaitForExit();
        _process.Dispose();
    }
}
