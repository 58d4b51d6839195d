/*
 * Saves a database connection taken from the command line as a serialized settings table, then
 * runs each remaining argument as one statement through the static DataExchangeBridge helpers.
 * Main checks the arguments, calls SaveConnection once, and only then loops over the statements,
 * so every statement comes after the file is written.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;
using DxbClient;

namespace DxbExample
{
    /// <summary>
    /// A host program of DxbClient: it saves the connection given on its command line as the
    /// connection file "example", then hands each statement to DataExchangeBridge.
    /// </summary>
    internal static class Program
    {
        private const string Usage =
            "usage: DxbExample TYPE \"KEY=VALUE;KEY=VALUE...\" STATEMENT [STATEMENT...]\n" +
            "  TYPE: SqlServer, Oracle, OleDb, Odbc or Other\n" +
            "  KEY: a setting the provider reads, e.g. DataSource, InitialCatalog (SqlServer);\n" +
            "       Driver, server, database, uid, pwd (Odbc)\n" +
            "  a statement that starts with SELECT prints its rows; any other, the rows affected";

        private static int Main(string[] args)
        {
            DBConnectionType type;
            // TryParse ignores case, so "oracle" gives Oracle. IsDefined is needed as well because
            // TryParse accepts any number: "9" parses but matches no member, so it falls to the
            // usage text.
            if (args.Length < 3 || !Enum.TryParse(args[0], true, out type) || !Enum.IsDefined(typeof(DBConnectionType), type))
            {
                Console.Error.WriteLine(Usage);
                return 1;
            }
            SaveConnection(type, args[1]);
            for (int i = 2; i < args.Length; i++)
            {
                // Leading blanks are trimmed and case is ignored, so " select 1" prints rows. Any
                // other statement, even one starting with WITH, goes to ExecuteSql.
                if (args[i].TrimStart().StartsWith("SELECT", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (DataRow row in DataExchangeBridge.ExecuteDataTable(args[i]).Rows)
                    {
                        // Values are joined by tabs, and a DBNull value prints as an empty field.
                        Console.WriteLine(string.Join("\t", row.ItemArray));
                    }
                }
                else
                {
                    Console.WriteLine("{0} rows affected", DataExchangeBridge.ExecuteSql(args[i]));
                }
            }
            return 0;
        }

        /// <summary>
        /// Writes ConnSerializeFiles/example.cis under the current directory: "ConnectionType" and
        /// each setting protected as the providers decrypt it (DPAPI, LocalMachine, 18 zero bytes
        /// of entropy).
        /// </summary>
        private static void SaveConnection(DBConnectionType type, string settings)
        {
            Hashtable connection = new Hashtable();
            connection["ConnectionType"] = type;
            // Empty pieces are dropped, so "a=1;;b=2;" yields two settings.
            foreach (string setting in settings.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // The split stops at two parts, so "pwd=a=b" keeps the value "a=b". A piece with
                // no '=' is saved with an empty value.
                string[] pair = setting.Split(new[] { '=' }, 2);
                byte[] value = Encoding.Unicode.GetBytes(pair.Length == 2 ? pair[1] : "");
                // Only the key is trimmed. A key given twice keeps its last value.
                connection[pair[0].Trim()] = ProtectedData.Protect(value, new byte[18], DataProtectionScope.LocalMachine);
            }
            string folder = Path.Combine(Directory.GetCurrentDirectory(), "ConnSerializeFiles");
            Directory.CreateDirectory(folder);
            // File.Create replaces any example.cis already in the folder.
            using (FileStream fs = File.Create(Path.Combine(folder, "example.cis")))
            {
                new BinaryFormatter().Serialize(fs, connection);
            }
        }
    }
}
