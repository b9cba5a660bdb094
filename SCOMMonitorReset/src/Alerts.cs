using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;

namespace SCOMMonitorReset
{
    class Alerts
    {
        /// <summary>
        /// MonitoringObjectId (guid)
        /// </summary>
        public string MonitoringObjectId { get; set; }

        /// <summary>
        /// AlertId (guid)
        /// </summary>
        public string AlertId { get; set; }
        /// <summary>
        /// AlertName (name)
        /// </summary>
        public string AlertName { get; set; }
        /// <summary>
        /// List of Alerts based on a home grown custom field or custom text
        /// 
        /// This function gets a list of alerts from SCOM based on a custom field that exists in SCOM
        /// 
        /// This function gets a list of alerts where type = Monitor, health state is not 1, is set to Resolution State 255,
        /// was resolved within the given number of minutes by someone other than System,
        /// is not in maintenance mode and has a custom field that is empty or does not match a custom text string.
        /// For Example:  Shared Path == Mayhem  (Shared Path = Custom Field, Mayhem = Custom Text)
        /// </summary>
        public static List<Alerts> GetAlerts(string dBSvr, string dBName, string myCustomField, string myCustomText, string numbOfMin)
        {
            List<Alerts> myListOfAlerts = new List<Alerts>();

            // Use Integrated Security (windows authentication) to execute SQL Server query

            string connectionString = @"Server=" + dBSvr + ";Database=" + dBName + ";Integrated Security=SSPI";

            // the custom field is a column name and is quoted as an identifier
            string quotedField = "[" + myCustomField.Replace("]", "]]") + "]";

            //SQL statement to retrieve custom alert fields
                 string sqlStatement =
        "SELECT Distinct MonitoringObjectId, AlertView.Id,AlertStringName FROM AlertView where IsMonitorAlert = 1 and AlertView.ResolutionState = 255 and MonitoringObjectHealthState != 1 and TimeResolved > (DATEADD(MINUTE, -CAST(@numbOfMin AS int), getutcdate()))  and  ResolvedBy != 'System' and MonitoringObjectInMaintenanceMode != 1 and (" + quotedField + " != @myCustomText or " + quotedField + " is NULL)";
                using (SqlConnection myConnection = new SqlConnection(connectionString))
                    {
                       myConnection.Open();

                       SqlCommand cmd = new SqlCommand(sqlStatement, myConnection);
                       cmd.Parameters.AddWithValue("@numbOfMin", (object)numbOfMin ?? DBNull.Value);
                       cmd.Parameters.AddWithValue("@myCustomText", myCustomText ?? "");
                       SqlDataReader rdr = cmd.ExecuteReader();

                      while (rdr.Read())
                         {
                              myListOfAlerts.Add(new Alerts { MonitoringObjectId = rdr["MonitoringObjectId"].ToString(), AlertId = rdr["Id"].ToString(), AlertName = rdr["AlertStringName"].ToString() });
                        }
                     myConnection.Close();
                  }
                 return myListOfAlerts;                 
        }

        public static void CreateErrorEventLog(string eventInfo)
        {
            string SourceName = "ScomMonitorReset";
            string LogName = "Application";

            // Create the source, if it does not already exist.
            if (!EventLog.SourceExists(SourceName))
            {
                //An event log source should not be created and immediately used.
                //There is a latency time to enable the source, it should be created
                //prior to executing the application that uses the source.
                //Execute this sample a second time to use the new source.
                EventLog.CreateEventSource(SourceName, LogName);
            }

            EventLog.WriteEntry(SourceName, eventInfo, EventLogEntryType.Error, 333);
        }

        public static void CreateInfoEventLog(string eventInfo)
        {
            string SourceName = "ScomMonitorReset";
            string LogName = "Application";

            // Create the source, if it does not already exist.
            if (!EventLog.SourceExists(SourceName))
            {
                //An event log source should not be created and immediately used.
                //There is a latency time to enable the source, it should be created
                //prior to executing the application that uses the source.
                //Execute this sample a second time to use the new source.
                EventLog.CreateEventSource(SourceName, LogName);
            }

            EventLog.WriteEntry(SourceName, eventInfo, EventLogEntryType.Information, 777);
        }

        public static void CreateLicenseEventLog(string eventInfo)
        {
            string SourceName = "ScomMonitorReset";
            string LogName = "Application";

            // Create the source, if it does not already exist.
            if (!EventLog.SourceExists(SourceName))
            {
                //An event log source should not be created and immediately used.
                //There is a latency time to enable the source, it should be created
                //prior to executing the application that uses the source.
                //Execute this sample a second time to use the new source.
                EventLog.CreateEventSource(SourceName, LogName);
            }

            EventLog.WriteEntry(SourceName, eventInfo, EventLogEntryType.Error, 112);
        }

        public static void CreateServiceEventLog(string eventInfo)
        {
            string SourceName = "ScomMonitorReset";
            string LogName = "Application";

            // Create the source, if it does not already exist.
            if (!EventLog.SourceExists(SourceName))
            {
                //An event log source should not be created and immediately used.
                //There is a latency time to enable the source, it should be created
                //prior to executing the application that uses the source.
                //Execute this sample a second time to use the new source.
                EventLog.CreateEventSource(SourceName, LogName);
            }

            EventLog.WriteEntry(SourceName, eventInfo, EventLogEntryType.Information, 711);
        }
    }
}
