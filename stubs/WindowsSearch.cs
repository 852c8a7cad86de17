// Stand-in for the Windows Search index (OLE DB provider Search.CollatorDSO, <server>.SYSTEMINDEX), which is a
// server not to be had here, and for Mono's System.Data.OleDb, which throws NotImplementedException. Compiled into
// the application, these types take the place of Mono's. A query's Scope file://SERVER/SHARE/ names the folder
// /SERVER/SHARE (what \\SERVER\SHARE is on this machine): its files are listed with the properties the queries read,
// and the query is answered by an in-memory SQLite table after the few rewrites that SQLite's dialect needs.
using System.Collections;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Data.OleDb
{
    public sealed class OleDbConnection : IDisposable
    {
        /// <summary>
        /// The connection string is ignored and Open does nothing in this stub, unlike
        /// OleDbConnection, which parses the string and opens the named provider, throwing if it
        /// cannot.
        /// </summary>
        public OleDbConnection(string connectionString)
        {
        }

        public void Open()
        {
        }

        public void Close()
        {
        }

        public void Dispose()
        {
        }
    }

    public sealed class OleDbCommand : IDisposable
    {
        private static readonly string[] Columns =
        {
            "System.ItemName", "System.ItemPathDisplay", "System.ItemUrl", "System.ItemFolderPathDisplay", "System.DateModified",
            "System.DateCreated", "System.Size", "System.MIMEType", "System.Author", "System.Search.AutoSummary",
            "System.FileExtension", "System.ItemType", "System.Keywords", "System.AcquisitionID", "Contents"
        };

        /// <summary>
        /// The connection argument is dropped in this stub; the real OleDbCommand keeps it, and its
        /// ExecuteReader throws InvalidOperationException when that connection is null or not open.
        /// </summary>
        public OleDbCommand(string commandText, OleDbConnection connection)
        {
            CommandText = commandText;
        }

        public string CommandText { get; set; }

        /// <summary>
        /// Unlike OleDbCommand, which hands the text to the OLE DB provider, each call here rescans
        /// the whole folder named by the Scope clause. It loads every file into a new in-memory
        /// SQLite table and runs the rewritten query there. So results always reflect the disk at
        /// call time, and each query costs a full walk of the folder.
        /// </summary>
        public OleDbDataReader ExecuteReader()
        {
            Match scope = Regex.Match(CommandText, @"Scope = 'file://([^/']+)/((?:[^']|'')*?)/?'");
            string server = scope.Groups[1].Value, share = scope.Groups[2].Value.Replace("''", "'");
            DirectoryInfo folder = new DirectoryInfo("/" + server + "/" + share);
            if (!scope.Success || !folder.Exists)
            {
                throw new InvalidOperationException("The search index of " + server + " is not reachable.");
            }
            using (SQLiteConnection index = new SQLiteConnection("Data Source=:memory:"))
            {
                index.Open();
                new SQLiteCommand("CREATE TABLE SYSTEMINDEX (" + string.Join(", ", Columns.Select(c => "\"" + c + "\"" +
                    (c.StartsWith("System.Date") ? " DATETIME" : c == "System.Size" ? " INTEGER" : " TEXT"))) + ")", index).ExecuteNonQuery();
                using (SQLiteTransaction transaction = index.BeginTransaction())
                {
                    foreach (FileInfo file in folder.EnumerateFiles("*", SearchOption.AllDirectories))
                    {
                        AddFile(index, file, folder, server, share);
                    }
                    transaction.Commit();
                }
                DataTable result = new DataTable();
                using (SQLiteDataReader reader = new SQLiteCommand(ToSQLite(CommandText), index).ExecuteReader())
                {
                    result.Load(reader);
                }
                return new OleDbDataReader(result.CreateDataReader());
            }
        }

        private static void AddFile(SQLiteConnection index, FileInfo file, DirectoryInfo folder, string server, string share)
        {
            string relative = file.FullName.Substring(folder.FullName.TrimEnd('/').Length + 1);
            string text = file.Length < 1000000 ? File.ReadAllText(file.FullName) : string.Empty;
            string display = @"\\" + server + @"\" + (share + "/" + relative).Replace('/', '\\');
            object[] values =
            {
                file.Name, display, "file://" + server + "/" + share + "/" + relative, display.Substring(0, display.LastIndexOf('\\')),
                file.LastWriteTimeUtc.ToString("yyyy-MM-dd HH:mm:ss"), file.CreationTimeUtc.ToString("yyyy-MM-dd HH:mm:ss"), file.Length,
                System.Web.MimeMapping.GetMimeMapping(file.Name), null, Regex.Replace(text.Length > 200 ? text.Substring(0, 200) : text, @"\s+", " ").Trim(),
                file.Extension, file.Extension, null, null, text
            };
            SQLiteCommand insert = new SQLiteCommand("INSERT INTO SYSTEMINDEX VALUES (" + string.Join(", ", values.Select((v, i) => "@p" + i)) + ")", index);
            for (int i = 0; i < values.Length; i++)
            {
                insert.Parameters.AddWithValue("@p" + i, values[i]);
            }
            insert.ExecuteNonQuery();
        }

        /// <summary>Rewrites Windows Search SQL for SQLite: Scope, CONTAINS, GROUP ON, the catalog name, dotted property
        /// names, and dates written as yyyy-M-d.</summary>
        private static string ToSQLite(string sql)
        {
            sql = Regex.Replace(sql, @"Scope = '((?:[^']|'')*)'", m => "System.ItemUrl LIKE '" + m.Groups[1].Value.TrimEnd('/') + "/%'");
            sql = Regex.Replace(sql, @"CONTAINS\('""((?:[^']|'')*)""'\)", m => "Contents LIKE '%" + m.Groups[1].Value + "%'");
            sql = Regex.Replace(sql, @"^\s*GROUP ON (\S+) \[0\] AGGREGATE COUNT\(\) as '(\w+)' OVER \((.*)\)\s*$",
                "SELECT MIN($1) AS $1, NULL AS Chapter, COUNT(*) AS $2 FROM ($3)", RegexOptions.Singleline);
            // Literals stay as they are, but for dates; names outside them are rewritten.
            return Regex.Replace(sql, @"'(?:[^']|'')*'|[^']+", part =>
            {
                if (part.Value.StartsWith("'"))
                {
                    return Regex.Replace(part.Value, @"^'(\d{4})-(\d{1,2})-(\d{1,2})'$", d =>
                        "'" + d.Groups[1].Value + "-" + d.Groups[2].Value.PadLeft(2, '0') + "-" + d.Groups[3].Value.PadLeft(2, '0') + "'");
                }
                string names = Regex.Replace(part.Value, @"FROM\s+\S+\.SYSTEMINDEX", "FROM SYSTEMINDEX", RegexOptions.IgnoreCase);
                return Regex.Replace(names, @"\bSystem(\.\w+)+", "\"$0\"");
            });
        }

        public void Dispose()
        {
        }
    }

    public sealed class OleDbDataReader : DbDataReader
    {
        private readonly DataTableReader rows;

        internal OleDbDataReader(DataTableReader rows)
        {
            this.rows = rows;
        }

        public override object this[int ordinal] => rows[ordinal];
        public override object this[string name] => rows[name];
        public override int Depth => rows.Depth;
        public override int FieldCount => rows.FieldCount;
        public override bool HasRows => rows.HasRows;
        public override bool IsClosed => rows.IsClosed;
        public override int RecordsAffected => rows.RecordsAffected;
        public override bool Read() => rows.Read();
        public override bool NextResult() => rows.NextResult();
        public override void Close() => rows.Close();
        public override DataTable GetSchemaTable() => rows.GetSchemaTable();
        public override IEnumerator GetEnumerator() => rows.GetEnumerator();
        public override string GetName(int ordinal) => rows.GetName(ordinal);
        public override int GetOrdinal(string name) => rows.GetOrdinal(name);
        public override string GetDataTypeName(int ordinal) => rows.GetDataTypeName(ordinal);
        public override Type GetFieldType(int ordinal) => rows.GetFieldType(ordinal);
        public override object GetValue(int ordinal) => rows.GetValue(ordinal);
        public override int GetValues(object[] values) => rows.GetValues(values);
        public override bool IsDBNull(int ordinal) => rows.IsDBNull(ordinal);
        public override bool GetBoolean(int ordinal) => rows.GetBoolean(ordinal);
        public override byte GetByte(int ordinal) => rows.GetByte(ordinal);
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) => rows.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
        public override char GetChar(int ordinal) => rows.GetChar(ordinal);
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) => rows.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
        public override DateTime GetDateTime(int ordinal) => rows.GetDateTime(ordinal);
        public override decimal GetDecimal(int ordinal) => rows.GetDecimal(ordinal);
        public override double GetDouble(int ordinal) => rows.GetDouble(ordinal);
        public override float GetFloat(int ordinal) => rows.GetFloat(ordinal);
        public override Guid GetGuid(int ordinal) => rows.GetGuid(ordinal);
        public override short GetInt16(int ordinal) => rows.GetInt16(ordinal);
        public override int GetInt32(int ordinal) => rows.GetInt32(ordinal);
        public override long GetInt64(int ordinal) => rows.GetInt64(ordinal);
        public override string GetString(int ordinal) => rows.GetString(ordinal);
    }
}
