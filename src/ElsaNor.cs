/*
 * Runs as a Windows service that, on a repeating timer, uploads the .xml files in a configured
 * local folder to a fixed SFTP host and logs each step to a custom event log. OnStart reads
 * waiting_time_seconds and starts the timer. On each tick, OnTimer pauses the timer, reads the
 * folder, location, user, remote folder and password from appSettings, and hands them to
 * UploadFile. UploadFile connects, accepts the server only if its key appears in the known_hosts
 * file, changes to the remote folder and streams the files up. All steps write to the one shared
 * event log object.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.ServiceProcess;
using System.Timers;
using Renci.SshNet;
using System.IO;
using System.Linq;
using CredentialManagement;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace ElsaNor
{
    public class ElsaNor : ServiceBase
    {
        /// <summary>
        /// Created in OnStart; OnTimer stops and restarts it so one upload run finishes before the
        /// next interval begins.
        /// </summary>
        private Timer _Timer;
        private const string host = "sftp.upload-partner.example";
        private const int port = 22;
        private const string passwordName = "BridevioSFTPPassword";
        private EventLog eventLog1;



        /// <summary>
        /// Reports state changes to the Service Control Manager; ServiceStatus uses sequential
        /// layout so it marshals as the Win32 SERVICE_STATUS structure.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool SetServiceStatus(IntPtr handle, ref ServiceStatus serviceStatus);

        private ushort eventId = 1;

        private String eventSourceName = "BridevioSource";
        private String logName = "BridevioLog";

        private System.ComponentModel.IContainer components = null;

        public enum ServiceState
        {
            /// <summary>
            /// These values match the Win32 service state codes carried in dwCurrentState.
            /// </summary>
            SERVICE_STOPPED = 0x00000001,
            SERVICE_START_PENDING = 0x00000002,
            SERVICE_STOP_PENDING = 0x00000003,
            SERVICE_RUNNING = 0x00000004,
            SERVICE_CONTINUE_PENDING = 0x00000005,
            SERVICE_PAUSE_PENDING = 0x00000006,
            SERVICE_PAUSED = 0x00000007,
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct ServiceStatus
        {
            public int dwServiceType;
            public ServiceState dwCurrentState;
            public int dwControlsAccepted;
            public int dwWin32ExitCode;
            public int dwServiceSpecificExitCode;
            public int dwCheckPoint;
            public int dwWaitHint;
        };

        public ElsaNor(string[] args)
        {
            InitializeComponent();
            // The log object built by InitializeComponent is replaced here by a new one bound to
            // the custom source and log name, which every WriteEntry call then uses.
            eventLog1 = new EventLog();
            eventLog1.Source = eventSourceName;
            eventLog1.Log = logName;
        }

        protected override void OnStart(string[] args)
        {
            // Update the service state to Start Pending.
            ServiceStatus serviceStatus = new ServiceStatus();
            serviceStatus.dwCurrentState = ServiceState.SERVICE_START_PENDING;
            // Lets the Service Control Manager wait up to 100000 ms for the next status update
            // during start-up.
            serviceStatus.dwWaitHint = 100000;
            SetServiceStatus(this.ServiceHandle, ref serviceStatus);

            string waitingTime = ConfigurationManager.AppSettings["waiting_time_seconds"];
            // Seconds become milliseconds, so "30" gives 30000; a missing or non-numeric setting
            // makes int.Parse throw out of OnStart before the timer exists.
            int waitingTimeInt = int.Parse(waitingTime) * 1000;

            eventLog1.WriteEntry("Waiting Time Miliseconds: " + waitingTimeInt);

            _Timer = new Timer(waitingTimeInt);
            _Timer.Elapsed += new ElapsedEventHandler(this.OnTimer);
            _Timer.Enabled = true;

            // Update the service state to Running.
            serviceStatus.dwCurrentState = ServiceState.SERVICE_RUNNING;
            SetServiceStatus(this.ServiceHandle, ref serviceStatus);
        }

        // Resume from Paused state
        protected override void OnContinue()
        {

        }

        public void OnTimer(object sender, ElapsedEventArgs args)
        {
            // Stopping first keeps a slow upload from overlapping the next tick, and the interval
            // then counts from the end of this run.
            _Timer.Stop();

            // Errors are logged, not rethrown, so the restart at the end of this method is still
            // reached.
            try
            {
                // Only this entry carries an increasing event id; the other entries use the
                // default.
                eventLog1.WriteEntry("Monitoring the System: ", EventLogEntryType.Information, eventId++);

                string directory = ConfigurationManager.AppSettings["directory"];
                eventLog1.WriteEntry("Directory: " + directory);

                string location = ConfigurationManager.AppSettings["location"];
                eventLog1.WriteEntry("Location: " + location);

                string username = ConfigurationManager.AppSettings["username"];

                string sftp_directory = ConfigurationManager.AppSettings["sftp_directory"];
                eventLog1.WriteEntry("SFTP Directory: " + sftp_directory);

                string password = ConfigurationManager.AppSettings["password"];

                string waitingTime = ConfigurationManager.AppSettings["waiting_time_seconds"];
                eventLog1.WriteEntry("Wait time: " + waitingTime + " seconds");

                UploadFile(directory, location, username, sftp_directory, password, eventLog1);
            }
            catch (Exception e)
            {
                eventLog1.WriteEntry(e.Message);
                eventLog1.WriteEntry(e.ToString());

                eventLog1.WriteEntry(e.StackTrace);
            }

            _Timer.Start();
        }

        private static void UploadFile(string directory, string location, string username, string sftp_directory, string password, EventLog eventLog)
        {
            eventLog.WriteEntry("In UploadFile");
            // Both credentials are trimmed, and the using block disposes the client at the end of
            // each run, which closes the connection.
            using (var sftp = new SftpClient(host, port, username.Trim(), password.Trim()))
            {
                // The server is trusted only if its host key stands in the known_hosts file, as a
                // "host type key" line.
                sftp.HostKeyReceived += (sender, e) => e.CanTrust = File.ReadLines(ConfigurationManager.AppSettings["known_hosts"])
                    .Any(line => line.StartsWith(host + " ") && line.EndsWith(" " + Convert.ToBase64String(e.HostKey)));
                // The two settings are joined with no separator between them, so "/in/" and
                // "site1" give "/in/site1/".
                var remote_directory = sftp_directory.Trim() + location.Trim() + "/";
                // Any failure here ends the run for the remaining files, and that failure is only
                // logged.
                try
                {
                    sftp.Connect();

                    // Change the directory.
                    sftp.ChangeDirectory(remote_directory.Trim());

                    // Only the top folder is searched, and the local files are left in place, so
                    // each run uploads every .xml file still present.
                    String[] files = Directory.GetFiles(directory, "*.xml");

                    foreach (var file in files)
                    {
                        using (FileStream fs = new FileStream(file, FileMode.Open))
                        {
                            sftp.BufferSize = 4 * 1024; // bypass Payload error large files
                            // The remote name is the bare file name, placed in the directory
                            // chosen above.
                            sftp.UploadFile(fs, Path.GetFileName(file));
                            eventLog.WriteEntry(file);
                        }
                    }
                }
                catch (Exception e)
                {
                    eventLog.WriteEntry("An exception has been caught " + e.ToString());
                }
            }
        }

        // Load password stored in Windows Credentials
        private static String GetPassword()
        {
            // Reads the Windows Credential Manager entry whose target is passwordName.
            using (var cred = new Credential())
            {
                cred.Target = passwordName;
                cred.Load();
                return cred.Password;
            }
        }

        // Load username stored in Windows Credentials
        private static String GetUsername()
        {
            // Reads the same credential entry as GetPassword but returns its user name.
            using (var cred = new Credential())
            {
                cred.Target = passwordName;
                cred.Load();
                return cred.Username;
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Designer components are released only on a managed dispose, while base disposal runs
            // in both cases.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.eventLog1 = new System.Diagnostics.EventLog();
            ((System.ComponentModel.ISupportInitialize)(this.eventLog1)).BeginInit();
            // 
            // ElsaNor
            // 
            this.ServiceName = "ElsaNor";
            ((System.ComponentModel.ISupportInitialize)(this.eventLog1)).EndInit();

        }
    }
}
