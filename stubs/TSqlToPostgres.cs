// Part of the SQL Server stand-in: rewrites a T-SQL batch into PostgreSQL. The batch is parsed
// with ScriptDom, which splits it into statements and gives typed tokens and the syntax tree;
// each statement is rewritten from those. What PostgreSQL can do itself (ISNULL, GETDATE, text +
// text, T-SQL's implicit conversions) lives in tsql.sql, loaded before the schema. Names are
// quoted in lower case; result columns get back the spelling that the T-SQL gave them.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Npgsql;

namespace Microsoft.Practices.EnterpriseLibrary.Data
{
    public static class TSqlToPostgres
    {
        /// <summary>The columns of each table, by lower-case table name, spelled as they were created.</summary>
        private static readonly ConcurrentDictionary<string, Dictionary<string, string>> tableColumns = new ConcurrentDictionary<string, Dictionary<string, string>>();

        /// <summary>Each command's result columns as its SELECTs spell them, one entry a SELECT.</summary>
        private static readonly ConditionalWeakTable<DbCommand, List<Dictionary<string, string>>> resultColumns = new ConditionalWeakTable<DbCommand, List<Dictionary<string, string>>>();

        public static DbCommand Command(string tsql)
        {
            var command = new NpgsqlCommand(Translate(tsql, out List<Dictionary<string, string>> results));
            resultColumns.Add(command, results);
            return command;
        }

        /// <summary>Records a column's spelling in a table that the T-SQL did not create.</summary>
        public static void AddColumn(string table, string column) =>
            tableColumns.GetOrAdd(table.ToLowerInvariant(), _ => Names()).TryAdd(column, column);

        /// <summary>Gives the columns of a filled result the spelling of the command's T-SQL.</summary>
        public static void SpellColumns(DbCommand command, DataSet ds)
        {
            if (!resultColumns.TryGetValue(command, out List<Dictionary<string, string>> results))
                return;
            for (int i = 0; i < ds.Tables.Count && i < results.Count; i++)
                foreach (DataColumn column in ds.Tables[i].Columns)
                {
                    // The adapter numbers a name that repeats: goods_no, goods_no1.
                    string bare = column.ColumnName.TrimEnd("0123456789".ToCharArray());
                    if (results[i].TryGetValue(column.ColumnName, out string name))
                        column.ColumnName = name;
                    else if (results[i].TryGetValue(bare, out name))
                        column.ColumnName = name + column.ColumnName.Substring(bare.Length);
                }
        }

        private static Dictionary<string, string> Names() => new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private static string Translate(string tsql, out List<Dictionary<string, string>> results)
        {
            var parser = new TSql160Parser(true);
            TSqlFragment fragment = parser.Parse(new StringReader(tsql), out IList<ParseError> errors);
            if (errors.Count > 0)
                throw new ArgumentException("T-SQL parse error: " + errors[0].Message + " (line " + errors[0].Line + ")\n" + tsql);
            var rewriter = new Rewriter(fragment.ScriptTokenStream);
            fragment.Accept(rewriter);
            results = rewriter.Results;
            var statements = ((TSqlScript)fragment).Batches.SelectMany(b => b.Statements)
                .Select(s => rewriter.Text(s).Trim());
            return string.Join(";\n", statements);
        }

        /// <summary>
        /// Holds one output text per token: each starts as the token's plain PostgreSQL form and
        /// the visits edit them; a statement's text is the join of its tokens' texts. Children are
        /// visited before their parents rewrite, so a rewrite reads the children's new text.
        /// </summary>
        private class Rewriter : TSqlFragmentVisitor
        {
            private readonly IList<TSqlParserToken> tokens;
            private readonly string[] text;

            public readonly List<Dictionary<string, string>> Results = new List<Dictionary<string, string>>();

            public Rewriter(IList<TSqlParserToken> tokens)
            {
                this.tokens = tokens;
                text = new string[tokens.Count];
                for (int i = 0; i < tokens.Count; i++)
                    text[i] = TokenText(i);
            }

