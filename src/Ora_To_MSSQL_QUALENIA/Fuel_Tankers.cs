using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Xml.Serialization;
using System.Threading;

namespace Ora_To_MSSQL_QUALENIA
{
    /// <summary>
    /// Хранит в себе текущие автоцистерны
    /// </summary>
    [Serializable]
    public struct Tanker
    {
        /// <summary>
        /// Идентификатор автоцистерны в мсэйкве.
        /// по нему мы будем находить автоцистерну мсэйквы
        /// </summary>
        public string _VEHID { get; set; }

        /// <summary>
        ///Time. Считанное время записи в мсэйкве Данных по этой Автоцистерне
        /// </summary>
        public string _DATETIME { get; set; }

        public Tanker(string VEHID, string DATETIME)
        {
            // Both values are required, because null is rejected here and is never stored.
            this._VEHID = VEHID ?? throw new ArgumentNullException("VEHID");
            this._DATETIME = DATETIME ?? throw new ArgumentNullException("DATETIME");

            StaticLogger.Log("Создан новый объект VEHID[{0}] \t LAST_DATETIME {1}",_VEHID,_DATETIME);
        }
    }

    /// <summary>
    /// Десериализуемый список из трекеров, с которыми стоит рабоать этой прагрмме(есть их Данные в Мсэйкве)
    /// </summary>
    [Serializable]
    public class Fuel_Tankers
    {
        public List<Tanker> _Tankers { get; set; }
        /// <summary>
        /// If the file is missing or unreadable, it falls back to three default vehicles whose last
        /// time is the current local time. This means older data is not copied for them.
        /// </summary>
        public Fuel_Tankers(string FileSerialize)
        {            
            try
            {
                Load(FileSerialize);
            }
            catch (Exception)
            {
                this._Tankers = new List<Tanker>();
                Create_default();
            }
        }
        /// <summary>
        /// A parameterless constructor that XmlSerializer needs for Deserialize.
        /// </summary>
        public Fuel_Tankers()
        {
            this._Tankers = new List<Tanker>();
        }
        public void Create_default()
        {
            // The format "dd/MM/yyyy HH:mm:ss" must match what the Oracle query expects for
            // ":param_DATE", whatever the current culture's date separator.
            string datetimeNow = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            this._Tankers.Add(new Tanker("102",datetimeNow));
            this._Tankers.Add(new Tanker("132", datetimeNow));
            this._Tankers.Add(new Tanker("142", datetimeNow));
        }
        public void Create_With_List(List<Tanker> tankers)
        {
            foreach (var item in tankers)
            {
                this._Tankers.Add(new Tanker(item._VEHID, item._DATETIME));
            }
        }
        /// <summary>
        /// Загрузка списка ID,TIME автоцистерн из файлаы
        /// </summary>
        /// <param name="fileSerialize">Входной путь файла</param>
        private void Load(string fileSerialize)
        {
            XmlSerializer formatter = new XmlSerializer(typeof(Fuel_Tankers));

            // десериализация
            using (FileStream fs = new FileStream(fileSerialize, FileMode.Open))
            {
                Fuel_Tankers newFuel_Tankers = (Fuel_Tankers)formatter.Deserialize(fs);
                StaticLogger.Log("Объект десериализован");
                fs.Close();

                 // Replaces the list reference with the one that was deserialized.
                 this._Tankers = newFuel_Tankers._Tankers;
            }

            Thread.Sleep(1000);
        }

        /// <summary>
        /// Сохранить все Данные о автоцистернах
        /// </summary>
        /// <param name="fileSerialize">Имя файла</param>
        public void Save(string fileSerialize)
        {
            // Tries up to three times, stopping at the first success. After the third failure it
            // throws with the last exception's message.
            byte count_Try = 0;
            Exception exception_WhileSavingFile = null;

            do
            {
                try
                {
                    XmlSerializer formatter = new XmlSerializer(typeof(Fuel_Tankers));
                    Thread.Sleep(500);
                    // FileMode.Create truncates the file, so a failure partway through can leave
                    // it incomplete until a later attempt succeeds.
                    using (FileStream fs = new FileStream(fileSerialize, FileMode.Create))
                    {
                        formatter.Serialize(fs, this);
                        fs.Close();
                    }
                    Thread.Sleep(500);
                    StaticLogger.Log("Объект сериализован");
                }
                catch (Exception ex)
                {
                    exception_WhileSavingFile = ex;
                    count_Try++;
                    continue;
                }

                return;
            } while (count_Try < 3);
         throw new Exception("ошибка сохранение: " + exception_WhileSavingFile.Message);
        }

        /// <summary>
        /// Выгрузить короткий cпиок параметра VEH_ID из объекта Fuel_Tankers
        /// </summary>
        /// <returns> List VEH_ID</returns>
        public List<String> GetListVEHID()
        {
            List<string> result = null;
            if (this._Tankers == null) throw new InvalidExpressionException("ListVEHID is null");

            result = new List<string>();
            foreach (Tanker item in this._Tankers)
            {
                result.Add(item._VEHID);
            }
            
            return result;
        }

    }
}
