using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Json;
using System.Linq;
using System.Runtime.Serialization;
using NormeTix.Support;

namespace IxviDor.QueryProxy
{
    // Web service model

    public class QueryBatch : List<QueryParameterPair>
    {
        /// <summary>
        /// T is stored as ScalarType so Batch can convert the result. The struct constraint limits
        /// it to value types.
        /// </summary>
        public void AddScalar<T>(string query, params Parameter[] parameters) where T : struct
        {
            this.Add(new QueryParameterPair(QueryType.Scalar, query, parameters) { ScalarType = typeof(T) });
        }
    }

    public enum QueryType
    {
        NonQuery,
        Scalar,
        /// <summary>
        /// Expects a query returning rows.
        /// </summary>
        Select,
        /// <summary>
        /// Execute a database stored procedure.
        /// </summary>
        StoredProcedure,
    }

    [Serializable]
    public class QueryServiceInfo
    {
        public QueryServiceInfo()
        {
            ClientInfos = new List<ClientInfo>();
        }

        public List<ClientInfo> ClientInfos { get; set; }
    }
    [Serializable]
    public class ClientInfo
    {
        public string LicenceNo { get; set; }
        public string ClientId { get; set; }
        public string PoVersion { get; set; }
    }

    [DataContract]
    public class QueryBatchResult
    {
        public QueryBatchResult(QueryResult[] results)
        {
            this.Results = results;
        }

        public QueryBatchResult()
        {
        }

        [DataMember]
        public QueryResult[] Results { get; set; }
    }

    [Serializable]
    public class QueryServiceInfoResponse
    {
    }

    [DataContract]
    public class QueryParameterPair
    {
        [DataMember]
        public QueryType QueryType { get; set; }

        public Type ScalarType { get; set; }
        [DataMember]
        public string Text { get; set; }
        [DataMember]
        public Parameter[] Parameters { get; set; }

        public QueryParameterPair(QueryType queryType, string text, params Parameter[] parameters)
        {
            this.QueryType = queryType;
            this.Text = text;
            this.Parameters = parameters;
        }
    }

    [DataContract]
    public class QueryResult
    {
        [DataMember]
        public string JsonResult { get; set; }
        [DataMember]
        public bool Success { get; set; }
        [DataMember]
        public int RowsAffected { get; set; }
        [DataMember]
        public string Error { get; set; }
    }
    
    [DataContract]
    public class ServiceStatusResult
    {
        [DataMember]
        public string SqlVersion { get; set; }
        [DataMember]
        public string ServiceVersion { get; set; }
        [DataMember]
        public string Error { get; set; }
    }

    /// <summary>
    ///     Proxies a database command to use Event sourcing or another data object model.
    /// </summary>
    public abstract class SqlQueryProxy : Disposable
    {
        /// <summary>
        ///     Returns an empty, but valid/successful result object with an empty "rows" drilldown.
        /// </summary>
        /// <returns> </returns>
        public static JsonValue GetEmptyResult()
        {
            var datum = new JsonObject();
            datum["success"] = true;
            datum["rows"] = new JsonArray();
            return datum;
        }

        /// <summary>
        /// The Core methods always get a non-null parameter sequence, because the public wrappers
        /// replace null with an empty array.
        /// </summary>
        protected abstract JsonValue SelectCore(string query, IEnumerable<Parameter> parameters);
        protected abstract int ExecuteCore(string statement, IEnumerable<Parameter> parameters);
        protected abstract JsonValue CallStoredProcedureCore(string procedureName, IEnumerable<Parameter> parameters);
        protected abstract object ScalarCore(Type type, string query, IEnumerable<Parameter> parameters);
        public string ClientDomain { get; protected set; }

