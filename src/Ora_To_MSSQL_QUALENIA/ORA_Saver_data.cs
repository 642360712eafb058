/*
 * Holds the connection data for both databases and the Oracle id and coefficient of each vehicle,
 * and persists them with BinaryFormatter in a file at a relative path. SettingBin_Binder restricts
 * which types Load may create while reading that file. Load returns a new object read from
 * _Config_file and leaves the instance it is called on unchanged. Save writes the whole instance,
 * including the file path field.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.IO;
using System.Runtime.Serialization;

namespace Ora_To_MSSQL_QUALENIA
{
    /// <summary>
    /// VEHICLE_ID_ora is bound as :param_VEHID, and VEHICLE_coefficient scales column index 5 in
    /// DB_Ora.Read_FuelTankersData.
    /// </summary>
    [Serializable]
    public struct Tanker_Setting
    {
        public int VEHICLE_ID_ora;
        public double VEHICLE_coefficient;
        public Tanker_Setting(int vEHICLE_ID_ora, double vEHICLE_coefficient)
        {
            this.VEHICLE_ID_ora = vEHICLE_ID_ora;
            this.VEHICLE_coefficient = vEHICLE_coefficient;
        }
    }

    [Serializable]
    public class SettingBin_Serializ
    {
        public DB_Setting MSSQL;
        public DB_Setting ORA;

        /// <summary>
        /// A relative path, resolved against the current working directory.
        /// </summary>
        public string _Config_file = @"Properties/Vehisle_Setting.dat";

        public List<Tanker_Setting> _tankers;

        public SettingBin_Serializ()
        {
            // Each text field starts as a fixed buffer of 255 characters.
            MSSQL.User = new char[255];
            MSSQL.Password = new char[255];
            MSSQL.HOST = new char[255];
            ORA.User = new char[255];
            ORA.Password = new char[255];
            ORA.HOST = new char[255];
            _tankers = new List<Tanker_Setting>();
        }

        /// <summary>
        /// The caller must use the returned object; the fields of this instance are not filled.
        /// </summary>
        public SettingBin_Serializ Load()
        {
            try
            {
                System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                // Only the types of this file are read; any other type throws.
                formatter.Binder = new SettingBin_Binder();
                using (FileStream fs = new FileStream(this._Config_file, FileMode.Open))
                {
                    SettingBin_Serializ Setting = (SettingBin_Serializ)formatter.Deserialize(fs);

                    fs.Close();
                    return Setting;
                }
            }
            catch (Exception e)
            {
                // The rethrown exception keeps only the message of the original one.
                throw new Exception(e.Message);
            }
        }

        public bool Save()
        {
            try
            {
                // FileMode.Create replaces an existing file or creates a new one.
                using (FileStream fs = new FileStream(this._Config_file, FileMode.Create))
                {
                    System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter =new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter ();
                    formatter.Serialize(fs, this);
                    fs.Close();
                }
                return true;
            }
            catch (Exception e)
            {
                throw  new  Exception(e.Message);
            }
           
        }
    }

    /// <summary>
    /// Allows only the types of the settings file when it is read.
    /// </summary>
    sealed class SettingBin_Binder : SerializationBinder
    {
        /// <summary>
        /// List&lt;Tanker_Setting&gt; stores its items in an internal Tanker_Setting[] field, so
        /// the array type must also be accepted.
        /// </summary>
        private static readonly Type[] allowedTypes =
        {
            typeof(SettingBin_Serializ),
            typeof(DB_Setting),
            typeof(Tanker_Setting),
            typeof(List<Tanker_Setting>),
            typeof(Tanker_Setting[]),
            typeof(char[]),
            typeof(string)
        };

        public override Type BindToType(string assemblyName, string typeName)
        {
            // Passing false makes GetType return null instead of throwing when the type cannot be
            // resolved, and null is then rejected like any unlisted type.
            Type type = Type.GetType(typeName + ", " + assemblyName, false);
            if (type == null || Array.IndexOf(allowedTypes, type) < 0)
                throw new SerializationException("Type not allowed: " + typeName);
            return type;
        }
    }
}
