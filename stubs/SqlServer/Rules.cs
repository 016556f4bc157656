// Stand-in for SQL Server for the Valbeto Reporting ETL's runs and tests. It is NOT SQL Server and runs no SQL.
// This file: the rules file (JSON) that says how the stand-in answers each request, and the tables SqlBulkCopy may write into.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    /// <summary>The answers of the stand-in: { "rules": [ ... ], "tables": { "Name": [ {"name","type"} ] } }.</summary>
    public sealed class Rules
    {
        internal readonly List<Rule> Items = new List<Rule>();
        /// <summary>
        /// Only column lists are kept here. Rows that SqlBulkCopy sends are written to the journal
        /// and never stored, so a later query does not see them as it would in SQL Server.
        /// </summary>
        internal readonly Dictionary<string, List<Column>> Tables = new Dictionary<string, List<Column>>(StringComparer.OrdinalIgnoreCase);

        public static Rules Load(string path) => Parse(File.ReadAllText(path));

        public static Rules Parse(string json)
        {
            var options = new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
            using (JsonDocument doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json, options))
            {
                var result = new Rules();
                foreach (JsonProperty p in doc.RootElement.EnumerateObject())
                {
                    if (Is(p, "rules"))
                    {
                        int n = 0;
                        foreach (JsonElement e in p.Value.EnumerateArray())
                        {
                            n++;
                            try { result.Items.Add(Rule.From(e)); }
                            catch (Exception ex) { throw new InvalidDataException("rules file: rule #" + n + ": " + ex.Message, ex); }
                        }
                    }
                    else if (Is(p, "tables"))
                    {
                        foreach (JsonProperty t in p.Value.EnumerateObject())
                        {
                            try { result.Tables[TableKey(t.Name)] = Columns(t.Value); }
                            catch (Exception ex) { throw new InvalidDataException("rules file: table '" + t.Name + "': " + ex.Message, ex); }
                        }
                    }
                    else throw new InvalidDataException("rules file: unknown key '" + p.Name + "'");
                }
                return result;
            }
        }

        /// <summary>The first rule whose database (if given) is the session's, whose pattern is found in the text
        /// and whose parameters pattern (if given) is found in the request's journal entry.</summary>
        internal Rule Find(string database, string text, string entry = "")
        {
            // A request is answered from the first rule, in file order, whose regex matches its
            // text, instead of the statement being run as SQL Server would. When no rule matches,
            // the result is null, and the session answers that as an empty success rather than an
            // error.
            foreach (Rule r in Items)
                if ((r.Database == null || string.Equals(r.Database, database, StringComparison.OrdinalIgnoreCase)) && r.Match.IsMatch(text ?? "")
                    && (r.Parameters == null || r.Parameters.IsMatch(entry)))
                    return r;
            return null;
        }

        /// <summary>Columns of a table named as the client names it ("StagingBlogs", "dbo.StagingBlogs", "[dbo].[StagingBlogs]").</summary>
        internal List<Column> FindTable(string name)
        {
            string key = TableKey(name);
            if (Tables.TryGetValue(key, out var cols)) return cols;
            int dot = key.LastIndexOf('.');
            return dot >= 0 && Tables.TryGetValue(key.Substring(dot + 1), out cols) ? cols : null;
        }

        internal static string TableKey(string name)
        {
            string s = (name ?? "").Replace("[", "").Replace("]", "").Replace("\"", "").Trim();
            // Only a leading dbo schema is stripped, and FindTable falls back to the name after
            // the last dot. As a result, tables with the same name in different schemas share one
            // entry here, whereas SQL Server keeps them apart.
            return s.StartsWith("dbo.", StringComparison.OrdinalIgnoreCase) ? s.Substring(4) : s;
        }

        internal static bool Is(JsonProperty p, string name) => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase);

        internal static List<Column> Columns(JsonElement array)
        {
            var cols = new List<Column>();
            foreach (JsonElement c in array.EnumerateArray())
            {
                string name = null, type = null;
                foreach (JsonProperty p in c.EnumerateObject())
                {
                    if (Is(p, "name")) name = p.Value.GetString();
                    else if (Is(p, "type")) type = p.Value.GetString();
                    else throw new InvalidDataException("unknown column key '" + p.Name + "'");
                }
                if (type == null) throw new InvalidDataException("column '" + name + "' has no type");
                cols.Add(new Column { Name = name ?? "", Type = TypeInfo.FromSql(type) });
            }
            return cols;
        }

        internal static object Value(JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.Null: case JsonValueKind.Undefined: return null;
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                case JsonValueKind.String: return e.GetString();
                case JsonValueKind.Number:
                    if (e.TryGetInt64(out long l)) return l;
                    if (e.TryGetDecimal(out decimal d)) return d;
                    return e.GetDouble();
                default: throw new InvalidDataException("values must be numbers, strings, true/false or null, not " + e.GetRawText());
            }
        }
    }

    internal sealed class ResultSet
    {
        public List<Column> Columns;
        public readonly List<object[]> Rows = new List<object[]>();
    }

    internal sealed class Rule
    {
        public string Database;
        public Regex Match;
        public Regex Parameters;
        public readonly List<ResultSet> Results = new List<ResultSet>();
        public readonly Dictionary<string, object> Output = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase); // keys without '@'
        public long? RowsAffected;
        public int? ErrorNumber;
        public int ErrorClass = 16;
        public string ErrorMessage;

        public bool TryGetOutput(string parameter, out object value) => Output.TryGetValue((parameter ?? "").TrimStart('@'), out value);

        internal static Rule From(JsonElement e)
        {
            var r = new Rule();
            foreach (JsonProperty p in e.EnumerateObject())
            {
                if (Rules.Is(p, "database")) r.Database = p.Value.GetString();
                else if (Rules.Is(p, "match")) r.Match = new Regex(p.Value.GetString(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                else if (Rules.Is(p, "parameters")) r.Parameters = new Regex(p.Value.GetString(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                else if (Rules.Is(p, "results")) foreach (JsonElement rs in p.Value.EnumerateArray()) r.Results.Add(Result(rs));
                else if (Rules.Is(p, "output")) foreach (JsonProperty o in p.Value.EnumerateObject()) r.Output[o.Name.TrimStart('@')] = Rules.Value(o.Value);
                else if (Rules.Is(p, "rowsAffected")) r.RowsAffected = p.Value.GetInt64();
                else if (Rules.Is(p, "error"))
                {
                    foreach (JsonProperty q in p.Value.EnumerateObject())
                    {
                        if (Rules.Is(q, "number")) r.ErrorNumber = q.Value.GetInt32();
                        else if (Rules.Is(q, "message")) r.ErrorMessage = q.Value.GetString();
                        else if (Rules.Is(q, "class")) r.ErrorClass = q.Value.GetInt32();
                        else throw new InvalidDataException("unknown error key '" + q.Name + "'");
                    }
                    if (r.ErrorNumber == null) throw new InvalidDataException("error without number");
                    r.ErrorMessage = r.ErrorMessage ?? "Error " + r.ErrorNumber + " (SQL Server stand-in rule).";
                }
                else if (!Rules.Is(p, "comment") && !Rules.Is(p, "name")) throw new InvalidDataException("unknown key '" + p.Name + "'");
            }
            if (r.Match == null) throw new InvalidDataException("rule without \"match\"");
            return r;
        }

        static ResultSet Result(JsonElement e)
        {
            var rs = new ResultSet();
            JsonElement rows = default;
            foreach (JsonProperty p in e.EnumerateObject())
            {
                if (Rules.Is(p, "columns")) rs.Columns = Rules.Columns(p.Value);
                else if (Rules.Is(p, "rows")) rows = p.Value;
                else throw new InvalidDataException("unknown result key '" + p.Name + "'");
            }
            if (rs.Columns == null) throw new InvalidDataException("result without \"columns\"");
            if (rows.ValueKind != JsonValueKind.Array) return rs;
            foreach (JsonElement row in rows.EnumerateArray())
            {
                var values = new object[rs.Columns.Count];
                if (row.ValueKind == JsonValueKind.Object) // { "Column": value, ... }
                {
                    foreach (JsonProperty p in row.EnumerateObject())
                    {
                        int i = rs.Columns.FindIndex(c => string.Equals(c.Name, p.Name, StringComparison.OrdinalIgnoreCase));
                        if (i < 0) throw new InvalidDataException("row names unknown column '" + p.Name + "'");
                        values[i] = Rules.Value(p.Value);
                    }
                }
                else
                {
                    int i = 0;
                    foreach (JsonElement v in row.EnumerateArray())
                    {
                        if (i >= values.Length) throw new InvalidDataException("row has more values than columns: " + row.GetRawText());
                        values[i++] = Rules.Value(v);
                    }
                }
                for (int i = 0; i < values.Length; i++)
                {
                    // Encode once now so that a value that does not fit its column is reported when the file is loaded.
                    try { if (values[i] != null) Codec.Encode(rs.Columns[i].Type, values[i]); }
                    catch (Exception ex) { throw new InvalidDataException("value " + Codec.Format(values[i]) + " does not fit column '" + rs.Columns[i].Name + "': " + ex.Message, ex); }
                }
                rs.Rows.Add(values);
            }
            return rs;
        }
    }
}