        /// <summary>
        /// Reads a result from the reader, attempting to create a JSON object to return.
        /// </summary>
        /// <param name="reader">An instance of the data reader</param>
        /// <param name="fieldMapping">An optional dictionary of a [FIELD] to [Mapping] </param>
        /// <param name="rowCountFieldName">If the TSQL engine asks to return row counts, this makes it returnable through the API</param>
        /// <returns> </returns>
        public static JsonValue ReadResult(SqlDataReader reader, IDictionary<string, string> fieldMapping = null, string rowCountFieldName = "__RowCount")
        {
            //[{"column1": "value1", "column2": "value2"}, { "column1": "value3.1", "column2": "value3.2" }]
            var datum = new JsonObject();

            // With no rows the result has an empty "rows" array and no "totalCount", even if the
            // query selects a row-count column.
            if (!reader.HasRows)
            {
                datum.Add("rows", new JsonArray());
            }
            else
            {
                // -1 means the row-count column has not been read yet. Only the first row's value
                // is kept. On later rows the default "__RowCount" is dropped by the "__" rule
                // below.
                var rowCount = -1L;
                var jsonRows = new List<JsonValue>();

                while (reader.Read())
                {
                    var rowData = new JsonObject();
                    for (var i = 0; i < reader.FieldCount; i++)
                    {
                        var name = reader.GetName(i);
                        if (name == rowCountFieldName && rowCount == -1)
                        {
                            // GetInt64 does not convert, so the column must be a non-null bigint.
                            // An int column throws InvalidCastException.
                            rowCount = reader.GetInt64(i);
                            continue;
                        }
                        // Leave out fields starting with __
                        if (name.StartsWith("__"))
                            continue;

                        var type = reader.GetFieldType(i);
                        var data = reader.GetValue(i);
                        if(fieldMapping != null)
                        {
                            // The mapping is looked up by the database column name, after the "__"
                            // filter, so hidden fields never reach the output under another name.
                            if (fieldMapping.ContainsKey(name)) name = fieldMapping[name];
                        }
                        
                        JsonPrimitive primitive;
                        // Two columns with the same output name, whether direct or produced by the
                        // mapping, make Add throw.
                        if (data is DBNull) rowData.Add(name, (JsonValue)null);
                        else
                        {
                            if (data is DateTime)
                            {
                                // This matches the ToJson format: whole seconds, with no offset or
                                // Kind suffix.
                                primitive = new JsonPrimitive(((DateTime)data).ToString("yyyy-MM-ddTHH:mm:ss"));
                            }
                            else if (!JsonPrimitive.TryCreate(data, out primitive))
                                throw new InvalidOperationException("Unhandled data type returned by database: " + type.FullName);
                            rowData.Add(name, primitive);
                        }
                    }
                    jsonRows.Add(rowData);
                }
                // totalCount is present only when the row-count column was seen.
                if(rowCount>=0)
                    datum.Add("totalCount", rowCount);
                datum.Add("rows", new JsonArray(jsonRows));
            }

            // success is only ever set to true here. Any read or conversion error propagates as an
            // exception instead.
            datum["success"] = true;
            return datum;
        }

        /// <summary>
        /// Executes a query which is expected to return data readable by dictionary for clients. The return value is a dictionary on the form [string]={value}, which is always converting values to string. 
        /// </summary>
        /// <param name="statement">SQL Query with parameter braces {0} etc. Parameters do not take "@" prefix</param>
        /// <param name="parameters">Any parameters for the query</param>
        /// <returns>Returns an enumeration of Dictionary type retaining column/output names</returns>
        public JsonValue Select(string query, IEnumerable<Parameter> parameters)
        {
            Guard.ArgumentNotNullOrEmpty("query", query);
            ConsoleLogger.WriteLine("------");
            // Each parameter is logged as a DECLARE line ahead of the query text, so the trace
            // reads like a T-SQL script.
            if (parameters == null) parameters = new Parameter[0];
            else {
                foreach(var p in parameters)
                    ConsoleLogger.WriteLine(p.ToString());
            }
            ConsoleLogger.WriteLine(query);
            return this.SelectCore(query, parameters);
        }

