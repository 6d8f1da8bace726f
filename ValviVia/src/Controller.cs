/*
 * Starts and supervises background processing for one user. Startup reads the log level from a
 * config file, checks the credentials, and sets the session user on a short-lived connection. On
 * that connection it also reads ASYNCH_SESSIONS_MAX, clamped to 1–3, and then starts Run on a new
 * thread. Run starts an Acknowledger that fills acknowledgeQueue and, every 3 seconds,
 * ManageProcessorThreads hands one item to an idle Processor or starts a new one up to the limit.
 * Shared collections are locked on themselves, and in this class acknowledgeQueue is always taken
 * before a processor's queues. The loop ends and the application exits once OKToShutdown finds
 * every queue empty.
 */
using System;
using System.Data;
using System.Windows.Forms;
using System.Threading;
using System.Data.OracleClient;
using System.Xml;
using System.Collections.ObjectModel;
using System.IO;

namespace ValviVia
{
    public class Controller
    {
        /// <summary>
        /// Filled by the Acknowledger thread. ManageProcessorThreads takes items from its front and
        /// also moves every WaitQueue item back into it, all while holding its lock.
        /// </summary>
        public Collection<ProcessQueueItem> acknowledgeQueue = new Collection<ProcessQueueItem>();              // This is an adhoc queue, it is used to write asynchID's in order to pass to the processors
        /// <summary>
        /// This class only appends entries, one per started Processor, so its count is the number
        /// of processor threads started so far.
        /// </summary>
        public Collection<ProcessorQueueInformation> processors = new Collection<ProcessorQueueInformation>();  // This is a collection of queues, one for each processor thead.

        string localUserName = null;
        string schemaUserName = null;
        string schemaPassword = null;
        string dataSource = null;
        string queueFile = null;
        /// <summary>
        /// Guards Startup so at most one Run thread is started per Controller.
        /// </summary>
        Thread thread = null;
        /// <summary>
        /// Upper limit on processor threads; Startup may lower it from the system profile but never
        /// raises it above 3.
        /// </summary>
        int maxProcessors = 3;

        Acknowledger ack = null;
        Logging logger = null;

        public Controller()
        {
        }

        /// <summary>
        /// Character substitution through two tables. The first input character's position i in
        /// DecryptKey sets a rotation: doubling the table and taking 92 characters from i wraps
        /// past the end. Each later character is looked up in EncryptKey, and the rotated table's
        /// character at that position is appended. The first character yields no output, so the
        /// result is one shorter than the input. An unknown character shows a message box and
        /// returns "". An empty input makes Substring(0, 1) throw.
        /// </summary>
        public static string Decrypt(string input)
        {
            int i;
            String DecryptKey = "b]c-Qa&=Ug?h8L,HM9t+u*m}$C#o`k_lnOdI2e^f6P[RT|v!.NVW7<SXw x)y(zA{B0%sY5D/E>F1G\\Ji4jK@3p;q:rZ";
            String EncryptKey = "weE|v!b]c-q:rZP[Qa&=VWUg? x)y(zA{B$C>F1G^K@3p;DM9t+u/nOdH%sYo`f7<h8L062.Ni4RT5jk_l\\Jm}SXI,*#";

            String key = "";
            String copykeyTKEY = DecryptKey;
            String copykeyCKEY = EncryptKey;

            i = copykeyTKEY.IndexOf(input.Substring(0, 1));

            if (i < 0)
            {
                MessageBox.Show("Error in TKEY Index < 0 for " + input.Substring(0, 1) + " in " + copykeyTKEY);
                return "";
            }

            copykeyTKEY = copykeyTKEY + copykeyTKEY;
            copykeyTKEY = copykeyTKEY.Substring(i, 92);

            for (int x2 = 1; x2 < input.Length; x2++)
            {
                i = copykeyCKEY.IndexOf(input.Substring(x2, 1));

                if (i < 0)
                {
                    MessageBox.Show("Error in CKEY Index < 0 for '" + input.Substring(x2, 1) + "'\nString was '" + input + "'in " + copykeyCKEY);
                    return "";
                }
                key = key + copykeyTKEY.Substring(i, 1);
            }
            return key;
        }

