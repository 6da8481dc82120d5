/*
 * Runs a mail download as an Integration Services task. The settings live in private fields and
 * are shown in the designer's property grid, grouped under General, Connection and Authentication.
 * Validate runs before Execute and checks three things in order: that the server name resolves,
 * that the zip library loads, and that the download folder exists. Execute gives all of the
 * settings to a new MailDataReceiver that uses a fresh POPClient, then calls Receive. Any
 * exception from Receive becomes an error event and a Failure result.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using DownloadMailTask.Interfaces;
using DownloadMailTask.POP3Client;
using Microsoft.SqlServer.Dts.Runtime;

namespace DownloadMailTask
{
    /// <summary>
    /// The designer finds the editor type from the assembly-qualified name in UITypeName, so its
    /// version and public key token must match the built, signed assembly or the custom UI cannot
    /// load.
    /// </summary>
    [DtsTask(DisplayName = "Download Mail Task",
        IconResource = "DownloadMailTask.icon.ico",
        UITypeName = "DownloadMailTask.DownloadMailTaskUI," +
                     "DownloadMailTask,Version=1.0.0.0,Culture=neutral," + 
                     "PublicKeyToken=bb7cd1406e2749e1")]
    public class DownloadMailTask : Task, IDownloadMailTask
    {
        private string _account;
        private bool _deleteMessage;
        private string _downloadPath;
        private string _fileExtension;
        private string _password;
        private string _serverAddress;
        private bool _unzip;
        private bool _saveEmailFile;
        private string _fromFilter;

        #region IDownloadMailTask Members

        [Category("General")]
        [DisplayName("Delete Message")]
        public bool DeleteMessage
        {
            get { return _deleteMessage; }
            set { _deleteMessage = value; }
        }

        /// <summary>
        /// A new task starts with DontOverwriteExisting until the user picks another write option.
        /// </summary>
        private WriteOption _writeOption = WriteOption.DontOverwriteExisting;
        [Category("General")]
        [DisplayName("Write Options")]
        public WriteOption WriteOptions
        {
            get { return _writeOption; }
            set { _writeOption = value; }
        }

        [Category("General")]
        [DisplayName("Unzip Compressed Attachment")]
        public bool Unzip
        {
            get { return _unzip; }
            set { _unzip = value; }
        }

        [DisplayName("Server Address")]
        [Category("Connection")]
        public string ServerAddress
        {
            get { return _serverAddress; }
            set { _serverAddress = value; }
        }

        /// <summary>
        /// The default of 110 is the standard POP3 port, and Validate never checks the port value.
        /// </summary>
        private int _port = 110;
        [DisplayName("Port")]
        [Category("Connection")]
        public int Port
        {
            get { return _port; }
            set { _port = value; }
        }

        [Category("Authentication")]
        [DisplayName("User Name")]
        public string UserName
        {
            get { return _account; }
            set { _account = value; }
        }

        /// <summary>
        /// PasswordPropertyText masks the value in the property grid. The string itself is still
        /// held in plain form in _password.
        /// </summary>
        [DisplayName("Password")]
        [Category("Authentication")]
        [PasswordPropertyText(true)]
        public string Password
        {
            get { return _password; }
            set { _password = value; }
        }

        [Category("General")]
        [DisplayName("Attachment Extension")]
        public string FileAttachmentExtension
        {
            get { return _fileExtension; }
            set { _fileExtension = value; }
        }


        [Category("General")]
        [DisplayName("Download Directory")]
        public string DownloadPath
        {
            get { return _downloadPath; }
            set { _downloadPath = value; }
        }

        [Category("General")]
        [DisplayName("Save email file")]
        public bool SaveEmailFile
        {
            get { return _saveEmailFile; }
            set { _saveEmailFile = value; }
        }

        [Category("General")]
        [DisplayName("Filter Senders")]
        public string FromFilter
        {
            get { return _fromFilter; }
            set { _fromFilter = value; }
        }

        #endregion

        #region Overrides of Task

        /// <summary>
        /// Each run builds its own client and receiver from the current field values, so property
        /// changes take effect on the next execution. The arguments are positional: several share a
        /// type (string or bool), so swapping two of them still compiles but passes the wrong
        /// setting.
        /// </summary>
        public override DTSExecResult Execute(Connections connections,
                                              VariableDispenser variableDispenser,
                                              IDTSComponentEvents componentEvents,
                                              IDTSLogging log,
                                              object transaction)
        {
            var client = new POPClient();
            var dataReceiver =
                new MailDataReceiver(componentEvents,
                                     client,
                                     _serverAddress,
                                     _port,
                                     _account,
                                     _password,
                                     _deleteMessage,
                                     _fileExtension,
                                     _unzip,
                                     _downloadPath,
                                     _writeOption,
                                     _saveEmailFile,
                                     _fromFilter);

            try
            {
                dataReceiver.Receive();
            }
            catch (Exception e)
            {
                // Only the exception message reaches the event log, with error code 0 and no
                // subcomponent or help context, so inner exceptions and stack traces are not
                // reported.
                componentEvents.FireError(0, "", e.Message, "", 0);
                return DTSExecResult.Failure;
            }

            return DTSExecResult.Success;
        }

        /// <summary>
        /// The checks return at the first failure, so only one problem is reported per validation.
        /// For example, with a bad server name and a missing folder, only the server error appears.
        /// </summary>
        public override DTSExecResult Validate(Connections connections,
                                               VariableDispenser variableDispenser,
                                               IDTSComponentEvents componentEvents,
                                               IDTSLogging log)
        {
            // try to resolve the server address
            try
            {
                // This performs a live DNS lookup, so validation needs network access. An
                // unresolvable name, or a null address (an ArgumentNullException), lands in the
                // catch below.
                Dns.GetHostEntry(_serverAddress);
            }
            catch (Exception e)
            {
                componentEvents.FireError(0, "", "Invalid server address: " + e.Message, "", 0);
                return DTSExecResult.Failure;
            }

            // test that the required library can be loaded
            try
            {
                // Creating an instance makes the runtime load the SharpZipLib assembly now, rather
                // than in the middle of a download. The delegate keeps a load error inside this try.
                new Action(() => new ICSharpCode.SharpZipLib.Zip.FastZip())();
            }
            catch (Exception)
            {
                // Any exception from loading or constructing the zip type leads here. Its details
                // are dropped and only this fixed message is raised.
                componentEvents.FireError(0, "", "Unable to load ICsharpZipLib library", "", 0);
                return DTSExecResult.Failure;
            }

            // test that the download path exists
            if (!Directory.Exists(_downloadPath))
            {
                // Directory.Exists also returns false for a null path, so an unset DownloadPath
                // fails here.
                componentEvents.FireError(0, "", string.Format("Invalid download path {0}", _downloadPath), "", 0);
                return DTSExecResult.Failure;
            }

            // Success means only that the three checks passed. The credentials, the port and the
            // server's reachability over POP3 are first exercised in Execute.
            return DTSExecResult.Success;
        }

        #endregion
    }
}
