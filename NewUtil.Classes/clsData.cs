/*
 * Wraps SQL Server access through System.Data.SqlClient. It builds connection strings from a
 * server, login, password and optional database, creates connections, and runs text or
 * stored-procedure commands. Results come back as a reader, a list of records, a DataSet, a
 * DataTable, a list of rows or a single value. Most public methods are overloads that turn
 * credentials or a connection string into an unopened SqlConnection and pass it to one core method
 * per result shape. That core method opens the connection and disposes it when the command ends.
 * The class also turns object lists into DataTables and links two tables in a DataSet.
 */
using System;
using System.Data.SqlTypes;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Security.Permissions;
using System.Security;
using System.Reflection;
using System.Collections.Generic;

namespace NewUtil.Classes
{
    /// <summary>
    /// Holds no state, so every call builds its own connection, command and adapter.
    /// </summary>
    public class clsData
    {
        public System.Data.DataTable IEnumerableToDataTable(System.Collections.IList IEnum)
        {
            return IEnumerableToDataTable(IEnum, null);
        }

        /// <summary>
        /// Builds one column per public property and one row per element. An empty list yields a
        /// table with no columns and no rows. A null or whitespace name becomes "Tabela".
        /// </summary>
        public System.Data.DataTable IEnumerableToDataTable(System.Collections.IList IEnum, String tableName)
        {
            if (String.IsNullOrWhiteSpace(tableName)) { tableName = "Tabela"; }

            var dataTable = new System.Data.DataTable(tableName);

            foreach (var p in IEnum)
            {
                // A null element in the list makes GetType throw.
                PropertyInfo[] items = p.GetType().GetProperties();

                // Columns are added only while the table has none, normally from the first
                // element. A later element whose type has a property name missing from the table
                // makes the row assignment throw, and its extra properties never become columns.
                if (dataTable.Columns.Count == 0)
                    foreach (var i in items)
                        dataTable.Columns.Add(i.Name, (i.PropertyType.IsGenericType && i.PropertyType.GetGenericTypeDefinition() == typeof(Nullable<>)) ? Nullable.GetUnderlyingType(i.PropertyType) : i.PropertyType);

                var dataRow = dataTable.NewRow();

                foreach (var i in items)
                    dataRow[i.Name] = ((i.GetValue(p, null) == null) ? DBNull.Value : i.GetValue(p, null));

                dataTable.Rows.Add(dataRow);
            }
            return dataTable;
        }

        public String GetConnectionString(String strDataSource, String strUser, String strPassword)
        {
            return GetConnectionString(strDataSource, strUser, strPassword, null);
        }

        /// <summary>
        /// SqlConnectionStringBuilder quotes each value as needed. The database keyword is left out
        /// when strDataBase is null or whitespace, so the login's default database applies.
        /// </summary>
        public String GetConnectionString(String strDataSource, String strUser, String strPassword, String strDataBase)
        {
            System.Data.SqlClient.SqlConnectionStringBuilder builder =
            new System.Data.SqlClient.SqlConnectionStringBuilder();

             builder.Add("Data Source", strDataSource);
             builder.Add("User Id", strUser);
             builder.Add("Password", strPassword);
             if (!String.IsNullOrWhiteSpace(strDataBase)) { builder.Add("DataBase", strDataBase); }
             // With Persist Security Info set to True, the password stays readable in the
             // ConnectionString of an opened connection.
             builder.Add("Persist Security Info", "True");
             // Connect Timeout is in seconds, so a login attempt can wait up to 80000 seconds,
             // about 22 hours, before failing.
             builder.Add("Connect Timeout", "80000");
             return builder.ToString();
        }

        public void ConnectionAuthentication(String strDataSource, String strUser, String strPassword)
        {
            ConnectionAuthentication(strDataSource, strUser, strPassword, null);
        }

