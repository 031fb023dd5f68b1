// Stand-in of duckdb's command line (duckdb.exe), not duckdb itself: the work is done by the served
// DuckDB.NET package (DuckDB's own library). It takes the arguments the Debrief module's probe
// passes, and the plain form a test uses to write a file:
//   duckdb.exe [-readonly] [-json] [-c SQL] FILE [SQL...]
// Each SQL text may hold several statements; every result that has rows is printed, with -json as
// one JSON array of row objects per result (as the real command line does), else as tab-separated
// lines. An error goes to standard error with exit code 1.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using DuckDB.NET.Data;

namespace DalroLia.V2.Stubs.DuckDb
{
    public static class DuckDbCli
    {
        public static int Main(string[] args)
        {
            bool readOnly = false, json = false;
            string file = null;
            var commands = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "-readonly") readOnly = true;
                else if (args[i] == "-json") json = true;
                else if (args[i] == "-c" && i + 1 < args.Length) commands.Add(args[++i]);
                else if (file == null) file = args[i];
                else commands.Add(args[i]);
            }
            try
            {
                using (var connection = new DuckDBConnection("Data Source=" + (file ?? ":memory:") + (readOnly ? ";ACCESS_MODE=READ_ONLY" : "")))
                {
                    connection.Open();
                    foreach (string sql in commands) Run(connection, sql, json);
                }
                return 0;
            }
            catch (Exception error)
            {
                Console.Error.WriteLine("Error: " + error.Message);
                return 1;
            }
        }

        private static void Run(DuckDBConnection connection, string sql, bool json)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                using (var reader = command.ExecuteReader())
                {
                    do
                    {
                        if (!reader.HasRows) continue;
                        if (!json) { while (reader.Read()) { var cells = new string[reader.FieldCount]; for (int i = 0; i < cells.Length; i++) cells[i] = Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture); Console.WriteLine(string.Join("\t", cells)); } continue; }
                        using (var output = Console.OpenStandardOutput())
                        using (var writer = new Utf8JsonWriter(output))
                        {
                            writer.WriteStartArray();
                            while (reader.Read())
                            {
                                writer.WriteStartObject();
                                for (int i = 0; i < reader.FieldCount; i++)
                                {
                                    writer.WritePropertyName(reader.GetName(i));
                                    Write(writer, reader.IsDBNull(i) ? null : reader.GetValue(i));
                                }
                                writer.WriteEndObject();
                            }
                            writer.WriteEndArray();
                        }
                        Console.WriteLine();
                    } while (reader.NextResult());
                }
            }
        }

        private static void Write(Utf8JsonWriter writer, object value)
        {
            if (value == null) writer.WriteNullValue();
            else if (value is bool) writer.WriteBooleanValue((bool)value);
            else if (value is double || value is float || value is decimal) writer.WriteNumberValue(Convert.ToDouble(value, CultureInfo.InvariantCulture));
            else if (value is sbyte || value is byte || value is short || value is ushort || value is int || value is uint || value is long) writer.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture));
            else if (value is DateTime) writer.WriteStringValue(((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.FFFFFF", CultureInfo.InvariantCulture));
            else writer.WriteStringValue(Convert.ToString(value, CultureInfo.InvariantCulture));
        }
    }
}
