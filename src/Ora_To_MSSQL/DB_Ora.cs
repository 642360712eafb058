/*
 * Reads new fuel rows for one vehicle from Oracle and turns them into parameter sets for the SQL
 * Server insert. The constructor builds a TCP connection string from DB_Setting and the SID in the
 * XML, reads the query text and the row limit, and can run check_sql. Connection, command and
 * reader are shared. Because connect_Close keeps an open connection, the connection opened by the
 * check is the one Read_FuelTankersData needs later. Each row becomes a dictionary keyed @v1, @v2
 * and so on, the shape DB_MSSQL.Write_FuelTankersData binds.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using Oracle.ManagedDataAccess.Client;

namespace Ora_To_MSSQL
{
    public class DB_Ora
    {
        //QL_CONNECT
        OracleConnection _con = new OracleConnection();
        OracleCommand _cmd = new OracleCommand();
        OracleDataReader _reader = null;
        SettingXML _setting ;

        private string fuelTankersData_sql;

        /// <summary>
        /// Row limit sent to the query as :param_MaxMess_Read; it is -1 when db_message_max_read is
        /// missing.
        /// </summary>
        private int MaxMess_Read;

        /// <summary>
        /// Goes through _cmd.Connection, which only connect_Open assigns; with the check disabled
        /// nothing opens the connection and this read throws.
        /// </summary>
        public ConnectionState _Status_Connect => _cmd.Connection.State;

        public DB_Ora( SettingXML setting , DB_Setting dB_Connection_setting)
        {
            _setting = setting;
            // Placeholders 0 to 4 are host, port, user, password and SID, in that order.
            _con.ConnectionString = string.Format("Data Source=(DESCRIPTION=(ADDRESS_LIST=(ADDRESS=(PROTOCOL=TCP)(HOST={0})(PORT={1})))(CONNECT_DATA=(SERVER=DEDICATED)(SID={4})));" +
                                     "User Id={2};Password={3};", new string (dB_Connection_setting.HOST), dB_Connection_setting.PORT, new string (dB_Connection_setting.User), new string( dB_Connection_setting.Password), setting.GetStringValue( "Database_Ora" , "sid"));
            fuelTankersData_sql = _setting.GetStringValue("Database_Ora", "fuelTankersData_sql");
            MaxMess_Read = _setting.GetIntValue("Database_Ora", "db_message_max_read");
            Console.WriteLine("ORA_PARAM Load OK!");
            // A failed check fails the start, which then restarts.
            if ( Convert.ToBoolean(_setting.GetValue("Database_Ora", "checked")))
                if (check_connection())
                    Console.WriteLine("Connection to Database_Ora well done");
                else
                    throw new Exception("ORA Connection not successful");



        }

        /// <summary>
        /// Opens the connection, runs check_sql and can print check_return_Count_param columns per
        /// row; true means the query ran, whatever it returned.
        /// </summary>
        private bool check_connection()
        {
            var result = false;
            try
            {
                
                connect_Open();
                _cmd.Parameters.Clear();
                _cmd.CommandText =  _setting.GetStringValue("Database_Ora", "check_sql") ;
                _cmd.CommandType = CommandType.Text;
                _reader = _cmd.ExecuteReader();

                result = true;

                var check_result_show = Convert.ToBoolean( _setting.GetValue("Database_Ora", "check_result_show"));

                if (check_result_show)
                {
                    var check_return_Count = _setting.GetIntValue("Database_Ora", "check_return_Count_param");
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
                // When ExecuteReader threw, _reader is still null here.
                if (_reader != null)
                    _reader.Close();
                connect_Close();
            }
            return result;

        }
        /// <summary>
        /// A failed open is printed and gives false; check_connection does not read it, so its
        /// query then fails and is caught there.
        /// </summary>
        private bool connect_Open()
        {
            try
            {
                this._con.Open();
                _cmd.Connection = _con;
                Console.WriteLine("ORA Connection Open");
            }
            catch (Exception error)
            {
                Console.WriteLine("ORA Connection not successful");
                Console.WriteLine(error);
                return false;
            }
            return true;


        }
        /// <summary>
        /// After 300 ms, closes only a connection whose state is not Open; errors are printed and
        /// give false.
        /// </summary>
        private bool connect_Close()
        {
            try
            {
                Thread.Sleep(300);
                if (this._Status_Connect != ConnectionState.Open)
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
        /// Запрашиваем данные из централы
        /// </summary>
        /// <param name="LastData_Read">Дата последнего сообщения</param>
        /// <param name="Tanker">N бака цементовоза(статический в XML)</param>
        /// <returns>лист сообщений в базу</returns>
        public List<Dictionary<string , object>> Read_FuelTankersData( string LastData_Read , Tanker_Setting Tanker)
        {
            // Returns one dictionary per row that Oracle gives for this vehicle from LastData_Read
            // on. Errors are only printed, so a failure returns an empty or partial list. Example:
            // with fuelTankersData_Count_Param 7, columns 0 to 6 fill @v1 to @v7.
            var listParametersSQL = new List<Dictionary<string, object>>();

            try
            {
                if (_Status_Connect != ConnectionState.Open)
                    throw new System.Data.InvalidExpressionException("ConnectionState != Open");
                _cmd.Parameters.Clear();

                // OracleCommand binds by position unless BindByName is set, so these three Add
                // calls must follow the order of the placeholders in the SQL.
                _cmd.Parameters.Add(":param_VEHID", Tanker.VEHICLE_ID_ora);
                // The date goes in as the text stored for the vehicle, not as a date type.
                _cmd.Parameters.Add(":param_DATE", LastData_Read);
                _cmd.Parameters.Add( ":param_MaxMess_Read", MaxMess_Read);

                // test_mode swaps in fuelTankersData_sql_test with the same three parameters.
                if (Convert.ToBoolean(_setting.GetValue("App_Setting", "test_mode")))
                    _cmd.CommandText = _setting.GetStringValue("Database_Ora", "fuelTankersData_sql_test");
                else                
                    _cmd.CommandText = fuelTankersData_sql;
                
                _cmd.CommandType = CommandType.Text;
                _reader = _cmd.ExecuteReader();


                var show_data = Convert.ToBoolean(_setting.GetValue("Database_Ora", "fuelTankersData_result_show"));

                if (_reader.HasRows)
                {                    
                    // A missing count gives -1, so the inner loop does not run and every
                    // dictionary is empty.
                    var fuelTankersData_Count_Param = _setting.GetIntValue("Database_Ora", "fuelTankersData_Count_Param");
                    while (_reader.Read())
                    {
                        var parametersSQL = new Dictionary<string, object>();
                        

                        for (int i = 0; i < fuelTankersData_Count_Param; i++)
                        {
                            // The sixth column (index 5) is the fuel value scaled per vehicle,
                            // e.g. 200 × coefficient 1.5 gives 300; DBNull there stays DBNull.
                            if( i == 5)
                                parametersSQL.Add("@v"+ ( i +1 ).ToString(), _reader.GetValue(i) is DBNull ? DBNull.Value : (object)(Convert.ToDouble(_reader.GetValue(i)) * Tanker.VEHICLE_coefficient));
                                else
                                parametersSQL.Add("@v" + (i + 1).ToString(), (_reader.GetValue(i)));


                            // show_data prints the raw column value, before the scaling of index
                            // 5.
                            if (show_data)
                                Console.Write("\t " + _reader.GetValue(i));

                        }
                        if (show_data)
                            Console.WriteLine();

                        listParametersSQL.Add(parametersSQL);
                    }

                }
                // Closed before returning so the next command on the shared connection can run.
                _reader.Close();
                return  listParametersSQL;
                

            }
            catch (Exception error)
            {
                Console.WriteLine(error);
                // A row that failed leaves its reader open on the shared connection.
                if (_reader != null)
                    _reader.Close();
            }
            return listParametersSQL;
        }
    }
}