        /// <summary>
        /// Executes a query which is expected to return data readable by dictionary for clients. The return value is a dictionary on the form [string]={value}, which is always converting values to string. 
        /// </summary>
        /// <param name="statement">SQL Query with parameter braces {0} etc. Parameters do not take "@" prefix</param>
        /// <param name="parameters">Any parameters for the query</param>
        /// <returns>Returns an enumeration of Dictionary type retaining column/output names</returns>
        public JsonValue Select(string query, params Parameter[] parameters)
        {
            return this.Select(query, (IEnumerable<Parameter>)parameters);
        }

        /// <summary>
        /// Returns the first row object, or null when there are no rows. If the result carries
        /// "success": false, the whole result is returned.
        /// </summary>
        public JsonValue FirstOrDefault(string query, IEnumerable<Parameter> parameters)
        {
            var datum = this.Select(query, parameters);
            if (datum.ContainsKey("success") && !(bool)datum["success"])
                return datum;
            if (datum.ContainsKey("rows") && datum["rows"].Count > 0)
                return datum["rows"][0];
            else
                return null;
        }

        public JsonValue FirstOrDefault(string query, params Parameter[] parameters)
        {
            return FirstOrDefault(query, (IEnumerable<Parameter>)parameters);
        }

        public T Scalar<T>(string query, IEnumerable<Parameter> parameters)
        {
            var value = Scalar(typeof(T), query, parameters);
            // A null value gives default(T), e.g. 0 for int. The cast unboxes, so the value must
            // already be of type T. DirectSqlQueryProxy converts it with Convert.ChangeType before
            // it gets here.
            return value == null ? default(T) : (T)value;
        }

        public T Scalar<T>(string query, params Parameter[] parameters)
        {
            return Scalar<T>(query, (IEnumerable<Parameter>)parameters);
        }

        public object Scalar(Type type, string query, params Parameter[] parameters)
        {
            return Scalar(type, query, (IEnumerable<Parameter>)parameters);
        }

        /// <summary>
        /// Executes a SQL query expected to return a single row with a single value. If any other scenario results, the method will throw a SqlException error.
        /// </summary>
        /// <param name="type">Return value type from database matadata type resolution.</param>
        /// <param name="query">SQL expression string with optional parameter braces e.g. "exec normeTixSaftFullData {0}, {1}"</param>
        /// <param name="parameters">Any parameters applicable</param>
        /// <returns>A single value type like string.</returns>
        public object Scalar(Type type, string query, IEnumerable<Parameter> parameters)
        {
            Guard.ArgumentNotNullOrEmpty("query", query);
            ConsoleLogger.WriteLine("------");
            if (parameters == null) parameters = new Parameter[0];
            else
            {
                foreach (var p in parameters)
                    ConsoleLogger.WriteLine(p.ToString());
            }
            ConsoleLogger.WriteLine(query);
            return this.ScalarCore(type, query, parameters);
        }

        /// <summary>
        /// Executes a command returning a number of rows affected.
        /// </summary>
        /// <param name="statement">SQL expression string with optional parameter braces e.g. "exec normeTixSaftFullData {0}, {1}"</param>
        /// <param name="parameters">Any parameters applicable</param>
        /// <returns> A valid status code or exception describing the error causing the method to fail. </returns>
        public int Execute(string statement, IEnumerable<Parameter> parameters)
        {
            Guard.ArgumentNotNullOrEmpty("query", statement);
            ConsoleLogger.WriteLine("------");
            if (parameters == null) parameters = new Parameter[0];
            else
            {
                foreach (var p in parameters)
                    ConsoleLogger.WriteLine(p.ToString());
            }
            ConsoleLogger.WriteLine(statement);
            return this.ExecuteCore(statement, parameters);
        }

        /// <summary>
        /// Executes a command returning a number of rows affected.
        /// </summary>
        /// <param name="statement">SQL expression string with optional parameter braces e.g. "exec normeTixSaftFullData {0}, {1}"</param>
        /// <param name="parameters">Any parameters applicable</param>
        /// <returns> A valid status code or exception describing the error causing the method to fail. </returns>
        public int Execute(string statement, params Parameter[] parameters)
        {
            return this.Execute(statement, (IEnumerable<Parameter>)parameters);
        }

