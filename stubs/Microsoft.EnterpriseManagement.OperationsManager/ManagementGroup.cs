// Stand-in for the SCOM SDK and its management server: only the members that SCOMMonitorReset
// calls. The management group's objects and alerts are the rows of the OperationsManager database
// on the server that ManagementGroup is given, reached with System.Data.SqlClient over a connection
// that ManagementGroup opens when it is made and holds until it is disposed.
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Monitoring;

namespace Microsoft.EnterpriseManagement
{
    public class ManagementGroup : IDisposable
    {
        private readonly SqlConnection myConnection;

        public ManagementGroup(string serverName)
        {
            // Here the server name goes straight into a SQL connection string, and the database
            // connection opens in the constructor; the SCOM SDK's ManagementGroup connects to the
            // SDK service of the management server instead.
            myConnection = new SqlConnection("Server=" + serverName + ";Database=OperationsManager;Integrated Security=SSPI");
            myConnection.Open();
            EntityObjects = new EntityObjectsManagement(this);
            OperationalData = new OperationalDataManagement(this);
        }

        public EntityObjectsManagement EntityObjects { get; private set; }

        public OperationalDataManagement OperationalData { get; private set; }

        // runs sqlStatement with the values bound as @p0, @p1, ... and hands each row to readRow
        internal void Execute(string sqlStatement, Action<SqlDataReader> readRow, params object[] values)
        {
            SqlCommand cmd = new SqlCommand(sqlStatement, myConnection);
            for (int i = 0; i < values.Length; i++)
            {
                cmd.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
            }
            using (SqlDataReader rdr = cmd.ExecuteReader())
            {
                while (rdr.Read())
                {
                    readRow(rdr);
                }
            }
        }

        public void Dispose()
        {
            myConnection.Dispose();
        }
    }

    public class EntityObjectsManagement
    {
        private readonly ManagementGroup group;

        internal EntityObjectsManagement(ManagementGroup group) { this.group = group; }

        /// <summary>
        /// This returns a filled list, unlike the SDK, whose GetObjectReader returns an
        /// IObjectReader&lt;T&gt;.
        /// </summary>
        public IList<T> GetObjectReader<T>(MonitoringObjectGenericCriteria criteria, ObjectQueryOptions queryOptions) where T : MonitoringObject
        {
            var objects = new List<T>();
            group.Execute("SELECT Id, IsAvailable FROM MonitoringObject WHERE Id = @p0",
                rdr => objects.Add((T)new MonitoringObject(group, rdr["Id"].ToString(), rdr["IsAvailable"].ToString() == "1")),
                criteria.Id);
            return objects;
        }
    }

    public class OperationalDataManagement
    {
        private readonly ManagementGroup group;

        internal OperationalDataManagement(ManagementGroup group) { this.group = group; }

        // the alerts that match the criteria and were modified at or after lastModified (UTC)
        public IList<MonitoringAlert> GetMonitoringAlerts(MonitoringAlertCriteria criteria, DateTime lastModified)
        {
            var alerts = new List<MonitoringAlert>();
            group.Execute("SELECT * FROM AlertView WHERE Id = @p0 AND LastModified >= @p1",
                rdr => alerts.Add(new MonitoringAlert(group, rdr)),
                criteria.Id, lastModified.ToString("yyyy-MM-dd HH:mm:ss"));
            return alerts;
        }
    }
}

namespace Microsoft.EnterpriseManagement.Common
{
    public class ObjectQueryOptions
    {
        public static readonly ObjectQueryOptions Default = new ObjectQueryOptions();
    }
}

namespace Microsoft.EnterpriseManagement.Configuration
{
    // a criteria string is "Id = '<id>'"; the Id is read out of it and bound as a parameter
    public class MonitoringObjectGenericCriteria
    {
        public MonitoringObjectGenericCriteria(string criteria)
        {
            // Only a criteria string of exactly the form Id = '<id>' is understood here; the SDK's
            // criteria take its whole criteria expression language.
            Id = Regex.Match(criteria, @"^\s*Id\s*=\s*'([^']*)'\s*$").Groups[1].Value;
        }

