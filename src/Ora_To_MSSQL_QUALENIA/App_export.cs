/*
 * Copies fuel tanker rows from an Oracle database into SQL Server in a polling loop. Init reads
 * Setting.xml and the binary admin settings, may run a console menu to edit connection data and
 * the tanker list, builds the two database objects and then fills Curent_Tanker_data with a start
 * time per vehicle. Start runs a thread that, on each pass, reads Oracle rows for each vehicle's
 * time, writes them one by one to SQL Server and keeps the last written time in memory. Stop
 * clears APP_RUN_Process and waits for that thread to set APP_STOP_Process, so Init must come
 * before Start and Start before Stop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml.Schema;


namespace Ora_To_MSSQL_QUALENIA
{
    /// <summary>
    /// All state lives in instance fields; the thread made by Start and the caller of Stop share
    /// the two flags below with no locking.
    /// </summary>
    class App_export
    {
        //create class read value from Setting.xml file
        SettingXML main_Setting;
        /// <summary>
        /// Filled by Load in Init; supplies the ORA and MSSQL connection data and the _tankers list
        /// whose entries pair an Oracle vehicle id with a coefficient.
        /// </summary>
        SettingBin_Serializ admin_Setting;
        int RestartTime = 30000;        /*read values from Setting.xml parameter "restart_time"*/
        /// <summary>
        /// Loop condition of the worker thread; Stop clears it, and the thread still finishes its
        /// current pass and delay before leaving.
        /// </summary>
        private bool APP_RUN_Process = true;                  /*global variable: wait finish of thread 'Process' */
        /// <summary>
        /// Set only by the worker thread after its loop ends, and polled by Stop once a second. It
        /// starts false, so Stop returns only after a thread from Start has finished.
        /// </summary>
        private bool APP_STOP_Process = false;                   /*global variable: wait finish of thread 'Process' */

        //create class Ora_Command
        DB_Ora database_ora;

        DB_MSSQL database_mssql;
        /// <summary>
        /// Per-vehicle start points: each entry's _VEHID and _DATETIME choose what is read from
        /// Oracle, and the worker replaces an entry after a write succeeds.
        /// </summary>
        Fuel_Tankers Curent_Tanker_data;    //tankers date to export

        /// <summary>
        /// When true, Load_tanker_date uses only Create_default and makes no SQL Server call.
        /// </summary>
        private bool TEST_MODE = false;         //test mode for simulate new tanker
        private bool SHOW_SQL_ORA = false;      //test mode for show sql oracle

        /// <summary>
        /// Relative path, so it resolves against the process's current directory.
        /// </summary>
        private const string PathToFile_Tankers = @"Properties/Tankers_last_date.xml";   //path to Tankers XML data file

        /// <summary>
        /// Not changed anywhere here, so every pass logs each vehicle id with its current start
        /// time.
        /// </summary>
        private bool SHOW_TANKER_DATE_BEFORE_READ = true;       //mode show value to date before read data from Oracle 

        /// <summary>
        /// Pause in milliseconds between passes of the worker loop; Init replaces the 5000 default
        /// with the value from Setting.xml.
        /// </summary>
        private int DELAY_TIME_AFTER_INSERT = 5000;

        /// <summary>
        /// Builds what the worker needs, in an order that matters: the admin settings are loaded
        /// and may be edited by ADMIN_MENU before the database objects are built from them, and
        /// database_mssql must exist before Load_tanker_date queries it. A failed Load is logged
        /// and rethrown as a new exception, which ends Init.
        /// </summary>
        public void Init()
        {
            //====================================
            //Init module Setting.xml
            main_Setting = new SettingXML(@"Properties/Setting.xml");
            //==
            admin_Setting = new SettingBin_Serializ();
            //======read value form Setting
            RestartTime = main_Setting.GetIntValue("App_Setting", "restart_time");
            // These App_Setting values override the field defaults declared above.
            SHOW_SQL_ORA = Convert.ToBoolean(main_Setting.GetValue("App_Setting", "SHOW_SQL_ORA"));
            DELAY_TIME_AFTER_INSERT = main_Setting.GetIntValue("App_Setting", "DELAY_TIME_AFTER_INSERT");

            TEST_MODE = Convert.ToBoolean(main_Setting.GetValue("App_Setting", "test_mode"));          //read test mode enable

            try
            {
                admin_Setting = admin_Setting.Load();
            }
            catch (Exception err)
            {
                StaticLogger.LogError(err);
                throw new Exception("Error Load parameter setting Vehisle_Setting.dat not correct or not detected");
            }

            ADMIN_MENU();

            StaticLogger.Log("Init APP");
            StaticLogger.Log(@"- - - - - -");
            //====================================
            //Init ORADB
            database_ora = new DB_Ora(main_Setting, admin_Setting.ORA);
            //==           
            StaticLogger.Log(@"- - - - - -");
            //====================================
            //Init MSSQLDB
            database_mssql = new DB_MSSQL(main_Setting, admin_Setting.MSSQL);
            //==           
            StaticLogger.Log(@"- - - - - -");
            //====================================
            //Init class with config date and time tanker
            Curent_Tanker_data = null;

            Load_tanker_date();                 //new logic read tanker date to MSSQL                                                                       
            //==
            StaticLogger.Log("All system init, starting App_main process");
        }
        /// <summary>
        /// Outside test mode it first tries the XML file and, if that constructor throws, a new
        /// object filled from SQL Server. After that, Curent_Tanker_data is in every case rebuilt
        /// from Create_default plus the last times read from SQL Server. Errors from both SQL
        /// Server reads are only logged, and an empty list at the end throws out of Init.
        /// </summary>
        void Load_tanker_date()
        {
            //==================Logic read date and timeto to MSSQL=========        
            if (!TEST_MODE)
            {
                try
                {
                   Curent_Tanker_data = new Fuel_Tankers(PathToFile_Tankers);
                   
                   System.Threading.Thread.Sleep(2000);
                }
                catch (Exception)
                {
                    StaticLogger.Log("Фаил Properties\\Tankers_last_date.xmlсломан, взгляни на него и попробой разобраться что не так");
                    
                    try
                    {
                        Curent_Tanker_data = new Fuel_Tankers();
                        // GetListVEHID on the new object gives the ids to look up, and the query's
                        // result becomes the whole list.
                        Curent_Tanker_data._Tankers = database_mssql.Read_LastTankersDateTime(Curent_Tanker_data.GetListVEHID());
                    
                    }
                    catch (Exception)
                    {
                        StaticLogger.Log("Не могу найти даты и время для старта экспорта, созадайте либо фаил либо заведите по одной записи в MSSQL");
                    }
                }

                try
                {
                    Curent_Tanker_data = new Fuel_Tankers();
                    Curent_Tanker_data.Create_default();
                    Curent_Tanker_data._Tankers = database_mssql.Read_LastTankersDateTime(Curent_Tanker_data.GetListVEHID());
                }
                catch (Exception)
                {
                    StaticLogger.Log("Не могу найти даты и время для старта экспорта, созадайте либо фаил либо заведите по одной записи в MSSQL");
                }
                

                // An empty list here throws out of Init, so the worker never starts without
                // vehicles.
                if (Curent_Tanker_data._Tankers.Count == 0)
                    throw new Exception("Not object inProperties\\Tankers_last_date.xml");
             }
            else
            {
                // Test mode skips both the file and SQL Server and starts from the default list
                // only.
                Curent_Tanker_data = new Fuel_Tankers();
                Curent_Tanker_data.Create_default();
            }
        }
        /// <summary>
        /// Runs only when "edit_mode" is true in Setting.xml. Settings are saved only when the menu
        /// ends through '0'.
        /// </summary>
        void ADMIN_MENU()
        {
            bool edit_mode_set = Convert.ToBoolean(main_Setting.GetValue("App_Setting", "edit_mode"));
            if (edit_mode_set)
            { 
                //edit mode set
                String User="";
                String Password = "";
                Char oneChar = ' ';

                System.Console.Write("User:");
                User = System.Console.ReadLine();

                System.Console.Write("(Введи 2 раза Enter) Password:");
                // Reads raw keys without echo until Enter. Every key, Backspace included, is
                // appended and the final '\r' stays in the string, which is why "\r" is added to
                // the stored password before the comparison.
                do{
                    oneChar = System.Console.ReadKey(true).KeyChar;
                        Password += oneChar.ToString();
                  }while(oneChar != '\r');

                // A wrong user or password throws out of ADMIN_MENU and so out of Init, before
                // anything is saved.
                if (User != main_Setting.GetStringValue("App_Setting", "edit_user") || Password != main_Setting.GetStringValue("App_Setting", "edit_password") + "\r")
                    throw new Exception("User or Password not valid");

                System.Console.Write("Edit Mode is OPEN");

            
                string cmd="";
                // Each round redraws the menu with the current values, so an edit shows at once.
                // cmd stays empty, so the break on '0' is the only way out of the loop.
                while (cmd != "0")
                { 
                    System.Console.WriteLine(@"Setting: enter number:
 	0. exit
 	1. Ora_HOST		" + new string(admin_Setting.ORA.HOST) + @"
 	2. Ora_PORT		" + admin_Setting.ORA.PORT + @"
 	3. Ora_USER		" + new string(admin_Setting.ORA.User) + @"
 	4. Ora_PASSWORD		" + new string(admin_Setting.ORA.Password) + @"
 	5. MSSQL_HOST		" + new string(admin_Setting.MSSQL.HOST) + @"
 	6. MSSQL_PORT		" + admin_Setting.MSSQL.PORT + @"
 	7. MSSQL_USER		" + new string(admin_Setting.MSSQL.User) + @"
 	8. MSSQL_PASSWORD	" + new string(admin_Setting.MSSQL.Password) + @"
 	9. Tankers_POLL		" + admin_Setting._tankers.Count);
                    try
                    {
                        // Only one key is read, so a choice is a single character; keys other than
                        // 0 to 9 still ask for a value, then reach default and change nothing.
                        Char selectEditVar = System.Console.ReadKey(true).KeyChar;

                        
                        String input_value="";
                        if (selectEditVar == '0')   //exit
                            break;
                        // Option 9 opens its own submenu, so no value is read for it here.
                        if (selectEditVar != '9')
                        {
                        System.Console.WriteLine("Select " + selectEditVar.ToString() + @"
 Enter value");
                         input_value = System.Console.ReadLine();
                        }
                        

                        switch (selectEditVar)
                        {
                            case '1':
                                {
                                    // Text fields are stored as char arrays; an empty line stores
                                    // an empty array.
                                    admin_Setting.ORA.HOST = input_value.ToCharArray();
                                    break;
                                }
                            case '2':
                                {
                                    // A non-numeric port makes Convert.ToInt32 throw. The catch
                                    // below logs it and shows the menu again.
                                    admin_Setting.ORA.PORT = Convert.ToInt32(input_value);
                                    break;
                                }
                            case '3':
                                {
                                    admin_Setting.ORA.User = input_value.ToCharArray();
                                    break;
                                }
                            case '4':
                                {
                                    admin_Setting.ORA.Password = input_value.ToCharArray();
                                    break;
                                }
                            case '5':
                                {
                                    admin_Setting.MSSQL.HOST = input_value.ToCharArray();
                                    break;
                                }
                            case '6':
                                {
                                    admin_Setting.MSSQL.PORT = Convert.ToInt32(input_value);
                                    break;
                                }
                            case '7':
                                {
                                    admin_Setting.MSSQL.User = input_value.ToCharArray();
                                    break;
                                }
                            case '8':
                                {
                                    admin_Setting.MSSQL.Password = input_value.ToCharArray();
                                    break;
                                }
                            case '9':
                                {
                                        // Tanker submenu; it repeats until '0' is pressed, either
                                        // at the tanker choice or at the field choice.
                                        int selectTanker = 0;
                                        Char selectVar = ' ';
                                        do
                                        {
                                        System.Console.WriteLine(@"- - - -
 N# 	ID_ORA FUEL_COFFICIENT
 0.Exit");
                                        for (int i = 0; i < admin_Setting._tankers.Count; i++)
                                        {
                                        // The number shown is the list index plus one, so
                                        // _tankers[0] is listed as 1.
                                        System.Console.WriteLine(String.Format("{0}	{1}	{2}", (i + 1), admin_Setting._tankers[i].VEHICLE_ID_ora, admin_Setting._tankers[i].VEHICLE_coefficient));
                                        }
                                        System.Console.WriteLine(@"- - - -
 Select N# Tanker or Exit");
                                        selectVar = System.Console.ReadKey(true).KeyChar;
                                    
                                    if (selectVar == '0')
                                        break;

                                    // Only a single key is read, so only tankers 1 to 9 can be
                                    // picked. A non-digit, or a number above the count, throws
                                    // to the catch below, which keeps the edits made so far.
                                    selectTanker = Convert.ToByte(new String(selectVar, 1));
                                    // Turns the 1-based choice into a list index: key '3' picks
                                    // _tankers[2].
                                    selectTanker--;

                                    System.Console.WriteLine("Select tanker " + admin_Setting._tankers[selectTanker].VEHICLE_ID_ora + 
                                            "\t" + admin_Setting._tankers[selectTanker].VEHICLE_coefficient + @"
");
                                    System.Console.WriteLine(@"Select value
 1. VEHICLE_ID_ORA
 2.FUEL_COFFICIENT
");
                                    selectVar = System.Console.ReadKey(true).KeyChar;
                                    // This entry is edited by the switch and then written back by
                                    // the two list calls after it.
                                    Tanker_Setting selectTankerBefore = admin_Setting._tankers[selectTanker];
                                    switch (selectVar)
                                    {
                                        case '0':
                                            { break;}
                                        case '1':
                                            {
                                                System.Console.WriteLine(@"Selected VEHICLE_ID_ORA 
 Enter value");
                                                input_value = System.Console.ReadLine();
                                                // A value that is not an integer throws here, before
                                                // the list is touched, and ends the submenu through
                                                // the outer catch.
                                                selectTankerBefore.VEHICLE_ID_ora = Convert.ToInt32(input_value);
                                                break;
                                            }
                                        case '2':
                                            {
                                                System.Console.WriteLine(@"Selected FUEL_COFFICIENT 
 Enter value");
                                                input_value = System.Console.ReadLine();
                                                selectTankerBefore.VEHICLE_coefficient = Convert.ToDouble(input_value);
                                                break;
                                                }
                                    }
                                    // The entry is removed and appended, so it moves to the end
                                    // and the entries after it shift down by one in the next
                                    // listing. This happens for every field key, including '0' and
                                    // keys that change nothing.
                                    admin_Setting._tankers.RemoveAt(selectTanker);
                                    admin_Setting._tankers.Add(selectTankerBefore);
                                        } while (selectVar != '0');
                                    break;
                                }
                            default:
                                {
                                    { break; }
                                }
                        }
                    
                    }

                    catch (Exception err)
                    {
                        StaticLogger.Log(err.Message);
                    }


                }//while (Edit_mode)
                //save SETTINGS FILE
                admin_Setting.Save();
                System.Console.Clear();
            }//if (edit_mode_set)
        }        

        /// <summary>
        /// Blocks the caller until the worker thread leaves its loop. The flag is checked only
        /// between passes, so the wait can last a whole pass plus DELAY_TIME_AFTER_INSERT.
        /// </summary>
        public void Stop()
        {
            APP_RUN_Process = false;

            StaticLogger.Log("Main process stoping...");

            while (!APP_STOP_Process)
            {
                Thread.Sleep(1000);
            }
            StaticLogger.Log("Main process is stop");
        }
        
        /// <summary>
        /// Resets both flags and starts one polling thread, then returns at once; each call starts
        /// a new thread over the same fields.
        /// </summary>
        public void Start()
        {
            try
            {
                    APP_STOP_Process = false;       //flag for start App_main process
                    APP_RUN_Process = true;         //

                    // Created with default settings, so this is a foreground thread and keeps the
                    // process alive until its loop ends.
                    Thread tr_App = new Thread(() =>
                    {
                        while (APP_RUN_Process)
                        {
                            try
                            {
                                if (SHOW_TANKER_DATE_BEFORE_READ)
                                {
                                    foreach (var item in Curent_Tanker_data._Tankers)
                                    {
                                    StaticLogger.Log("Read next VEH_ID[{0}]\tLAST_DATE[{1}]", item._VEHID, item._DATETIME);
                                    }
                                }



                                // For each stored start time, the inner loop looks for admin
                                // tankers with the same Oracle id; a time with no matching entry
                                // is never read, and each matching entry causes its own read.
                                for (int i = 0; i < Curent_Tanker_data._Tankers.Count; i++)
                                {
                                    //-------------
                                    foreach (var item in admin_Setting._tankers)
                                    {
                                        // _VEHID is converted at every comparison; a value that is
                                        // not an integer throws to the outer catch and ends the
                                        // whole pass.
                                        if (Convert.ToInt32(Curent_Tanker_data._Tankers[i]._VEHID) == item.VEHICLE_ID_ora)
                                        { 
                                            //-----------
                                            List<Dictionary<String, Object>> tankerDat = database_ora.Read_FuelTankersData(Curent_Tanker_data._Tankers[i]._DATETIME, item);

                                            String bufDate = null;

                                            // Null or an empty list means there is nothing to send
                                            // for this vehicle on this pass, and its start time
                                            // stays as it was.
                                            if (tankerDat != null)
                                            {
                                                if (tankerDat.Count > 0)
                                                {
                                                    Console.WriteLine("Process sending VEH_ID {0} {1} messages", Curent_Tanker_data._Tankers[i]._VEHID, tankerDat.Count);

                                                    foreach (Dictionary<string, object> oneTanker in tankerDat)
                                                    {
                                                        try
                                                        {
                                                            // Keeps the value returned for the last row that was
                                                            // written; the first row that fails ends this vehicle's
                                                            // pass and does not update bufDate.
                                                            String rowDate = database_mssql.Write_FuelTankersData(oneTanker);      //try send tankers data to MSSQLDB
                                                            if (rowDate == null)
                                                                break;
                                                            bufDate = rowDate;
                                                            if (SHOW_SQL_ORA)
                                                                Console.WriteLine("\t" + Curent_Tanker_data._Tankers[i]._VEHID + "\t" + bufDate);  //test show mode
                                                        }
                                                        catch (Exception err)
                                                        {
                                                            // A row whose write throws is only reported and
                                                            // skipped; later rows are still sent, and if one of
                                                            // them succeeds, bufDate moves on to that row's
                                                            // value.
                                                            Console.Write("\t\tПока просто пропустим это сообщение \r\n" + err.Message);
                                                        }
                                                    }

                                                    // The stored start time is changed only in memory.
                                                    // For example, with three rows where the second
                                                    // fails, the time comes from the first row, so the
                                                    // second and third are read again on the next pass.
                                                    if (bufDate != null)
                                                    {
                                                        Console.Write("Bufer");
                                                        Curent_Tanker_data._Tankers[i] = new Tanker(Curent_Tanker_data._Tankers[i]._VEHID, bufDate);   //set localy new value tanker date
                                                    }
                                                    // Printed after every batch, also when some or all
                                                    // rows were not written.
                                                    Console.WriteLine("Send OK!");
                                                    tankerDat.Clear();
                                                    tankerDat = null;

                                                }//if tankerDat.Count > 0
                                            }//if tankDat!=null
                                        
                                        }//if Tankers==VEH_ID_ora

                                    }//foreach - Tnakers_setting !!!

                                }   //foreach Tnakers_date

                            }
                            catch (Exception err)
                            {
                                // An error outside the per-row catch ends only this pass; the
                                // next one starts after the delay.
                                StaticLogger.Log(err.Message);
                            }
                            
                            StaticLogger.Log("Program process is live");
                            // The delay follows every pass, failed or not, and a Stop request is
                            // only seen after it.
                            Thread.Sleep(DELAY_TIME_AFTER_INSERT);
                        }       //while()

                        StaticLogger.Log("\r\nProgram process is died\r\n");
                        // Set last, after the final log line, so Stop returns only once the loop
                        // has fully ended.
                        APP_STOP_Process = true;
                    }    // tr_App = new Thread(()
                    );//tr_App = new Thread(()

                    tr_App.Start();         //polling tankers state on Oracle Database and Send tankers to MSSQLDB                    
            }//try
            catch (Exception err)
            {
                // Only errors from creating or starting the thread reach this catch; errors inside
                // the loop are handled in the thread.
                StaticLogger.LogError(this.GetType(), err.Message);
            }
        }   //Start
    }
}
