// Stand-in for SQL Server, for running and testing Solvodex where no SQL Server can be had.
// A TDS listener on 127.0.0.1 that answers what System.Data.SqlClient sends (PRELOGIN without
// encryption, LOGIN7, SQL batches and sp_executesql calls) and hands each statement on to SQLite,
// translating only the T-SQL that the project's statements and schema use.
//
//   dotnet SqlServer.dll <port, 0 for a free one> <SQLite file> [.sql files to run first ...]
//
// It prints "Listening on 127.0.0.1:<port>" once it takes connections.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var database = new SqliteConnection("Data Source=" + args[1]);
            database.Open();
            for (int i = 2; i < args.Length; i++)
            {
                using (var command = database.CreateCommand())
                {
                    command.CommandText = Translate(File.ReadAllText(args[i]));
                    command.ExecuteNonQuery();
                }
            }

            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("Listening on 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => new TdsSession(client, database).Run()) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// T-SQL that SQLite reads otherwise: OUTPUT inserted.X becomes RETURNING X, an int
        /// IDENTITY primary key an INTEGER PRIMARY KEY AUTOINCREMENT, and (max) a length of -1,
        /// which the result sets send back as (max).
        /// </summary>
        public static string Translate(string sql)
        {
            Match output = Regex.Match(sql, @"\bOUTPUT\s+inserted\.(\[?\w+\]?)", RegexOptions.IgnoreCase);
            if (output.Success)
                sql = sql.Remove(output.Index, output.Length).TrimEnd().TrimEnd(';') + " RETURNING " + output.Groups[1].Value;
            sql = Regex.Replace(sql, @"\bint\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)(\s+NOT\s+NULL)?\s+PRIMARY\s+KEY", "INTEGER PRIMARY KEY AUTOINCREMENT", RegexOptions.IgnoreCase);
            return Regex.Replace(sql, @"\(\s*max\s*\)", "(-1)", RegexOptions.IgnoreCase);
        }
    }
}
