/*
 * Runs as a Windows service that periodically finds alerts, resets the health of each alert's
 * monitoring object, writes a configured text into one chosen alert field and logs each change.
 * OnStart reads the interval in minutes and starts a repeating timer; each tick runs OnTimer.
 * OnTimer first checks rocco.TurtlePower() and only then connects to the management server and
 * asks Alerts.GetAlerts for the alert list. Tick errors are logged and swallowed so later ticks
 * still run, while startup errors are logged and rethrown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Monitoring;
using System.Configuration;
using System.Timers;


namespace SCOMMonitorReset
{
    /// <summary>
    /// Service host class; OnStart must run before OnStop, since OnStop uses the timer that OnStart
    /// creates.
    /// </summary>
    public class SCOMMonitorReset : ServiceBase
    {
        /// <summary>
        /// Created in OnStart and stopped in OnStop.
        /// </summary>
        private System.Timers.Timer myTimer;

        public SCOMMonitorReset()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                // A missing setting converts to 0, and non-numeric text makes Convert throw. A
                // zero or negative interval makes the Timer throw. In each case the catch logs the
                // error and the start fails.
                int myinterval = Convert.ToInt32(ConfigurationManager.AppSettings["CheckForAlertsMinuteInterval"]);
                //convert to milisec
                myinterval = myinterval*60000;
                Alerts.CreateServiceEventLog("SCOMMonitorReset Service Started");
                // With a setting of 5 the interval is 5 × 60000 = 300000 ms; AutoReset defaults to
                // true, so Elapsed keeps firing every interval until Stop.
                myTimer = new System.Timers.Timer {Interval = myinterval};
                // The handler is attached before Start, so the first elapsed interval is already
                // handled.
                myTimer.Elapsed += OnTimer;
                myTimer.Start();
            }
            catch (Exception ex)
            {
                // Startup errors are logged and thrown again, so the service fails to start.
                Alerts.CreateErrorEventLog(ex.Message);
                throw;
            }
        }

        protected override void OnStop()
        {
            // Stops further Elapsed events; a tick already running in OnTimer is not interrupted.
            myTimer.Stop();
            Alerts.CreateServiceEventLog("SCOMMonitorReset Service Stopped");
        }

        /// <summary>
        /// Handles one timer tick: connects, loads the alert list, and for each alert resets its
        /// object's health, then stamps and updates the alert.
        /// </summary>
        public void OnTimer(object sender, ElapsedEventArgs args)
        {
            // An exception anywhere ends the rest of this tick, including alerts not yet
            // processed, but the timer keeps running and the next tick starts over.
            try
            {
                //validate ability of service to run
                if (rocco.TurtlePower())
                {
                    //get the settings for appsettings config
                    var myCustomField = ConfigurationManager.AppSettings["myCustomField"];
                    // Settings are read on every tick rather than once at start.
                    var myCustomText = ConfigurationManager.AppSettings["myCustomText"];
                    var mySCOMOpsDBServer = ConfigurationManager.AppSettings["SCOMOpsDBServer"];
                    var mySCOMOpsDBName = ConfigurationManager.AppSettings["SCOMOpsDBName"];
                    var mySCOMManagementServer = ConfigurationManager.AppSettings["SCOMManagementServer"];
                    // Passed on to GetAlerts as the raw string, without being parsed here.
                    var myNoMinAlerts = ConfigurationManager.AppSettings["NumberOfMinBackToCheckAlerts"];


                    //connect to SCOM and get the object
                    using var scomGrp = new ManagementGroup(mySCOMManagementServer);

                    //get the alert list
                    var myalertlist = Alerts.GetAlerts(mySCOMOpsDBServer, mySCOMOpsDBName, myCustomField, myCustomText, myNoMinAlerts);

                    // An empty list means no connection calls beyond creating the management
                    // group.
                    foreach (var a in myalertlist)
                    {

                        //get the monitoring object
                        var moc = new MonitoringObjectGenericCriteria("Id = '" + a.MonitoringObjectId + "'");
                        // The criteria filter on a single Id, so the reader yields only objects
                        // with that Id, or none.
                        var reader = scomGrp.EntityObjects.GetObjectReader<MonitoringObject>(moc, ObjectQueryOptions.Default);

                        // Objects whose IsAvailable is false are skipped and keep their current
                        // health state.
                        foreach (var monitoringObject in reader)
                        {
                            //if it's healthy then it will have IsAvailable set to true
                            if (monitoringObject.IsAvailable)
                            {
                                //reset monitor by issuing "Reset Health" command
                                monitoringObject.ResetMonitoringState();
                            }
                        }
                       
                        //get alert
                        //alert crtieria
                        var critAlert = new MonitoringAlertCriteria("Id = '" + a.AlertId + "'");

                        // new DateTime() is DateTime.MinValue, the earliest possible date.
                        foreach (var alert in scomGrp.OperationalData.GetMonitoringAlerts(critAlert, new DateTime()))
                        {
                            //add custom field
                            //1. TfsWorkItemOwner
                            //2. CustomField1
                            //3. CustomField2
                            //4. CustomField3
                            //5. CustomField4
                            //6. CustomField5
                            //7. CustomField6
                            //8. CustomField7
                            //9. CustomField8
                            //10. CustomField9
                            //11. CustomField10


                            switch (myCustomField)
                            {
                                    
                                // Matching is exact and case-sensitive; a value not listed here,
                                // or a missing setting, sets no field, but the alert is still
                                // updated and logged below.
                                case "TfsWorkItemOwner":
                                    alert.TfsWorkItemOwner = myCustomText;
                                    break;
                                case "CustomField1":
                                    alert.CustomField1 = myCustomText;
                                    break;
                                case "CustomField2":
                                    alert.CustomField2 = myCustomText;
                                    break;
                                case "CustomField3":
                                    alert.CustomField3 = myCustomText;
                                    break;
                                case "CustomField4":
                                    alert.CustomField4 = myCustomText;
                                    break;
                                case "CustomField5":
                                    alert.CustomField5 = myCustomText;
                                    break;
                                case "CustomField6":
                                    alert.CustomField6 = myCustomText;
                                    break;
                                case "CustomField7":
                                    alert.CustomField7 = myCustomText;
                                    break;
                                case "CustomField8":
                                    alert.CustomField8 = myCustomText;
                                    break;
                                case "CustomField9":
                                    alert.CustomField9 = myCustomText;
                                    break;
                                case "CustomField10":
                                    alert.CustomField10 = myCustomText;
                                    break;
                            }

                            // Writes the changed field back to the server with "Monitor Reset" as
                            // the update comment; without this call the assignment above is not
                            // saved.
                            alert.Update("Monitor Reset");

                            //send an event log entry
                            Alerts.CreateInfoEventLog(
                                "--SCOM Alert Monitor Reset-- \n\n Alert Name: " + alert.Name + "\n\n Closed By: " + alert.ResolvedBy +
                                "\n\n Monitoring Object Display Name: " + alert.MonitoringObjectDisplayName + 
                                "\n Monitoring Object Path: " + alert.MonitoringObjectPath  +
                                 "\n Alert Description: " + alert.Description);
                        }

                    }
                
                }
                else
                {
                    // Takes this branch when the check fails, so nothing connects to SCOM on this
                    // tick.
                    Alerts.CreateLicenseEventLog(
                        "Trial has expired or not licensed.  Go to www.vendor.example/shop to purchase a license");
                }

            }
            catch (Exception ex)
            {
                // Only the message is logged; the stack trace is dropped.
                Alerts.CreateErrorEventLog(ex.Message);
            }


        }

        #region Component Designer generated code

        /// <summary>
        /// Container created in InitializeComponent and released in Dispose.
        /// </summary>
        private IContainer components = null;
     
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) { components.Dispose(); }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets the service name to match the name used in the installer.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "SCOMMonitorReset";
        }



        #endregion

        



    }
}
