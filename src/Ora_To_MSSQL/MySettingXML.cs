/*
 * Holds the settings read at start: a binary file of connection values and per-vehicle settings,
 * and an XML file of sections and attributes. SettingBin_Serializ writes itself with
 * BinaryFormatter and reads back through SettingBin_Binder, which refuses any type outside a fixed
 * list. SettingXML loads the XML once and looks values up by section element name and attribute
 * name. It prints and returns null or -1 instead of throwing when a value is missing.
 */
using System;
using System.Xml;
using System.IO;

using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Collections.Generic;

namespace Ora_To_MSSQL
{
    /// <summary>
    /// Настройка секретного датчика
    /// </summary>
    [Serializable]
    public struct Tanker_Setting
    {
        /// <summary>
        /// Compared with the stored Tanker ids after those are converted to int.
        /// </summary>
        public int    VEHICLE_ID_ora;
        /// <summary>
        /// Multiplier applied to the sixth column of this vehicle's Oracle rows.
        /// </summary>
        public double VEHICLE_coefficient;
        public Tanker_Setting(int vEHICLE_ID_ora, double vEHICLE_coefficient)
        {
            VEHICLE_ID_ora = vEHICLE_ID_ora;
            VEHICLE_coefficient = vEHICLE_coefficient;
        }
    }

    /// <summary>
    ///  Секретный класс настроек BIN
    /// </summary>
    [Serializable]
    public class SettingBin_Serializ
    {
        public DB_Setting           MSSQL;
        public DB_Setting           ORA;
        public List<Tanker_Setting> _tankers;
        /// <summary>
        /// Relative path, so the file is resolved from the current working directory.
        /// </summary>
        public string              _Config_file = @"Properties/Vehisle_Setting.dat";
        public SettingBin_Serializ()
        {
            
            // Each text field starts as 255 zero characters until a loaded file or the edit menu
            // replaces it.
            MSSQL.User     = new char[255];
            MSSQL.Password = new char[255];
            MSSQL.HOST     = new char[255];
            ORA.User       = new char[255];
            ORA.Password   = new char[255];
            ORA.HOST       = new char[255];
            _tankers       = new List<Tanker_Setting>();
            
        }
        /// <summary>
        /// Returns a new instance read from _Config_file and leaves this one as it is, so the
        /// caller assigns the result; any failure is rethrown as a plain Exception carrying only
        /// the message.
        /// </summary>
        public SettingBin_Serializ Load()
        {
            try
            {
                var serializer = new BinaryFormatter();
                serializer.Binder = new SettingBin_Binder();

                using (var fstream = new FileStream(_Config_file, FileMode.Open))
                {
                    SettingBin_Serializ Setting = (SettingBin_Serializ)serializer.Deserialize(fstream);
                    fstream.Close();
                    return Setting ;
                }
            }
            catch (Exception error)
            {

                throw new Exception(error.Message);
            }
        }
        public bool Save()
        {
            try
            {
                using (var fs = new FileStream(_Config_file, FileMode.Create))
                {
                    var serializer = new BinaryFormatter();
                    serializer.Serialize(fs, this);
                    fs.Close();
                }
                return true;
            }
            catch (Exception error)
            {
                throw new Exception(error.Message);
            }
        }
    }

    /// <summary>
    /// Разрешает при чтении файла настроек только известные типы
    /// </summary>
    sealed class SettingBin_Binder : SerializationBinder
    {
        private static readonly Type[] _allowed =
        {
            typeof(SettingBin_Serializ),
            typeof(DB_Setting),
            typeof(Tanker_Setting),
            typeof(List<Tanker_Setting>),
            typeof(Tanker_Setting[]),
            typeof(char[]),
            typeof(string)
        };

        /// <summary>
        /// Resolves the type named by the stream and returns it only if it is in _allowed; an
        /// unknown name or any other type throws SerializationException and stops the load.
        /// </summary>
        public override Type BindToType(string assemblyName, string typeName)
        {
            var type = Type.GetType(typeName + ", " + assemblyName, false);
            if (type == null || Array.IndexOf(_allowed, type) < 0)
                throw new SerializationException("Type not allowed: " + typeName);
            return type;
        }
    }

    public class SettingXML
    {
        private XmlDocument doc;
        private String      _file_Name = "Setting.xml";
        /// <summary>
        ///"Properties\Setting.xml"
        /// </summary>
        /// <param name="FilePath"></param>
        public SettingXML(string FilePath)
        {
            try
            {
                _file_Name = FilePath;
                doc = new XmlDocument();
                // With no resolver, the document loads without fetching external resources such as
                // DTDs.
                doc.XmlResolver = null;
                doc.Load(_file_Name);
                Console.WriteLine( "Setting.xml load is OK!");
            }
            catch (Exception error)
            {
                Console.WriteLine( string.Format("ERROR LOAD SETTING FROM FILE {0}" ,  error.ToString()));
                // Without its settings the start fails and waits for the restart.
                throw;
            }
        }
        /// <summary>
        /// Scans the root's direct children for the first whose name is the section and returns
        /// that element's attribute, or null when the section or the attribute is missing. Example:
        /// App_Setting restart_time="30" gives "30" for ("App_Setting", "restart_time").
        /// </summary>
        public string GetStringValue(string name, string key)
        {

            try
            {
                foreach (XmlNode item in doc.DocumentElement)
                {
                    if (item.Name == name)
                        return item.Attributes[key].Value;
                }
            }
            catch (Exception)
            {
                Console.WriteLine(name + "  " + key + " can not find\r\n");

            }
            return null;
        }
        /// <summary>
        /// Same lookup as GetStringValue; callers pass the result to Convert.ToBoolean, where null
        /// gives false.
        /// </summary>
        public object GetValue(string name, string key)
        {

            try
            {
                foreach (XmlNode item in doc.DocumentElement)
                {
                    if (item.Name == name)
                        return item.Attributes[key].Value;
                }
            }
            catch (Exception error)
            {
                Console.WriteLine("\r\n" + error.Message + "\r\n");

            }
            return null;
        }
        /// <summary>
        /// Same lookup converted to int. A missing section gives -1 without a message, and a
        /// missing or non-numeric attribute is caught and also gives -1.
        /// </summary>
        public int GetIntValue(string name, string key)
        {

            try
            {
                foreach (XmlNode item in doc.DocumentElement)
                {
                    if (item.Name == name)
                        return Convert.ToInt32(item.Attributes[key].Value);
                }
            }
            catch (Exception error)
            {
                Console.WriteLine(name + "  " + key + $" can not find\r\n" + error.Message + "\r\n");

            }
            return -1;
        }

    }

}