            public string Text(TSqlFragment f) => Text(f.FirstTokenIndex, f.LastTokenIndex);

            private string Text(int first, int last) => string.Concat(text.Skip(first).Take(last - first + 1));

            private void Replace(TSqlFragment f, string replacement) => Replace(f.FirstTokenIndex, f.LastTokenIndex, replacement);

            private void Replace(int first, int last, string replacement)
            {
                for (int i = first; i <= last; i++)
                    text[i] = "";
                text[first] = replacement;
            }

            private int Next(int i)
            {
                do i++; while (i < tokens.Count && IsSpace(tokens[i]));
                return i;
            }

            private int Previous(int i, TSqlTokenType type)
            {
                while (tokens[i].TokenType != type) i--;
                return i;
            }

            private static bool IsSpace(TSqlParserToken t) =>
                t.TokenType == TSqlTokenType.WhiteSpace || t.TokenType == TSqlTokenType.SingleLineComment || t.TokenType == TSqlTokenType.MultilineComment;

            private static string Quote(string name) => "\"" + name.ToLowerInvariant().Replace("\"", "\"\"") + "\"";

            private string TokenText(int i)
            {
                TSqlParserToken t = tokens[i];
                switch (t.TokenType)
                {
                    case TSqlTokenType.Variable:
                        return t.Text.ToLowerInvariant();
                    case TSqlTokenType.SingleLineComment:
                    case TSqlTokenType.MultilineComment:
                        return " ";
                    case TSqlTokenType.Semicolon:
                        return "";
                    default:
                        return t.Text;
                }
            }

            /// <summary>
            /// Names become lower-case quoted names, matching PostgreSQL's folded ones; keywords are
            /// not Identifier nodes and stay as they are.
            /// </summary>
            public override void ExplicitVisit(Identifier node)
            {
                text[node.FirstTokenIndex] = Quote(node.Value);
            }

            /// <summary>A function name stays bare, so PostgreSQL folds it like any function.</summary>
            public override void ExplicitVisit(FunctionCall node)
            {
                base.ExplicitVisit(node);
                text[node.FunctionName.FirstTokenIndex] = node.FunctionName.Value;
            }

            public override void ExplicitVisit(NamedTableReference node)
            {
                base.ExplicitVisit(node);
                // WITH(NOLOCK) and other table hints have no PostgreSQL form.
                if (node.TableHints.Count > 0)
                {
                    int with = Previous(node.TableHints[0].FirstTokenIndex, TSqlTokenType.With);
                    Replace(with, Next(node.TableHints.Last().LastTokenIndex), " ");
                }
            }

            public override void ExplicitVisit(SqlDataTypeReference node)
            {
                base.ExplicitVisit(node);
                string name = node.Name.BaseIdentifier.Value.ToLowerInvariant();
                text[node.Name.FirstTokenIndex] = name switch
                {
                    "datetime" => "timestamp",
                    "bit" => "int",
                    _ => name,
                };
            }

            public override void ExplicitVisit(CastCall node)
            {
                base.ExplicitVisit(node);
                // CAST(x AS BIT) gives a boolean column; going through int takes '1', 1 and 0.
                if (node.DataType is SqlDataTypeReference type && type.SqlDataTypeOption == SqlDataTypeOption.Bit)
                {
                    text[node.FirstTokenIndex] = "CAST(CAST";
                    text[type.FirstTokenIndex] = "int) AS boolean";
                }
            }

