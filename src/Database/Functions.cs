/*
 * Static helpers for a SQL Server data layer: XML extension methods for reading settings, query
 * building and result flattening, stored-procedure calls, server-side string lookup and mail
 * sending. A typical read goes through Select, which builds SQL text from ParamSpecifier entries
 * and column expressions, then ArrayQuery or ArrayQueryLU, which call ArrayQueryRows to fill a
 * DataSet, and Format, which turns each cell into a string. Results come back as one flat
 * row-major string array, so callers index a cell as row times column count plus column. Methods
 * taking exclConnection open the connection, run inside a ReadUncommitted transaction, commit and
 * close; without it the caller owns the connection state. ConnectionString, the compiled patterns
 * and the per-language document cache are static and shared by every caller.
 */
namespace Dorvara.Utilities.Database
{
    using System;
    using System.Collections.Generic;
    using System.Collections;
    using System.Data;
    using System.Data.SqlClient;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Windows.Forms;
    using System.Web;
    using System.Text.RegularExpressions;
    using System.Net.Mail;
    using System.Xml;

    [CLSCompliant(false)]
    public static class Functions
    {
        /// <summary>
        /// Shared by every caller of CreateTransaction, so it must be set before the first
        /// transaction is created.
        /// </summary>
        public static string ConnectionString { get; set; }

        /// <summary>
        /// Each call wraps a new SqlConnection, which starts closed, so transactions never share a
        /// connection.
        /// </summary>
        public static Transaction CreateTransaction()
        {
            return new Transaction(new SqlConnection(ConnectionString));
        }

        /// <summary>
        /// Removes only the direct comment children of the node; comments nested deeper stay.
        /// Returns the same node so calls can be chained.
        /// </summary>
        public static XmlNode StripComments(this XmlNode node)
        {
            // The children are copied into a list first, because removing nodes while enumerating
            // the live ChildNodes collection would skip the node that follows each removed one.
            foreach (XmlNode childNode in node.ChildNodes.Cast<XmlNode>().ToList())
            {
                if (childNode.Name == "#comment")
                {
                    node.RemoveChild(childNode);
                }
            }

            return node;
        }

