/*
 * Writes Oracle rows into SQL Server and reads each vehicle's last stored time. The constructor
 * builds the connection string from the DB_Setting char arrays and the XML catalog, reads the two
 * SQL texts and can run a check query. Every method shares one connection, one command and one
 * reader, so calls run one at a time and each resets the command's text and parameters first.
 * connect_Close keeps a connection whose state is Open, so after a good check the connection stays
 * open, and the insert and read methods refuse to run unless it is.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace Ora_To_MSSQL
{
    public class DB_MSSQL
    {
        //QL_CONNECT
        SqlConnection _con = new SqlConnection();
        SqlCommand _cmd = new SqlCommand();
        /// <summary>
        /// Holds the latest reader; each path closes it, because a SqlConnection serves only one
        /// open reader unless MARS is enabled.
        /// </summary>
        SqlDataReader _reader = null;
        SettingXML       _setting;
        
        private string FuelTankersData_sql ;
        private string FuelTankers_last_DateTime_sql ;
        /// <summary>
        /// Reads the state through the command, whose Connection only connect_Open assigns; before
        /// that there is no connection and this read throws.
        /// </summary>
        public ConnectionState _Status_Connect => _cmd.Connection.State;
        bool ShowError ;

        public DB_MSSQL( SettingXML setting , DB_Setting dB_Connection_setting)
        {
            _setting = setting;
            
            // Host, user and password are the DB_Setting char arrays turned into strings; the
            // catalog comes from the Database_MSSQL section.
            _con.ConnectionString = $"Server=tcp:{new string(dB_Connection_setting.HOST)},{dB_Connection_setting.PORT};Initial Catalog={ setting.GetStringValue("Database_MSSQL", "catalog") };User Id={new string(dB_Connection_setting.User)};Password={new string(dB_Connection_setting.Password)};";
            FuelTankersData_sql = _setting.GetStringValue("Database_MSSQL", "fuelTankersData_sql");
            FuelTankers_last_DateTime_sql = setting.GetStringValue("Database_MSSQL", "fuelTankers_last_DateTime_sql");
            // Convert.ToBoolean accepts true or false in any letter case; a missing attribute
            // (null) gives false.
            ShowError = Convert.ToBoolean(setting.GetValue("Database_MSSQL", "ShowError"));
            Console.WriteLine("MSSQL_PARAM Load OK!");
            // The connection check runs only when the "checked" attribute is "true";
            // Convert.ToBoolean of a missing attribute (null) gives false. A failed check fails
            // the start, which then restarts.
            if (Convert.ToBoolean(_setting.GetValue("Database_MSSQL", "checked")))
                if (check_connection())
                    Console.WriteLine("Connection to Database_Ora well done");
                else
                    throw new Exception("MSSQL Connection not successful");
                

        }

        /// <summary>
        /// Opens the shared connection, runs check_sql and, if check_result_show is set, prints the
        /// first check_return_Count_param columns of each row; it returns true once the query has
        /// run, even with no rows.
        /// </summary>
        private bool check_connection()
        {
            var result = false;
            try
            {
                connect_Open();
                _cmd.Parameters.Clear();
                _cmd.CommandText = _setting.GetStringValue("Database_MSSQL", "check_sql") ;
                
                _cmd.CommandType = CommandType.Text;                
                // result becomes true only after the query ran; a failure here leaves it false and
                // is just printed.
                _reader = _cmd.ExecuteReader();
                result = true;

                var check_result_show = Convert.ToBoolean(_setting.GetValue("Database_MSSQL", "check_result_show"));
                if (check_result_show)
                {
                    // A missing attribute gives -1 and no columns are printed; a count above the
                    // row's column count makes GetValue throw, which the catch prints after result
                    // is already true.
                    var check_return_Count = _setting.GetIntValue("Database_MSSQL", "check_return_Count_param");
                    if (_reader.HasRows)
                    {
                        while (_reader.Read())
                        {
                            Console.WriteLine("SQL answer :\r\n[");
                            for (int i = 0; i < check_return_Count; i++)
                            {
                                Console.Write(_reader.GetValue(i));
                            }
                            Console.WriteLine("\r\n]\r\n");
                        }
                        Console.WriteLine("Result SQL answer[check_sql] on display ");
                    }
                }


            }
            catch (Exception error)
            {
                Console.WriteLine($"Error Connection:");
                Console.WriteLine(error);
            }
            finally
            {
                // If ExecuteReader failed, _reader is still null on first use.
                if (_reader != null)
                    _reader.Close();
                connect_Close();
            }
            return result;

        }
        /// <summary>
        /// check_connection ignores this result; if the open fails, the command keeps no connection
        /// and its ExecuteReader throws into that method's catch.
        /// </summary>
        private bool connect_Open()
        {
            try
            {
                this._con.Open();
                _cmd.Connection = _con;
                Console.WriteLine("MSSQL Connection Open");
            }
            catch (Exception error)
            {
                Console.WriteLine("MSSQL Connection not successful");
                Console.WriteLine(error);
                return false;
            }
            return true;


        }
        /// <summary>
        /// Waits 300 ms and closes only when the state is not Open; a failure is printed and
        /// returns false.
        /// </summary>
        private bool connect_Close()
        {
            try
            {
                System.Threading.Thread.Sleep(300);
                if (_Status_Connect != ConnectionState.Open)
                    this._con.Close();
                Console.WriteLine("ORA Connection close");
            }
            catch (Exception error)
            {
                Console.WriteLine("ORA CLose connection error:");
                Console.WriteLine(error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Писькливо отправляем запрос на ввод данных
        /// </summary>
        /// <param name="sql_parameters">параметры со входа из metoda RESPONSE </param>
        /// <returns>DATATIME</returns>
        public string Write_FuelTankersData(Dictionary<string, object> sql_parameters)
        {
            // Binds every entry of sql_parameters under its own key, runs fuelTankersData_sql once
            // and returns the @v1 value as text, which the caller keeps as the vehicle's last sent
            // time. Example: keys @v1 to @v7 bind seven values and the result is @v1.ToString();
            // any failure returns null.
            string result = null;
            string Bug_descriptor = null ;
            try
            {
                
                if (_Status_Connect !=  ConnectionState.Open)
                    throw new InvalidExpressionException("ConnectionState != Open");
                _cmd.Parameters.Clear();
                _cmd.CommandText = FuelTankersData_sql;
                _cmd.CommandType = CommandType.Text;
                foreach (var parameter in sql_parameters)
                {
                    // Only @v1 sets the result, so without that key even a successful insert
                    // returns null, and the caller treats it as a failed row.
                    if (parameter.Key == "@v1")
                        result = parameter.Value.ToString();
                    Bug_descriptor += "\t" + parameter.Key + "\t" + parameter.Value;
                    _cmd.Parameters.AddWithValue(parameter.Key, parameter.Value);

                }

                Console.Write( "Try" + Bug_descriptor + "\t");

                // The statement runs through ExecuteReader, and the reader is closed at once so
                // the shared connection is free for the next call.
                _reader = _cmd.ExecuteReader();
                Console.WriteLine("INSERT OK");
                if (_reader != null)
                {
                    _reader.Close();                    
                }
            }
            catch (Exception error)
            {
                Console.WriteLine("___\r\n NOT INSERT With param" + Bug_descriptor + "\r\n");
                // A row that is not inserted gives no time.
                result = null;
                if(ShowError)
                    Console.WriteLine(error);
                
            }

            return result;
        }
        public List<Tanker> Read_LastTankersDateTime(List<string> listVEH_ID)
        {
            List<Tanker> listStack_Tankers = null;
            if (listVEH_ID == null)
                throw new System.Data.InvalidExpressionException("List VEH_ID is null");
            if (listVEH_ID.Count > 3)
                throw new System.Data.InvalidExpressionException("VERRY BIG List VEH_ID");
            listStack_Tankers = new List<Tanker>();
            try
            {
                if (_Status_Connect !=  ConnectionState.Open)
                    throw new InvalidExpressionException("ConnectionState != Open");
                _cmd.Parameters.Clear();
                _cmd.CommandText = FuelTankers_last_DateTime_sql;
                _cmd.CommandType = CommandType.Text;
                foreach (var VEH_ID in listVEH_ID)
                {
                    _cmd.Parameters.Clear();
                    _cmd.Parameters.AddWithValue("@VEHID", VEH_ID);
                    _reader = _cmd.ExecuteReader();



                    if (_reader.HasRows)
                    {
                        while (_reader.Read())
                        {
                            // Column index 1 is kept as text; the worker later passes that text to
                            // the Oracle query.
                            var lastDATETIME = Convert.ToString(_reader.GetValue(1));
                            listStack_Tankers.Add( new  Tanker(VEH_ID, lastDATETIME));
                        }
                        _cmd.Parameters.Clear();
                    }
                        _reader.Close();
                }

            }
            catch (Exception error)
            {
                Console.WriteLine(error);
                // A row that failed leaves its reader open on the shared connection.
                if (_reader != null)
                    _reader.Close();
            }

            return listStack_Tankers;
        }

    }
}