        /// <summary>
        /// Runs a stored procedure usualy returning data rows. To run a stored procedure not expecting to return data, use the Execute method instead to avoid unknown status codes from SQL.
        /// </summary>
        /// <param name="procedureName">SQL queryable procedure naming, e.g. "dbo.readAccountData" or "readAccountData {0}"</param>
        /// <param name="parameters">Any parameters applicable</param>
        /// <returns> A JSON success object or SQL exception. </returns>
        public JsonValue CallStoredProcedure(string procedureName, IEnumerable<Parameter> parameters)
        {
            Guard.ArgumentNotNullOrEmpty("procedureName", procedureName);
            ConsoleLogger.WriteLine("------");
            if (parameters == null) parameters = new Parameter[0];
            else
            {
                foreach (var p in parameters)
                    ConsoleLogger.WriteLine(p.ToString());
            }

            // Parameters go by name: drop placeholders such as "readAccountData {0}, {1}".
            procedureName = procedureName.Split('{')[0].Trim();
            // A bare name gets the dbo schema: "readAccountData {0}" becomes
            // "[dbo].[readAccountData]". A name with a dot, e.g. "dbo.readAccountData", passes
            // through unchanged and unbracketed.
            if (!(procedureName.StartsWith("[dbo].")) && !procedureName.Contains("."))
                procedureName = string.Format("[dbo].[{0}]", procedureName);

            // Only the keys are logged here, because the values were already logged above as
            // DECLARE lines.
            ConsoleLogger.WriteLine("EXEC " + procedureName + " " + string.Join(", ", parameters.Select(p => p.Key)));
            
            return this.CallStoredProcedureCore(procedureName, parameters);
        }
        /// <summary>
        /// Runs a stored procedure usualy returning data rows. To run a stored procedure not expecting to return data, use the Execute method instead to avoid unknown status codes from SQL.
        /// </summary>
        /// <param name="procedureName">SQL queryable procedure naming, e.g. "dbo.readAccountData" or "readAccountData {0}"</param>
        /// <param name="parameters">Any parameters applicable</param>
        /// <returns> A JSON success object or SQL exception. </returns>
        public JsonValue CallStoredProcedure(string procedureName, params Parameter[] parameters)
        {
            return this.CallStoredProcedure(procedureName, (IEnumerable<Parameter>)parameters);
        }

        /// <summary>
        /// Executes a number of queries in succession, returning data detailing the number of rows affected after event horizon or the value of the first columns of the first rows of any query type.
        /// </summary>
        /// <param name="pairs">A batch of query objects to execute in succession and return values for.</param>
        /// <returns> A batch of success objects corresponding to the query batch, or SQL exception codes. </returns>
        public List<JsonValue> Batch(params QueryParameterPair[] pairs)
        {
            // Only this overload rejects an empty batch. The IEnumerable overload returns an empty
            // list.
            if (pairs == null || pairs.Length == 0) throw new ArgumentException("Empty queryParameters", "pairs");
            return this.Batch(pairs.AsEnumerable());
        }

        /// <summary>
        /// Pairs run in order. With DirectSqlQueryProxy each call opens its own connection, so
        /// there is no shared transaction. An exception ends the loop, and this method does not
        /// undo pairs that already ran.
        /// </summary>
        public virtual List<JsonValue> Batch(IEnumerable<QueryParameterPair> pairs)
        {
            var pkg = new List<JsonValue>();

            foreach (var pair in pairs)
            {
                switch (pair.QueryType)
                {
                    case QueryType.NonQuery:
                        // The int row count becomes a JSON number through JsonValue's implicit
                        // conversion.
                        pkg.Add(Execute(pair.Text, pair.Parameters)); break;
                    case QueryType.Select:
                        pkg.Add(Select(pair.Text, pair.Parameters)); break;
                    case QueryType.StoredProcedure:
                        pkg.Add(CallStoredProcedure(pair.Text, pair.Parameters)); break;
                    case QueryType.Scalar:
                        // ScalarType is no DataMember: a pair received through the service keeps the database's type.
                        var result = Scalar(pair.ScalarType ?? typeof(object), pair.Text, pair.Parameters);
                        pkg.Add(ToJson(result));
                        break;
                }
            }
            return pkg;
        }

