/*
 * Reads fuel tanker records for one vehicle from Oracle and turns each row into a dictionary keyed
 * "@v1" to "@vN". DB_MSSQL.Write_FuelTankersData binds those keys as SQL Server parameters. As in
 * DB_MSSQL, one connection, command and reader are shared fields. The constructor builds a TCP
 * descriptor connection string with a SID and loads the query and the row limit. When "checked" is
 * set, it runs check_connection, which is what calls connect_Open. Read_FuelTankersData needs the
 * connection already open, and it rebuilds the command's parameters on every call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Oracle.ManagedDataAccess.Client;

namespace Ora_To_MSSQL_QUALENIA
{
    public class DB_Ora
    {
        private SettingXML _setting;

        public ConnectionState _Status_Connect
        {
            get { return _cmd.Connection.State; }
        }

        /// <summary>
        /// Query used by Read_FuelTankersData unless App_Setting test_mode is true, in which case
        /// fuelTankersData_sql_test is read on each call.
        /// </summary>
        private string fuelTankersData_sql; 

        private OracleConnection _con = new OracleConnection();
        private OracleCommand _cmd = new OracleCommand();
        private OracleDataReader _reader = null;

        /// <summary>
        /// Bound as the third query parameter; a missing or non-numeric setting gives -1 from
        /// GetIntValue.
        /// </summary>
        private int MaxMess_Read;

        public DB_Ora(SettingXML setting, DB_Setting dB_Connection_setting)
        {
            this._setting = setting;


            // Placeholders 0 to 4 are host, port, user, password and SID; host "ora1" and port
            // 1521 give (HOST=ora1)(PORT=1521).
            this._con.ConnectionString = string.Format("Data Source=(DESCRIPTION=(ADDRESS_LIST=(ADDRESS=(PROTOCOL=TCP)(HOST={0})(PORT={1})))(CONNECT_DATA=(SERVER=DEDICATED)(SID={4})));User Id={2};Password={3};",
                          new string(dB_Connection_setting.HOST),           //Host
                          dB_Connection_setting.PORT,                       //Port
                          new string(dB_Connection_setting.User),           //User
                          new string(dB_Connection_setting.Password),       //Password
                          setting.GetStringValue("Database_Ora", "sid"));   //SID_Name

            this.fuelTankersData_sql = _setting.GetStringValue("Database_Ora","fuelTankersData_sql");
            this.MaxMess_Read = _setting.GetIntValue("Database_Ora", "db_message_max_read");
            StaticLogger.Log("ORA_PARAM Load OK!");

            // A missing flag converts to false, so the check is skipped.
            if (Convert.ToBoolean(_setting.GetValue("Database_Ora", "checked")))
                if (check_connection()) StaticLogger.Log(@"Connection to Database_Ora well done");

        }

        /// <summary>
        /// Проверка Соединения ORCALE сервера
        /// </summary>
        /// <returns></returns>
        private bool check_connection()
        {
            // Set once the check query has executed; an exception while logging rows leaves it
            // true.
            bool result = false;
            try
            {
                connect_Open();
                _cmd.Parameters.Clear();
                _cmd.CommandText = _setting.GetStringValue("Database_Ora","check_sql");
                _cmd.CommandType = CommandType.Text;
                _reader = _cmd.ExecuteReader();
                result = true;

                bool check_result_show = Convert.ToBoolean(_setting.GetValue("Database_Ora","check_result_show"));
             
                if (check_result_show)
                {
                    // Number of leading columns appended per row; more than the query returns
                    // makes GetValue throw into the catch below.
                    int check_return_Count_param = _setting.GetIntValue("Database_Ora","check_return_Count_param");
                    if (_reader.HasRows)
                    {
                        string str = "SQL answer :\r\n[";
                        while (_reader.Read())
                        {
                            StaticLogger.Log("SQL answer :\r\n[\r\n");
                            for (int i = 0; i < check_return_Count_param; i++)
                            {
                                // Values are joined without separators, so a row (1, "A") becomes
                                // "1A".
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
                // Closes the reader on both paths before connect_Close.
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
                // Opening an already open OracleConnection throws; the error is logged and false
                // returned.
                _con.Open();
                _cmd.Connection = _con;
                StaticLogger.Log("ORA Connection Open");
            }
            catch (Exception ex)
            {
                StaticLogger.Log("ORA Connection not successful");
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
                StaticLogger.Log("ORA Connection close");
            }
            catch (Exception ex)
            {
                StaticLogger.Log("ORA CLose connection error:");
                StaticLogger.LogError(ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Чтение Данных из таблицы Fuel_Tankers по VEH_ID_ora
        /// </summary>
        /// <param name="LastData_Read">последнее время считывания</param>
        /// <param name="Tanker">Номер автоцитерны в оракле</param>
        /// <returns></returns>
        public List<Dictionary<string, object>> Read_FuelTankersData(string LastData_Read, Tanker_Setting Tanker)
        {
            List<Dictionary<string, object>> result = new List<Dictionary<string, object>>();
            Dictionary<string, object> sql_params;
            try
            {
                // Precondition; the exception is logged below and an empty list returned.
                if (this._Status_Connect != ConnectionState.Open) throw new InvalidExpressionException("ConnectionState != Open");
                _cmd.Parameters.Clear();
                // OracleCommand binds by position unless BindByName is set, so these three Add
                // calls must follow the placeholder order in the query text.
                _cmd.Parameters.Add(":param_VEHID", Tanker.VEHICLE_ID_ora);
                _cmd.Parameters.Add(":param_DATE", LastData_Read);
                _cmd.Parameters.Add(":param_MaxMess_Read", this.MaxMess_Read);
                // Convert.ToBoolean(null) is false, so a missing test_mode uses the cached query.
                if (Convert.ToBoolean(_setting.GetValue("App_Setting", "test_mode")))
                    _cmd.CommandText = _setting.GetStringValue("Database_Ora", "fuelTankersData_sql_test");
                else
                    _cmd.CommandText = this.fuelTankersData_sql;
                _cmd.CommandType = CommandType.Text;
                _reader = _cmd.ExecuteReader();
               
                bool showResult = Convert.ToBoolean(_setting.GetValue("Database_Ora","fuelTankersData_result_show"));
                string _params;
            
                if (_reader.HasRows)
                {
                    // Number of leading columns copied into each dictionary; -1 from a missing
                    // setting skips the loop, so each row yields an empty dictionary.
                    int count_Params = _setting.GetIntValue("Database_Ora", "fuelTankersData_Count_Param");
                    while (_reader.Read())
                    {
                        sql_params = new Dictionary<string, object>();
                        _params = "";
                        // Column index i becomes key "@v" + (i + 1), so index 0 is "@v1" and index
                        // 5 is "@v6". The value 200 with a coefficient of 1.05 is stored as 210,
                        // and DBNull stays DBNull.
                        for (var i = 0; i < count_Params; i++)
                        {
                            //Если это параметр Volemer, то перемножаем из FuelFill на коэффициент, и записываем в словарь
                            if (i == 5)
                                sql_params.Add("@v" + (i + 1).ToString(), _reader.GetValue(i) is DBNull ? DBNull.Value : (object)(Convert.ToDouble(_reader.GetValue(i)) * Tanker.VEHICLE_coefficient));
                            else
                                sql_params.Add("@v" + (i + 1).ToString(), _reader.GetValue(i));

                            // The raw column value is logged, not the scaled one.
                            if(showResult)
                            _params += "\t " + _reader.GetValue(i);
                        }
                        if(showResult) StaticLogger.Log( _params + "READ_ORA -_-_-\r\n");
                        // One dictionary per row, in reader order, which is the order in which
                        // Write_FuelTankersData receives them.
                        result.Add(sql_params);
                    }
                }
                // Not reached when an exception occurs; the catch closes the reader then.
                _reader.Close();
                     
            }
            catch(Exception ex)
            {
                // Returns the rows read before the failure, and closes the reader so the next call
                // can execute on the shared connection.
                StaticLogger.LogError(  ex);
                if (_reader != null) _reader.Close();
            }
            
            return result;
        }

        
    }
}
