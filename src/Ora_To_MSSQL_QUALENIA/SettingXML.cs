/*
 * Loads one XML file and answers lookups by section and attribute. The section is the name of a
 * direct child of the root element, and the key is an attribute on that child, as in <Database_Ora
 * sid="..."/>. The three getters return the attribute text, the same text as an object, or an int.
 * Instead of throwing they return null or -1, and callers rely on this: Convert.ToBoolean(null) is
 * false, so missing flags read as off.
 */
using System;
using System.Xml;

namespace Ora_To_MSSQL_QUALENIA
{
    public class SettingXML
    {
        XmlDocument doc;

        /// <summary>
        /// Replaced by the constructor argument before the file is loaded.
        /// </summary>
        String _file_Name = @"Setting.xml";
        /// <summary>
        /// If loading fails the error is logged and thrown, so Init stops.
        /// </summary>
        public SettingXML(String FilePath)
        {
            try
            {
                this._file_Name = FilePath;
                doc = new XmlDocument();
                // With no resolver, external DTDs and entities referenced by the file are not
                // fetched.
                doc.XmlResolver = null;
                doc.Load(_file_Name);
                StaticLogger.Log("Setting.xml load is OK!");
            }
            catch (Exception re)
            {
                StaticLogger.Log(string.Format("ERROR LOAD SETTING FROM FILE {0}", re.ToString()));
                throw;
            }
        }

        public String GetStringValue(String name, String key)
        {
            try
            {
                // шагаем по элементам root'овой ноды
                foreach (XmlNode node in doc.DocumentElement)
                {
                    // The first child with a matching name wins, and later duplicates are ignored.
                    if (node.Name == name)
                    {                    
                        // A missing attribute makes the indexer return null, and reading Value
                        // then throws into the catch; a missing section returns null with nothing
                        // logged.
                        return node.Attributes[key].Value;
                    }
                }

            }
            catch (Exception)
            {
                StaticLogger.Log(name +"  "+ key + " can not find\r\n");
            }
            return null;
        }

        public object GetValue(String name, String key)
        {
            try
            {
                // шагаем по элементам root'овой ноды
                foreach (XmlNode node in doc.DocumentElement)
                {
                    if (node.Name == name)
                    {                   
                        // Same lookup as GetStringValue, but a failure logs only the exception
                        // message.
                        return node.Attributes[key].Value;
                    }
                }

            }
            catch (Exception e)
            {
                StaticLogger.Log("\r\n" + e.Message + "\r\n");
            }
            return null;
        }

        public int GetIntValue(String name, String key)
        {
            try
            {
                // шагаем по элементам root'овой ноды
                foreach (XmlNode node in doc.DocumentElement)
                {
                    if (node.Name == name)
                    {                        
                        // A non-numeric value such as "abc" throws FormatException and gives -1,
                        // while "500" gives 500.
                        return Convert.ToInt32(node.Attributes[key].Value);
                    }
                }
            }
            catch (Exception e )
            {
                StaticLogger.Log(name + "  " + key + " can not find\r\n" + e.Message+"\r\n");
            }

            return -1;
        }
    }
}