        /// <summary>
        /// null, DBNull and JsonValue are handled before the TypeCode switch. Char and any
        /// TypeCode.Object value, such as Guid or byte[], fall to default and throw.
        /// </summary>
        public static JsonValue ToJson(object value)
        {
            if (value == null)
                return null;
            if (value is JsonValue)
                return (JsonValue)value;

            switch (Type.GetTypeCode(value.GetType()))
            {
                case TypeCode.Empty:
                case TypeCode.DBNull:
                    return null;
                case TypeCode.SByte:
                    return new JsonPrimitive((SByte)value);
                case TypeCode.Byte:
                    return new JsonPrimitive((Byte)value);
                case TypeCode.Int16:
                    return new JsonPrimitive((Int16)value);
                case TypeCode.UInt16:
                    return new JsonPrimitive((UInt16)value);
                case TypeCode.Int32:
                    return new JsonPrimitive((Int32)value);
                case TypeCode.UInt32:
                    return new JsonPrimitive((UInt32)value);
                case TypeCode.Int64:
                    return new JsonPrimitive((Int64)value);
                case TypeCode.UInt64:
                    return new JsonPrimitive((UInt64)value);
                case TypeCode.Single:
                    return new JsonPrimitive((Single)value);
                case TypeCode.Double:
                    return new JsonPrimitive((Double)value);
                case TypeCode.Decimal:
                    return new JsonPrimitive((Decimal)value);
                case TypeCode.Boolean:
                    return new JsonPrimitive((bool)value);
                case TypeCode.String:
                    return new JsonPrimitive((string)value);
                case TypeCode.DateTime:
                    // Same format as ReadResult, so scalar dates and row dates look alike.
                    return new JsonPrimitive(((DateTime)value).ToString("yyyy-MM-ddTHH:mm:ss"));
                // Not going to bother with DateTimeOffsets since we don't use type offsets
                default:
                    throw new NotImplementedException();
            }
        }
    }

    /// <summary>
    /// Each call opens a new connection and disposes it before returning. Nothing is held between
    /// calls.
    /// </summary>
    public class DirectSqlQueryProxy : SqlQueryProxy
    {
        public string ConnectionString { get; private set; }

        static SqlCommand CreateCommand(SqlConnection connection, string expression, IEnumerable<Parameter> parameters)
        {
            var cmd = connection.CreateCommand();
            cmd.CommandText = expression;
            foreach (var item in parameters)
                cmd.Parameters.AddWithValue(item.Key, item.Value ?? DBNull.Value);
            return cmd;
        }


        public DirectSqlQueryProxy(Func<string> connectionstringResolver, string clientDomain)
        {
            // The resolver is invoked only once, here. Later changes to its source are not seen by
            // this instance.
            ConnectionString = connectionstringResolver.Invoke();
            ClientDomain = clientDomain;
        }

        public SqlConnection CreateConnection()
        {
            // Connect to SQL db server
            var connection = new SqlConnection(ConnectionString);
            connection.Open();
            return connection;
        }



        protected override JsonValue SelectCore(string query, IEnumerable<Parameter> parameters)
        {
            VerifyUndisposed();
            using (var connection = this.CreateConnection())
            using (var cmd = DirectSqlQueryProxy.CreateCommand(connection, query, parameters))
            using (var reader = cmd.ExecuteReader())
                return ReadResult(reader);
        }

