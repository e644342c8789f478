/*
 * Produces SQL text for KxData: SqlStatement fetches a named statement from a resource provider,
 * and MakeSql builds one from a KxData instance's action, target name, key fields, parameters and
 * sort fields. The provider is looked up first in the web application state, then in the session,
 * and otherwise a new one is made for the call. MakeSql writes @name placeholders only, and KxData
 * binds the values later, so placeholder names, including the 1 and 2 suffixes for BETWEEN, must
 * match what AddParameters produces.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.SqlClient;

using Garlezo.Core.Resources;

namespace Garlezo.Core.Data
{
    public class KxDataDynamics
    {
        /// <summary>
        /// Uses the stored resource provider to get a sql statement saved in the resource table
        /// </summary>
        /// <param name="SqlName">The Name assigned to the sql in the KxResource table</param>
        /// <returns></returns>
        public static string SqlStatement(string SqlName)
        {
            KxResourceProvider resource = null;

            try
            {
                // Outside a request HttpContext.Current is null, so this throws a
                // NullReferenceException, which the empty catch absorbs so the later checks can
                // run.
                resource = (KxResourceProvider)System.Web.HttpContext.Current.Application["ResourceProvider"];
            }
            catch
            {
            }
            if (resource == null && System.Web.HttpContext.Current != null && System.Web.HttpContext.Current.Session != null)
            {
                resource = (KxResourceProvider)System.Web.HttpContext.Current.Session["ResourceProvider"];
            }
            // Both branches call GetResource the same way; the new provider is not stored back, so
            // each call without an application or session provider creates a fresh one.
            if (resource == null)
            {
                resource = new KxResourceProvider();

                return resource.GetResource(SqlName);
            }
            else
            {
                return resource.GetResource(SqlName);
            }
       
        }
        /// <summary>
        /// Assembles a SQL statement ready to execute based on the action, fields, tables, parameters etc
        /// </summary>
        /// <returns></returns>
        public static string MakeSql(KxData data)
        {
            
            string cmdText = "";

            StringBuilder strFields = new StringBuilder();
            StringBuilder strValues = new StringBuilder();
            StringBuilder strParams = new StringBuilder();
            StringBuilder strWhere = new StringBuilder();

            // An auto key replaces all KeyFields in the WHERE clause, giving e.g. "Id = @Id".
            if (data.AutoKeyField != null)
            {
                strWhere.Append(data.AutoKeyField.Name + " = @" + data.AutoKeyField.Name);
            }
            else
            {
                if (data.KeyFields.Count > 0)
                {
                    foreach (KxDataValue param in data.KeyFields)
                    {
                        // DBNull values become IS NULL or IS NOT NULL tests with no placeholder,
                        // because NULL comparisons need IS in SQL.
                        if (param.Value == System.DBNull.Value)
                        {
                            strWhere.Append(String.Format(
                            " AND {0} IS {1}NULL",
                            param.Name,(param is KxNEDataValue ? "NOT " : String.Empty)));
                        
                        }
                        else if (param is KxBETWEENDataValue)
                        {
                            strWhere.Append(String.Format(
                            " AND {0} BETWEEN @{0}1 AND @{0}2",
                            param.Name));
                        }
                        else
                        {
                            strWhere.Append(String.Format(
                                " AND {0} {1} @{0}",
                                param.Name, (param is KxNEDataValue ? "<>" : "=")));
                        }
                    }
                    // Each condition starts with " AND", so removing four characters leaves e.g. "
                    // Id = @Id AND Code <> @Code" with its leading space.
                    strWhere = strWhere.Remove(0, 4);
                }
            }

            // Every parameter feeds all three lists, each entry starting with a comma that the
            // Insert and Update branches strip.
            foreach (KxDataValue param in data.Parameters)
            {
                strFields.Append("," + param.Name);
                strValues.Append(",@" + param.Name);
                strParams.Append(", " + param.Name + " = @" + param.Name);
            }
            

            if (data.Action == ActionType.ScalarCount)
            {
                cmdText = "Select count(1) FROM " + data.TargetName;
                if (strWhere.Length > 0)
                {
                    cmdText += " WHERE " + strWhere;
                }
            }
            else if (data.Action == ActionType.Select)
            {

                // Only Select gets ORDER BY; the other read actions ignore OrderFields.
                cmdText = "Select * FROM " + data.TargetName;
                if (strWhere.Length > 0)
                {
                    cmdText += " WHERE " + strWhere;
                }
                cmdText += BuildOrderBy(data);
            }
            else if (data.Action == ActionType.Scalar)
            {

                //Select : Fields, Table, OrderBy
                //Scalar : Field, Table, Order by

                cmdText = "Select MAX(" + data.ScalarField + ") FROM " + data.TargetName;

                if (strWhere.Length > 0)
                {
                    cmdText += " WHERE " + strWhere;
                }

            }
            else if (data.Action == ActionType.Delete)
            {
                // WHERE is always appended here and in Update, so with no keys and no auto key the
                // text ends in an empty WHERE and fails when run, which ExecuteTableChange reports
                // through LastError.
                cmdText = "DELETE FROM " + data.TargetName + " WHERE " + strWhere;
            }
            else if (data.Action == ActionType.Insert)
            {
                // Key fields become extra insert columns after the parameters, e.g. parameter Name
                // and key Code give INSERT INTO T ( Name,Code ) VALUES ( @Name,@Code ).
                foreach (KxDataValue param in data.KeyFields)
                {
                    strFields.Append("," + param.Name);
                    strValues.Append(",@" + param.Name);
                }

                if (strFields.Length > 0 && strValues.Length > 0)
                {

                    cmdText = "INSERT INTO " + data.TargetName + " ( " + strFields.ToString().Remove(0, 1) + " ) " +
                        "VALUES ( " + strValues.ToString().Remove(0, 1) + " )";

                    // A zero auto key asks the database for the new identity, which the trailing
                    // select returns for ExecuteTableChange to read into Identifier; the auto key
                    // itself is not an insert column.
                    if (data.AutoKeyField != null && Convert.ToInt32(data.AutoKeyField.Value) == 0)
                    {
                        cmdText += "; select @@IDENTITY;";
                    }
                }
                else
                {
                    throw new Exception("No Fields or values to insert.");
                }
            }
            else if (data.Action == ActionType.Update)
            {
                if (strParams.Length > 0)
                {
                    cmdText = "UPDATE " + data.TargetName +
                             " SET " + strParams.ToString().Remove(0, 1) + " WHERE " + strWhere;
                }
                else
                {
                    throw new Exception("No parameters to update.");
                }
            }

            return cmdText;
        }

        /// <summary>
        /// Each field adds "name ASC," or "name DESC," and the final comma is trimmed, e.g. " ORDER
        /// BY Surname ASC,Created DESC"; with no fields it returns an empty string.
        /// </summary>
        private static string BuildOrderBy(KxData data)
        {
            string order = "";
            if (data.OrderFields.Count > 0)
            {
                
                order += " ORDER BY ";
                foreach(KxDataOrder od in data.OrderFields)
                {
                    if (od.OrderType == KxDataOrderType.Ascending)
                    {
                        order += od.FieldName + " ASC,";
                    }
                    else
                    {
                        order += od.FieldName + " DESC,";
                    }
                }
                order = order.TrimEnd(new char[] { ',' });
                
            }
            return order;
        }
    }
}
