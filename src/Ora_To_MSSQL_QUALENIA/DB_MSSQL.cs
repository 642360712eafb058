/*
 * Writes fuel tanker rows into a SQL Server database and reads back the last stored time for each
 * vehicle. One connection, one command and one reader are kept as fields and reused by every
 * method. The constructor builds the connection string from the DB_Setting values and the catalog
 * in SettingXML, and caches both query texts. When the "checked" flag is set, it runs
 * check_connection, the only path in this class that reaches connect_Open. Write_FuelTankersData
 * and Read_LastTankersDateTime each refuse to run unless the connection is already open. Each also
 * replaces the shared command's text and parameters, so calls must not overlap.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace Ora_To_MSSQL_QUALENIA
{
    public class DB_MSSQL
    {
        private SettingXML _setting;
              
        private string FuelTankersData_sql;
        private string FuelTankers_last_DateTime_sql;

        /// <summary>
        /// Reads the state through the command rather than _con; the command's Connection is
        /// assigned only in connect_Open.
        /// </summary>
        public ConnectionState _Status_Connect
        {
            get { return _cmd.Connection.State; }
        }
        private SqlConnection _con = new SqlConnection();
        private SqlCommand _cmd = new SqlCommand();

        /// <summary>
        /// Shared by all queries; a SqlConnection allows one open reader at a time, so every method
        /// closes it before the next command runs.
        /// </summary>
        private SqlDataReader _reader = null;
        /// <summary>
        /// Decides whether Write_FuelTankersData logs the exception details; a missing setting
        /// gives false, because Convert.ToBoolean(null) is false.
        /// </summary>
        bool ShowError = false;
        

        public DB_MSSQL(SettingXML setting, DB_Setting dB_Connection_setting)
        {
            this._setting = setting;
            // Placeholders 0 to 4 take host, port, user, password and catalog in that order; with
            // host "db1" and port 1433 the server part becomes "tcp:db1,1433".
            this._con.ConnectionString =
               string.Format(
                "Server=tcp:{0},{1};Initial Catalog={4};User Id={2};Password={3};",
                          new string(dB_Connection_setting.HOST),                  //Host
                          (dB_Connection_setting.PORT),                            //Port
                          new string(dB_Connection_setting.User),                  //User
                          new string(dB_Connection_setting.Password),              //Password
                          setting.GetStringValue("Database_MSSQL", "catalog"));    //Catalog               

            FuelTankersData_sql = _setting.GetStringValue("Database_MSSQL", "fuelTankersData_sql");
            FuelTankers_last_DateTime_sql = setting.GetStringValue("Database_MSSQL", "fuelTankers_last_DateTime_sql");

            this.ShowError = Convert.ToBoolean(setting.GetValue("Database_MSSQL", "ShowError"));
            StaticLogger.Log("MSSQL_PARAM Load OK!");

            // A missing "checked" attribute gives null from GetValue, which converts to false, so
            // the check is skipped.
            if (Convert.ToBoolean(_setting.GetValue("Database_MSSQL", "checked")))
                if (check_connection()) StaticLogger.Log(@"Connection to Database_Ora well done");
        }

        /// <summary>
        /// Проверка Соединения SQL сервера
        /// </summary>
        /// <returns></returns>
        private bool check_connection()
        {
            // Set to true as soon as the check query has executed, so a later failure while
            // logging its rows still returns true.
            bool result = false;
            try
            {
                connect_Open();
                _cmd.Parameters.Clear();
                _cmd.CommandText = _setting.GetStringValue("Database_MSSQL", "check_sql");
                _cmd.CommandType = CommandType.Text;
                _reader = _cmd.ExecuteReader();
                result = true;

                bool check_result_show = Convert.ToBoolean(_setting.GetValue("Database_MSSQL", "check_result_show"));

                if (check_result_show)
                {
                    // Number of leading columns logged for each row; a value above the column
                    // count makes GetValue throw, which is logged as a connection error.
                    int check_return_Count_param = _setting.GetIntValue("Database_MSSQL", "check_return_Count_param");
                    if (_reader.HasRows)
                    {
                        string str = "SQL answer :\r\n[";
                        while (_reader.Read())
                        {
                            StaticLogger.Log("SQL answer :\r\n[\r\n");
                            for (int i = 0; i < check_return_Count_param; i++)
                            {
                                // Values are joined with no separator: a row (5, "ok") with a
                                // count of 2 adds "5ok".
                                str += _reader.GetValue(i);
                            }
                            str += "\r\n]\r\n";
                        }
                        StaticLogger.Log(str + "\r\n");
                    }
                }
            }
            catch (Exception e)
            {
                StaticLogger.Log("Error Connection:");
                StaticLogger.LogError(e);
            }
            finally
            {
                // Runs on success and on failure, closing the reader before connect_Close touches
                // the connection.
                if (_reader != null) _reader.Close();
                connect_Close();
            }

            return result;
        }

        /// <summary>
        /// Открытие Соедениния
        /// </summary>
        /// <returns></returns>
        private bool connect_Open()
        {
            try
            {
                // Opening a SqlConnection that is already open throws InvalidOperationException;
                // this is caught below, and the method returns false.
                _con.Open();
                _cmd.Connection = _con;

                StaticLogger.Log("MSSQL Connection Open");
            }
            catch (Exception ex)
            {
                StaticLogger.Log("MSSQL Connection not successful");
                StaticLogger.LogError( ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Закрытие Соедениния
        /// </summary>
        /// <returns></returns>
        private bool connect_Close()
        {
            try
            {
                System.Threading.Thread.Sleep(300);
                if (this._Status_Connect != ConnectionState.Open) _con.Close();
                StaticLogger.Log("MSSQL Connection close");
            }
            catch (Exception ex)
            {
                StaticLogger.Log("MSSQL CLose connection error:");
                StaticLogger.LogError( ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Запись в базу FuelTankersData 
        /// </summary>      
        /// <param name="sql_parameters">Все параметры записи FuelTankersData</param>
        /// <returns>дата времени Записи </returns>
        public string Write_FuelTankersData(Dictionary<string, object> sql_parameters)
        {
            string result = null;
            string PARAMS = null;
            try
            {
                // Precondition for the insert; the exception is caught below, so the caller sees
                // null instead.
                if (this._Status_Connect != ConnectionState.Open) throw new InvalidExpressionException("ConnectionState != Open");

                _cmd.Parameters.Clear();
                _cmd.CommandText = this.FuelTankersData_sql;
                _cmd.CommandType = CommandType.Text;
                foreach (var item in sql_parameters)
                {
                    // The "@v1" value is the first Oracle column copied by
                    // DB_Ora.Read_FuelTankersData; it is returned as the time of the written
                    // record.
                    if (item.Key == "@v1") result = item.Value.ToString();
                    // PARAMS starts as null, and concatenation treats null as empty, so the first
                    // item produces "\t@v1\t<value>".
                    PARAMS += "\t" + item.Key + "\t" + item.Value;
                    _cmd.Parameters.AddWithValue(item.Key, item.Value);
                }

                StaticLogger.Log("Try" + PARAMS + "\t");
                // The insert runs through ExecuteReader; the reader is closed at once so the
                // connection is free for the next command.
                _reader = _cmd.ExecuteReader();
                StaticLogger.Log("INSERT OK");
                _reader.Close();
            }
            catch (Exception e)
            {
                // The parameters are always logged on failure, but the exception itself is logged
                // only when ShowError is set.
                StaticLogger.Log("___\r\n NOT INSERT With param" + PARAMS + "\r\n");
                // A row that is not inserted gives no time.
                result = null;
                if (ShowError) StaticLogger.LogError(e);
            }
            return result;
        }

        
        /// <summary>
        /// Чтение Последних записей таблицы FuelTankers из MSSQL
        /// </summary>
        /// <returns></returns>
        public List<Tanker> Read_LastTankersDateTime(List<string> listVEH_ID)
        {
            List<Tanker> result = null;
            // These two checks are outside the try, so they reach the caller, whereas errors
            // raised later are only logged.
            if (listVEH_ID == null) throw new InvalidExpressionException("List VEH_ID is null");
            if (listVEH_ID.Count > 3) throw new InvalidExpressionException("VERRY BIG List VEH_ID");
            // Stays empty when no vehicle returns a row.
            result = new List<Tanker>();

            try
            {
                if (this._Status_Connect != ConnectionState.Open) throw new InvalidExpressionException("ConnectionState != Open");

                _cmd.Parameters.Clear();
                _cmd.CommandText = this.FuelTankers_last_DateTime_sql;
                _cmd.CommandType = CommandType.Text;

                foreach (var item in listVEH_ID)
                {
                    // The parameters are cleared at the end of each pass, so each execution
                    // carries exactly one @VEHID.
                    _cmd.Parameters.AddWithValue("@VEHID", item);
                    _reader = _cmd.ExecuteReader();
                    if (_reader.HasRows)
                    {
                        while (_reader.Read())
                        {
                            // Each returned row adds one Tanker, so a vehicle can contribute
                            // several entries or none.
                            string LAST_DATETIME = Convert.ToString(_reader.GetValue(1));
                            result.Add(new Tanker(item, LAST_DATETIME));
                        }
                    }
                    _cmd.Parameters.Clear();

                    _reader.Close();
                }
               
            }
            catch(Exception ex)
            {
                // Returns the tankers gathered before the failure, so the list can be partial.
                StaticLogger.LogError(ex);
                // A row that failed leaves its reader open on the shared connection.
                if (_reader != null) _reader.Close();
            }

            return result;
        }
    }

}
