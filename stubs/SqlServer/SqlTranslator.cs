// Stand-in for SQL Server: turns the T-SQL forms that src/ sends into PostgreSQL.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace LordeVan.XStream.Stubs.SqlServer
{
    /// <summary>
    /// The few rewrites the library's SQL text needs, and nothing more:
    /// <list type="number">
    /// <item>a procedure call, "[EXEC[UTE]] name arg, ..." with literal, bare-word, @param or
    /// "@name = value" arguments, becomes a call of the function of that name;</item>
    /// <item>otherwise the text passes through with WITH (NOLOCK) dropped, "dbo." dropped,
    /// [name] turned into "name" (lowercased), N'..' into '..', GETDATE() into LOCALTIMESTAMP and
    /// @params lowercased for Npgsql. String literals are never touched.</item>
    /// </list>
    /// </summary>
    public static class SqlTranslator
    {
        /// <summary>A procedure argument: by name or by position, a literal or an @param of the request.</summary>
        public class CallArg
        {
            public string Name;
            public object Literal;
            public string ParamRef;
        }

        private static readonly HashSet<string> Keywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SELECT", "INSERT", "UPDATE", "DELETE", "WITH", "SET", "DECLARE", "BEGIN", "END", "IF", "WHILE",
            "CREATE", "ALTER", "DROP", "TRUNCATE", "MERGE", "VALUES", "COMMIT", "ROLLBACK", "PRINT", "RETURN",
            "USE", "GRANT", "TABLE", "CALL", "DO", "SHOW", "EXPLAIN", "ANALYZE", "VACUUM", "COPY", "LOCK", "FETCH", "CLOSE", "DEALLOCATE"
        };

        private static readonly Regex Token = new Regex(
            @"\G\s*(?:(?<str>N?'(?:[^']|'')*')|(?<num>-?\d+(?:\.\d+)?)(?![\w@])|(?<name>(?:\[[^\]]*\]|[\w@#$]+)(?:\s*\.\s*(?:\[[^\]]*\]|[\w#$]+))*)|(?<punct>[,=;()]))",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>"[dbo].[spName]" or "dbo.spName" to "spname".</summary>
        public static string NormalizeName(string name)
        {
            string[] parts = name.Split('.');
            return parts[parts.Length - 1].Trim().Trim('[', ']').ToLowerInvariant();
        }

        /// <summary>True when the text is one procedure call; gives its name and arguments.</summary>
        public static bool TryParseCall(string sql, out string proc, out List<CallArg> args)
        {
            proc = null;
            args = new List<CallArg>();
            List<KeyValuePair<string, string>> tokens = Tokenize(sql.Trim().TrimEnd(';'));
            if (tokens == null || tokens.Count == 0 || tokens[0].Key != "name")
            {
                return false;
            }
            int i = 0;
            if (tokens[0].Value.Equals("EXEC", StringComparison.OrdinalIgnoreCase) || tokens[0].Value.Equals("EXECUTE", StringComparison.OrdinalIgnoreCase))
            {
                i++;
            }
            else if (Keywords.Contains(tokens[0].Value) || (tokens.Count > 1 && tokens[1].Value == "("))
            {
                return false;
            }
            if (i >= tokens.Count || tokens[i].Key != "name" || tokens[i].Value.StartsWith("@"))
            {
                return false;
            }
            proc = tokens[i++].Value;
            while (i < tokens.Count)
            {
                CallArg arg = new CallArg();
                if (tokens[i].Key == "name" && tokens[i].Value.StartsWith("@") && i + 1 < tokens.Count && tokens[i + 1].Value == "=")
                {
                    arg.Name = tokens[i].Value.Substring(1);
                    i += 2;
                }
                if (i >= tokens.Count || tokens[i].Key == "punct")
                {
                    return false;
                }
                string kind = tokens[i].Key;
                string text = tokens[i++].Value;
                if (kind == "str")
                {
                    arg.Literal = text.Substring(text.IndexOf('\'') + 1, text.Length - text.IndexOf('\'') - 2).Replace("''", "'");
                }
                else if (kind == "num")
                {
                    arg.Literal = text.Contains(".") ? (object)decimal.Parse(text, CultureInfo.InvariantCulture) : long.Parse(text, CultureInfo.InvariantCulture);
                }
                else if (text.StartsWith("@"))
                {
                    arg.ParamRef = text.Substring(1);
                }
                else
                {
                    arg.Literal = text.Equals("NULL", StringComparison.OrdinalIgnoreCase) ? (object)DBNull.Value : text;
                }
                // OUTPUT or OUT is only skipped and CallArg keeps no mark of it, unlike SQL
                // Server, which hands the parameter's new value back to the caller.
                if (i < tokens.Count && tokens[i].Key == "name" && (tokens[i].Value.Equals("OUTPUT", StringComparison.OrdinalIgnoreCase) || tokens[i].Value.Equals("OUT", StringComparison.OrdinalIgnoreCase)))
                {
                    i++;
                }
                args.Add(arg);
                if (i < tokens.Count)
                {
                    if (tokens[i].Value != ",")
                    {
                        return false;
                    }
                    i++;
                }
            }
            return true;
        }

        private static List<KeyValuePair<string, string>> Tokenize(string sql)
        {
            List<KeyValuePair<string, string>> tokens = new List<KeyValuePair<string, string>>();
            int pos = 0;
            while (pos < sql.Length)
            {
                if (sql.Substring(pos).Trim().Length == 0)
                {
                    break;
                }
                Match m = Token.Match(sql, pos);
                if (!m.Success)
                {
                    return null;
                }
                foreach (string kind in new[] { "str", "num", "name", "punct" })
                {
                    if (m.Groups[kind].Success)
                    {
                        tokens.Add(new KeyValuePair<string, string>(kind, m.Groups[kind].Value));
                    }
                }
                pos = m.Index + m.Length;
            }
            return tokens;
        }

        /// <summary>Rewrites pass-through SQL text for PostgreSQL, leaving string literals alone.</summary>
        public static string Translate(string sql)
        {
            StringBuilder result = new StringBuilder();
            int pos = 0;
            while (pos < sql.Length)
            {
                int quote = sql.IndexOf('\'', pos);
                string code = quote < 0 ? sql.Substring(pos) : sql.Substring(pos, quote - pos);
                if (quote > 0 && Regex.IsMatch(code, @"(?<![\w@#$])N$"))
                {
                    code = code.Substring(0, code.Length - 1);
                }
                result.Append(RewriteCode(code));
                if (quote < 0)
                {
                    break;
                }
                int end = quote + 1;
                while (end < sql.Length && (sql[end] != '\'' || (end + 1 < sql.Length && sql[end + 1] == '\'')))
                {
                    end += sql[end] == '\'' ? 2 : 1;
                }
                end = Math.Min(end + 1, sql.Length);
                result.Append(sql, quote, end - quote);
                pos = end;
            }
            return result.ToString();
        }

        private static string RewriteCode(string code)
        {
            // The hint is dropped, so the read runs under PostgreSQL isolation, which never sees
            // uncommitted rows, unlike a NOLOCK read in SQL Server.
            code = Regex.Replace(code, @"\s*\bWITH\s*\(\s*NOLOCK\s*\)", "", RegexOptions.IgnoreCase);
            code = Regex.Replace(code, @"(?:\bdbo|\[dbo\])\s*\.\s*", "", RegexOptions.IgnoreCase);
            // SQL Server keeps a bracketed name's case and compares it by collation; here it
            // becomes a lowercased quoted identifier, which PostgreSQL matches case-sensitively,
            // so it finds only objects whose names are stored in lowercase.
            code = Regex.Replace(code, @"\[([^\]]*)\]", m => "\"" + m.Groups[1].Value.ToLowerInvariant() + "\"");
            // LOCALTIMESTAMP is the start time of the current transaction in PostgreSQL, so it
            // stays the same across a transaction's statements, where GETDATE in SQL Server gives
            // the time of each statement.
            code = Regex.Replace(code, @"\bGETDATE\s*\(\s*\)", "LOCALTIMESTAMP", RegexOptions.IgnoreCase);
            code = Regex.Replace(code, @"(?<![\w@])@(\w+)", m => "@" + m.Groups[1].Value.ToLowerInvariant());
            return code;
        }
    }
}