        protected override object ScalarCore(Type type, string query, IEnumerable<Parameter> parameters)
        {
            VerifyUndisposed();
            using (var connection = this.CreateConnection())
            using (var cmd = DirectSqlQueryProxy.CreateCommand(connection, query, parameters))
            {
                // Execute the command and read the single value.
                var data = cmd.ExecuteScalar();
                if(data == null)
                {
                    // When no row comes back, the result is the type's default, e.g. 0 for int. A
                    // SQL NULL gives null even for value types, and Scalar<T> then turns that null
                    // into default(T).
                    return type.IsValueType ? Activator.CreateInstance(type) : null;
                }
                else if(data == DBNull.Value)
                {
                    return null;
                }
                else
                {
                    // Throws InvalidCastException or FormatException when the value can't be
                    // converted. With typeof(object) the value comes back unchanged.
                    return Convert.ChangeType(data, type);
                }
            }
        }

        protected override int ExecuteCore(string statement, IEnumerable<Parameter> parameters)
        {
            VerifyUndisposed();
            using (var connection = this.CreateConnection())
            using (var cmd = DirectSqlQueryProxy.CreateCommand(connection, statement, parameters))
            {
                // Execute the command and return the # rows affected.
                return cmd.ExecuteNonQuery();
            }
        }

        protected override JsonValue CallStoredProcedureCore(string statement, IEnumerable<Parameter> parameters)
        {
            VerifyUndisposed();
            using (var connection = this.CreateConnection())
            using (var cmd = DirectSqlQueryProxy.CreateCommand(connection, statement, parameters))
            {
                // With CommandType.StoredProcedure the text must be just the procedure name. That
                // is why CallStoredProcedure strips the "{0}" placeholders.
                cmd.CommandType = CommandType.StoredProcedure;
                using (var reader = cmd.ExecuteReader())
                    return ReadResult(reader);
            }
        }
    }

    [DataContract]
    public class Parameter
    {
        /// <summary>
        /// Not a DataMember, so a Parameter received through the service always has None and its
        /// value is logged unmasked.
        /// </summary>
        public ParameterFlags Flags { get; set; }

        [DataMember]
        public object Value { get; set; }
        [DataMember]
        public string Key { get; set; }

        public override string ToString()
        {
            string valueString;

            if (Flags.HasFlag(ParameterFlags.Masked))
                valueString = "******";
            else if (Value == null || Value == DBNull.Value)
                valueString = "NULL";
            else if (Value is DateTime)
                valueString = "'" + ((DateTime)Value).ToString("yyyy-MM-ddTHH:mm:ss") + "'";
            else if (Value is string)
                valueString = "'" + ((string)Value).Replace("'", "''") + "'";
            else
                valueString = Value.ToString();

            return string.Format("DECLARE {0} {1} = {2}", Key, GetDBTypeString(Value), valueString);
        }

        static string GetDBTypeString(object value)
        {
            // null has no type to map, so VARCHAR is used as a fixed fallback.
            if (value == null)
                return "VARCHAR";

            var type = value.GetType();
            var param = new SqlParameter();
            // Both branches parse the CLR type name as a DbType member: Int32 gives INT, Int64
            // gives BIGINT, Double gives FLOAT, String gives NVARCHAR. A name with no matching
            // member, e.g. Char, fails silently and the parameter keeps its default, NVARCHAR.
            var converter = TypeDescriptor.GetConverter(param.DbType);
            if (converter.CanConvertFrom(type))
                param.DbType = (DbType)converter.ConvertFrom(type.Name);
            else
            {
                try
                {
                    param.DbType = (DbType)converter.ConvertFrom(type.Name);
                }
                catch
                {
                }
            }

            return param.SqlDbType.ToString().ToUpperInvariant();
        }
        public Parameter(string key, object value, ParameterFlags flags = ParameterFlags.None)
        {
            this.Flags = flags;
            this.Key = key;
            this.Value = value;
        }
        public Parameter()
        {
        }
    }
    
    [Flags]
    public enum ParameterFlags
    {
        /// <summary>
        /// Parameter is just a regular parameter with no special considerations when handling
        /// </summary>
        None = 0,
        /// <summary>
        /// Parameter value will be masked in TSQL trace/log output.
        /// </summary>
        Masked = 0x01
    }
}