        /// <summary>
        /// Checks the credentials by opening a connection and disposing it at once. Success means
        /// no exception was thrown; a bad server, login or database surfaces as the exception from
        /// Open.
        /// </summary>
        public void ConnectionAuthentication(String strDataSource, String strUser, String strPassword, String strDataBase)
        {
            SqlClientPermission sqlPermission =
                new SqlClientPermission(PermissionState.Unrestricted);
            // The Assert lets the open go ahead under code access security even when callers
            // higher on the stack lack SqlClientPermission. It stays in force until this method
            // returns.
            sqlPermission.Assert();

            // Both branches give the same string, because the four-argument builder already leaves
            // out a blank database.
            using (SqlConnection sqlOpenConnectionTest = new System.Data.SqlClient.SqlConnection(String.IsNullOrWhiteSpace(strDataBase) ? GetConnectionString(strDataSource, strUser, strPassword): GetConnectionString(strDataSource, strUser, strPassword, strDataBase)))
               sqlOpenConnectionTest.Open();
        }

        public System.Data.SqlClient.SqlConnection GetSqlConnection(String strDataSource, String strUser, String strPassword, String strDataBase)
        {
            return GetSqlConnection(GetConnectionString(strDataSource, strUser, strPassword, strDataBase));
        }

        /// <summary>
        /// Returns a new, unopened connection. The methods that take a SqlConnection open it
        /// themselves, so it must not be opened beforehand.
        /// </summary>
        public System.Data.SqlClient.SqlConnection GetSqlConnection(String strSqlConnection)
        {
            SqlClientPermission sqlPermission =
                new SqlClientPermission(PermissionState.Unrestricted);
            sqlPermission.Assert();

            return new System.Data.SqlClient.SqlConnection(strSqlConnection);
        }

        /// <summary>
        /// Connects to the master database to run the listing.
        /// </summary>
        public List<IDataRecord> GetDataBaseList(String strDataSource, String strUser, String strPassword)
        {
            return GetDataBaseList(GetSqlConnection(strDataSource, strUser, strPassword, "master"));
        }

        public List<IDataRecord> GetDataBaseList(String strSqlConnection)
        {
            return GetDataBaseList(GetSqlConnection(strSqlConnection));
        }

        public List<IDataRecord> GetDataBaseList(SqlConnection sqlConnection)
        {
            String sqlDataBaseList = "exec master.dbo.sp_MShasdbaccess";

            // Goes through GetReaderList, so the rows are read into memory and the connection is
            // closed before the list is returned.
            return GetReaderList(sqlDataBaseList, sqlConnection);
        }

        public List<IDataRecord> GetReaderList(String sqlCommandText, String strDataSource, String strUser, String strPassword, String strDataBase)
        {
            return GetReaderList(sqlCommandText, GetSqlConnection(strDataSource, strUser, strPassword, strDataBase));
        }

        public List<IDataRecord> GetReaderList(String sqlCommandText, String strSqlConnection)
        {
            return GetReaderList(sqlCommandText, GetSqlConnection(strSqlConnection));
        }

        public List<IDataRecord> GetReaderList(String sqlCommandText, SqlConnection sqlConnection)
        {
            // The reader is enumerated once into records that hold copies of its values, then it
            // is closed with its connection.
            using (SqlDataReader sqlDataReader = GetSqlDataReader(sqlCommandText, sqlConnection))
                return sqlDataReader.Cast<IDataRecord>().ToList();
        }

        public List<DataRow> GetTableList(String sqlCommandText, String strDataSource, String strUser, String strPassword, String strDataBase)
        {
            return GetTableList(sqlCommandText, GetSqlConnection(strDataSource, strUser, strPassword, strDataBase));
        }

        public List<DataRow> GetTableList(String sqlCommandText, String strSqlConnection)
        {
            return GetTableList(sqlCommandText, GetSqlConnection(strSqlConnection));
        }

        /// <summary>
        /// Fills a DataTable from a text command and returns its rows as a list. The rows stay
        /// attached to that table, so their column schema remains available.
        /// </summary>
        public List<DataRow> GetTableList(String sqlCommandText, SqlConnection sqlConnection)
        {
            return GetDataTable(CommandType.Text, sqlCommandText, sqlConnection).AsEnumerable().ToList();
        }