        internal string Id { get; private set; }
    }

    public class MonitoringAlertCriteria : MonitoringObjectGenericCriteria
    {
        public MonitoringAlertCriteria(string criteria) : base(criteria) { }
    }
}

namespace Microsoft.EnterpriseManagement.Monitoring
{
    public class MonitoringObject
    {
        private readonly ManagementGroup group;
        private readonly string id;

        internal MonitoringObject(ManagementGroup group, string id, bool isAvailable)
        {
            this.group = group;
            this.id = id;
            IsAvailable = isAvailable;
        }

        public bool IsAvailable { get; private set; }

        // sets the object's health state back to healthy (1)
        public void ResetMonitoringState()
        {
            group.Execute("UPDATE MonitoringObject SET HealthState = 1 WHERE Id = @p0", rdr => { }, id);
        }
    }

    public class MonitoringAlert
    {
        private readonly ManagementGroup group;
        private readonly string id;

        internal MonitoringAlert(ManagementGroup group, SqlDataReader rdr)
        {
            this.group = group;
            id = rdr["Id"].ToString();
            Name = rdr["AlertStringName"] as string;
            Description = rdr["Description"] as string;
            ResolvedBy = rdr["ResolvedBy"] as string;
            MonitoringObjectDisplayName = rdr["MonitoringObjectDisplayName"] as string;
            MonitoringObjectPath = rdr["MonitoringObjectPath"] as string;
            TfsWorkItemOwner = rdr["TfsWorkItemOwner"] as string;
            CustomField1 = rdr["CustomField1"] as string;
            CustomField2 = rdr["CustomField2"] as string;
            CustomField3 = rdr["CustomField3"] as string;
            CustomField4 = rdr["CustomField4"] as string;
            CustomField5 = rdr["CustomField5"] as string;
            CustomField6 = rdr["CustomField6"] as string;
            CustomField7 = rdr["CustomField7"] as string;
            CustomField8 = rdr["CustomField8"] as string;
            CustomField9 = rdr["CustomField9"] as string;
            CustomField10 = rdr["CustomField10"] as string;
        }

        public string Name { get; private set; }
        public string Description { get; private set; }
        public string ResolvedBy { get; private set; }
        public string MonitoringObjectDisplayName { get; private set; }
        public string MonitoringObjectPath { get; private set; }
        public string TfsWorkItemOwner { get; set; }
        public string CustomField1 { get; set; }
        public string CustomField2 { get; set; }
        public string CustomField3 { get; set; }
        public string CustomField4 { get; set; }
        public string CustomField5 { get; set; }
        public string CustomField6 { get; set; }
        public string CustomField7 { get; set; }
        public string CustomField8 { get; set; }
        public string CustomField9 { get; set; }
        public string CustomField10 { get; set; }

        // writes the custom fields and the comment to the alert and stamps its last-modified time
        public void Update(string comment)
        {
            // Only the owner, the custom fields and the comment are written here, and the comment
            // overwrites one column. The SDK's Update also saves other changed alert properties,
            // such as ResolutionState, and adds the comment to the alert's history.
            group.Execute("UPDATE Alert SET TfsWorkItemOwner = @p0, CustomField1 = @p1, CustomField2 = @p2, CustomField3 = @p3, CustomField4 = @p4, " +
                "CustomField5 = @p5, CustomField6 = @p6, CustomField7 = @p7, CustomField8 = @p8, CustomField9 = @p9, CustomField10 = @p10, " +
                "Comment = @p11, LastModified = getutcdate() WHERE Id = @p12", rdr => { },
                TfsWorkItemOwner, CustomField1, CustomField2, CustomField3, CustomField4, CustomField5,
                CustomField6, CustomField7, CustomField8, CustomField9, CustomField10, comment, id);
        }
    }
}