            public override void ExplicitVisit(QuerySpecification node)
            {
                base.ExplicitVisit(node);
                int last = node.LastTokenIndex;
                if (node.ForClause is XmlForClause)
                {
                    // (SELECT ',' + col FROM ... ORDER BY ... FOR XML PATH('')) concatenates the
                    // rows: string_agg does it in PostgreSQL.
                    var element = (SelectScalarExpression)node.SelectElements[0];
                    string orderBy = "";
                    if (node.OrderByClause != null)
                    {
                        orderBy = " ORDER BY " + Text(node.OrderByClause.OrderByElements[0].FirstTokenIndex, node.OrderByClause.LastTokenIndex);
                        Replace(node.OrderByClause, " ");
                    }
                    Replace(element, "string_agg((" + Text(element.Expression) + ")::text, ''" + orderBy + ")");
                    Replace(Previous(node.ForClause.FirstTokenIndex, TSqlTokenType.For), node.ForClause.LastTokenIndex, " ");
                }
                if (node.TopRowFilter != null)
                {
                    string limit = " LIMIT " + Text(node.TopRowFilter.Expression);
                    Replace(node.TopRowFilter, " ");
                    text[last] += limit;
                }
            }

            public override void ExplicitVisit(SelectStatement node)
            {
                base.ExplicitVisit(node);
                if (node.Into == null)
                    Results.Add(Columns(node.QueryExpression));
                else
                {
                    tableColumns[node.Into.BaseIdentifier.Value.ToLowerInvariant()] = Columns(node.QueryExpression);
                    // SELECT ... INTO #t makes a temp table that lives as long as the connection.
                    string table = Text(node.Into);
                    Replace(Previous(node.Into.FirstTokenIndex, TSqlTokenType.Into), node.Into.LastTokenIndex, " ");
                    text[node.FirstTokenIndex] = (IsTemp(node.Into) ? "CREATE TEMP TABLE " : "CREATE TABLE ") + table + " AS " + text[node.FirstTokenIndex];
                }
            }

            public override void ExplicitVisit(CreateTableStatement node)
            {
                base.ExplicitVisit(node);
                Dictionary<string, string> columns = Names();
                foreach (ColumnDefinition column in node.Definition.ColumnDefinitions)
                    columns.TryAdd(column.ColumnIdentifier.Value, column.ColumnIdentifier.Value);
                tableColumns[node.SchemaObjectName.BaseIdentifier.Value.ToLowerInvariant()] = columns;
                if (IsTemp(node.SchemaObjectName))
                    text[node.FirstTokenIndex] += " TEMP";
            }

            public override void ExplicitVisit(CreateIndexStatement node)
            {
                base.ExplicitVisit(node);
                // CLUSTERED / NONCLUSTERED have no PostgreSQL form; PostgreSQL names the index,
                // so one name may serve several temp tables.
                Replace(node, "CREATE " + (node.Unique ? "UNIQUE " : "") + "INDEX ON " + Text(node.OnName)
                    + "(" + string.Join(", ", node.Columns.Select(Text)) + ")");
            }

            public override void ExplicitVisit(InsertStatement node)
            {
                base.ExplicitVisit(node);
                int into = Next(node.FirstTokenIndex);
                if (tokens[into].TokenType != TSqlTokenType.Into)
                    text[node.FirstTokenIndex] += " INTO";
            }

            public override void ExplicitVisit(UpdateStatement node)
            {
                base.ExplicitVisit(node);
                UpdateSpecification spec = node.UpdateSpecification;
                string set = " SET " + string.Join(", ", spec.SetClauses.Cast<AssignmentSetClause>()
                    .Select(c => Quote(c.Column.MultiPartIdentifier.Identifiers.Last().Value) + " = " + Text(c.NewValue)));
                if (spec.FromClause == null)
                {
                    Replace(node, "UPDATE " + Text(spec.Target) + set + Where(spec.WhereClause, " WHERE "));
                    return;
                }
                Replace(node, "UPDATE " + SelfJoin(spec.Target, spec.FromClause, out string join) + set
                    + " FROM " + From(spec.FromClause) + " WHERE " + join + Where(spec.WhereClause, " AND "));
            }