        public SqlDataReader GetSqlDataReader(String sqlCommandText, String strDataSource, String strUser, String strPassword, String strDataBase)
        {
            return GetSqlDataReader(sqlCommandText, GetSqlConnection(strDataSource, strUser, strPassword, strDataBase));
        }

        public SqlDataReader GetSqlDataReader(String sqlCommandText, String strSqlConnection)
        {
            return GetSqlDataReader(sqlCommandText, GetSqlConnection(strSqlConnection));
        }

        /// <summary>
        /// The connection is opened here and closes when the caller closes the returned reader.
        /// Disposing the command does not close the returned reader.
        /// </summary>
        public SqlDataReader GetSqlDataReader(String sqlCommandText, SqlConnection sqlConnection)
        {
            using (SqlCommand sqlCommand = new SqlCommand(sqlCommandText, sqlConnection))
            {
                // Open throws if the connection is already open, so pass a fresh connection, such
                // as one from GetSqlConnection.
                sqlConnection.Open();

                return sqlCommand.ExecuteReader(CommandBehavior.CloseConnection);
            }
        }

        public DataSet GetDataSet(CommandType commandType, String strCommandText, String strDataSource, String strUser, String strPassword, String strDataBase)
        {
            return GetDataSet(commandType, strCommandText, null, null, GetSqlConnection(strDataSource, strUser, strPassword, strDataBase));
        }

        public DataSet GetDataSet(CommandType commandType, String strCommandText, SqlParameter[] parameters, String strDataSource, String strUser, String strPassword, String strDataBase)
        {
            return GetDataSet(commandType, strCommandText, parameters, null, GetSqlConnection(strDataSource, strUser, strPassword, strDataBase));
        }

        public DataSet GetDataSet(CommandType commandType, String strCommandText, SqlParameter[] parameters, String strTableName, String strDataSource, String strUser, String strPassword, String strDataBase)
        {
            return GetDataSet(commandType, strCommandText, parameters, strTableName, GetSqlConnection(strDataSource, strUser, strPassword, strDataBase));
        }

        public DataSet GetDataSet(CommandType commandType, String strCommandText, String strSqlConnection)
        {
            return GetDataSet(commandType, strCommandText, null, null, GetSqlConnection(strSqlConnection));
        }

        public DataSet GetDataSet(CommandType commandType, String strCommandText, SqlParameter[] parameters, String strSqlConnection)
        {
            return GetDataSet(commandType, strCommandText, parameters, null, GetSqlConnection(strSqlConnection));
        }

        public DataSet GetDataSet(CommandType commandType, String strCommandText, SqlParameter[] parameters, String strTableName, String strSqlConnection)
        {
            return GetDataSet(commandType, strCommandText, parameters, strTableName, GetSqlConnection(strSqlConnection));
        }

        public DataSet GetDataSet(CommandType commandType, String strCommandText, SqlConnection sqlConnection)
        {
            return GetDataSet(commandType, strCommandText, null, null, sqlConnection);
        }
        public DataSet GetDataSet(CommandType commandType, String strCommandText, SqlParameter[] parameters, SqlConnection sqlConnection)
        {
            return GetDataSet(commandType, strCommandText, parameters, null, sqlConnection);
        }
        /// <summary>
        /// Takes ownership of sqlConnection: the using block disposes it, so the same connection
        /// object cannot serve a second call. The filled table is named strTableName, or "Table"
        /// when that is null or empty; a name of only spaces is kept as is.
        /// </summary>
        public DataSet GetDataSet(CommandType commandType, string strCommandText, SqlParameter[] parameters, String strTableName, SqlConnection sqlConnection)
        {
            DataSet dsList = new DataSet();

            using (SqlConnection sqlOpenConnection = sqlConnection)
            {
                SqlCommand sqlCommand = new SqlCommand(strCommandText, sqlOpenConnection);
                sqlCommand.CommandType = commandType;
                // A CommandTimeout of 0 lets the command run with no time limit.
                sqlCommand.CommandTimeout = 0;

                if (parameters != null)
                    sqlCommand.Parameters.AddRange(parameters);

                // The connection is opened explicitly, so Fill leaves it open and the using block
                // closes it.
                sqlConnection.Open();
                SqlDataAdapter sqlAdapter = new SqlDataAdapter(sqlCommand);
                sqlAdapter.Fill(dsList, String.IsNullOrEmpty(strTableName) ? "Table" : strTableName);

                sqlCommand.Dispose();
                // Clearing detaches the SqlParameter objects from this command, so the same array
                // can be passed to a later call. Without this, AddRange would reject parameters
                // still owned by this command.
                sqlCommand.Parameters.Clear();
            }

            return dsList;
        }

