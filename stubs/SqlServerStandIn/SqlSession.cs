// Stand-in for Microsoft SQL Server: runs one connection's T-SQL on SQLite, translating only what the
// catalogue updater sends: names of two or three parts, TRUNCATE, begin/commit tran, len(), EXEC,
// SET FMTONLY, @@trancount, insert bulk and MERGE.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public class SqlSession
    {
        private static readonly Regex TokenPattern = new Regex(
            @"N?'(?:[^']|'')*'|\[[^\]]*\]|--[^\n]*|/\*.*?\*/|@@?\w+|[\w$#]+|\s+|.", RegexOptions.Singleline);

        private static readonly HashSet<string> StatementStarts = new HashSet<string>
        {
            "select", "insert", "update", "delete", "merge", "with", "set", "exec", "execute",
            "begin", "commit", "rollback", "truncate",
        };

        private static readonly HashSet<string> Schemas = new HashSet<string> { "dbo", "inventory" };

        private static readonly RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;

        private readonly SqliteConnection _db;
        private bool _inTransaction;
        private bool _formatOnly;
        private string _bulkTable;

        public SqlSession(SqliteConnection db)
        {
            _db = db;
        }

        public void RunBatch(string sql, IDictionary<string, object> parameters, TdsWriter reply, bool rpc)
        {
            guarded(reply, rpc, () =>
            {
                var done = rpc ? TdsWriter.TokenDoneInProc : TdsWriter.TokenDone;
                foreach (var statement in split(TokenPattern.Matches(sql).Select(m => m.Value).ToList()))
                {
                    var part = new TdsWriter();
                    execute(statement, parameters, part, done);
                    reply.Write(part.ToArray());
                }
            });
        }

        /// <summary>The rows of a bulk-load message, into the table that the last insert bulk named.</summary>
        public void BulkInsert(string[] columns, List<object[]> rows, TdsWriter reply)
        {
            guarded(reply, false, () =>
            {
                var ownTransaction = !_inTransaction;
                if (ownTransaction)
                {
                    nonQuery("BEGIN", null);
                    _inTransaction = true;
                }

                var sql = $"INSERT INTO [{_bulkTable}] ([{string.Join("], [", columns)}]) " +
                          $"VALUES ({string.Join(", ", columns.Select((c, i) => "@p" + i))})";
                foreach (var row in rows)
                {
                    nonQuery(sql, row.Select((v, i) => new KeyValuePair<string, object>("@p" + i, v)));
                }

                if (ownTransaction)
                {
                    nonQuery("COMMIT", null);
                    _inTransaction = false;
                }

                reply.Done(TdsWriter.TokenDone, TdsWriter.DoneMore | TdsWriter.DoneCount, rows.Count);
            });
        }

        private void guarded(TdsWriter reply, bool rpc, Action body)
        {
            try
            {
                body();
            }
            catch (Exception ex)
            {
                if (_inTransaction)
                {
                    nonQuery("ROLLBACK", null);
                    _inTransaction = false;
                }

                reply.Error(ex.Message);
                reply.Done(rpc ? TdsWriter.TokenDoneProc : TdsWriter.TokenDone, TdsWriter.DoneError, 0);
                return;
            }

            if (rpc)
            {
                reply.Write((byte)0x79);
                reply.Write(0);
                reply.Done(TdsWriter.TokenDoneProc, 0, 0);
            }
            else
            {
                reply.Done(TdsWriter.TokenDone, 0, 0);
            }
        }

        private static bool significant(string token) =>
            !string.IsNullOrWhiteSpace(token) && !token.StartsWith("--") && !token.StartsWith("/*");

        /// <summary>
        /// T-SQL needs no separator between statements: a new one starts at a statement keyword outside
        /// brackets, except inside WITH and MERGE, which end only at a semicolon.
        /// </summary>
        private static List<List<string>> split(List<string> tokens)
        {
            var statements = new List<List<string>>();
            var current = new List<string>();
            string first = null;
            var depth = 0;
            foreach (var token in tokens)
            {
                var word = token.ToLowerInvariant();
                depth += token == "(" ? 1 : token == ")" ? -1 : 0;
                var ends = depth == 0 && (token == ";" ||
                    first != null && first != "with" && first != "merge" && StatementStarts.Contains(word));
                if (ends && first != null)
                {
                    statements.Add(current);
                    current = new List<string>();
                    first = null;
                }

                if (token == ";" && depth == 0)
                {
                    continue;
                }

                current.Add(token);
                if (first == null && significant(token))
                {
                    first = word;
                }
            }

            if (first != null)
            {
                statements.Add(current);
            }

            return statements;
        }

        private static bool isName(string token) =>
            token.StartsWith("[") || (char.IsLetter(token[0]) || token[0] == '_') && !token.EndsWith("'");

        private static string unbracket(string name) => name.Trim('[', ']');

        private string translate(IList<string> tokens)
        {
            var sql = new StringBuilder();
            for (var i = 0; i < tokens.Count; i++)
            {
                var token = tokens[i];
                if (isName(token))
                {
                    var parts = new List<string> { token };
                    while (i + 1 < tokens.Count && tokens[i + 1] == ".")
                    {
                        i++;
                        var named = i + 1 < tokens.Count && isName(tokens[i + 1]);
                        parts.Add(named ? tokens[++i] : "");
                    }

                    var bare = parts.Count >= 3 || parts.Count == 2 && Schemas.Contains(unbracket(parts[0]).ToLowerInvariant());
                    token = bare ? parts[parts.Count - 1] : string.Join(".", parts);
                    if (token.ToLowerInvariant() == "len" && i + 1 < tokens.Count && tokens[i + 1] == "(")
                    {
                        token = "length";
                    }
                }
                else if (token.StartsWith("N'"))
                {
                    token = token.Substring(1);
                }
                else if (token.ToLowerInvariant() == "@@trancount")
                {
                    token = _inTransaction ? "1" : "0";
                }

                sql.Append(token);
            }

            return sql.ToString();
        }

        private void execute(List<string> tokens, IDictionary<string, object> parameters, TdsWriter reply, byte done)
        {
            var words = tokens.Where(significant).Select(t => t.ToLowerInvariant()).ToList();
            switch (words[0])
            {
                case "begin":
                case "commit":
                case "rollback":
                    var begins = words[0] == "begin";
                    if (begins || _inTransaction)
                    {
                        nonQuery(words[0].ToUpperInvariant(), null);
                    }

                    _inTransaction = begins;
                    break;
                case "set":
                    if (words[1] == "fmtonly")
                    {
                        _formatOnly = words[2] == "on";
                    }

                    break;
                case "exec":
                case "execute":
                    procedure(Regex.Replace(translate(tokens), @"^\s*exec(ute)?\s+", "", Options), parameters, reply, done);
                    return;
                case "truncate":
                    var text = translate(tokens);
                    nonQuery("DELETE FROM " + Regex.Replace(text, @"^\s*truncate\s+table\s+", "", Options), null);
                    break;
                case "insert" when words[1] == "bulk":
                    _bulkTable = unbracket(Regex.Match(translate(tokens), @"bulk\s+(\[[^\]]+\]|\S+)", Options).Groups[1].Value);
                    break;
                case "with" when words.Contains("merge"):
                case "merge":
                    reply.Done(done, TdsWriter.DoneMore | TdsWriter.DoneCount, merge(translate(tokens), parameters));
                    return;
                default:
                    query(translate(tokens), parameters, reply, done);
                    return;
            }

            reply.Done(done, TdsWriter.DoneMore, 0);
        }

        /// <summary>
        /// The stored procedures live in the real databases; here each call is written as a row of
        /// ProcedureCalls. sp_tablecollations_100, which SqlBulkCopy asks for, answers from the table.
        /// </summary>
        private void procedure(string call, IDictionary<string, object> parameters, TdsWriter reply, byte done)
        {
            var match = Regex.Match(call, @"^\s*\.*(\[[^\]]+\]|[\w$#]+)\s*(.*?)\s*$", Options);
            var name = unbracket(match.Groups[1].Value);
            var arguments = new List<string>();
            if (match.Groups[2].Value.Length > 0)
            {
                using (var cmd = command("SELECT " + match.Groups[2].Value, parameters))
                using (var reader = cmd.ExecuteReader())
                {
                    reader.Read();
                    for (var i = 0; i < reader.FieldCount; i++)
                    {
                        arguments.Add(Convert.ToString(reader.GetValue(i)));
                    }
                }
            }

            if (name.ToLowerInvariant() == "sp_tablecollations_100")
            {
                var table = unbracket(translate(TokenPattern.Matches(arguments[0]).Select(m => m.Value).ToList()));
                query("SELECT cid + 1 AS colid, name, NULL AS tds_collation, NULL AS collation_name FROM pragma_table_info(@table)",
                    new Dictionary<string, object> { ["@table"] = table }, reply, done);
                return;
            }

            nonQuery("INSERT INTO ProcedureCalls (Name, Arguments) VALUES (@name, @arguments)", new Dictionary<string, object>
            {
                ["@name"] = name,
                ["@arguments"] = string.Join(", ", arguments),
            });
            reply.Done(done, TdsWriter.DoneMore, 0);
        }

        /// <summary>
        /// MERGE INTO a table or a CTE over one table: each WHEN clause becomes one SQLite statement on
        /// that table, limited to the rows of the CTE.
        /// </summary>
        private int merge(string sql, IDictionary<string, object> parameters)
        {
            var m = Regex.Match(sql,
                @"^\s*(?:with\s+(?<cte>\S+)\s+as\s*\(\s*select\s.*?\sfrom\s+(?<cteFrom>\S+)(?<cteRest>.*)\)\s*)?" +
                @"merge\s+(?:into\s+)?(?<target>\S+)(?:\s+(?:as\s+)?(?!using\b)(?<targetAlias>\w+))?\s+" +
                @"using\s+(?<source>\S+)\s+(?:as\s+)?(?<sourceAlias>\w+)\s+on\s+(?<on>.*?)\s+(?<clauses>when\s.*?)\s*$", Options);
            if (!m.Success)
            {
                throw new NotSupportedException("MERGE not understood: " + sql);
            }

            var fromCte = m.Groups["cte"].Success && m.Groups["cte"].Value == m.Groups["target"].Value;
            var table = fromCte ? m.Groups["cteFrom"].Value : m.Groups["target"].Value;
            var target = m.Groups["targetAlias"].Success ? m.Groups["targetAlias"].Value : m.Groups["target"].Value;
            var source = $"{m.Groups["source"].Value} AS {m.Groups["sourceAlias"].Value}";
            var on = m.Groups["on"].Value;
            var inTarget = fromCte ? $"{target}.rowid IN (SELECT rowid FROM {table} {m.Groups["cteRest"].Value})" : "1";

            var changed = 0;
            foreach (var clause in Regex.Split(m.Groups["clauses"].Value, @"\bwhen\s+", Options).Where(c => c.Trim().Length > 0))
            {
                var c = Regex.Match(clause,
                    @"^(?<not>not\s+)?matched(?:\s+by\s+(?<by>target|source))?(?:\s+and\s+(?<condition>.*?))?\s+then\s+(?<action>.*?)\s*$", Options);
                var condition = c.Groups["condition"].Success ? c.Groups["condition"].Value : "1";
                var action = c.Groups["action"].Value;
                var kind = (c.Groups["not"].Success ? "not matched " + c.Groups["by"].Value : "matched").Trim().ToLowerInvariant();
                var verb = action.Split(' ', '\t', '\r', '\n', '(')[0].ToLowerInvariant();
                string statement;
                if (kind == "matched" && verb == "update")
                {
                    var assignments = Regex.Replace(Regex.Replace(action, @"^update\s+set\s+", "", Options), $@"(^|,)\s*{target}\.", "$1", Options);
                    statement = $"UPDATE {table} AS {target} SET {assignments} FROM {source} WHERE ({on}) AND ({condition}) AND {inTarget}";
                }
                else if ((kind == "not matched" || kind == "not matched target") && verb == "insert")
                {
                    var insert = Regex.Match(action, @"^insert\s*(?<columns>\(.*?\))\s*values\s*\((?<values>.*)\)$", Options);
                    statement = $"INSERT INTO {table} {insert.Groups["columns"].Value} SELECT {insert.Groups["values"].Value} FROM {source} " +
                                $"WHERE ({condition}) AND NOT EXISTS (SELECT 1 FROM {table} AS {target} WHERE {inTarget} AND ({on}))";
                }
                else if (kind == "not matched source" && verb == "delete")
                {
                    statement = $"DELETE FROM {table} AS {target} WHERE {inTarget} AND ({condition}) " +
                                $"AND NOT EXISTS (SELECT 1 FROM {source} WHERE {on})";
                }
                else
                {
                    throw new NotSupportedException("MERGE clause not supported: WHEN " + clause);
                }

                changed += nonQuery(statement, parameters);
            }

            return changed;
        }

        private SqliteCommand command(string sql, IEnumerable<KeyValuePair<string, object>> parameters)
        {
            var cmd = _db.CreateCommand();
            cmd.CommandText = sql;
            foreach (var parameter in parameters ?? Enumerable.Empty<KeyValuePair<string, object>>())
            {
                cmd.Parameters.AddWithValue(parameter.Key, parameter.Value);
            }

            return cmd;
        }

        private int nonQuery(string sql, IEnumerable<KeyValuePair<string, object>> parameters)
        {
            using (var cmd = command(sql, parameters))
            {
                return cmd.ExecuteNonQuery();
            }
        }

        private void query(string sql, IDictionary<string, object> parameters, TdsWriter reply, byte done)
        {
            using (var cmd = command(sql, parameters))
            using (var reader = cmd.ExecuteReader())
            {
                if (reader.FieldCount == 0)
                {
                    reply.Done(done, TdsWriter.DoneMore | TdsWriter.DoneCount, reader.RecordsAffected);
                    return;
                }

                var declared = Enumerable.Range(0, reader.FieldCount).Select(reader.GetDataTypeName).ToArray();
                var rows = new List<object[]>();
                while (reader.Read())
                {
                    var row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    rows.Add(row);
                }

                var types = declared.Select((d, i) => columnType(d, rows.Select(r => r[i]))).ToArray();
                reply.ColumnMetadata(Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray(), types);
                if (!_formatOnly)
                {
                    rows.ForEach(row => reply.Row(row, types));
                }

                reply.Done(done, TdsWriter.DoneMore | TdsWriter.DoneCount, _formatOnly ? 0 : rows.Count);
            }
        }

        /// <summary>
        /// The declared type of a table's column; SQLite's own names (INTEGER, REAL, TEXT, BLOB) come
        /// back for expressions, whose type is taken from their values instead.
        /// </summary>
        private static ColumnType columnType(string declared, IEnumerable<object> values)
        {
            var name = declared.ToLowerInvariant();
            if (name == "bigint")
            {
                return ColumnType.BigInt;
            }

            if (name.EndsWith("int"))
            {
                return ColumnType.Int;
            }

            if (name == "bit")
            {
                return ColumnType.Bit;
            }

            if (name.StartsWith("dec") || name.StartsWith("num") || name == "float" || name == "money")
            {
                return ColumnType.Float;
            }

            if (name.Contains("char"))
            {
                return ColumnType.NVarChar;
            }

            var present = values.Where(v => !(v is DBNull)).ToList();
            if (present.Count > 0 && present.All(v => v is long))
            {
                return present.All(v => (long)v >= int.MinValue && (long)v <= int.MaxValue) ? ColumnType.Int : ColumnType.BigInt;
            }

            return present.Count > 0 && present.All(v => v is long || v is double) ? ColumnType.Float : ColumnType.NVarChar;
        }
    }
}
