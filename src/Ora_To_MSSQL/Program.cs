/*
 * Runs the transfer from Oracle to SQL Server inside an endless restart loop. Each start loads
 * Setting.xml and the binary connection file. It can open a password-guarded console menu that
 * edits and saves those values, then builds DB_Ora and DB_MSSQL, whose constructors may check
 * their connections. Next it sets each vehicle's last sent time, from SQL Server or, in test mode,
 * from three defaults, and starts one worker thread. The worker keeps reading new Oracle rows per
 * vehicle, inserts them into SQL Server in order, moves the vehicle's time to the last inserted
 * row and saves the times to Tankers_last_date.xml.
 */
using System;
using System.Runtime.Serialization.Formatters.Binary;
using Ora_To_MSSQL;

namespace Ora_To_MSSQL
{
    /// <summary>
    /// Starts the transfer thread and waits for it; only a start that failed waits and starts
    /// again.
    /// </summary>
    class Program
    {
        static void Main( string[] args )
        {
          // Each failed start waits in the finally block and starts again in this loop.
          while (true)
          {
            // Used as the wait when the settings fail before restart_time is read.
            var sec_for_restart_APP = 30;
            var App_Run = true;
            try
            {
                var Main_Setting = new SettingXML(@"Properties/Setting.xml");
                var secret_Setting = new SettingBin_Serializ();

                // A missing restart_time gives -1, so the countdown in the finally block does not
                // run and the restart is immediate.
                sec_for_restart_APP = Main_Setting.GetIntValue("App_Setting", "restart_time");
                try
                {
                    // Load returns a new object; on failure the constructor's empty defaults stay
                    // and are used for both connections.
                    secret_Setting = secret_Setting.Load();
                }
                catch (Exception)
                {
                    Console.WriteLine("Vehisle_Setting.dat not correct or not detected");
                }

                // edit_mode must be true or false in any letter case; any other text throws a
                // FormatException and this start fails.
                if (Convert.ToBoolean(Main_Setting.GetValue("App_Setting", "edit_mode")))
                {
                    //Псевдо авторизация для входа в настройки 
                    string user = "";
                    string pass = "";
                    Console.Write("User:");
                    user = Console.ReadLine();
                    Console.Write("(Введи 2 раза Enter) Password:");
                    char oneChar = ' ';
                    do
                    {
                        // Every key is kept as typed, Enter included, so ab followed by Enter
                        // becomes "ab\r" and is compared with the configured password plus "\r".
                        oneChar = Console.ReadKey(true).KeyChar;
                        pass += oneChar;
                    }
                    while (oneChar != '\r');
                    if (user != Main_Setting.GetStringValue("App_Setting", "edit_user") || pass != Main_Setting.GetStringValue("App_Setting", "edit_password") + "\r")
                    {
                        // A wrong login fails this start, which then waits and restarts.
                        throw new Exception("User or Password not valid");
                    }
                    Console.Write("Edit Mode is OPEN");



                    string input_val = "";
                    while (input_val != "0")
                    {

                        
                        Console.WriteLine
                            (
                                $"Setting: enter number:\r\n " +
                                $"\t0. exit\r\n " +
                                $"\t1. Ora_HOST\t\t{new string(secret_Setting.ORA.HOST)}\r\n " +
                                $"\t2. Ora_PORT\t\t" + secret_Setting.ORA.PORT + "\r\n " +
                                $"\t3. Ora_USER\t\t" + new string(secret_Setting.ORA.User) + "\r\n " +
                                $"\t4. Ora_PASSWORD\t\t" + new string(secret_Setting.ORA.Password) + "\r\n " +
                                $"\t5. MSSQL_HOST\t\t" + new string(secret_Setting.MSSQL.HOST) + "\r\n " +
                                $"\t6. MSSQL_PORT\t\t" + secret_Setting.MSSQL.PORT + "\r\n " +
                                $"\t7. MSSQL_USER\t\t" + new string(secret_Setting.MSSQL.User) + "\r\n " +
                                $"\t8. MSSQL_PASSWORD\t" + new string(secret_Setting.MSSQL.Password) + "\r\n " +
                                $"\t9. Tankers_POLL\t\t" + secret_Setting._tankers.Count.ToString()
                            );
                        try
                        {
                            char selectKey = Console.ReadKey(true).KeyChar;
                            var input_value = "";

                            if (selectKey == '0')
                            {
                                break;
                            }
                            // Key 9 opens the tanker submenu without reading a value; every other
                            // key, even an unknown one, reads a line first.
                            if (selectKey != '9')
                            {
                                Console.WriteLine("Select " + selectKey + "\r\n Enter value");
                                input_value = Console.ReadLine();
                            }
                            switch (selectKey)
                            {
                                case '0':
                                    break;
                                case '1':
                                    secret_Setting.ORA.HOST = input_value.ToCharArray();
                                    break;
                                case '2':
                                    // A non-numeric port throws FormatException; the catch below
                                    // prints it and the old port stays.
                                    secret_Setting.ORA.PORT = Convert.ToInt32(input_value);
                                    break;
                                case '3':
                                    secret_Setting.ORA.User = input_value.ToCharArray();
                                    break;
                                case '4':
                                    secret_Setting.ORA.Password = input_value.ToCharArray();
                                    break;
                                case '5':
                                    secret_Setting.MSSQL.HOST = input_value.ToCharArray();
                                    break;
                                case '6':
                                    secret_Setting.MSSQL.PORT = Convert.ToInt32(input_value);
                                    break;
                                case '7':
                                    secret_Setting.MSSQL.User = input_value.ToCharArray();
                                    break;
                                case '8':
                                    secret_Setting.MSSQL.Password = input_value.ToCharArray();
                                    break;

                                case '9':
                                    while (true)
                                    {
                                        Console.WriteLine("- - - -\r\n N# \tID_ORA FUEL_COFFICIENT" +
                                            "\r\n 0.Exit");
                                        // Tankers are numbered from 1, and the digit typed selects
                                        // this number.
                                        for (int i = 0; i < secret_Setting._tankers.Count; i++)
                                            Console.WriteLine($"{i + 1}\t{secret_Setting._tankers[i].VEHICLE_ID_ora}\t{secret_Setting._tankers[i].VEHICLE_coefficient}");

                                        Console.WriteLine("- - - -\r\n Select N# Tanker or Exit");
                                        selectKey = Console.ReadKey(true).KeyChar;
                                        if (selectKey == '0')
                                            break;
                                        // Only the digits 1–9 select a tanker; any other key
                                        // throws, and the catch below shows the menu again.
                                        var selectTanker = Convert.ToByte(new string(selectKey, 1));
                                        // Digit 1 becomes index 0; a number past the end of the
                                        // list makes the indexer throw, and the outer catch
                                        // returns to the main menu.
                                        selectTanker--;
                                        Console.WriteLine($"Select tanker {secret_Setting._tankers[selectTanker].VEHICLE_ID_ora}\t{secret_Setting._tankers[selectTanker].VEHICLE_coefficient}\r\n");
                                        Console.WriteLine("Select value\r\n 1. VEHICLE_ID_ORA\r\n" +
                                            " 2.FUEL_COFFICIENT\r\n" +
                                            "");
                                        selectKey = Console.ReadKey(true).KeyChar;
                                        // Tanker_Setting is a struct, so _selected is a copy, and
                                        // changing it does not touch the list.
                                        var _selected = secret_Setting._tankers[selectTanker];
                                        switch (selectKey)
                                        {
                                            case '0':
                                                break;
                                            case '1':
                                                Console.WriteLine("Selected VEHICLE_ID_ORA \r\n Enter value");
                                                input_value = Console.ReadLine();
                                                _selected.VEHICLE_ID_ora = Convert.ToInt32(input_value);
                                                break;
                                            case '2':
                                                Console.WriteLine("Selected FUEL_COFFICIENT \r\n Enter value");
                                                input_value = Console.ReadLine();
                                                _selected.VEHICLE_coefficient = Convert.ToDouble(input_value);
                                                break;
                                        }
                                        // The copy is written back by removing the old entry and
                                        // appending, which moves the tanker to the end. Example:
                                        // editing number 1 of three makes it number 3 in the next
                                        // listing. This runs for every value key, so 0 or an
                                        // unknown key also moves it.
                                        secret_Setting._tankers.RemoveAt(selectTanker);
                                        secret_Setting._tankers.Add(_selected);
                                        if (selectKey == '0')
                                            break;


                                    }
                                    break;



                                default:
                                    break;
                            }


                        }
                        catch (Exception error)
                        {
                            // A wrong key or value changes nothing; the edits so far stay.
                            Console.WriteLine(error.Message);
                        }


                    }
                    // Saving happens only on leaving with '0'.
                    secret_Setting.Save();
                    Console.Clear();
                }


                // Relative path: this file lives in the working directory, not under Properties.
                string PathToFile_Tankers = "Tankers_last_date.xml";
                Console.WriteLine("Init APP\r\n- - - - - -");
                // Either constructor throws when its check is enabled and fails, which ends this
                // start before any tanker data is read.
                var database_ora = new DB_Ora(Main_Setting , secret_Setting.ORA);
                Console.WriteLine("- - - - - -");
                var database_mssql = new DB_MSSQL(Main_Setting, secret_Setting.MSSQL);
                Console.WriteLine("- - - - - -");
                Fuel_Tankers Curent_Tanker_data = null;


                try
                {
                    if ( !Convert.ToBoolean( Main_Setting.GetValue( "App_Setting" , "test_mode")))
                    {
                        // The ids come from the file, or from the three defaults when it cannot be
                        // read; SQL Server then gives each id its last stored time, and more than
                        // three ids make that read throw, so no worker starts.
                        Curent_Tanker_data = new Fuel_Tankers(PathToFile_Tankers);
                        Curent_Tanker_data._Tankers = database_mssql.Read_LastTankersDateTime(Curent_Tanker_data.GetListVEHID());
                        // An empty result is turned into an exception so that no thread starts and
                        // the catch reports the file, which keeps its vehicle ids.
                        if (Curent_Tanker_data._Tankers.Count < 1)
                            throw new Exception();
                        // Three failed save attempts throw into the catch below, and no worker
                        // starts.
                        Curent_Tanker_data.Save(PathToFile_Tankers);
                    }
                    else
                    {
                        // Test mode skips SQL Server, starts every default vehicle from the
                        // current time and overwrites the times file.
                        Curent_Tanker_data = new Fuel_Tankers();
                        Curent_Tanker_data.Create_default();
                        Curent_Tanker_data.Save(PathToFile_Tankers);
                    }

                }
                catch (Exception)
                {
                    // With no data the worker is skipped, so the try ends at once and the finally
                    // block schedules a restart.
                    Curent_Tanker_data = null;
                    Console.WriteLine($"\t\tCan`not load Tankers !!! Look to file{PathToFile_Tankers}");
                }

                
                Console.WriteLine("All system init, starting mainApp process ");
                if ( Curent_Tanker_data != null)
                {
                    System.Threading.Thread AppThread = null;
                    try
                    {
                        // The worker uses the settings, both database objects and
                        // Curent_Tanker_data captured from this start.
                        AppThread = new System.Threading.Thread(() => {
                            // Both values come from the document loaded at start, so edits to
                            // Setting.xml apply only after a restart.
                            var SHOW_SQL = Convert.ToBoolean(Main_Setting.GetValue("App_Setting", "SHOW_SQL_ORA"));
                            var DELAY = Main_Setting.GetIntValue( "App_Setting" , "DELAY_TIME_AFTER_INSERT");
                            // Main waits for this thread, so App_Run stays true while it polls.
                            while ( App_Run)
                            {
                                try
                                {
                                    //сначало посмотрим что у нас за данные
                                    foreach (var Tanker in Curent_Tanker_data._Tankers)
                                    {
                                        Console.WriteLine($"Read next VEH_ID[{Tanker._VEHID}]\tLAST_DATE[{Tanker._DATETIME}]");
                                    }

                                    // Each stored vehicle is paired with every secret setting of
                                    // the same numeric id. A stored id that is not a number
                                    // throws, the catch below skips the rest of this pass, and the
                                    // file is not saved.
                                    for (int i = 0 ; i < Curent_Tanker_data._Tankers.Count; i++)
                                    {
                                        foreach (var Tanker in secret_Setting._tankers)
                                        {
                                            if (Convert.ToInt32( Curent_Tanker_data._Tankers[i]._VEHID) == Tanker.VEHICLE_ID_ora)
                                            {
                                                // Asks Oracle for rows from the stored time on;
                                                // errors there come back as an empty or partial
                                                // list, not as an exception.
                                                var listQueryData = database_ora.Read_FuelTankersData( Curent_Tanker_data._Tankers[i]._DATETIME , Tanker );
                                                string last_DateTime = null;

                                                if (listQueryData != null)
                                                {
                                                    if (listQueryData.Count > 0)//Парсим только не нулевые и не пустые листы
                                                    {
                                                        Console.WriteLine($"Process sending VEH_ID {Curent_Tanker_data._Tankers[i]._VEHID} {listQueryData.Count} messages");

                                                        foreach (var parameters in listQueryData)
                                                        {
                                                            try
                                                            {
                                                                //Пробуем добавить данную запись в БД
                                                                // The first row not inserted ends this vehicle's
                                                                // pass, so it is read again on the next one.
                                                                var insert_DateTime = database_mssql.Write_FuelTankersData(parameters);
                                                                if (insert_DateTime == null)
                                                                    break;
                                                                // When the loop ends, last_DateTime holds the @v1 of
                                                                // the last row that was inserted.
                                                                last_DateTime = insert_DateTime;
                                                                if( SHOW_SQL)
                                                                    Console.WriteLine($"\t" + Curent_Tanker_data._Tankers[i]._VEHID + "\t" + last_DateTime);
                                                            }
                                                            catch (Exception error)
                                                            {
                                                                Console.Write("\t\tПока просто пропустим это сообщение \r\n" + error.Message);
                                                            }
                                                        }
                                                        //После того как цикл отработал, нужно сохранить дату последнего сообщения.
                                                        if (last_DateTime != null)
                                                        {
                                                            Console.Write("Bufer");
                                                            // _Tankers[i] returns a copy of the struct, so the
                                                            // new time is stored by replacing the element, and
                                                            // the next pass asks Oracle for rows from it on. If
                                                            // nothing was inserted, the old time stays and the
                                                            // same rows are tried again.
                                                            Curent_Tanker_data._Tankers[i] = new Tanker( Curent_Tanker_data._Tankers[i]._VEHID, last_DateTime);
                                                            
                                                        }
                                                        Console.WriteLine("Send OK!");
                                                        listQueryData.Clear();
                                                        listQueryData = null;
                                                    }
                                                }
                                                

                                            }
                                        }
                                        
                                    }
                                    // The times are saved after every full pass, even when nothing
                                    // was sent; a failed save is caught below and tried again on
                                    // the next pass.
                                    Curent_Tanker_data.Save(PathToFile_Tankers);
                                    System.Threading.Thread.Sleep( 1000 );
                                }
                                catch (Exception error)
                                {
                                    Console.WriteLine("Main Program error: {0},", error.Message);
                                }

                                Console.WriteLine("Program is live");
                                // A missing DELAY_TIME_AFTER_INSERT gives -1, and Thread.Sleep(-1)
                                // waits without end after the first pass.
                                System.Threading.Thread.Sleep(DELAY);
                            }
                        });
                        AppThread.Start();
                        // Main blocks here while the worker runs; the worker catches the errors of
                        // each pass and keeps polling.
                        AppThread.Join();
                    }
                    catch (Exception ex)
                    {

                        Console.WriteLine(ex);
                    }

                }

            }
            catch (Exception error)
            {
                // A failed start prints only its message before the wait.
                Console.WriteLine(error.Message);
            }
            finally
            {
                Console.WriteLine("Что - то не получилось, происходит перезапуск " + sec_for_restart_APP + "сек.");
                App_Run = false;
                
                for ( int i =0 ; i< sec_for_restart_APP; i++)
                {
                    Console.Write(".");
                    System.Threading.Thread.Sleep(1000);
                }
                Console.Write("\r\n");
                // The loop starts again only when no worker was started or it has ended, so no old
                // loop runs beside the new one.

            }
          }
        }

    }
}