        /// <summary>
        /// Passes an empty relation name, which the full overload replaces with "Relacao".
        /// </summary>
        public DataSet GetDataSetRelation(DataTable dtMaster, DataTable dtDetails, string strMasterKey, string strDetailsKey)
        {
            return GetDataSetRelation(dtMaster, dtDetails, strMasterKey, strDetailsKey, "");
        }

        /// <summary>
        /// dtMaster becomes Tables[0] and dtDetails becomes Tables[1]. A table that already belongs
        /// to another DataSet makes Add throw, so a table returned inside a GetDataSet result must
        /// be removed from that set first.
        /// </summary>
        public DataSet GetDataSetRelation(DataTable dtMaster, DataTable dtDetails, string strMasterKey, string strDetailsKey, string strRelationName)
        {
            DataSet dsList = new DataSet();
            dsList.Tables.Add(dtMaster);
            dsList.Tables.Add(dtDetails);

            DataRelation drRelation = new DataRelation(String.IsNullOrWhiteSpace(strRelationName) ? "Relacao" : strRelationName, dsList.Tables[0].Columns[strMasterKey], dsList.Tables[1].Columns[strDetailsKey]);
            // Adding the relation also adds a unique constraint on the master key column and a
            // foreign key on the details column. Duplicate master keys, detail keys with no master
            // row, or a key column name that does not exist make this step throw.
            dsList.Relations.Add(drRelation);
            return dsList;
        }

        public DataTable GetDataTable(CommandType commandType, String strCommandText, String strDataSource, String strUser, String strPassword, String strDataBase)
        {
            return GetDataTable(commandType, strCommandText, null, null, GetSqlConnection(strDataSource, strUser, strPassword, strDataBase));
        }

        public DataTable GetDataTable(CommandType commandType, String strCommandText, SqlParameter[] parameters, String strDataSource, String strUser, String strPassword, String strDataBase)
        {
            return GetDataTable(commandType, strCommandText, parameters, null, GetSqlConnection(strDataSource, strUser, strPassword, strDataBase));
        }

        public DataTable GetDataTable(CommandType commandType, String strCommandText, SqlParameter[] parameters, String strTableName, String strDataSource, String strUser, String strPassword, String strDataBase)
        {
            return GetDataTable(commandType, strCommandText, parameters, strTableName, GetSqlConnection(strDataSource, strUser, strPassword, strDataBase));
        }

        public DataTable GetDataTable(CommandType commandType, String strCommandText, String strSqlConnection)
        {
            return GetDataTable(commandType, strCommandText, null, null, GetSqlConnection(strSqlConnection));
        }

        public DataTable GetDataTable(CommandType commandType, String strCommandText, SqlParameter[] parameters, String strSqlConnection)
        {
            return GetDataTable(commandType, strCommandText, parameters, null, GetSqlConnection(strSqlConnection));
        }

        public DataTable GetDataTable(CommandType commandType, String strCommandText, SqlParameter[] parameters, String strTableName, String strSqlConnection)
        {
            return GetDataTable(commandType, strCommandText, parameters, strTableName, GetSqlConnection(strSqlConnection));
        }

        public DataTable GetDataTable(CommandType commandType, String strCommandText, SqlConnection sqlConnection)
        {
            return GetDataTable(commandType, strCommandText, null, null, sqlConnection);
        }

        public DataTable GetDataTable(CommandType commandType, String strCommandText, SqlParameter[] parameters, SqlConnection sqlConnection)
        {
            return GetDataTable(commandType, strCommandText, parameters, null, sqlConnection);
        }

