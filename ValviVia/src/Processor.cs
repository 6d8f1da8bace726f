/*
 * Runs a polling loop that takes jobs from a shared in-memory queue, calls the matching Oracle
 * stored procedure for each over one connection, and then deletes the job from the queue and from
 * a queue file of one ID per line. The caller's collections are locked on themselves whenever they
 * are touched here; the shutdown flag has its own lock object. After each processed item the loop
 * sleeps five seconds. On an empty queue it stops if InitiateShutdown has set the flag, and
 * otherwise sleeps one second. The connection is closed and disposed when the loop ends or an
 * exception escapes it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.OracleClient;
using System.Threading;
using System.IO;
using System.Data;
using System.Windows.Forms;

namespace ValviVia
{
    public class Processor
    {
        private string localUserName;
        private string schemaUserName;
        private string schemaPassword;
        private string dataSource;
        /// <summary>
        /// Path of the queue file that RemoveFromQueueFile rewrites; RunThread also puts its
        /// default log file in this file's directory.
        /// </summary>
        private string queueFile;
        /// <summary>
        /// Pending items shared with the caller. The item at index 0 is always the one processed
        /// next, and it leaves the queue only after its procedure call completes or its type is
        /// unknown.
        /// </summary>
        private Collection<ProcessQueueItem> queue;
        /// <summary>
        /// Load items whose procedure returned -799 are appended here; this class never reads or
        /// removes from it.
        /// </summary>
        private Collection<ProcessQueueItem> queueForWaitingLoads;
        private OracleConnection connection;
        /// <summary>
        /// Written by InitiateShutdown and read by RunThread, both under localLockObject.
        /// </summary>
        private bool shutItDown;
        private Object localLockObject;
        /// <summary>
        /// May be null when passed in, in which case RunThread creates one.
        /// </summary>
        private Logging logger;

        /// <summary>
        /// Only stores its arguments; nothing is opened until RunThread. The collections are kept
        /// by reference, so items the caller adds later are seen by the loop.
        /// </summary>
        public Processor(string _userName, string _schemaOwner, string _schemaPassword, string _dataSource, string localFile, Collection<ProcessQueueItem> _myQueue, Collection<ProcessQueueItem> _queueForWaitingLoads, Logging log)
        {
            localUserName = _userName;
            schemaUserName = _schemaOwner;
            schemaPassword = _schemaPassword;
            dataSource = _dataSource;
            queueFile = localFile;

            queue = _myQueue;
            queueForWaitingLoads = _queueForWaitingLoads;
            logger = log;

            localLockObject = new Object();
        }

        /// <summary>
        /// Blocks until shutdown is requested on an empty queue, or until an exception escapes,
        /// which is logged as an error before the connection is released.
        /// </summary>
        public void RunThread()
        {
            if (logger == null)
            {
                // create the log file using the local username
                logger = new Logging(Path.GetDirectoryName(queueFile) + "\\LogFileFor" + localUserName + ".txt", Logging.LogLevel.debug);
            }
            if (logger == null)
            {
                MessageBox.Show("Could not create logger");
            }
            else
            {
                logger.WriteToLogFile("In Processor.RunThread", Logging.LogLevel.debug);
            }

            try
            {
                // E.g. owner S, password P and source D give "User Id=S; Password=P; Data
                // Source=D".
                string connectionString = "User Id=" + schemaUserName + "; Password=" + schemaPassword + "; Data Source=" + dataSource;

                connection = new OracleConnection(connectionString);
                if (connection != null)
                {
                    connection.Open();
                }
                // Any state other than Open becomes an exception, which the outer catch logs,
                // ending the thread.
                if (connection.State == ConnectionState.Open)
                {
                    logger.WriteToLogFile("Processor.RunThread connection established for user \"" + schemaUserName + "\"", Logging.LogLevel.debug);
                    // initialize the stored procedures
                    try
                    {
                        // Runs GLOBAL_SETTINGS.Set_Username once per connection; its numeric
                        // return value is bound but never read.
                        OracleCommand command = new OracleCommand();
                        command.Connection = connection;
                        command.CommandText = "GLOBAL_SETTINGS.Set_Username";
                        command.CommandType = CommandType.StoredProcedure;

                        OracleParameter myParam = new OracleParameter("username_in", OracleType.VarChar);
                        myParam.Direction = ParameterDirection.Input;
                        myParam.Value = localUserName;
                        command.Parameters.Add(myParam);

                        OracleParameter retVal = new OracleParameter("retval", OracleType.Number);
                        retVal.Direction = ParameterDirection.ReturnValue;
                        command.Parameters.Add(retVal);

                        command.ExecuteNonQuery();
                    }
                    catch (Exception e)
                    {
                        // The procedures still run, but without the session username set.
                        logger.WriteToLogFile("Error in Processor.RunThread setting the username: " + e.Message, Logging.LogLevel.error);
                    }

                    // The only exit is the shutdown break below; items are handled one at a time
                    // on this single connection.
                    while (true)
                    {
                        // get item off the queue
                        ProcessQueueItem item = GetNextQueueItem();
                        if (item != null)
                        {
                            logger.WriteToLogFile("In Processor.RunThread. Found an item in the queue about to process it", Logging.LogLevel.debug);
                            // process it
                            Process(item);
                            // The pause follows every item, whether or not its call succeeded; an
                            // item whose call threw is still at index 0 and is tried again after
                            // the pause.
                            Thread.Sleep(5000);
                        }
                        else
                        {
                            // exit on our schedule too
                            lock (localLockObject)
                            {
                                // The flag is checked only on an empty queue, so a shutdown
                                // request waits until all pending items are processed.
                                if (shutItDown)
                                {
                                    break;
                                }
                            }
                            // nothing to do sleep a little and come back...
                            Thread.Sleep(1000);

                        }
                    }
                }
                else
                {
                    throw new Exception("Could not get a connection to the database");
                }

            }
            catch (Exception e)
            {
                // error trace
                if (logger != null)
                {
                    logger.WriteToLogFile("Error in ProcessingThread.RunThread: " + e.Message, Logging.LogLevel.error);
                }
            }
            finally
            {
                // Runs on normal exit and after an exception, so a connection whose Open threw is
                // still disposed.
                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }

                    connection.Dispose();
                }
            }

        }

        /// <summary>
        /// The type number picks the procedure: 1 load, 2 to 4 clone, 5 delete, 6 approve
        /// descendants; other numbers are logged and removed from the queue unprocessed.
        /// </summary>
        private void Process(ProcessQueueItem item)
        {
            // Casting truncates toward zero, so a stored type of 2.9 is handled as 2.
            int asynchType = (int)item.AsynchType;
            logger.WriteToLogFile("In Processor.Process. for " + item.AsynchID + " Asynch type is " + asynchType, Logging.LogLevel.debug);

            switch (asynchType)
            {
                case 1:
                    // load
                    logger.WriteToLogFile("In Processor.Process. SynchronousLoad of " + item.AsynchID, Logging.LogLevel.debug);

                    // call the procedure
                    OracleParameter retValLoad = null;
                    // Declared outside the try so the command is disposed and the return value
                    // printed after a failure too.
                    OracleCommand command = null;
                    try
                    {
                        command = new OracleCommand();
                        command.Connection = connection;
                        command.CommandText = "SynchronousLoad";
                        command.CommandType = CommandType.StoredProcedure;

                        OracleParameter asynchLoadParam = new OracleParameter("load_id", OracleType.Number);
                        asynchLoadParam.Direction = ParameterDirection.Input;
                        asynchLoadParam.Value = item.AsynchID;
                        command.Parameters.Add(asynchLoadParam);

                        retValLoad = new OracleParameter("errors", OracleType.Number);
                        retValLoad.Direction = ParameterDirection.ReturnValue;
                        command.Parameters.Add(retValLoad);

                        command.ExecuteNonQuery();
                        // The return value is compared as text. An item returning "-799" is copied
                        // to the waiting queue and is then still removed from the main queue and
                        // the file like any other completed load.
                        if (retValLoad.Value.ToString() == "-799")
                        {
                            // add it to the list and we will process it all after the other files have loaded...
                            AddWaitQueueItem(item);
                        }
                        // If the call above threw, neither removal runs and the item stays at the
                        // head of the queue.
                        RemoveFromQueueFile(item.AsynchID);
                        RemoveQueueItem(item);
                    }
                    catch (System.Exception e)
                    {
                        logger.WriteToLogFile("Exception in Processor.Process during SynchronousLoad call: " + e.Message, Logging.LogLevel.error);
                        System.Console.WriteLine("Exception: {0}", e.ToString());
                    }
                    if (retValLoad != null)
                    {
                        System.Console.WriteLine("Retval was : " + retValLoad.Value);
                    }
                    if (command != null)
                    {
                        command.Dispose();
                    }
                    break;

                // Types 2, 3 and 4 share SynchronousClone, which also receives the type as
                // clone_type.
                case 2:
                case 3:
                case 4:
                    // clone - all use the same procedure
                    logger.WriteToLogFile("In Processor.Process. SynchronousClone of" + item.AsynchID, Logging.LogLevel.debug);

                    // call the procedure
                    OracleCommand cloneCommand = new OracleCommand();
                    cloneCommand.Connection = connection;
                    cloneCommand.CommandText = "SynchronousClone";
                    cloneCommand.CommandType = CommandType.StoredProcedure;

                    OracleParameter cloneNumberParam = new OracleParameter("clone_id", OracleType.Number);
                    cloneNumberParam.Direction = ParameterDirection.Input;
                    cloneNumberParam.Value = item.AsynchID;
                    cloneCommand.Parameters.Add(cloneNumberParam);

                    OracleParameter cloneTypeParam = new OracleParameter("clone_type", OracleType.Number);
                    cloneTypeParam.Direction = ParameterDirection.Input;
                    // Sends the stored double, not the truncated int used by the switch; e.g. type
                    // 2.5 selects this case and sends 2.5.
                    cloneTypeParam.Value = item.AsynchType;
                    cloneCommand.Parameters.Add(cloneTypeParam);

                    OracleParameter retValClone = new OracleParameter("errors", OracleType.Number);
                    retValClone.Direction = ParameterDirection.ReturnValue;
                    cloneCommand.Parameters.Add(retValClone);

                    try
                    {
                        // The errors return value is not checked; any completed call removes the
                        // item.
                        cloneCommand.ExecuteNonQuery();
                        RemoveFromQueueFile(item.AsynchID);
                        RemoveQueueItem(item);
                    }
                    catch (System.Exception e)
                    {
                        logger.WriteToLogFile("Exception in Processor.Process during SynchronousClone call: " + e.Message, Logging.LogLevel.error);
                        System.Console.WriteLine("Exception: {0}", e.ToString());
                    }
                    System.Console.WriteLine("Retval was : " + retValClone.Value);
                    cloneCommand.Dispose();
                    break;

                case 5:
                    // delete
                    logger.WriteToLogFile("In Processor.Process. SynchronousDelete of" + item.AsynchID, Logging.LogLevel.debug);

                    // call the procedure
                    OracleCommand deleteCommand = new OracleCommand();
                    deleteCommand.Connection = connection;
                    deleteCommand.CommandText = "SynchronousDelete";
                    deleteCommand.CommandType = CommandType.StoredProcedure;

                    OracleParameter deleteNumberParam = new OracleParameter("delete_id", OracleType.Number);
                    deleteNumberParam.Direction = ParameterDirection.Input;
                    deleteNumberParam.Value = item.AsynchID;
                    deleteCommand.Parameters.Add(deleteNumberParam);

                    OracleParameter retValDelete = new OracleParameter("errors", OracleType.Number);
                    retValDelete.Direction = ParameterDirection.ReturnValue;
                    deleteCommand.Parameters.Add(retValDelete);

                    try
                    {
                        // Same rule as the clone case: a completed call removes the item, and an
                        // exception leaves it at the queue head.
                        deleteCommand.ExecuteNonQuery();
                        RemoveFromQueueFile(item.AsynchID);
                        RemoveQueueItem(item);
                    }
                    catch (System.Exception e)
                    {
                        logger.WriteToLogFile("Exception in Processor.Process during SynchronousDelete call: " + e.Message, Logging.LogLevel.error);
                        System.Console.WriteLine("Exception: {0}", e.ToString());
                    }
                    System.Console.WriteLine("Retval was : " + retValDelete.Value);
                    deleteCommand.Dispose();
                    break;

                case 6:
                    // Approve Descendants
                    logger.WriteToLogFile("In Processor.Process. SynchronousApproveDescendants of" + item.AsynchID, Logging.LogLevel.debug);

                    // call the procedure
                    OracleCommand approveCommand = new OracleCommand();
                    approveCommand.Connection = connection;
                    approveCommand.CommandText = "SynchronousApproveDescendants";
                    approveCommand.CommandType = CommandType.StoredProcedure;

                    OracleParameter approveNumberParam = new OracleParameter("approve_id", OracleType.Number);
                    approveNumberParam.Direction = ParameterDirection.Input;
                    approveNumberParam.Value = item.AsynchID;
                    approveCommand.Parameters.Add(approveNumberParam);

                    OracleParameter retValApprove = new OracleParameter("errors", OracleType.Number);
                    retValApprove.Direction = ParameterDirection.ReturnValue;
                    approveCommand.Parameters.Add(retValApprove);

                    try
                    {
                        // Like the delete case, only an exception from the call keeps the item
                        // queued.
                        approveCommand.ExecuteNonQuery();
                        RemoveFromQueueFile(item.AsynchID);
                        RemoveQueueItem(item);
                    }
                    catch (System.Exception e)
                    {
                        logger.WriteToLogFile("Exception in Processor.Process during SynchronousApproveDescendants call: " + e.Message, Logging.LogLevel.error);
                        System.Console.WriteLine("Exception: {0}", e.ToString());
                    }
                    System.Console.WriteLine("Retval was : " + retValApprove.Value);
                    approveCommand.Dispose();
                    break;

                default:
                    // No procedure serves this type; it is dropped so later items are still processed.
                    logger.WriteToLogFile("In Processor.Process. Unknown asynch type " + asynchType + " of " + item.AsynchID + " removed from the queue", Logging.LogLevel.error);
                    RemoveFromQueueFile(item.AsynchID);
                    RemoveQueueItem(item);
                    break;
            }
        }

        /// <summary>
        /// Locks the waiting collection itself, so the add is exclusive only against other code
        /// that locks the same object.
        /// </summary>
        private void AddWaitQueueItem(ProcessQueueItem item)
        {
            lock (queueForWaitingLoads)
            {
                // should be safe since  we use this in the locks...
                queueForWaitingLoads.Add(item);
            }
        }
        
        /// <summary>
        /// Collection.Remove deletes the first element equal to item. ProcessQueueItem does not
        /// override Equals, so this is the very object GetNextQueueItem returned. If that object is
        /// already gone, nothing is removed.
        /// </summary>
        private void RemoveQueueItem(ProcessQueueItem item)
        {
            lock (queue)
            {
                // should be safe since  we use this in the lock...
                queue.Remove(item);
            }
        }
        /// <summary>
        /// Peeks at the head without removing it, returning null on an empty queue; the item stays
        /// in the shared queue while Process works on it.
        /// </summary>
        private ProcessQueueItem GetNextQueueItem()
        {
            ProcessQueueItem item = null;
            lock (queue)
            {
                if (queue.Count > 0)
                {
                    item = queue[0];
                }
            }
            return item;
        }
        /// <summary>
        /// Rewrites the queue file without every line whose number equals the given ID, all under
        /// the queue lock that reads and removals also take. Each line must parse as a double: a
        /// line that does not, a blank one included, throws, is logged, and leaves the file
        /// unchanged. If the ID is absent, the file is not rewritten.
        /// </summary>
        private void RemoveFromQueueFile(double _asynchID)
        {
            lock (queue)
            {
                try
                {
                bool change = false;
                Collection<string> lines = new Collection<string>();

                        // Read a text file line by line.
                        using (StreamReader textReader = File.OpenText(queueFile))
					    {
						    while( textReader.EndOfStream != true ) 
						    {
                                string textLine = textReader.ReadLine();
							    // read line and enter it in the collection
                                Double asynchID = Double.Parse( textLine );

				                // Exact numeric equality, so ID 42 matches both "42" and "042",
				                // and duplicates are all dropped.
				                if( asynchID.Equals( _asynchID ) )
						        {
							        // remove this one from the list
							        change = true;
						        }
                                else
						        {
                                    lines.Add( textLine );
						        }
                            }
						    textReader.Close();
						    textReader.Dispose();
                        }
                    // record change...
                    if (change)
                    {
                        // here's the delete...
                        using (TextWriter pw = new StreamWriter(queueFile, false))
                        {
                            // The writer was opened with append set to false, so the file is
                            // truncated and refilled with the kept lines in their original order;
                            // removing the last ID leaves an empty file.
                            foreach (string line in lines)
                            {
                                pw.WriteLine(line);
                            }
                            pw.Close();
                        }
                    }
                }
                catch (Exception e)
                {
                    logger.WriteToLogFile("Error while RemoveFromQueueFile: " + e.Message, Logging.LogLevel.error);
                }
            }
        }
        /// <summary>
        /// Returns at once without waiting for the loop. It needs a logger, so it must come after
        /// RunThread has created one if none was passed to the constructor.
        /// </summary>
        public void InitiateShutdown()
        {
            logger.WriteToLogFile("In Processor.InitiateShutdown", Logging.LogLevel.debug);
            lock (localLockObject)
            {
                shutItDown = true;
            }

        }
    }

}
