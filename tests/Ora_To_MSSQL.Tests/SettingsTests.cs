/*
 * Round-trips the binary settings of both programs through Save and Load and checks that Load
 * rejects files it should not read. The HOST, User and Password fields are character arrays, so
 * they are turned back into strings for comparison. The passwords differ on purpose between the
 * two programs: "secret" is given to SQL Server in one and to Oracle in the other. This shows each
 * password field is stored separately.
 */
using System.Runtime.Serialization.Formatters.Binary;
using Xunit;
using Q = Ora_To_MSSQL_QUALENIA;

namespace Ora_To_MSSQL.Tests;

public class SettingsTests
{
    [Fact]
    public void Vehisle_Setting_is_saved_and_loaded_again_and_a_foreign_or_missing_file_is_refused()
    {
        var folder = Env.Folder();
        var saved = new SettingBin_Serializ { _Config_file = Path.Combine(folder, "a.dat"), ORA = Env.OraSetting(), MSSQL = Env.MssqlSetting("secret") };
        saved._tankers.Add(new Tanker_Setting(102, 1.5));
        saved._tankers.Add(new Tanker_Setting(132, 2));
        saved.Save();
        var loaded = new SettingBin_Serializ { _Config_file = saved._Config_file }.Load();
        Assert.Equal(("127.0.0.1", 5432, "ora", "ora"), (new string(loaded.ORA.HOST), loaded.ORA.PORT, new string(loaded.ORA.User), new string(loaded.ORA.Password)));
        Assert.Equal(("127.0.0.1", Env.MssqlPort, "mssql", "secret"), (new string(loaded.MSSQL.HOST), loaded.MSSQL.PORT, new string(loaded.MSSQL.User), new string(loaded.MSSQL.Password)));
        // The tanker lists must match item by item and in order after loading.
        Assert.Equal(saved._tankers, loaded._tankers);

        var qSaved = new Q.SettingBin_Serializ { _Config_file = Path.Combine(folder, "q.dat"), ORA = Env.QOraSetting("secret"), MSSQL = Env.QMssqlSetting() };
        qSaved._tankers.Add(new Q.Tanker_Setting(142, 0.5));
        qSaved.Save();
        var qLoaded = new Q.SettingBin_Serializ { _Config_file = qSaved._Config_file }.Load();
        Assert.Equal(("127.0.0.1", 5432, "ora", "secret"), (new string(qLoaded.ORA.HOST), qLoaded.ORA.PORT, new string(qLoaded.ORA.User), new string(qLoaded.ORA.Password)));
        Assert.Equal(("127.0.0.1", Env.MssqlPort, "mssql", "mssql"), (new string(qLoaded.MSSQL.HOST), qLoaded.MSSQL.PORT, new string(qLoaded.MSSQL.User), new string(qLoaded.MSSQL.Password)));
        Assert.Equal(qSaved._tankers, qLoaded._tankers);

        var foreign = Path.Combine(folder, "foreign.dat");
        // A file holding a serialized Version, a type neither loader accepts, must make both Loads
        // throw an Exception whose message says "not allowed".
        using (var file = File.Create(foreign))
            new BinaryFormatter().Serialize(file, new Version(1, 2));
        var refused = Assert.Throws<Exception>(() => new SettingBin_Serializ { _Config_file = foreign }.Load());
        Assert.Contains("not allowed", refused.Message);
        Assert.Contains("not allowed", Assert.Throws<Exception>(() => new Q.SettingBin_Serializ { _Config_file = foreign }.Load()).Message);
        // A path with no file behind it must also end in an Exception from the QUALENIA loader.
        Assert.Throws<Exception>(() => new Q.SettingBin_Serializ { _Config_file = Path.Combine(folder, "missing.dat") }.Load());
    }
}