        /// <summary>
        /// Follows the same flow and ownership rule as GetDataSet but fills a single DataTable. A
        /// null or whitespace name leaves the table unnamed, and only the first result set of a
        /// batch is loaded into it.
        /// </summary>
        public DataTable GetDataTable(CommandType commandType, String strCommandText, SqlParameter[] parameters, String strTableName, SqlConnection sqlConnection)
        {
            DataTable dtList = new DataTable(String.IsNullOrWhiteSpace(strTableName) ? "" : strTableName);

            using (SqlConnection sqlOpenConnection = sqlConnection)
            {
                SqlCommand sqlCommand = new SqlCommand(strCommandText, sqlOpenConnection);
                sqlCommand.CommandType = commandType;
                sqlCommand.CommandTimeout = 0;

                if (parameters != null)
                    sqlCommand.Parameters.AddRange(parameters);

                sqlOpenConnection.Open();
                SqlDataAdapter sqlAdapter = new SqlDataAdapter(sqlCommand);
                sqlAdapter.Fill(dtList);

                sqlCommand.Dispose();
                sqlCommand.Parameters.Clear();
            }

            return dtList;
        }

        public object GetScalar(CommandType commandType, String strCommandText, String strDataSource, String strUser, String strPassword, String strDataBase)
        {
            return GetScalar(commandType, strCommandText, null, null, GetSqlConnection(strDataSource, strUser, strPassword, strDataBase));
        }

        public object GetScalar(CommandType commandType, String strCommandText, SqlParameter[] parameters, String strDataSource, String strUser, String strPassword, String strDataBase)
        {
            return GetScalar(commandType, strCommandText, parameters, null, GetSqlConnection(strDataSource, strUser, strPassword, strDataBase));
        }

        public object GetScalar(CommandType commandType, String strCommandText, SqlParameter[] parameters, String strTableName, String strDataSource, String strUser, String strPassword, String strDataBase)
        {
            return GetScalar(commandType, strCommandText, parameters, strTableName, GetSqlConnection(strDataSource, strUser, strPassword, strDataBase));
        }

        public object GetScalar(CommandType commandType, String strCommandText, String strSqlConnection)
        {
            return GetScalar(commandType, strCommandText, null, null, GetSqlConnection(strSqlConnection));
        }

        public object GetScalar(CommandType commandType, String strCommandText, SqlParameter[] parameters, String strSqlConnection)
        {
            return GetScalar(commandType, strCommandText, parameters, null, GetSqlConnection(strSqlConnection));
        }

        public object GetScalar(CommandType commandType, String strCommandText, SqlParameter[] parameters, String strTableName, String strSqlConnection)
        {
            return GetScalar(commandType, strCommandText, parameters, strTableName, GetSqlConnection(strSqlConnection));
        }

        public object GetScalar(CommandType commandType, String strCommandText, SqlConnection sqlConnection)
        {
            return GetScalar(commandType, strCommandText, null, null, sqlConnection);
        }

        public object GetScalar(CommandType commandType, String strCommandText, SqlParameter[] parameters, SqlConnection sqlConnection)
        {
            return GetScalar(commandType, strCommandText, parameters, null, sqlConnection);
        }

        /// <summary>
        /// Returns the first column of the first row: null when the command returns no rows, and
        /// DBNull.Value when that cell is NULL. All other rows and columns are ignored. The
        /// connection is disposed as in GetDataSet.
        /// </summary>
        public object GetScalar(CommandType commandType, string strCommandText, SqlParameter[] parameters, String strTableName, SqlConnection sqlConnection)
        {
            Object objValue = null;
            using (SqlConnection sqlOpenConnection = sqlConnection)
            {
                SqlCommand sqlCommand = new SqlCommand(strCommandText, sqlOpenConnection);
                sqlCommand.CommandType = commandType;
                sqlCommand.CommandTimeout = 0;

                if (parameters != null)
                    sqlCommand.Parameters.AddRange(parameters);

                sqlOpenConnection.Open();
                objValue = sqlCommand.ExecuteScalar();

                sqlCommand.Dispose();
                sqlCommand.Parameters.Clear();
            }
            return objValue;
        }