        /// <summary>
        /// Looks up a setting that may be written either as an attribute or as a child element,
        /// matching names without regard to case. Attributes win: with both name="a" and a child
        /// name element holding "b", the result is "a". When neither exists the result is the empty
        /// string, which the typed FindAttribute helpers treat as missing.
        /// </summary>
        public static string FindAttribute(this XmlNode node, string name)
        {
            XmlAttribute fieldAttrib = null;

            foreach (XmlAttribute attrib in node.Attributes)
            {
                if (attrib.Name.ToLower() == name.ToLower())
                {
                    fieldAttrib = attrib;
                    break;
                }
            }

            if (fieldAttrib != null)
            {
                return fieldAttrib.Value;
            }
            else
            {
                foreach (XmlNode childNode in node.ChildNodes)
                {
                    // Comment nodes are skipped by name so that a comment can never be taken for a
                    // child element with that name.
                    if (childNode.Name != "#comment" && childNode.Name.ToLower() == name.ToLower())
                    {
                        return childNode.InnerText;
                    }
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Returns the first child element whose name matches without regard to case, or null.
        /// Unlike FindAttribute it never looks at attributes.
        /// </summary>
        public static XmlNode FindAttributeNode(this XmlNode node, string name)
        {
            foreach (XmlNode childNode in node.ChildNodes)
            {
                if (childNode.Name != "#comment" && childNode.Name.ToLower() == name.ToLower())
                {
                    return childNode;
                }
            }

            return null;
        }

        /// <summary>
        /// The comparisons are exact and case-sensitive. With defVal true, anything other than
        /// "false", including a missing value, gives true; with defVal false, only "true" gives
        /// true, so "True" gives false.
        /// </summary>
        public static bool FindAttributeBool(this XmlNode node, string name, bool defVal)
        {
            string val = FindAttribute(node, name);
            return (defVal == true) ? (val != "false") : (val == "true");
        }

        /// <summary>
        /// Returns InvalidInt when the setting is missing or empty, so callers can tell absent from
        /// zero. A value that is present but not numeric makes Convert.ToInt32 throw
        /// FormatException.
        /// </summary>
        public static int FindAttributeInt(this XmlNode node, string name)
        {
            var val = FindAttribute(node, name);
            int res = InvalidInt;
            
            if (val != string.Empty)
            {
                res = Convert.ToInt32(val);
            }

            return res;
        }

        /// <summary>
        /// The lower year bound of 1753 matches the earliest year that the SQL Server datetime type
        /// can store, so dates failing this check cannot be written to such a column.
        /// </summary>
        public static bool DateValid(DateTime date)
        {
            return
                InRange(date.Year, 1753, 2999) &&
                InRange(date.Day, 1, 31) &&
                InRange(date.Month, 1, 12);
        }

        public static bool InRange(float val, float a, float b)
        {
            return val >= a && val <= b;
        }

        public static bool InRange(int val, int a, int b)
        {
            return val >= a && val <= b;
        }

        public static bool InRange(decimal val, decimal a, decimal b)
        {
            return val >= a && val <= b;
        }

        /// <summary>
        /// A null or empty list means no restriction, so every value passes; otherwise the value
        /// must appear exactly.
        /// </summary>
        public static bool ContainsOrNull(string[] strArray, string val)
        {
            if (strArray == null || strArray.Length == 0)
            {
                return true;
            }
            else
                return Contains(strArray, val);
        }

        /// <summary>
        /// The match is exact and case-sensitive, and a null array contains nothing.
        /// </summary>
        public static bool Contains(string[] strArray, string val)
        {
            if (strArray == null)
            {
                return false;
            }
            foreach (string s in strArray)
            {
                if (s == val)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Same rule as the string overload: a null or empty specifier list accepts any field name.
        /// </summary>
        public static bool ContainsOrNull(ParamSpecifier[] strArray, string val)
        {
            if (strArray == null || strArray.Length == 0)
            {
                return true;
            }
            else
                return Contains(strArray, val);
        }

        public static bool Contains(ParamSpecifier[] psArray, string fieldName)
        {
            if (psArray == null)
            {
                return false;
            }
            foreach (ParamSpecifier ps in psArray)
            {
                if (ps.FieldName == fieldName)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Joins the non-null items with commas, e.g. {1, null, 3} gives "1,3". An empty
        /// collection, or one holding only nulls, gives null rather than an empty string. Each item
        /// is cast to T, so an item of another type throws InvalidCastException.
        /// </summary>
        public static string Unroll<T>(ICollection strParams)
        {
            string ret = string.Empty;

            foreach (T str in strParams)
            {
                if (str != null)
                {
                    ret += str.ToString() + ",";
                }
            }

            // Drops the trailing comma. A lone item with an empty text leaves just "," (length 1),
            // which also yields null.
            return ret.Length > 1 ? ret.Remove(ret.Length - 1) : null;
        }

        /// <summary>
        /// Descriptors are searched in enumeration order, and the first one whose AllParameters
        /// holds the specifier's field name wins. Null means no descriptor knows the field.
        /// </summary>
        internal static Parameter FindParam(ICollection<PersistentInformationDescriptor> descriptors, ParamSpecifier ps)
        {
            Parameter param;
            foreach (PersistentInformationDescriptor desc in descriptors)
            {
                desc.AllParameters.TryGetValue(ps.FieldName, out param);
                if (param != null)
                {
                    return param;
                }
            }

            return null;
        }

        /// <summary>
        /// Each element goes through Convert.ToInt32, so enums give their numeric value and a
        /// double such as 2.6 is rounded to 3. An element that cannot be converted throws.
        /// </summary>
        public static int[] ToInt<T>(params T[] arr)
        {
            int[] res = new int[arr.Length];

            for (int i = 0; i < arr.Length; i++)
            {
                res[i] = Convert.ToInt32(arr[i]);
            }

            return res;
        }

        /// <summary>
        /// Matches any character other than a digit or a dot; IsPositiveNumber rejects a string
        /// when this finds anything.
        /// </summary>
        private static Regex objNotPositivePattern_ = new Regex("[^0-9.]");
        /// <summary>
        /// Accepts either a dot followed by digits, as in ".5", or a string ending in one or more
        /// digits, as in "12" or "12.5". The second branch is not anchored at the start, which is
        /// why IsPositiveNumber also applies the other two patterns.
        /// </summary>
        private static Regex objPositivePattern_ = new Regex("^[.][0-9]+$|[0-9]*[.]*[0-9]+$");
        /// <summary>
        /// Finds two dots anywhere, so "1.2.3" is rejected.
        /// </summary>
        private static Regex objTwoDotPattern_ = new Regex("[0-9]*[.][0-9]*[.][0-9]*");
        /// <summary>
        /// Caches one loaded XmlDocument per language code for Localize. The synchronized wrapper
        /// lets concurrent requests add entries without corrupting the table.
        /// </summary>
        private static Hashtable langDocs_ = Hashtable.Synchronized(new Hashtable());

        /// <summary>
        /// Sentinel returned by FindAttributeInt when the setting is missing.
        /// </summary>
        public const int InvalidInt = 0xFFFFFF;

        /// <summary>
        /// Builds a select-list item that reads a localized string out of an xml column with an
        /// XQuery value call. It takes the node for the specifier's culture and falls back to the
        /// en node when that one is absent. For FieldName "descr", no ParameterName, culture de and
        /// maxLength 50, the result is descr.value('if((/de)[1]) then (/de)[1] else
        /// (/en)[1]','varchar(50)') AS descr__de. ps.Culture is read without a null check, so it
        /// must be set here.
        /// </summary>
        internal static string CustParamQuery(ParamSpecifier ps, int maxLength)
        {
            string paramName = ps.ParameterName != null ? "/" + ps.ParameterName : string.Empty;

            return ps.FieldName + ".value('if((" + paramName + "/" + ps.Culture.TwoLetterISOLanguageName + ")[1]) then (" + paramName + "/" + ps.Culture.TwoLetterISOLanguageName + ")[1] else (" + paramName + "/en)[1]','varchar(" + maxLength + ")') AS " + CustParamSql(ps);
        }

        /// <summary>
        /// Produces the result-column alias that ArrayQueryLU later uses to read the value back by
        /// name. FieldName "name", ParameterName "title" and culture fr give name__title__fr. A
        /// field named "id" is never decorated, so the key column keeps its plain name.
        /// </summary>
        internal static string CustParamSql(ParamSpecifier ps)
        {
            string res = ps.FieldName;

            if (ps.FieldName == "id")
            {
                return ps.FieldName;
            }
            if (ps.ParameterName != null)
            {
                res = res + "__" + ps.ParameterName;
            }
            if (ps.Culture != null)
            {
                res = res + "__" + ps.Culture.TwoLetterISOLanguageName;
            }

            return res;
        }

        /// <summary>
        /// Builds and runs a select over the columns named by paramSpecifiers and returns their
        /// values as a flat string array. With a searchContext the query is paged: rows are
        /// numbered in the requested order, only rows StartIndex to EndIndex are returned, and the
        /// total count of matching rows comes back alongside. Without one, a SELECT DISTINCT
        /// returns every matching row with a total count of 0. whereClause is appended after the
        /// table name as it stands, so it must include its WHERE keyword.
        /// </summary>
        public static SearchResult Select<T>(
            SqlConnection connection,
            AccessLevel level,
            string tableName,
            ParamSpecifier[] paramSpecifiers,
            Dictionary<ParamSpecifier, string> customParams,
            string whereClause,
            SearchContext searchContext,
            params SqlParameter[] sqlParams)
                where T : PersistentInformation, new()
        {
            Dictionary<ParamSpecifier, string> descriptorParameters = new Dictionary<ParamSpecifier, string>();

            var l = new T();
            // PrepareForReading receives the empty dictionary, and the loop below then reads one
            // entry for every specifier. The dictionary indexer throws KeyNotFoundException for
            // any specifier that ends up with no entry.
            l.PrepareForReading(level, false, tableName, descriptorParameters, paramSpecifiers);

            // Custom column expressions are applied after the descriptor's own, so they replace
            // descriptor entries for the same specifier.
            if (customParams != null)
            {
                foreach (ParamSpecifier ps in customParams.Keys)
                {
                    descriptorParameters[ps] = customParams[ps];
                }
            }            

            string strParamsList = string.Empty;

            foreach (ParamSpecifier ps in paramSpecifiers)
            {
                string param = descriptorParameters[ps];
                // Specifiers mapped to null are left out of the select list. At least one must
                // remain, because the trailing-comma removal below needs a non-empty list.
                if (param != null)
                {
                    strParamsList = strParamsList + param + ',';
                }
            }

            strParamsList = strParamsList.Remove(strParamsList.Length - 1, 1);

            string selectStr = null;

            if (searchContext != null)
            {
                // The paged form wraps the query in a CTE. ROW_NUMBER gives each row its position,
                // and COUNT(1) OVER() is computed before the range filter, so totalCount holds the
                // number of rows matching the where clause, not the page size.
                selectStr = "WITH Res AS ( SELECT ROW_NUMBER() OVER (" +
                    (searchContext.OrderByField != null && searchContext.OrderByField.Length > 0 ?
                        " ORDER BY " + searchContext.OrderByField + (searchContext.SortDescending ? " DESC" : string.Empty) :
                        string.Empty) +
                    ") AS rowNumber, COUNT(1) OVER() AS totalCount," + strParamsList + " FROM " + tableName + " " + whereClause;

                // The outer select must name the columns by their CTE aliases, so it uses
                // CustParamSql for the same non-null specifiers in the same order.
                string argstr = string.Join(",", paramSpecifiers.Where(ps => descriptorParameters[ps] != null).Select(CustParamSql));

                selectStr += ") SELECT totalCount, " + argstr + " FROM Res WHERE rowNumber BETWEEN @rangeFrom AND @rangeTo";
            }
            else
            {
                selectStr = "SELECT DISTINCT " + strParamsList + " FROM " + tableName + " " + whereClause;
            }
            string[] strRes = null;
            using (SqlCommand cmd = new SqlCommand(selectStr, connection))
            {
                if (sqlParams != null)
                {
                    foreach (SqlParameter param in sqlParams)
                    {
                        if (param != null)
                        {
                            cmd.Parameters.Add(param);
                        }
                    }
                }
                if (searchContext != null)
                {
                    // The range bounds are inclusive: BETWEEN with StartIndex 1 and EndIndex 10
                    // returns ten rows.
                    cmd.Parameters.Add(new SqlParameter("@rangeFrom", searchContext.StartIndex));
                    cmd.Parameters.Add(new SqlParameter("@rangeTo", searchContext.EndIndex));
                }
                // Paged rows carry the extra leading totalCount column, so one more column is read
                // per row.
                strRes = ArrayQuery(cmd, true, paramSpecifiers.Length + (searchContext != null ? 1 : 0));
            }

            // Strips the totalCount column out of the flat array. With 2 specifiers and 3 rows,
            // strRes holds 9 cells and rows are 3 wide; cell c of row 1 is strRes[1*3 + c + 1], so
            // row 1 comes from indices 4 and 5 and lands at 2 and 3 of the result.
            if (searchContext != null && strRes != null && strRes.Length > 0)
            {
                int rowCount = strRes.Length / (paramSpecifiers.Length + 1);
                string[] strNeededRes = new string[rowCount * paramSpecifiers.Length];
                // Every row carries the same totalCount, so reading it from the first cell is
                // enough.
                int totalCount = Convert.ToInt32(strRes[0]);

                for (int i = 0; i < rowCount; i++)
                {
                    for (int c = 0; c < paramSpecifiers.Length; c++)
                    {
                        strNeededRes[i * paramSpecifiers.Length + c] = strRes[i * (paramSpecifiers.Length + 1) + c + 1];
                    }
                }

                return new SearchResult(strNeededRes, totalCount);
            }
            else
            {
                return new SearchResult(strRes, 0);
            }
        }

        /// <summary>
        /// Puts "id" first in the field list, e.g. ("name", "city") gives ("id", "name", "city"). A
        /// null list gives just "id".
        /// </summary>
        public static string[] AppendIdField(params string[] strFields)
        {
            if (strFields != null)
            {
                List<string> argStrFields = new List<string>(strFields);
                argStrFields.Insert(0, "id");

                return argStrFields.ToArray();
            }
            else
            {
                return new string[] { "id" };
            }
        }

        /// <summary>
        /// Convenience form without custom column expressions or paging.
        /// </summary>
        public static SearchResult Select<T>(
            SqlConnection connection,
            AccessLevel level,
            string tableName,
            ParamSpecifier[] strParams,
            string whereClause,
            params SqlParameter[] sqlParams)
            where T : PersistentInformation, new()
        {
            return Select<T>(connection, level, tableName, strParams, null, whereClause, null, sqlParams);
        }

        /// <summary>
        /// Reads the first numParams columns of each row by position and flattens them row by row.
        /// No rows give an empty array, never null. Each cell goes through Format, so a DBNull cell
        /// becomes null.
        /// </summary>
        public static string[] ArrayQuery(SqlCommand selectCommand, bool exclConnection, int numParams)
        {
            string[] strRet = new string[0];

            DataRowCollection rows = ArrayQueryRows(selectCommand, exclConnection);

            if (rows != null)
            {
                // Return values
                strRet = new string[rows.Count * numParams];
                
                int c = 0;
                for (int i = 0; i < rows.Count; i++)
                {
                    DataRow row = rows[i];

                    for (int d = 0; d < numParams; d++)
                    {
                        strRet[c] = Format(row[d], row[d].GetType());
                        c ++;
                    }
                }
            }

            return strRet;
        }

        /// <summary>
        /// Reads columns by their CustParamSql alias rather than by position, so the command must
        /// name its result columns the way CustParamQuery does. A specifier with no matching column
        /// makes the DataRow indexer throw.
        /// </summary>
        public static string[] ArrayQueryLU(SqlCommand selectCommand, bool exclConnection, ParamSpecifier[] paramSpecifiers)
        {
            string[] strRet = new string[0];

            DataRowCollection rows = ArrayQueryRows(selectCommand, exclConnection);

            if (rows != null)
            {
                // Return values
                strRet = new string[rows.Count * paramSpecifiers.Length];

                int c = 0;
                for (int i = 0; i < rows.Count; i++)
                {
                    DataRow row = rows[i];

                    foreach (ParamSpecifier ps in paramSpecifiers)
                    {
                        var value = row[CustParamSql(ps)];
                        strRet[c] = Format(value, value.GetType());
                        c++;
                    }
                }
            }

            return strRet;
        }

        /// <summary>
        /// Like the other ArrayQueryLU, but also reports the totalCount column of a paged query.
        /// totalCount is reset to 0 first, so with no rows the caller gets 0.
        /// </summary>
        internal static string[] ArrayQueryLU(SqlCommand selectCommand, bool exclConnection, ParamSpecifier[] paramSpecifiers, ref int totalCount)
        {
            totalCount = 0;

            string[] strRet = new string[0];

            DataRowCollection rows = ArrayQueryRows(selectCommand, exclConnection);

            if (rows != null)
            {
                // Return values
                strRet = new string[rows.Count * paramSpecifiers.Length];

                int c = 0;
                for (int i = 0; i < rows.Count; i++)
                {
                    DataRow row = rows[i];

                    // The count is read from the first row only, then skipped while it stays
                    // non-zero. The cast requires the column to hold an int, which COUNT returns.
                    if (totalCount == 0)
                    {
                        var tc = row["totalCount"];

                        if (tc != null)
                        {
                            totalCount = (int)tc;
                        }
                    }

                    foreach (ParamSpecifier ps in paramSpecifiers)
                    {
                        var value = row[CustParamSql(ps)];
                        strRet[c] = Format(value, value.GetType());
                        c++;
                    }
                }
            }

            return strRet;
        }

        /// <summary>
        /// Turns a cell or property value into display text, choosing the case by type. Persistent
        /// objects become their Id, or "-1" when null. Dates use a month-abbreviation pattern with
        /// a 12-hour clock, and decimals use currency format; both follow the current culture.
        /// Anything else uses ToString, and null or DBNull become null.
        /// </summary>
        internal static string Format(object obj, Type type)
        {
            if (type.IsSubclassOf(typeof(PersistentInformation)))
            {
                PersistentInformation argobj = (PersistentInformation)obj;
                return argobj != null ? argobj.Id.ToString() : "-1";
            }
            else if (type == typeof(DateTime))
            {
                return ((DateTime)obj).ToString("MMM dd yyyy, hh:mm tt");
            }
            else if (type == typeof(decimal))
            {
                return obj != null ? ((decimal)obj).ToString("C") : string.Empty;
            }
            else
            {
                return obj != null && obj != DBNull.Value ? obj.ToString() : null;
            }
        }

        /// <summary>
        /// Runs the select and returns the rows of the first result table, or null when there is no
        /// table or it has no rows. Callers treat null as an empty result.
        /// </summary>
        public static DataRowCollection ArrayQueryRows(SqlCommand selectCommand, bool exclConnection)
        {
            // Create new DataAdapter
            SqlTransaction trans = null;
            // In exclusive mode the connection must be closed on entry. The method opens it, reads
            // in a ReadUncommitted transaction, and closes it again after the commit.
            if (exclConnection)
            {
                selectCommand.Connection.Open();
                trans = selectCommand.Connection.BeginTransaction(IsolationLevel.ReadUncommitted);
                selectCommand.Transaction = trans;
            }

            SqlDataAdapter adapter = new SqlDataAdapter(selectCommand);

            // Create new DataSet to hold information from the data source.
            DataSet dataSet = new DataSet();

            try
            {
                // When the connection is closed, as in non-exclusive mode, SqlDataAdapter.Fill
                // opens it for the read and closes it afterwards.
                adapter.Fill(dataSet);
            }
            catch (Exception e)
            {
                // On failure the connection is closed and the error is rethrown with the SQL text
                // appended to the message. The new exception does not carry the original one as
                // its inner exception.
                selectCommand.Connection.Close();
                throw new ApplicationException(e.Message + "(" + selectCommand.CommandText + ")");
            }

            if (exclConnection)
            {
                trans.Commit();
                selectCommand.Connection.Close();
            }

            if (dataSet.Tables.Count > 0 && dataSet.Tables[0].Rows.Count > 0)
            {
                return dataSet.Tables[0].Rows;
            }

            return null;
        }

        /// <summary>
        /// Flattens every column of every row with ToString. Unlike ArrayQuery, DBNull cells become
        /// empty strings, not null. The width is taken from the first row.
        /// </summary>
        public static string[] ArrayQueryString(SqlCommand selectCommand, bool exclConnection)
        {
            string[] strRet = new string[0];

            DataRowCollection rows = ArrayQueryRows(selectCommand, exclConnection);

            if (rows != null && rows.Count > 0)
            {
                // Return values

                strRet = new string[rows.Count * rows[0].ItemArray.Length];

                int c = 0;
                for (int i = 0; i < rows.Count; i++)
                {
                    DataRow row = rows[i];
                    for (int j = 0; j < row.ItemArray.Length; j++)
                    {
                        strRet[c++] = row[j].ToString();
                    }
                }
            }
            return strRet;
        }

        /// <summary>
        /// The parameters are added to the command before it runs, so a command can be passed only
        /// once with the same SqlParameter objects. The result holds the first column of each row,
        /// converted through its text form, and is empty when there are no rows.
        /// </summary>
        public static int[] ArrayQueryInt(SqlCommand selectCommand, bool exclConnection, params SqlParameter[] sqlParams)
        {
            if (sqlParams != null)
            {
                foreach (SqlParameter param in sqlParams)
                {
                    selectCommand.Parameters.Add(param);
                }
            }
            int[] iRet = new int[0];

            DataRowCollection rows = ArrayQueryRows(selectCommand, exclConnection);

            if (rows != null)
            {
                // Return values
                iRet = new int[rows.Count];
                for (int i = 0; i < rows.Count; i++)
                {
                    DataRow row = rows[i];
                    iRet[i] = Convert.ToInt32(row[0].ToString());
                }
            }
            return iRet;
        }

        /// <summary>
        /// Opens the connection itself, so it must be closed on entry. It runs the check in a
        /// ReadUncommitted transaction and closes the connection even when the check throws.
        /// </summary>
        public static bool Exists(SqlConnection conn, string tableName, string rowName, string value)
        {
            conn.Open();
            try
            {
                SqlTransaction transaction = conn.BeginTransaction(IsolationLevel.ReadUncommitted);
                bool ret = Exists(conn, transaction, tableName, rowName, value);
                transaction.Commit();

                return ret;
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// A null or empty value counts as existing and returns true without querying. The value is
        /// passed as a parameter, while the table and column names are placed in the SQL text as
        /// given.
        /// </summary>
        public static bool Exists(SqlConnection conn, SqlTransaction trans, string tableName, string rowName, string value)
        {
            if (value == null || value == string.Empty)
            {
                return true;
            }

            SqlCommand selectCommand = new SqlCommand("SELECT " + rowName + " FROM " + tableName + " WHERE " + rowName + " = @value");

            selectCommand.Parameters.Add(
                new SqlParameter("@value", value));

            selectCommand.Connection = conn;
            selectCommand.Transaction = trans;

            // Create new DataAdapter
            SqlDataAdapter adapter = new SqlDataAdapter(selectCommand);

            // Create new DataSet to hold information from the data source.
            DataSet dataSet = new DataSet();

            adapter.Fill(dataSet);

            if (dataSet.Tables.Count > 0 && dataSet.Tables[0].Rows.Count > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Wraps a single item in a one-element array.
        /// </summary>
        public static T[] Array<T>(T item)
        {
            return new T[] { item };
        }

        /// <summary>
        /// When one side is null the other array itself is returned, not a copy; when both are null
        /// the result is null. Otherwise a new array holds the elements of a followed by the
        /// elements of b.
        /// </summary>
        public static T[] Combine<T>(T[] a, T[] b)
        {
            if (a == null)
            {
                return b;
            }
            if (b == null)
            {
                return a;
            }

            T[] c = new T[a.Length + b.Length];
            int attr = 0;
            foreach (T item in a)
            {
                c[attr++] = item;
            }

            foreach (T item in b)
            {
                c[attr++] = item;
            }

            return c;
        }

        /// <summary>
        /// All three checks must agree: "12.5" passes; "-3" fails on the minus sign; "1.2.3" fails
        /// on two dots; "5." fails because it does not end in a digit; an empty string fails the
        /// positive pattern.
        /// </summary>
        public static bool IsPositiveNumber(string strNumber)
        {
            if (strNumber == null)
            {
                return false;
            }

            return ((!objNotPositivePattern_.IsMatch(strNumber)) &&
                objPositivePattern_.IsMatch(strNumber) &&
                (!objTwoDotPattern_.IsMatch(strNumber)));
        }

        /// <summary>
        /// True only for a non-null object whose IsEmpty reports false.
        /// </summary>
        public static bool Assigned(PersistentInformation ubase)
        {
            return ubase != null && !ubase.IsEmpty();
        }

        /// <summary>
        /// Packs the five parts with semicolons. A part that itself contains a semicolon shifts
        /// every later field when ParseAddressString reads the string back.
        /// </summary>
        public static string MakeAddressString(string country, string state, string city, string street, string zipcode)
        {
            return country + ";" + state + ";" + city + ";" + street + ";" + zipcode;
        }

        /// <summary>
        /// Missing trailing parts become empty strings and extra parts are ignored, e.g. "A;B;;D"
        /// gives an empty city and an empty zipcode. A null addrString throws.
        /// </summary>
        public static void ParseAddressString(string addrString, ref string country, ref string state, ref string city, ref string street, ref string zipcode)
        {
            string[] parts = addrString.Split(';');

            country = parts.Length > 0 ? parts[0] : string.Empty;
            state = parts.Length > 1 ? parts[1] : string.Empty;
            city = parts.Length > 2 ? parts[2] : string.Empty;
            street = parts.Length > 3 ? parts[3] : string.Empty;
            zipcode = parts.Length > 4 ? parts[4] : string.Empty;
        }

        /// <summary>
        /// Recursively adds up the lengths of all files below the directory, in bytes.
        /// </summary>
        public static long Size(DirectoryInfo dirInfo)
        {
            long ret = 0;
            foreach (FileInfo fileInfo in dirInfo.GetFiles())
            {
                ret += fileInfo.Length;
            }
            foreach (DirectoryInfo subDirInfo in dirInfo.GetDirectories())
            {
                ret += Size(subDirInfo);
            }
            return ret;
        }

        /// <summary>
        /// The database name and file path are passed as parameters. The connection is opened here
        /// and closed in finally, so it must be closed on entry.
        /// </summary>
        public static void BackupDatabase(SqlConnection cn, string dbName, string backupFile)
        {
            try
            {
                SqlCommand cmd = new SqlCommand("BACKUP DATABASE @dbName TO DISK = @backupFile", cn);
                cmd.Parameters.Add(new SqlParameter("@dbName", dbName));
                cmd.Parameters.Add(new SqlParameter("@backupFile", backupFile));
                cn.Open();
                cmd.ExecuteNonQuery();
            }
            finally
            {
                cn.Close();
            }
        }

        /// <summary>
        /// Same connection handling as BackupDatabase: opened here, closed in finally even when the
        /// restore fails.
        /// </summary>
        public static void RestoreDatabase(SqlConnection cn, string dbName, string backupFile)
        {
            try
            {
                SqlCommand cmd = new SqlCommand("RESTORE DATABASE @dbName FROM DISK = @backupFile", cn);
                cmd.Parameters.Add(new SqlParameter("@dbName", dbName));
                cmd.Parameters.Add(new SqlParameter("@backupFile", backupFile));
                cn.Open();
                cmd.ExecuteNonQuery();
            }
            finally
            {
                cn.Close();
            }
        }

        /// <summary>
        /// Uses the caller's connection, which must already be open, because ExecuteNonQuery does
        /// not open it.
        /// </summary>
        public static int StoredProcReturn(SqlCommand dbCommand, params SqlParameter[] prms)
        {
            return StoredProcReturn(dbCommand, false, prms);
        }

        /// <summary>
        /// Converts the procedure's return value to int; a null return value converts to 0.
        /// </summary>
        public static int StoredProcReturn(SqlCommand dbCommand, bool exclConnection, params SqlParameter[] prms)
        {
            return Convert.ToInt32(StoredProcReturnObject(dbCommand, exclConnection, prms));
        }

        public static object StoredProcReturnObject(SqlCommand dbCommand, bool exclConnection, params SqlParameter[] prms)
        {
            dbCommand.CommandType = CommandType.StoredProcedure;
            foreach (SqlParameter prm in prms)
            {
                dbCommand.Parameters.Add(prm);
            }
            SqlParameter prmReturn;
            prmReturn = new SqlParameter("@return", SqlDbType.Int);
            prmReturn.Direction = ParameterDirection.ReturnValue;

            dbCommand.Parameters.Add(prmReturn);

            // In exclusive mode the connection is opened here and closed in finally. The
            // transaction is committed only when execution succeeds.
            if (exclConnection)
            {
                dbCommand.Connection.Open();
                dbCommand.Transaction = dbCommand.Connection.BeginTransaction(IsolationLevel.ReadUncommitted);
            }
            try
            {
                dbCommand.ExecuteNonQuery();

                if (exclConnection)
                {
                    dbCommand.Transaction.Commit();
                }
            }
            finally
            {
                if (exclConnection)
                {
                    dbCommand.Connection.Close();
                }
            }

            return prmReturn.Value;
        }

        /// <summary>
        /// Always opens and closes the connection itself. The last row's res column wins. When
        /// there are no rows or res is DBNull, the result is the current UTC time.
        /// </summary>
        public static DateTime StoredProcResultDateTime(SqlCommand dbCommand, SqlParameter prm1)
        {
            dbCommand.CommandType = CommandType.StoredProcedure;
            dbCommand.Parameters.Add(prm1);
            dbCommand.Connection.Open();
            try
            {
                SqlTransaction trans = dbCommand.Connection.BeginTransaction(IsolationLevel.ReadUncommitted);
                dbCommand.Transaction = trans;

                DateTime res = DateTime.UtcNow;
                SqlDataReader reader = dbCommand.ExecuteReader();
                while (reader.Read())
                {
                    object resCand = reader["res"];
                    res = resCand != DBNull.Value ? Convert.ToDateTime(reader["res"]) : DateTime.UtcNow;
                }
                reader.Close();
                dbCommand.Transaction.Commit();

                return res;
            }
            finally
            {
                dbCommand.Connection.Close();
            }
        }

        /// <summary>
        /// Blank input, or a lone "*", becomes "*". Anything else is passed to the full-text helper
        /// and its NormalForm is returned.
        /// </summary>
        public static string ProcessKeywords(string keywords)
        {
            if (keywords == null || keywords.Trim().Length == 0 || keywords.Trim() == "*")
            {
                return "*";
            }

            return new Ewbi.FullTextSearch(keywords).NormalForm;
        }

        /// <summary>
        /// A null language code falls back to "en". An unknown code makes the CultureInfo
        /// constructor throw CultureNotFoundException.
        /// </summary>
        public static int LangLCID(string langISO6391)
        {
            return new System.Globalization.CultureInfo(langISO6391 == null ? "en" : langISO6391).LCID;
        }

        /// <summary>
        /// Parses a field reference of the form field, field[culture], field.parameter or
        /// field.parameter[culture]. "name.title[fr]" gives FieldName name, ParameterName title and
        /// culture fr. When no culture is written in brackets the supplied culture is used, and a
        /// null culture becomes "en".
        /// </summary>
        public static ParamSpecifier Decode(string paramSpecifier, System.Globalization.CultureInfo culture)
        {
            if (culture == null)
            {
                culture = new System.Globalization.CultureInfo("en");
            }

            if (paramSpecifier == null)
            {
                throw new ArgumentNullException("paramSpecifier");
            }

            ParamSpecifier ans = new ParamSpecifier();
            string[] parts;

            if (paramSpecifier.Contains("."))
            {
                // Regex.Split includes captured groups in its result, so indices 1 to 3 hold the
                // field, the parameter and the bracketed culture.
                parts = System.Text.RegularExpressions.Regex.Split(paramSpecifier, @"([\d\w]*)\.([\d\w]*)[\[]?([\w\-]{0,5})[\]]?");

                ans.FieldName = parts[1];
                ans.ParameterName = parts[2];
                ans.Culture = parts[3].Length > 0 ? new System.Globalization.CultureInfo(parts[3]) : culture;
            }
            else if (paramSpecifier.Contains("["))
            {
                parts = System.Text.RegularExpressions.Regex.Split(paramSpecifier, @"([\d\w]*)[\[]?([\w\-]{0,5})[\]]?");

                ans.FieldName = parts[1];
                ans.Culture = parts[2].Length > 0 ? new System.Globalization.CultureInfo(parts[2]) : culture;
            }
            else
            {
                ans.FieldName = paramSpecifier;
                ans.Culture = culture;
            }

            return ans;
        }

        /// <summary>
        /// Decodes each entry with the same culture; a null array gives null.
        /// </summary>
        public static ParamSpecifier[] Decode(string[] paramSpecifiers, System.Globalization.CultureInfo culture)
        {
            return paramSpecifiers != null ? paramSpecifiers.Select(paramSpecifier => Decode(paramSpecifier, culture)).ToArray() : null;
        }

        /// <summary>
        /// Returns a server string for the key in the given language, loading
        /// ~/lang/server.&lt;lang&gt;.xml on first use and caching it. It needs a current HTTP
        /// request to map the path, and returns marker strings when there is no request, no file
        /// for the language, or no matching key. InnerXml is returned, so markup inside the entry
        /// is kept.
        /// </summary>
        public static string Localize(string key, string lang)
        {
            if (HttpContext.Current == null)
            {
                return "(?)";
            }

            var doc = (XmlDocument)langDocs_[lang];

            if (doc == null)
            {
                var fn = HttpContext.Current.Server.MapPath("~/lang/server." + lang + ".xml");
                if (File.Exists(fn))
                {
                    doc = new XmlDocument();
                    // With no resolver, loading never fetches external DTDs or entities.
                    doc.XmlResolver = null;
                    doc.Load(fn);
                    langDocs_[lang] = doc;
                }
                else
                {
                    return "(? language not supported)";
                }
            }

            // The key is placed inside the XPath literal as given, so a key containing an
            // apostrophe breaks the expression.
            var node = doc.SelectSingleNode("/strings/str[@key='" + key + "']");

            if (node == null)
            {
                return "(?) " + key;
            }

            return node.InnerXml;
        }

        /// <summary>
        /// Supports only string, int and bool; any other T throws ApplicationException. The result
        /// is boxed, so callers cast it to T.
        /// </summary>
        public static object StringToType<T>(string str)
        {
            if (typeof(T) == typeof(string))
            {
                return str;
            }
            else if (typeof(T) == typeof(int))
            {
                return Convert.ToInt32(str);
            }
            else if (typeof(T) == typeof(bool))
            {
                return Convert.ToBoolean(str);
            }
            else
            {
                throw new ApplicationException("Type conversion not supported");
            }
        }

        // handle query, or values
        // if value is 'q:query:default'

        public static T QueryOrValue<T>(string src, ref string query)
        {
            if (src == null)
            {
                return default(T);
            }

            var parts = src.Split(':');

            if (parts.Length > 1 && parts[0] == "q")
            {
                query = parts[1];
                return parts.Length > 2 ? (T)StringToType<T>(parts[2]) : default(T);
            }
            else
            {
                return (T)StringToType<T>(src);
            }
        }

        /// <summary>
        /// Sends from the fixed no-reply sender, through the overload that takes the sender name
        /// and address.
        /// </summary>
        public static void SendMail(string emailTo, string subject, string body, MailPriority priority)
        {
            SendMail("no-reply", "no-reply@mail.example", emailTo, subject, body, priority);
        }

        /// <summary>
        /// The From address is fixed; the from argument only becomes the local part of the Sender
        /// address. Bare newlines are turned into CRLF line endings for the plain-text body.
        /// </summary>
        public static void SendMail(string from, string emailTo, string subject, string body, MailPriority priority)
        {
            body = body.Replace("\n", "\r\n");

            MailMessage msg = new MailMessage(
                new MailAddress("no-reply@mail.example"),
                new MailAddress(emailTo));

            msg.Subject = subject;
            msg.Priority = priority;
            msg.Sender = new MailAddress(from + "@mail.example", "Dorvara System");
            msg.Body = body;
            msg.IsBodyHtml = false;

            // Delivery is tried through an SMTP server on localhost first. If that throws
            // SmtpException, the same message is dropped into the IIS pickup directory instead,
            // and a failure there propagates to the caller.
            using (SmtpClient mailClient = new SmtpClient())
            {
                mailClient.Host = "localhost";
                try
                {
                    mailClient.DeliveryMethod = SmtpDeliveryMethod.Network;
                    mailClient.Send(msg);
                }
                catch (SmtpException)
                {
                    mailClient.DeliveryMethod = SmtpDeliveryMethod.PickupDirectoryFromIis;
                    mailClient.Send(msg);
                }
            }
        }

        /// <summary>
        /// Sends plain text to one recipient with no BCC recipients.
        /// </summary>
        public static void SendMail(string from, string emailFrom, string emailTo, string subject, string body, MailPriority priority)
        {
            SendMail(from, emailFrom, subject, body, false, priority, emailTo);
        }

        /// <summary>
        /// Sends one message with a display name and address for the sender, an optional HTML body
        /// and any number of BCC recipients. Newlines are normalized to CRLF, and delivery uses the
        /// same localhost SMTP with IIS pickup-directory fallback as the plain-text overload.
        /// </summary>
        public static void SendMail(string from, string emailFrom, string subject, string body, bool isBodyHtml, MailPriority priority, string emailTo, params string[] bccEmailsTo)
        {
            body = body.Replace("\n", "\r\n");

            MailMessage msg = new MailMessage();

            msg.From = new MailAddress(emailFrom);
            msg.Subject = subject;
            msg.Priority = priority;
            msg.Sender = new MailAddress(emailFrom, from);
            msg.Body = body;
            msg.IsBodyHtml = isBodyHtml;
            // MailAddressCollection.Add with a string accepts a comma-separated list, so emailTo
            // may name several recipients.
            msg.To.Add(emailTo);

            foreach (string bccEmailTo in bccEmailsTo)
            {
                msg.Bcc.Add(new MailAddress(bccEmailTo));
            }

            using (SmtpClient mailClient = new SmtpClient())
            {
                mailClient.Host = "localhost";
                try
                {
                    mailClient.DeliveryMethod = SmtpDeliveryMethod.Network;
                    mailClient.Send(msg);
                }
                catch (SmtpException)
                {
                    mailClient.DeliveryMethod = SmtpDeliveryMethod.PickupDirectoryFromIis;
                    mailClient.Send(msg);
                }
            }
        }
    }
}
