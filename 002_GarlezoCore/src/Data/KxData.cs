/*
 * Runs one database command described by its fields: a target kind, a target name and an action,
 * plus key fields, ordinary parameters, output parameters and sort fields filled in through the
 * Add helpers. Execute, ExecuteScalar and ExecuteScalarCount call CommandExecute, which chooses by
 * Target between a stored procedure, SQL text fetched from the resource store, literal SQL text or
 * generated table SQL. Each of these paths binds its value lists through AddParameters and
 * GetDbCompliantValue. Select rows are written into XmlResults as a root element with one datarow
 * element per row, which GetNodesFromData parses back, while scalar values go to a private field
 * and new insert keys go to Identifier. The connection opens lazily and is closed after a run only
 * when this instance opened it and no transaction is set, so Initialise, the executes, then
 * Finalise or Cancel share one connection, and Execute(master) lets other instances join it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;

using Garlezo.Core.Resources;
using Garlezo.Core.Exceptions;
using Garlezo.Core.Utility;

namespace Garlezo.Core.Data
{
    [Serializable]
    public class KxData
    {
        #region Properties
        
        /// <summary>
        /// Chooses both the procedure name suffix in GetProcedureName and the SQL form in MakeSql;
        /// ExecuteScalar and ExecuteScalarCount overwrite it, so a later Execute on the same
        /// instance keeps the scalar action.
        /// </summary>
        private ActionType action; //The action (select insert delete update) of the transaction

        public ActionType Action
        {
            get { return action; }
            set { action = value; }
        }
        /// <summary>
        /// Defaults to StoredProc, so an instance built with the empty constructor runs a stored
        /// procedure unless changed; any value other than StoredProc, NoTarget, Dynamic and Static
        /// is sent to generated table SQL by CommandExecute.
        /// </summary>
        private TargetType target = TargetType.StoredProc; //The target SQL (stored prc, table etc)
        public TargetType Target
        {
            get { return target; }
            set { target = value; }
        }

        /// <summary>
        /// Used lowercased as the outer XML element name in ResultsToXml and in the XPath of
        /// GetNodesFromData; a null value makes both throw on ToLower.
        /// </summary>
        private string rootName;//Usually containing the name of the data row
        public string RootName
        {
            get { return rootName; }
            set { rootName = value; }
        }
        /// <summary>
        /// Set only by Execute and the four Execute* routines; a later successful run does not
        /// clear it.
        /// </summary>
        private string lastError = ""; //The error message of the last SQL error, if any

        /// <summary>
        /// Read only by MakeSql for the Scalar action, inside MAX(...), so it matters only for
        /// table targets.
        /// </summary>
        private string scalarField = "";//The field to return if scalar is the target
        public string ScalarField
        {
            get { return scalarField; }
            set { scalarField = value; }
        }
        /// <summary>
        /// Its meaning depends on Target: the stem of a procedure name, the key looked up by
        /// SqlStatement, the SQL text itself for Static, or a table name for generated SQL.
        /// </summary>
        private string targetName;//The name of the target (Stored proc or table etc)
        public string TargetName
        {
            get { return targetName; }
            set { targetName = value; }
        }
        private int identifier; //The identifier of an inserted record
        public int Identifier
        {
            get { return identifier; }
            set { identifier = value; }
        }
        
        /// <summary>
        /// Set once the Connection getter opens a connection and never cleared here;
        /// CloseConnection closes only when it is set, so a connection assigned later from outside
        /// is then closed by this instance as well.
        /// </summary>
        private bool connectionCreated = false;//Flag to close
        private SqlConnection connection = null;//The ADO.NET connection object to use
        /// <summary>
        /// The first read, and a read after this instance closed its own connection, opens a new
        /// connection and marks it as owned. Setting a connection from outside does not change the
        /// owned flag.
        /// </summary>
        public SqlConnection Connection
        {
            get
            {
                // A new connection is made when none is set, or when this instance opened one
                // before and the current connection is closed; otherwise the current connection is
                // returned in whatever state it is in, closed included.
                if (connection == null || (connectionCreated && connection.State == ConnectionState.Closed))
                {
                    connection = new SqlConnection(KxDataAccess.ConnectionString);
                    connection.Open();
                    connectionCreated = true;
                }
                return connection;
            }
            set { connection = value; }
        }
        /// <summary>
        /// When set, CreateCommand enlists every command in it and CloseConnection leaves the
        /// connection open.
        /// </summary>
        private SqlTransaction transaction = null;//The transaction object to use
        public SqlTransaction Transaction
        {
            get { return transaction; }
            set { transaction = value; }
        }

        /// <summary>
        /// When set, it is bound as an extra parameter and MakeSql uses it as the sole WHERE
        /// condition, ignoring KeyFields; on insert, a value of zero makes MakeSql append the
        /// identity select.
        /// </summary>
        private KxDataValue autoKeyField = null; //A key field to be automatically populated on insert action
        public KxDataValue AutoKeyField
        {
            get { return autoKeyField; }
            set { autoKeyField = value; }
        }

        /// <summary>
        /// MakeSql joins these into the WHERE clause with AND, and for Insert also adds them as
        /// columns; a KxNEDataValue entry gives &lt;&gt; or IS NOT NULL, a KxBETWEENDataValue entry
        /// gives BETWEEN.
        /// </summary>
        private List<KxDataValue> keyFields = new List<KxDataValue>();//List of key parameters for a where clause
        public List<KxDataValue> KeyFields
        {
            get { return keyFields; }
            set { keyFields = value; }
        }

        /// <summary>
        /// Bound for every target kind; in MakeSql they become the insert columns and the SET list
        /// of an update, not WHERE conditions.
        /// </summary>
        private List<KxDataValue> parameters = new List<KxDataValue>();//Data parameters and general where comparisons
        public List<KxDataValue> Parameters
        {
            get { return parameters; }
            set { parameters = value; }
        }

        /// <summary>
        /// Bound with Output direction only for stored procedure targets; nothing here copies their
        /// returned values back into this list.
        /// </summary>
        private List<KxDataValue> outputParameters = new List<KxDataValue>();//Output parameters
        public List<KxDataValue> OutputParameters
        {
            get { return outputParameters; }
            set { outputParameters = value; }
        }

        /// <summary>
        /// Read only by MakeSql for the Select action, through BuildOrderBy, in the order added.
        /// </summary>
        private List<KxDataOrder> orderFields = new List<KxDataOrder>();//A list of fields to sort the result set on
        public List<KxDataOrder> OrderFields
        {
            get { return orderFields; }
            set { orderFields = value; }
        }

        public string LastError
        {
            get { return lastError; }
        }

        /// <summary>
        /// Replaced on each Select run; other actions leave the previous value in place.
        /// </summary>
        private string xmlResults = ""; //The result of the operation if the Save is set to Xml
        public string XmlResults
        {
            get { return xmlResults; }
        }

        /// <summary>
        /// Stays null when the reader returns no row or a result with more than one column.
        /// </summary>
        private object ScalarResult; //The scalar result if the target is a scalar
        /// <summary>
        /// Contains the Connection for this instance of the ExecuteObject
        /// </summary>
        [Obsolete]
        public SqlConnection PreferredConnection
        {
            // Unlike Connection, it reopens any closed connection already set, owned or not; with
            // none set it returns KxDataAccess.Connection without storing it or setting the owned
            // flag.
            get
            {
                if (connection != null)
                {
                    if (connection.State != ConnectionState.Open)
                    {
                        connection.Open();
                    }
                    return connection;
                }

                return KxDataAccess.Connection;
            }

        }
        #endregion

        #region Parameter Helpers

        /// <summary>
        /// Each overload appends to Parameters and returns the new value so the caller can adjust
        /// it; names are not checked, so a repeated name becomes a second SqlParameter.
        /// </summary>
        public KxDataValue AddParameter(string name, object value, KxValueType dataType)
        {
            KxDataValue result = new KxDataValue(name, value, dataType);
            parameters.Add(result);
            return result;
        }

        public KxDataValue AddParameter(string name, object value, KxValueType dataType, bool allowsNull)
        {
            KxDataValue result = new KxDataValue(name, value, dataType, allowsNull);
            parameters.Add(result);
            return result;
        }

        public KxDataValue AddParameter(string name, object value, KxValueType dataType, int size)
        {
            KxDataValue result = new KxDataValue(name, value, dataType, size);
            parameters.Add(result);
            return result;
        }

        public KxDataValue AddParameter(string name, object value, KxValueType dataType, int size, bool allowsNull)
        {
            KxDataValue result = new KxDataValue(name, value, dataType, size, allowsNull);
            parameters.Add(result);
            return result;
        }

        /// <summary>
        /// Plain key fields compare with = in generated SQL, or with IS NULL when the value is
        /// DBNull.Value.
        /// </summary>
        public KxDataValue AddKeyField(string name, object value, KxValueType dataType)
        {
            KxDataValue result = new KxDataValue(name, value, dataType);
            keyFields.Add(result);
            return result;
        }

        /// <summary>
        /// Stored as a KxNEDataValue so MakeSql writes &lt;&gt; instead of =, or IS NOT NULL for
        /// DBNull.Value.
        /// </summary>
        public KxDataValue AddNEKeyField(string name, object value, KxValueType dataType)
        {
            KxNEDataValue result = new KxNEDataValue(name, value, dataType);
            keyFields.Add(result);
            return result;
        }

        /// <summary>
        /// The from value is kept as Value and the to value as ToValue; AddParameters later splits
        /// them into two suffixed parameters.
        /// </summary>
        public KxDataValue AddBETWEENKeyField(string name, object fromValue, object toValue, KxValueType dataType)
        {
            KxBETWEENDataValue result = new KxBETWEENDataValue(name, fromValue, toValue, dataType);
            keyFields.Add(result);
            return result;
        }

        /// <summary>
        /// Sort keys apply in the order added, so the first one added is the primary sort.
        /// </summary>
        public KxDataOrder AddOrderField(string fieldname, KxDataOrderType orderType)
        {
            KxDataOrder result = new KxDataOrder(fieldname, orderType);
            orderFields.Add(result);
            return result;
        }

        #endregion

        #region Constructors
        /// <summary>
        /// Basic constructor for empty object.  Set parameters required via the properties.
        /// </summary>
        public KxData()
        {
        }
        /// <summary>
        /// Creates a data object for a select action
        /// </summary>
        /// <param name="rootName">The Data Root Name used return records</param>
        /// <param name="targetName">The Name of the target SQL</param>
        /// <param name="target">The target type - Stored Proc, Dynamic, Table etc</param>
        public KxData(string rootName, string targetName, TargetType target)
            : this(rootName, targetName, target, ActionType.Select)
        {
        }
        /// <summary>
        /// Only stores the four descriptive fields; no connection is opened until Connection is
        /// first read.
        /// </summary>
        public KxData(string rootName, string targetName, TargetType target, ActionType action)
        {
            this.rootName = rootName;
            this.targetName = targetName;
            this.target = target;
            this.action = action;

        }
        #endregion

        #region Public Routines

        /// <summary>
        /// Start a transaction
        /// </summary>
        public void Initialise()
        {
            // Reading Connection here opens an owned connection if none is set, so the transaction
            // and every later command of this instance run on it until Finalise or Cancel.
            Transaction = Connection.BeginTransaction();
        }
        /// <summary>
        /// Commit the open transaction
        /// </summary>
        public void Finalise()
        {
            Transaction.Commit();
            // Clearing the transaction lets later commands on this instance run without one; the
            // Close then applies to whichever connection is set, owned or supplied from outside.
            Transaction = null;
            Connection.Close();
        }
        /// <summary>
        /// Cancel the open transaction
        /// </summary>
        public void Cancel()
        {
            // Same steps as Finalise but rolling back; with no transaction begun, Transaction is
            // null and the call throws.
            Transaction.Rollback();
            Transaction = null;
            Connection.Close();
        }

        /// <summary>
        /// Writes nothing when AuditDetails is null, empty or whitespace; any exception, a null
        /// sender included, is swallowed so auditing does not stop the caller.
        /// </summary>
        public void ExecuteAuditLog(Garlezo.Core.Base.KxBaseClass sender)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(sender.AuditDetails))
                {
                    ExecuteAuditLog(sender.GetType().Name, sender.GetId(), sender.AuditDetails);
                }
            }
            catch
            {
            }

        }

        /// <summary>
        /// Uses its own connection outside any transaction of this instance, so the audit row stays
        /// written even if that transaction is later rolled back; failures are swallowed.
        /// </summary>
        public void ExecuteAuditLog(string ClassName, string Identifier, string AuditDetails)
        {
            try
            {
                SqlConnection connection = new SqlConnection(KxDataAccess.ConnectionString);
                SqlCommand command = new SqlCommand();
                command.CommandText = "KxWebAuditInsert";
                command.CommandType = CommandType.StoredProcedure;
                command.Connection = connection;
                command.Parameters.Add(new SqlParameter("@ClassName", ClassName));
                command.Parameters.Add(new SqlParameter("@Identifier", Identifier));
                command.Parameters.Add(new SqlParameter("@AuditText", AuditDetails));
                try
                {
                    connection.Open();
                    command.ExecuteNonQuery();
                }
                finally
                {
                    // The connection is closed whether the insert succeeds or throws, and the
                    // outer catch then discards the error.
                    connection.Close();
                }
            }
            catch
            {
            }

        }

        /// <summary>
        /// Connect to the Stored Proc and return a result Yes or No
        /// </summary>
        /// <returns></returns>
        public bool Execute(KxData master)
        {
            // Borrowing the master's connection and transaction puts this command in the master's
            // unit of work; reading master.Connection opens one in the master if it had none, and
            // CloseConnection here leaves it open unless this instance had earlier opened its own.
            Connection = master.Connection;
            Transaction = master.Transaction;
            return Execute();
        }
        /// <summary>
        /// Returns false when the command fails. The message is kept in LastError.
        /// </summary>
        public bool Execute()
        {

            // The routines under CommandExecute catch their own errors and return false with
            // LastError set; this catch handles what escapes them, such as failures opening the
            // connection, building the command or generating the SQL.
            bool result = true;
            try
            {
                result = CommandExecute();
                CloseConnection();
                return result;
            }
            catch (Exception e)
            {
                lastError = e.Message;
                KxLogger.LogActivity(this, "Execute", LastError, targetName);
                CloseConnection();
                return false;
            }
        }
        /// <summary>
        /// Connect to the Stored Proc and return a scalar value
        /// </summary>
        /// <returns></returns>
        public object ExecuteScalar()
        {
            // Sets the action so GetProcedureName and MakeSql pick the scalar forms. Exceptions
            // from CommandExecute are not caught here.
            action = ActionType.Scalar;
            CommandExecute();
            CloseConnection();
            // A failed run only returns false inside CommandExecute, which is ignored here, so the
            // value is then whatever an earlier run left, null at first.
            return ScalarResult ;
        }
        public int ExecuteScalarCount()
        {
            // Table targets produce select count(1); stored procedure targets call the Select
            // procedure and take its single-column value.
            action = ActionType.ScalarCount;
            CommandExecute();
            CloseConnection();
            try
            {
                // Convert.ToInt32 turns a null result into 0 and throws on DBNull or non-numeric
                // values, which the catch also turns into 0.
                return Convert.ToInt32(ScalarResult);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// NoTarget runs nothing and reports success, and any target other than the four named
        /// falls through to ExecuteTableChange; the connection is not closed here but by the public
        /// callers.
        /// </summary>
        protected bool CommandExecute()
        {
            bool result = true;
            if (target == TargetType.StoredProc)
            {
                result = ExecuteStoredProc();
            }
            else if (target == TargetType.NoTarget)
            {
                result = true;
            }
            else if (target == TargetType.Dynamic)
            {
                result = ExecuteDynamicSql();
            }
            else if (target == TargetType.Static)
            {
                result = ExecuteStaticSql();
            }
            else
            {
                result = ExecuteTableChange();
            }
            return result;
        }
        #endregion

        #region Protected Routines
        /// <summary>
        /// Connect to the Stored Proc and return a result Yes or No
        /// </summary>
        /// <returns></returns>
        protected bool ExecuteStoredProc()
        {
            // The procedure name is built from targetName and the action. For example, targetName
            // "Order" with Update becomes "GarlezoOrderUpdate".
            SqlCommand command = CreateCommand(GetProcedureName(targetName), CommandType.StoredProcedure, null);

            // Only stored procedure commands get the configured timeout; the other routines keep
            // the SqlCommand default.
            command.CommandTimeout = KxDataAccess.CommandTimeout;

            if (autoKeyField != null)
            {
                // The auto key is bound before key fields, parameters and outputs; stored
                // procedure parameters are matched by name, so this order does not change which
                // value a parameter receives.
                command.Parameters.Add(new SqlParameter("@" + autoKeyField.Name, autoKeyField.Value));
            }

            AddParameters(command, KeyFields,false);
            AddParameters(command, parameters, false);
            AddParameters(command, outputParameters,true);

            // Holds the procedure's return value, which later decides success for plain actions or
            // supplies the new key for inserts with an auto key.
            SqlParameter result = command.Parameters.Add("RETURN_VALUE", SqlDbType.Int);
            result.Direction = ParameterDirection.ReturnValue;

            

           try
            {
                // Scalar, Select and ExecuteProcedure read rows and count as success whatever the
                // return value is; only the final branch checks it.
                if (action == ActionType.Scalar || action == ActionType.ScalarCount)
                {
                    SqlDataReader sd = command.ExecuteReader();
                    try
                    {
                        ScalarResult = ResultsToScalar(sd);
                        return true;
                    }
                    finally
                    {
                        sd.Close();
                        sd = null;
                    }
                }
                else if (action == ActionType.Select || action == ActionType.ExecuteProcedure)
                {
                    SqlDataReader sd = command.ExecuteReader();
                    try
                    {
                        xmlResults = ResultsToXml(sd);
                        return true;
                    }
                    finally
                    {
                        sd.Close();
                        sd = null;
                    }
                }
                else if (action == ActionType.Insert && AutoKeyField != null)
                {
                    command.ExecuteNonQuery();
                    // The return value is taken as the new key, so a procedure returning 0 still
                    // reports success with Identifier 0; the int cast throws if no value came
                    // back, and the catch reports that.
                    identifier = (int)command.Parameters["RETURN_VALUE"].Value;
                    return true;
                }
                command.ExecuteNonQuery();
                // Any non-zero return value, for example 1, makes the call report false without
                // setting LastError.
                return ((int)command.Parameters["RETURN_VALUE"].Value) == 0;

            }
            catch (Exception e)
            {
                // Errors are logged and stored together with the procedure name, and the method
                // returns false instead of throwing.
                KxLogger.LogActivity(this, "ExecuteStoredProc", e.Message, command.CommandText);
                lastError = "ExecuteStoredProc " + e.Message + " in " + command.CommandText;
                return false;
            }
        }
        /// <summary>
        /// Build and run the SQL statement for the target table and return a result Yes or No
        /// </summary>
        /// <returns></returns>
        protected bool ExecuteTableChange()
        {
            bool result = true;
            // MakeSql throws for an insert with no columns or an update with no parameters; this
            // happens before the try, so the exception reaches Execute's catch.
            string target1 = KxDataDynamics.MakeSql(this);
            SqlCommand command = CreateCommand(target1, CommandType.Text, null);

            if (autoKeyField != null)
            {
                command.Parameters.Add(new SqlParameter("@" + autoKeyField.Name, autoKeyField.Value));
            }

            // Output parameters are not bound here; BETWEEN key fields bind as two suffixed
            // parameters that match the MakeSql placeholders.
            AddParameters(command, keyFields, false);
            AddParameters(command, parameters, false);

            try
            {
                if (action == ActionType.Scalar || action == ActionType.ScalarCount)
                {
                    SqlDataReader sd = command.ExecuteReader();
                    try
                    {
                        ScalarResult = ResultsToScalar(sd);
                        return true;
                    }
                    finally
                    {
                        sd.Close();
                        sd = null;
                    }
                }
                else if (action == ActionType.Select)
                {
                    SqlDataReader sd = command.ExecuteReader();
                    try
                    {
                        xmlResults = ResultsToXml(sd);
                        result = true;
                    }
                    finally
                    {
                        sd.Close();
                        sd = null;
                    }
                }
                else if (action == ActionType.Insert && AutoKeyField != null && Convert.ToInt32(AutoKeyField.Value) == 0)
                {
                    // A zero auto key means the database assigns it: MakeSql then appends select
                    // @@IDENTITY, and this reader picks that value up; a non-numeric key value
                    // makes Convert.ToInt32 throw into the outer catch.
                    SqlDataReader sd = command.ExecuteReader();
                    try
                    {
                        while (sd.Read())
                        {
                            try
                            {
                                // @@IDENTITY comes back as a decimal, hence GetDecimal before
                                // converting; a failed read sets Identifier to 0 and the result to
                                // false, and with several rows the last row wins.
                                identifier = Convert.ToInt32(sd.GetDecimal(0));
                                result = true;
                            }
                            catch
                            {
                                identifier = 0;
                                result = false;
                            }
                        }
                    }
                    finally
                    {
                        sd.Close();
                        sd = null;
                    }
                }
                else
                {
                    // Update, Delete and inserts with a non-zero key report success without
                    // checking how many rows changed.
                    command.ExecuteNonQuery();
                    result = true;
                }
                return result;
            }
            catch (Exception e)
            {
                KxLogger.LogActivity(this, "ExecuteTableChange", e.Message, command.CommandText);
                lastError = "ExecuteTableChange : " + e.Message;
                return false;
            }
        }

        protected bool ExecuteDynamicSql()
        {
            // The SQL text is looked up by targetName through the resource provider; only
            // Parameters are bound, not key fields or the auto key, so placeholders in the stored
            // text can only be filled from Parameters.
            SqlCommand command = CreateCommand(KxDataDynamics.SqlStatement(targetName), CommandType.Text, null);

            AddParameters(command, parameters, false);

            try
            {
                if (action == ActionType.Scalar || action == ActionType.ScalarCount)
                {
                     SqlDataReader sd = command.ExecuteReader();
                    try
                    {
                        ScalarResult = ResultsToScalar(sd);
                        return true ;
                    }
                    finally
                    {
                        sd.Close();
                        sd = null;
                    }
                }
                else if (action == ActionType.Select)
                {
                    SqlDataReader sd = command.ExecuteReader();
                    try
                    {
                        xmlResults = ResultsToXml(sd);
                        return true;
                    }
                    finally
                    {
                        sd.Close();
                        sd = null;
                    }
                }
                else
                {
                    // Any other action, Insert and Delete included, runs as a non-query and
                    // captures no identifier.
                    command.ExecuteNonQuery();
                    return true;
                }

            }
            catch (Exception e)
            {
                KxLogger.LogActivity(this, "ExecuteDynamicSql", e.Message, String.Format("Target : {0} Command Text : {1}",targetName , command.CommandText));
                lastError = "ExecuteDynamicSql : " + e.Message;
                return false;
            }
        }
        protected bool ExecuteStaticSql()
        {
            // targetName is run as the SQL text itself, with only Parameters bound.
            SqlCommand command = CreateCommand(targetName, CommandType.Text, null);

            AddParameters(command, Parameters, false);

            try
            {
                if (action == ActionType.Scalar || action == ActionType.ScalarCount)
                {
                    SqlDataReader sd = command.ExecuteReader();
                    try
                    {
                        ScalarResult = ResultsToScalar(sd);
                        return true;
                    }
                    finally
                    {
                        sd.Close();
                        sd = null;
                    }
                }
                else if (action == ActionType.Select)
                {
                    SqlDataReader sd = command.ExecuteReader();
                    try
                    {
                        xmlResults = ResultsToXml(sd);
                        return true;
                    }
                    finally
                    {
                        sd.Close();
                        sd = null;
                    }
                }
                else
                {
                    command.ExecuteNonQuery();
                    return true;
                }

            }
            catch (Exception e)
            {
                KxLogger.LogActivity(this, "ExecuteDynamicSql", e.Message, command.CommandText);
                lastError = "ExecuteDynamicSql : " + e.Message;
                return false;
            }
        }

        /// <summary>
        /// Adds data parameters to the SQL command and assigns a value.  If there is no value, attempts to 
        /// make it safe by setting a default.
        /// </summary>
        /// <param name="cmd">The ADO.NET SQL Command object</param>
        /// <param name="list">The KxData parameter objects - contain name, value and type</param>
        /// <param name="Output">Whether the parameters are output parameters</param>
        protected void AddParameters(SqlCommand cmd, List<KxDataValue> list, bool Output)
        {
            foreach (KxDataValue param in list)
            {
                    // Every parameter is added, for stored procedures as for other targets.
                    // BETWEEN values get the suffixes "1" and "2" to match the placeholders
                    // MakeSql writes. For example, "Date" becomes @Date1 and @Date2.
                    AddParameter(cmd, Output, param, ((param is KxBETWEENDataValue) ? "1" : string.Empty));
                    if (param is KxBETWEENDataValue)
                    {
                        // The second parameter copies name, type, size and nullability but takes
                        // ToValue, so GetDbCompliantValue treats both ends alike.
                        AddParameter(cmd, Output, new KxDataValue(param.Name, ((KxBETWEENDataValue)param).ToValue, param.ValueType, param.FieldSize, param.Nullable), "2");
                    }
            }
        }

        /// <summary>
        /// Only Image gets an explicit SqlDbType; for every other type SqlClient infers the type
        /// from the value GetDbCompliantValue returns.
        /// </summary>
        private void AddParameter(SqlCommand cmd,bool Output,KxDataValue param, string suffix)
        {
            SqlParameter par = new SqlParameter();
            par.ParameterName = param.Name + suffix;

            if (param.ValueType == KxValueType.Image)
            {
                par.SqlDbType = SqlDbType.Image;
            }
            par.SqlValue = GetDbCompliantValue(param);

            if (Output)
            {
                par.Direction = ParameterDirection.Output;
            }
            cmd.Parameters.Add(par);
        }


        /// <summary>
        /// Initialises the data command with the connection, transaction, command and parameters.
        /// </summary>
        /// <param name="CommandText">The command text</param>
        /// <param name="cmdType">The command type</param>
        /// <param name="connection">The connection to use, or null for the default</param>
        /// <returns></returns>
        protected SqlCommand CreateCommand(string CommandText, CommandType cmdType, SqlConnection connection = null)
        {
            SqlCommand cmd = new SqlCommand();

            // Every caller here passes null, so the Connection property is used, which may open an
            // owned connection.
            cmd.Connection = connection ?? Connection;
            if (Transaction != null)
            {
                cmd.Transaction = Transaction;
            }

            cmd.CommandText = CommandText;
            cmd.CommandType = cmdType;
            cmd.Prepare();
            return cmd;
        }

        /// <summary>
        /// ExecuteProcedure uses targetName unchanged and ignores the argument; Scalar, ScalarCount
        /// and Select share the Select procedure, and any action not listed gets the Delete name.
        /// For example className "Order" with Insert gives "GarlezoOrderCreate".
        /// </summary>
        protected string GetProcedureName(string className)
        {
            if (action == ActionType.ExecuteProcedure)
            {
                return targetName;
            }
            else if (action == ActionType.Scalar || action == ActionType.ScalarCount)
            {
                return "Garlezo" + className + "Select";
            }
            else if (action == ActionType.Select)
            {
                return "Garlezo" + className + "Select";
            }
            else if (action == ActionType.Update)
            {
                return "Garlezo" + className + "Update";
            }
            else if (action == ActionType.Insert)
            {
                return "Garlezo" + className + "Create";
            }
            else
            {
                return "Garlezo" + className + "Delete";
            }
        }



        /// <summary>
        /// Reads every row and keeps the first column of the last row when the result has exactly
        /// one column; a result with more columns or with no rows gives null, and only the first
        /// result set is read.
        /// </summary>
        protected object ResultsToScalar(SqlDataReader reader)
        {
            object result = null;

                while (reader.Read())
                {
                    if (reader.FieldCount == 1)
                    {
                        try
                        {
                            result = result = reader[0];
                        }
                        catch
                        {
                            result = null;
                        }
                    }
                }

            return result;
        }
        /// <summary>
        /// Each row becomes a datarow element holding one line per column from
        /// KxDataAccess.FieldToString; with no rows the output is just the empty root element.
        /// </summary>
        protected string ResultsToXml(SqlDataReader reader)
        {
            StringBuilder data = new StringBuilder();
            data.AppendLine("   <" + rootName.ToLower() + ">");

            while (reader.Read())
            {
                data.AppendLine("     <datarow>");
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    data.AppendLine(KxDataAccess.FieldToString(reader, i));
                }
                data.AppendLine("     </datarow>");
            }

            data.AppendLine("   </" + rootName.ToLower() + ">");
            return data.ToString();
        }
        #endregion

        #region exception handling
        /// <summary>
        /// Opens its own connection on each call, outside any transaction, and GETDATE() stamps the
        /// row on the server; any failure, a bad connection string included, is swallowed.
        /// </summary>
        public void LogException(string owner, string method, string message, string extrainfo)
        {
            try
            {
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = new SqlConnection(KxDataAccess.ConnectionString);
                cmd.CommandText = "Insert into CoreExceptions(ClassName,Method,Error,ExtraInfo,[TimeStamp]) Values (@ClassName,@Method,@Error,@ExtraInfo,GETDATE())";
                cmd.CommandType = System.Data.CommandType.Text;
                cmd.Prepare();
                cmd.Parameters.Add(new SqlParameter("@ClassName", owner));
                cmd.Parameters.Add(new SqlParameter("@Method", method));
                cmd.Parameters.Add(new SqlParameter("@Error", message));
                cmd.Parameters.Add(new SqlParameter("@ExtraInfo", extrainfo));
                try
                {
                    cmd.Connection.Open();
                    cmd.ExecuteNonQuery();
                }
                finally
                {
                    cmd.Connection.Close();
                }
            }
            catch
            {
                //do nothing.  This is the logger. :)
            }
        }

        /// <summary>
        /// Follows the LogException pattern through a stored procedure, but the connection opens
        /// before the try-finally, so an open failure goes straight to the outer catch.
        /// </summary>
        [Obsolete]
        public void BreadcrumbTrail(string Referrer, string HostIP, string userName, string currentUrl)
        {
            try
            {
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = new SqlConnection(KxDataAccess.ConnectionString );
                cmd.Connection.Open();
                try
                {
                    cmd.CommandText = "AddBreadcrumb";
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Prepare();
                    cmd.Parameters.Add(new SqlParameter("@ClientIP", HostIP));
                    cmd.Parameters.Add(new SqlParameter("@UserName", userName));
                    cmd.Parameters.Add(new SqlParameter("@FromUrl", Referrer));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUrl", currentUrl));
                    cmd.ExecuteNonQuery();
                }
                finally
                {
                    cmd.Connection.Close();
                }
            }
            catch
            {
                //do nothing.  This is the logger. :)
            }
        }
        #endregion

        /// <summary>
        /// Leaves the connection open while a transaction is set, so the commands of a unit of work
        /// share it until Finalise or Cancel.
        /// </summary>
        public void CloseConnection()
        {
            if (connectionCreated && Transaction == null)
            {
                connection.Close();
            }
        }

        /// <summary>
        /// Three cases: a null in a non-nullable field gets a type default, a null in a nullable
        /// field becomes DBNull.Value, and a non-null value is converted only for DateTime, an
        /// over-long String or an Image; anything not converted falls back to the raw value at the
        /// end.
        /// </summary>
        public object GetDbCompliantValue(KxDataValue value)
        {
            object result = null;
            if (!value.Nullable && value.Value == null)
            {
                switch (value.ValueType)
                {
                    case KxValueType.Short:
                        // Short, Int, Long and Decimal defaults are a boxed int 0, so SqlClient
                        // infers int for them.
                        result = 0;
                        break;
                    case KxValueType.Int:
                        result = 0;
                        break;
                    case KxValueType.Long:
                        result = 0;
                        break;
                    case KxValueType.Boolean:
                        result = false;
                        break;
                    case KxValueType.String:
                        result = "";
                        break;
                    case KxValueType.DateTime:
                        result = KxDateTime.KxNullDate;
                        break;
                    case KxValueType.Image:
                        // Image is the one non-nullable type whose default is still DBNull.
                        result = System.DBNull.Value;
                        break;
                    case KxValueType.Decimal:
                        result = 0;
                        break;
                    case KxValueType.Guid:
                        result = new Guid();
                        break;
                    case KxValueType.Text:
                        result = "";
                        break;
                    default:
                        result = "";
                        break;
                }
            }
            else if (value.Value == null)
            {
                result = System.DBNull.Value;
            }
            else
            {

                if (value.ValueType == KxValueType.DateTime)
                {
                    result = KxDateTime.KxSqlCompliantDate(value.Value);
                }
                else if (value.ValueType == KxValueType.String)
                {
                    // Strings are cut to FieldSize when a positive size below Int32.MaxValue is
                    // set, e.g. FieldSize 5 and "abcdefgh" binds "abcde"; shorter values leave
                    // result null and fall back to the original object.
                    if (value.FieldSize > 0 && value.FieldSize < Int32.MaxValue)
                    {
                        string work = value.Value.ToString();
                        if (work.Length > value.FieldSize)
                        {
                            try
                            {
                                result = work.Substring(0, value.FieldSize);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                else if (value.ValueType == KxValueType.Image)
                {
                    System.IO.MemoryStream steam = new System.IO.MemoryStream();
                    // Only System.Drawing.Image values are encoded; an Image-typed value of
                    // another type, such as a byte array, passes through unchanged by the
                    // fallback.
                    System.Drawing.Image preferred = (value.Value as System.Drawing.Image);
                    if (preferred != null)
                    {
                        try
                        {
                            // In-memory bitmaps are written as JPEG; images loaded from a file or
                            // stream keep their RawFormat.
                            if (object.Equals(preferred.RawFormat, System.Drawing.Imaging.ImageFormat.MemoryBmp))
                            {
                                preferred.Save(steam, System.Drawing.Imaging.ImageFormat.Jpeg);
                            }
                            else
                            {
                                preferred.Save(steam, preferred.RawFormat);
                            }
                            try
                            {
                                // After rewinding, the whole stream is copied into an array sized
                                // from its length; a save failure leaves result null, so the
                                // fallback binds the Image object itself.
                                byte[] streamArray = new byte[Convert.ToInt32(steam.Length)];
                                steam.Position = 0;
                                steam.Read(streamArray, 0, Convert.ToInt32(steam.Length));
                                result = streamArray;
                            }
                            finally
                            {
                                steam.Close();
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
            // Null here means no conversion applied, so the original value is used.
            if (result == null)
            {
                result = value.Value;
            }
            return result;
        }
        /// <summary>
        /// Parses XmlResults from the last Select; with the initial empty string LoadXml throws, so
        /// a successful Select must come first, and the XPath uses the same lowercased root name
        /// ResultsToXml wrote.
        /// </summary>
        public System.Xml.XmlNodeList GetNodesFromData()
        {
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            doc.LoadXml(XmlResults);
            return doc.SelectNodes(string.Format("//{0}/datarow", RootName.ToLower()));
        }

    }
}