        public void GetNonQuery(CommandType commandType, String strCommandText, String strDataSource, String strUser, String strPassword, String strDataBase)
        {
            GetNonQuery(commandType, strCommandText, null, null, GetSqlConnection(strDataSource, strUser, strPassword, strDataBase));
        }

        public void GetNonQuery(CommandType commandType, String strCommandText, SqlParameter[] parameters, String strDataSource, String strUser, String strPassword, String strDataBase)
        {
            GetNonQuery(commandType, strCommandText, parameters, null, GetSqlConnection(strDataSource, strUser, strPassword, strDataBase));
        }

        public void GetNonQuery(CommandType commandType, String strCommandText, SqlParameter[] parameters, String strTableName, String strDataSource, String strUser, String strPassword, String strDataBase)
        {
            GetNonQuery(commandType, strCommandText, parameters, strTableName, GetSqlConnection(strDataSource, strUser, strPassword, strDataBase));
        }

        public void GetNonQuery(CommandType commandType, String strCommandText, String strSqlConnection)
        {
            GetNonQuery(commandType, strCommandText, null, null, GetSqlConnection(strSqlConnection));
        }

        public void GetNonQuery(CommandType commandType, String strCommandText, SqlParameter[] parameters, String strSqlConnection)
        {
            GetNonQuery(commandType, strCommandText, parameters, null, GetSqlConnection(strSqlConnection));
        }

        public void GetNonQuery(CommandType commandType, String strCommandText, SqlParameter[] parameters, String strTableName, String strSqlConnection)
        {
            GetNonQuery(commandType, strCommandText, parameters, strTableName, GetSqlConnection(strSqlConnection));
        }

        public void GetNonQuery(CommandType commandType, String strCommandText, SqlConnection sqlConnection)
        {
            GetNonQuery(commandType, strCommandText, null, null, sqlConnection);
        }

        public void GetNonQuery(CommandType commandType, String strCommandText, SqlParameter[] parameters, SqlConnection sqlConnection)
        {
            GetNonQuery(commandType, strCommandText, parameters, null, sqlConnection);
        }

        /// <summary>
        /// Runs the command for its side effects only. The affected-row count from ExecuteNonQuery
        /// is discarded, and the connection is disposed as in the other core methods.
        /// </summary>
        public void GetNonQuery(CommandType commandType, string strCommandText, SqlParameter[] parameters, String strTableName, SqlConnection sqlConnection)
        {
            using (SqlConnection sqlOpenConnection = sqlConnection)
            {
                SqlCommand sqlCommand = new SqlCommand(strCommandText, sqlOpenConnection);
                sqlCommand.CommandType = commandType;
                sqlCommand.CommandTimeout = 0;

                if (parameters != null)
                    sqlCommand.Parameters.AddRange(parameters);

                sqlOpenConnection.Open();
                sqlCommand.ExecuteNonQuery();

                sqlCommand.Dispose();
                sqlCommand.Parameters.Clear();
            }
        }

        public Boolean CheckLoggedUserDataBase(String strDataBase, String strConnectionString)
        {
            // Each call gets its own parameter array and connection, because the core method
            // disposes the connection it is given.
            var numberOfUsers = GetDataTable(CommandType.Text, "EXECUTE LX_SHOWPROCESS @DBNAME = @dbName", new SqlParameter[] { new SqlParameter("@dbName", strDataBase.ToUpper()) }, strConnectionString).AsEnumerable().ToList();
            var blockedUsers = GetDataTable(CommandType.Text, "EXECUTE LX_SHOWPROCESS @ProgramName = '', @DBNAME = @dbName", new SqlParameter[] { new SqlParameter("@dbName", strDataBase.ToUpper()) }, strConnectionString).AsEnumerable().ToList();

            if ((numberOfUsers.Count() - blockedUsers.Count()) > 0)
                return true;
            else
                return false;
        }
    }
}