        public void Startup(string _userName, string _SchemaOwnerName, string _SchemaOwnerPassword, string _dataSource, string localFile)
        {
            localUserName = _userName;
            schemaUserName = _SchemaOwnerName;
            schemaPassword = _SchemaOwnerPassword;
            dataSource = _dataSource;

            OracleConnection connection = null;
            try
            {
                queueFile = localFile;
                // Creates the per-user local application data folder if needed.
                if (!Directory.Exists(Application.LocalUserAppDataPath))
                {
                    Directory.CreateDirectory(Application.LocalUserAppDataPath);
                }

                // Defaults to error. A LoggingLevel element under the config root can select
                // "debug" or "information" (exact, case-sensitive match). Any other text, or a
                // file that fails to load or parse, leaves or resets the level to error.
                Logging.LogLevel logLevel = Logging.LogLevel.error;
                string logConfigFile = Application.StartupPath + "\\SylaTorConfig.xml";
                if (File.Exists(logConfigFile))
                {
                    try
                    {
                        XmlDocument doc = new XmlDocument();
                        doc.Load(logConfigFile);
                        XmlNode node = doc.DocumentElement.SelectSingleNode("LoggingLevel");
                        if (node != null && node.NodeType == XmlNodeType.Element)
                        {
                            switch (node.InnerText)
                            {
                                case "debug":
                                    logLevel = Logging.LogLevel.debug;
                                    break;
                                case "information":
                                    logLevel = Logging.LogLevel.information;
                                    break;
                                default:
                                    logLevel = Logging.LogLevel.error;
                                    break;
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                // The log file sits in the queue file's folder and is named after the user, so
                // user "ann" gets LogFileForann.txt.
                logger = new Logging(Path.GetDirectoryName(queueFile) + "\\LogFileFor" + _userName + ".txt", logLevel);

                logger.WriteToLogFile("Inside Controller.Startup", Logging.LogLevel.debug);

                // verify that we received a username
                if (localUserName == null || localUserName.Length < 1
                               || schemaUserName == null || schemaUserName.Length < 1
                               || schemaPassword == null || schemaPassword.Length < 1
                               || dataSource == null || dataSource.Length < 1)
                {
                    logger.WriteToLogFile("Unable to start ValviVia. Username, password or data source missing from command line", Logging.LogLevel.error);
                    MessageBox.Show("Unable to start ValviVia. Username, password or data source missing from command line", "SylaTor error");
                    // Returns right after asking the application to exit, so no worker thread is
                    // started.
                    Application.Exit();
                    return;
                }

                // Used only during startup and closed in the finally block; the Acknowledger and
                // each Processor open their own connections.
                string connectionString = "User Id=" + schemaUserName + "; Password=" + schemaPassword + "; Data Source=" + dataSource;

                connection = new OracleConnection(connectionString);
                if ((connection != null))
                {
                    connection.Open();
                }

                if (connection.State == ConnectionState.Open)
                {
                    logger.WriteToLogFile("Controller.Startup connection established for user \"" + schemaUserName + "\"", Logging.LogLevel.debug);

                    // This proc takes the change the application context of a client so that we
                    // can track what user is processing what async.
                    try
                    {
                        OracleCommand myCommand = new OracleCommand();
                        myCommand.Connection = connection;
                        myCommand.CommandText = "GLOBAL_SETTINGS.Set_Username";
                        myCommand.CommandType = CommandType.StoredProcedure;
                        OracleParameter localParameter = new OracleParameter("username_in", OracleType.VarChar);
                        localParameter.Direction = ParameterDirection.Input;
                        localParameter.Value = localUserName;
                        myCommand.Parameters.Add(localParameter);
                        OracleParameter localRetVal = new OracleParameter("retval", OracleType.Number);
                        localRetVal.Direction = ParameterDirection.ReturnValue;
                        myCommand.Parameters.Add(localRetVal);
                        myCommand.ExecuteNonQuery();
                    }
                    catch (Exception)
                    {
                        // Ignore any exception here
                    }

                    // Set the max processors for read from the system profile, default is 3.
                    OracleCommand cmd = connection.CreateCommand();
                    // Clamps the profile value to 1–3: "5" gives 3, "0" gives 1, "2" gives 2. A
                    // NULL, empty or non-numeric value or a missing row keeps the default 3.
                    cmd.CommandText = "SELECT profile_value FROM system_profile "
                                    + " WHERE upper(profile_id) = 'ASYNCH_SESSIONS_MAX'";
                    OracleDataReader reader = cmd.ExecuteReader();
                    if (reader.Read() && !reader.IsDBNull(0))
                    {
                        string s = reader.GetString(0);
                        if (s != null && s.Length > 0)
                        {
                            int profileValue = 0;
                            if (int.TryParse(s, out profileValue))
                            {
                                if (profileValue > 3)
                                {
                                    maxProcessors = 3;
                                }
                                else if (profileValue < 1)
                                {
                                    maxProcessors = 1;
                                }
                                else
                                {
                                    maxProcessors = profileValue;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // A connection that opened without reaching the Open state is logged and ends
                    // the application without starting Run.
                    logger.WriteToLogFile("Unable to connect to database using schema " + schemaUserName + ". For data source " + dataSource, Logging.LogLevel.error);
                    Application.Exit();
                    return;
                }

                // A second Startup call on the same Controller starts no second Run thread.
                if (thread == null)
                {
                    thread = new Thread(new ThreadStart(Run));
                    thread.Start();
                }

            }
            catch (Exception ex)
            {
                // Any failure during startup is logged, shown to the user, and ends the
                // application; the finally block still releases the connection.
                logger.WriteToLogFile("Error in Controller.Startup: " + ex.Message, Logging.LogLevel.error);
                MessageBox.Show("Error in Controller.Startup: " + ex.Message);
                Application.Exit();
            }
            finally
            {
                if (connection != null && connection.State == ConnectionState.Open)
                {
                    connection.Close();
                }
                if (connection != null)
                {
                    connection.Dispose();
                }
            }
        }

        /// <summary>
        /// Runs on the thread started by Startup. The Acknowledger receives acknowledgeQueue and
        /// this Controller's logger, so its claims show up in this class's queue and log.
        /// </summary>
        public void Run()
        {
            // this thread's only job is to run the Acknowledger.RunThread() which checks for new Asynch_ID to acknowledge.

            logger.WriteToLogFile("Inside Controller.Run", Logging.LogLevel.debug);

            ack = new Acknowledger(localUserName, schemaUserName, schemaPassword, dataSource, queueFile, acknowledgeQueue, logger);
            Thread writerThread = new Thread(new ThreadStart(ack.RunThread));
            writerThread.Start();

            // The first management pass comes 6 seconds after the acknowledger thread starts.
            Thread.Sleep(6000);         // Give the acknowledgement thread time to start.

            // OKToShutdown is checked after every three passes, about 9 seconds. If no work has
            // been queued by the first check, about 15 seconds after Run begins, the loop ends and
            // the application exits.
            do
            {
                ManageProcessorThreads();
                Thread.Sleep(3000);
                ManageProcessorThreads();
                Thread.Sleep(3000);
                ManageProcessorThreads();
                Thread.Sleep(3000);
            } while (!OKToShutdown());

            logger.WriteToLogFile("Inside Controller.Run Exiting", Logging.LogLevel.debug);

            // Signals were already sent inside OKToShutdown; exit is requested without waiting for
            // the worker threads to finish.
            Application.Exit();
        }

        /*****
         * 
         * This occurs when the acknowledgeQueue (sometimes called a general queue) receives asynchID's from the acknowledgement thread.
         * 
         *****/
        private void ManageProcessorThreads()
        {
            // Each call places at most one item: wait-queue items go back to the general queue
            // first, then the front item goes to an idle processor or a new one. Example: with 3
            // busy processors and maxProcessors 3, the item stays until a later pass finds an
            // empty Queue.
            logger.WriteToLogFile("Inside Controller.ManageProcessorThreads", Logging.LogLevel.debug);
            // First pull any waiting outstanding work that belongs in the acknowledgement queue back in to it.
            lock (acknowledgeQueue)
            {
                foreach (ProcessorQueueInformation info in processors)
                {
                    lock (info.WaitQueue)
                    {
                        while (info.WaitQueue.Count > 0)
                        {
                            // Taking from the front keeps each wait queue's order; its items land
                            // after whatever is already in the general queue.
                            ProcessQueueItem item = info.WaitQueue[0];
                            acknowledgeQueue.Add(item);
                            info.WaitQueue.RemoveAt(0);
                        }
                    }
                }

                // now for each item in the acknowledgement queue.
                if (acknowledgeQueue.Count > 0)
                {
                    bool found = false;

                    logger.WriteToLogFile("ManageProcessorThreads acknowledgeQueue.Count > 0", Logging.LogLevel.debug);

                    // first we look for a thread that is not currently doing any other work
                    foreach (ProcessorQueueInformation info in processors)
                    {
                        lock (info.Queue)
                        {
                            // Idle here means the processor's Queue is empty; the first such
                            // processor in creation order wins.
                            if (info.Queue.Count == 0)
                            {
                                logger.WriteToLogFile("ManageProcessorThreads found running thread with empty queue", Logging.LogLevel.debug);

                                ProcessQueueItem item = acknowledgeQueue[0];
                                acknowledgeQueue.RemoveAt(0);
                                info.Queue.Add(item);
                                found = true;
                                // Leaves after one assignment, so a backlog is spread at a rate of
                                // one item per pass.
                                break;
                            }
                        }
                    }

                    // else if we have less than maxProcessors  active we create a new one with a queue
                    // containing the asynchID.
                    if ((!found) && processors.Count < maxProcessors)
                    {
                        logger.WriteToLogFile("ManageProcessorThreads Creating new processor and adding to its queue", Logging.LogLevel.debug);

                        Collection<ProcessQueueItem> processQueue = new Collection<ProcessQueueItem>();
                        Collection<ProcessQueueItem> waitQueue = new Collection<ProcessQueueItem>();
                        // The new Processor gets its own Queue and WaitQueue, and its info entry
                        // is added before the thread starts, all while acknowledgeQueue is locked.
                        Processor processor = new Processor(localUserName, schemaUserName, schemaPassword, dataSource, queueFile, processQueue, waitQueue, logger);
                        ProcessQueueItem item = acknowledgeQueue[0];
                        acknowledgeQueue.RemoveAt(0);
                        processQueue.Add(item);
                        ProcessorQueueInformation info = new ProcessorQueueInformation();
                        info.Processor = processor;
                        info.Queue = processQueue;
                        info.WaitQueue = waitQueue;
                        processors.Add(info);
                        // A local variable hiding the Run thread field; the processor thread is
                        // not kept, only its info entry.
                        Thread thread = new Thread(new ThreadStart(processor.RunThread));
                        thread.Start();
                    }
                }

                // else we ignore it and try again in a few seconds.
            }
        }

        /// <summary>
        /// Shutdown needs an empty general queue and every processor queue and WaitQueue empty.
        /// When the answer is yes, the acknowledger and every processor are told
        /// to stop before the loop ends.
        /// </summary>
        private bool OKToShutdown()
        {
            // Stays false unless the general queue is empty, so a pending item always blocks
            // shutdown.
            bool ok = false;

            lock (acknowledgeQueue)
            {
                if (acknowledgeQueue.Count == 0)
                {
                    logger.WriteToLogFile("acknowledgeQueue.Count=" + acknowledgeQueue.Count, Logging.LogLevel.debug);

                    ok = true;
                    // Every processor is visited even after one fails the test, so each Queue
                    // count gets logged.
                    foreach (ProcessorQueueInformation info in processors)
                    {
                        lock (info.Queue)
                        {
                            logger.WriteToLogFile("info.Queue.Count=" + info.Queue.Count, Logging.LogLevel.debug);

                            if (info.Queue.Count > 0)
                            {
                                ok = false;
                            }
                        }
                        lock (info.WaitQueue)
                        {
                            if (info.WaitQueue.Count > 0)
                            {
                                ok = false;
                            }
                        }
                    }
                }
            }

            if (ok)
            {
                // Stop requests go out only after every queue was found empty, first to the
                // Acknowledger and then to each processor in creation order.
                ack.InitiateShutdown();
                foreach (ProcessorQueueInformation info in processors)
                {
                    info.Processor.InitiateShutdown();
                }
            }
            return ok;
        }
    }
}
