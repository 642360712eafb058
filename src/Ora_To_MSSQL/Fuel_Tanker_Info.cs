/*
 * Keeps each vehicle's last sent time as text and stores the list in an XML file between runs.
 * Fuel_Tankers loads the file through XmlSerializer; when loading fails it falls back to three
 * fixed ids with the current time. It saves with up to three attempts and hands out the ids for
 * the SQL Server lookup. Tanker is a struct, so a caller that changes an entry replaces the whole
 * list element. DB_Setting carries connection values as char arrays that the database classes turn
 * into strings.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Xml.Serialization;
using System.Threading;

namespace Ora_To_MSSQL
{
    [Serializable]
    public struct Tanker
    {
        public string _VEHID { get; set; }
        public string _DATETIME { get; set; }
        /// <summary>
        /// Both values are required; a null throws, so every stored entry has an id and a time.
        /// </summary>
        public Tanker(string VEHID, string DATETIME)
        {
            _VEHID = VEHID ?? throw new ArgumentNullException(nameof(VEHID));
            _DATETIME = DATETIME ?? throw new ArgumentNullException(nameof(DATETIME));
            Console.WriteLine("Создан новый объект VEHID[{0}] \t LAST_DATETIME {1}" , _VEHID , _DATETIME);
        }
    }

    /// <summary>
    /// Структура хранения последних временных отсчестов для цементовозов
    /// </summary>
    [Serializable]
    public class Fuel_Tankers
    {
        /// <summary>
        /// Структура хранения последних временных отсчестов для цементовозов
        /// </summary>
        
        public List<Tanker> _Tankers { get; set;   }

        /// <summary>
        /// Any load failure, such as a missing or unreadable file, gives the default list instead,
        /// so this constructor does not throw for a bad file.
        /// </summary>
        public Fuel_Tankers(string FileSerialize)
        {
            try
            {
                Load(FileSerialize);
            }
            catch (Exception)
            {
                _Tankers = new List<Tanker>();
                Create_default();
            }
        }
        /// <summary>
        /// XmlSerializer needs this public parameterless constructor to create the instance it
        /// fills.
        /// </summary>
        public Fuel_Tankers()
        {
            _Tankers = new List<Tanker>();
        }
        public void Create_default()
        {
            // All three defaults get the same moment, written as day/month/year hour:minute:second
            // in the invariant culture.
            var datetimeNow = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            _Tankers.Add(new Tanker("102", datetimeNow));
            _Tankers.Add(new Tanker("132", datetimeNow));
            _Tankers.Add(new Tanker("142", datetimeNow));
        }

        public void Create_With_List(List<Tanker> tankers)
        {
            foreach (var item in tankers)
            {
                _Tankers.Add(new Tanker(item._VEHID, item._DATETIME));
            }
        }

        private void Load(string fileSerialize)
        {

            XmlSerializer formatter = new XmlSerializer(typeof(Fuel_Tankers));
            using (FileStream fs = new FileStream(fileSerialize, FileMode.Open))
            {
                // The file is read into a separate instance, and only its list is kept.
                Fuel_Tankers newFuel_Tankers = (Fuel_Tankers)formatter.Deserialize(fs);

                Console.WriteLine("Объект десериализован");
                fs.Close();
                _Tankers = newFuel_Tankers._Tankers ;
            }
            Thread.Sleep(1000);

        }
        /// <summary>
        /// Each attempt waits 500 ms before and after writing, and FileMode.Create replaces the old
        /// file. Example: two failures then a success leave _attempt at 2 and return normally;
        /// three failures throw with the last error's message.
        /// </summary>
        public void Save(string fileSerialize)
        {   byte _attempt=0;
            Exception ER = null;
            do
            {
                try
                {

                    XmlSerializer formatter = new XmlSerializer(typeof(Fuel_Tankers));
                    Thread.Sleep(500);
                    using (FileStream fs = new FileStream(fileSerialize, FileMode.Create))
                    {
                        formatter.Serialize(fs, this);
                        fs.Close();
                    }
                    Thread.Sleep(500);
                    Console.WriteLine("Объект сериализован");
                }
                catch (Exception error)
                {
                    ER = error;
                    _attempt++;
                    continue;
                }
                break;
            } while (_attempt < 3);
            if (_attempt >= 3)
                throw new Exception("ошибка сохранение: " + ER.Message);
        }
        /// <summary>
        /// Достаем все _VEHID из _Tankers -> List<string>
        /// </summary>
        /// <returns> List<string> </returns>
        public List<string> GetListVEHID()
        {
            List<string> listVEH_ID = null;
            if (_Tankers == null)
                throw new InvalidExpressionException("ListVEHID is null");
            listVEH_ID = new List<string>();
            foreach (var VEH in _Tankers)
            {
                listVEH_ID.Add(VEH._VEHID);
            }
            return listVEH_ID;
        }

    }






    /// <summary>
    /// Струтура для хранения настроек подключения к базам
    /// </summary>
    [Serializable]
    public struct DB_Setting
    {
        public char[] User;
        public char[] Password;
        public char[] HOST;
        public int PORT;
    }
}
