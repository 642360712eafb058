/*
 * Serializable holder for one database connection: user, password and host as char arrays, plus a
 * port.
 */
using System;

using System.Security.Cryptography;
using System.Security;

namespace Ora_To_MSSQL_QUALENIA
{
    //simple Structure for DB
    [Serializable()]
    public struct DB_Setting
    {
        public char[] User;
        public char[] Password;
        public char[] HOST;
        public int PORT;
    }
}