            public override void ExplicitVisit(DeleteStatement node)
            {
                base.ExplicitVisit(node);
                DeleteSpecification spec = node.DeleteSpecification;
                if (spec.FromClause == null)
                {
                    Replace(node, "DELETE FROM " + Text(spec.Target) + Where(spec.WhereClause, " WHERE "));
                    return;
                }
                Replace(node, "DELETE FROM " + SelfJoin(spec.Target, spec.FromClause, out string join)
                    + " USING " + From(spec.FromClause) + " WHERE " + join + Where(spec.WhereClause, " AND "));
            }

            /// <summary>
            /// T-SQL's UPDATE/DELETE alias FROM ... JOIN ... names its target by an alias or a
            /// table of the FROM list. PostgreSQL gets the target table once more as "__t", tied
            /// to that FROM entry by ctid, so every join type keeps its meaning.
            /// </summary>
            private string SelfJoin(TableReference target, FromClause from, out string join)
            {
                string name = ((NamedTableReference)target).SchemaObject.BaseIdentifier.Value;
                NamedTableReference match = Tables(from.TableReferences).First(t => Named(t, name));
                join = "\"__t\".ctid = " + Quote(match.Alias?.Value ?? match.SchemaObject.BaseIdentifier.Value) + ".ctid";
                return Text(match.SchemaObject) + " AS \"__t\"";
            }

            /// <summary>
            /// A query's columns as T-SQL names them: by alias, by the column referred to, and for
            /// * by the columns of the tables it stands for; a UNION takes its first query's.
            /// </summary>
            private static Dictionary<string, string> Columns(QueryExpression query)
            {
                while (!(query is QuerySpecification))
                    query = query is BinaryQueryExpression union ? union.FirstQueryExpression : ((QueryParenthesisExpression)query).QueryExpression;
                var spec = (QuerySpecification)query;
                Dictionary<string, string> columns = Names();
                foreach (SelectElement element in spec.SelectElements)
                {
                    if (element is SelectScalarExpression scalar)
                    {
                        string name = scalar.ColumnName?.Value ?? (scalar.Expression as ColumnReferenceExpression)?.MultiPartIdentifier?.Identifiers.Last().Value;
                        if (name != null)
                            columns.TryAdd(name, name);
                        continue;
                    }
                    string qualifier = ((SelectStarExpression)element).Qualifier?.Identifiers.Last().Value;
                    IEnumerable<NamedTableReference> tables = spec.FromClause == null ? Enumerable.Empty<NamedTableReference>() : Tables(spec.FromClause.TableReferences);
                    foreach (NamedTableReference table in tables.Where(t => qualifier == null || Named(t, qualifier)))
                        if (tableColumns.TryGetValue(table.SchemaObject.BaseIdentifier.Value.ToLowerInvariant(), out Dictionary<string, string> tableNames))
                            foreach (string name in tableNames.Values)
                                columns.TryAdd(name, name);
                }
                return columns;
            }

            /// <summary>Whether a FROM entry goes by this name, as its alias or its table's.</summary>
            private static bool Named(NamedTableReference table, string name) =>
                string.Equals(table.Alias?.Value, name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(table.SchemaObject.BaseIdentifier.Value, name, StringComparison.OrdinalIgnoreCase);

            private static IEnumerable<NamedTableReference> Tables(IEnumerable<TableReference> references)
            {
                foreach (TableReference reference in references)
                {
                    if (reference is NamedTableReference named)
                        yield return named;
                    else if (reference is JoinTableReference join)
                        foreach (NamedTableReference t in Tables(new[] { join.FirstTableReference, join.SecondTableReference }))
                            yield return t;
                }
            }

            private string From(FromClause from) =>
                Text(from.TableReferences[0].FirstTokenIndex, from.TableReferences.Last().LastTokenIndex);

            private string Where(WhereClause where, string prefix) =>
                where == null ? "" : prefix + "(" + Text(where.SearchCondition) + ")";

            private static bool IsTemp(SchemaObjectName name) => name.BaseIdentifier.Value.StartsWith("#");
        }
    }
}
