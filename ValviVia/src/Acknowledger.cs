/*
 * Polls the database for asynchronous jobs waiting for this user, claims them one at a time, and
 * passes each claimed job to a collection shared with its creator. RunThread opens a private
 * Oracle connection, tags the session with the local user name, and then loops over Acknowledge
 * until InitiateShutdown sets a flag. Acknowledge picks the lowest pending asynch_id and appends
 * it to the queue file. It then marks the row acknowledged and, only if that update changed a row,
 * adds a ProcessQueueItem to the shared collection and updates the status message. Acknowledge
 * needs the connection opened by RunThread.
 */
using System;
using System.Data;
using System.Windows.Forms;
using System.Threading;
using System.Data.OracleClient;
using System.Collections.ObjectModel;
using System.IO;

namespace ValviVia
{
    public class Acknowledger
    {
        /// <summary>
        /// Passed to GLOBAL_SETTINGS.Set_Username and, upper-cased, matched against
        /// asynch_processes.username when looking for work.
        /// </summary>
        private string localUserName = null;
        private string schemaUserName = null;
        private string schemaPassword = null;
        private string dataSource = null;
        /// <summary>
        /// Path of the text file that receives one line per asynch_id found by Acknowledge.
        /// </summary>
        private string queueFile = null;
        /// <summary>
        /// Collection owned by the creator (the Controller passes its acknowledgeQueue); it is also
        /// the lock object for queue-file writes, so both threads coordinate by locking this same
        /// instance.
        /// </summary>
        private Collection<ProcessQueueItem> generalQueue = null;
        /// <summary>
        /// Milliseconds slept after each poll; at 4000 one loop pass of three polls takes about 12
        /// seconds.
        /// </summary>
        private int waitPeriod = 4000;
        /// <summary>
        /// Created and opened by RunThread and reused by every Acknowledge call; Acknowledge throws
        /// if RunThread has not set it up.
        /// </summary>
        private OracleConnection connection;
        /// <summary>
        /// Set by InitiateShutdown on another thread and read by RunThread, both under
        /// localLockObject.
        /// </summary>
        private bool shutItDown;
        private object localLockObject = null;
        private Logging logger = null;

        /// <summary>
        /// Only stores its arguments; no database work happens until RunThread is run, normally on
        /// its own thread.
        /// </summary>
        public Acknowledger(string _userName, string _schemaOwner, string _schemaPassword, string _dataSource, string localFile, Collection<ProcessQueueItem> _generalQueue, Logging log)
        {
            logger = log;
            localUserName = _userName;
            schemaPassword = _schemaPassword;
            schemaUserName = _schemaOwner;
            dataSource = _dataSource;
            queueFile = localFile;
            generalQueue = _generalQueue;
            localLockObject = new object();
        }

        /// <summary>
        /// Thread entry point: any exception, including one thrown from Acknowledge, is logged and
        /// ends the thread, and the finally block closes and disposes the connection whatever
        /// happened.
        /// </summary>
        public void RunThread()
        {
            logger.WriteToLogFile("Inside Acknowledger.RunThread", Logging.LogLevel.debug);

            try
            {
                // Logs in as the schema owner; the local user name is applied to the session
                // separately through Set_Username.
                string connectionString = "User Id=" + schemaUserName + ";Password=" + schemaPassword + ";Data Source=" + dataSource;
                connection = new OracleConnection(connectionString);

                if ((connection != null))
                {
                    connection.Open();
                }

                // If the connection did not reach the Open state, no polling happens and control
                // goes straight to the finally block.
                if (connection.State == ConnectionState.Open)
                {
                    logger.WriteToLogFile("Acknowledger.RunThread connection established for user \"" + schemaUserName + "\"", Logging.LogLevel.debug);

                    // This proc takes the change the application context of a client so that we
                    // can track what user is processing what async.
                    try
                    {
                        // Failures here are swallowed, so polling still starts when the session
                        // user cannot be set.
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
                        // Ignore exception here
                    }

                    // The shutdown flag is checked only after three polls, so a stop request can
                    // wait up to about 12 seconds (3 × 4000 ms) plus query time.
                    while (true)
                    {
                        logger.WriteToLogFile("Inside Acknowledger.RunThread LOOP", Logging.LogLevel.debug);
                        // An exception escaping Acknowledge leaves this loop through the outer
                        // catch, which stops acknowledgement for the rest of the run.
                        Acknowledge();
                        Thread.Sleep(waitPeriod);
                        Acknowledge();
                        Thread.Sleep(waitPeriod);
                        Acknowledge();
                        Thread.Sleep(waitPeriod);

                        // Pairs with the lock in InitiateShutdown so the flag written on the other
                        // thread is read under the same lock.
                        lock (localLockObject)
                        {
                            // This thread will run until the primary thread tells us its time to stop
                            if (shutItDown)
                            {
                                break;
                            }
                        }
                    }
                    // Normal exit after shutdown; the finally block closes again only if the state
                    // is still Open, then disposes.
                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                logger.WriteToLogFile("Error in AcknowledgeThread.RunThread: " + ex.Message, Logging.LogLevel.error);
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
        /// Claims at most one asynch row per call. The select and the conditional update are
        /// separate steps, so another client can claim the same row in between; the update's row
        /// count decides who wins.
        /// </summary>
        private void Acknowledge()
        {
            logger.WriteToLogFile("Inside Acknowledger.Acknowledge", Logging.LogLevel.debug);
            if (connection == null)
            {
                logger.WriteToLogFile("connection was null in AcknowledgeThread.Acknowledge", Logging.LogLevel.error);
                throw new Exception("connection was null in AcknowledgeThread.Acknowledge");
            }
            if (connection.State != ConnectionState.Open)
            {
                throw new Exception("connection was not open in AcknowledgeThread.Acknowledge");
            }

            // Zero doubles as "nothing found": only a positive asynch_id read from the query moves
            // on to the claiming steps.
            double asynchID = 0;
            double asynchType = 0;

            // 14.4.1 
            // Determine the window in this desktop_process.  We will then send the desktop_process that we are only
            // interested in asynchs submitted from that desktop.   We need to pass this session information as
            // it will allow us to control and prioritize asynchs

            int desktopWindowHandle = Win32API.GetDesktopWindow();
            uint lpdwProcessId = 0;
            uint desktop_process_identifier = 0;

            // The returned value is written straight into the query text below, limiting rows to
            // those carrying this value or none.
            desktop_process_identifier = Win32API.GetWindowThreadProcessId(desktopWindowHandle, lpdwProcessId);

            OracleCommand command = connection.CreateCommand();

            // Inner query keeps the user's rows that are initiated but not acknowledged,
            // cancelled, completed or cleared, with Nvl treating NULL flags as 'n', sorted by
            // asynch_id; rownum = 1 outside the ordered subquery then yields the lowest id.
            // Example: pending ids 12 and 15 give 12.
            command.CommandText = "SELECT inner.asynch_id, inner.asynch_type "
                                + " FROM   (SELECT asynch_id, asynch_type "
                                + "      FROM asynch_processes "
                                + "     WHERE username = :user_name_in "
                                + "       AND Nvl(initiated, 'n') = 'y' "
                                + "       AND Nvl(acknowledged, 'n') <> 'y' "
                                + "       AND Nvl(cancel, 'n') <> 'y' "
                                + "       AND Nvl(completed, 'n') <> 'y' "
                                + "       AND Nvl(cleared, 'n') <> 'y' "
                                + "       AND (desktop_process_id = " + desktop_process_identifier + " OR desktop_process_id IS NULL) "
                                + "     ORDER BY asynch_id) inner "
                                + " WHERE rownum = 1";
            // Upper-casing means a local name "ann" matches a stored username 'ANN'.
            command.Parameters.AddWithValue("user_name_in", localUserName.ToUpper());

            OracleDataReader reader = command.ExecuteReader();
            if (reader.Read())
            {
                // Both columns are read as doubles and carried as doubles into the queue item.
                asynchID = reader.GetDouble(0);
                asynchType = reader.GetDouble(1);
            }
            reader.Dispose();

            command.Dispose();
            if (asynchID > 0)
            {
                logger.WriteToLogFile("Inside Acknowledger.Acknowledge found an unacknowledged Asynch_ID", Logging.LogLevel.debug);
                // The id is written to the file before the claim is attempted, so the file also
                // records ids that this client ends up not claiming.
                WriteToQueueFile(asynchID);

                int updated = 0;
                OracleCommand tryToAcknowledge = connection.CreateCommand();
                OracleTransaction transaction = connection.BeginTransaction();
                tryToAcknowledge.Transaction = transaction;
                // The repeated Nvl(acknowledged) test makes the update succeed only while the row
                // is still unclaimed; if another session acknowledged it first, zero rows change.
                tryToAcknowledge.CommandText = "UPDATE asynch_processes  "
                                              + "  SET acknowledged = 'y' "
                                              + "WHERE asynch_id = :asynch_id_in  "
                                              + "  AND Nvl(acknowledged, 'n') <> 'y'";
                tryToAcknowledge.Parameters.AddWithValue("asynch_id_in", asynchID);
                try
                {
                    updated = tryToAcknowledge.ExecuteNonQuery();
                    // Commits only this one-row update; the message update below uses a separate
                    // transaction.
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    logger.WriteToLogFile("Exception in Acknowledger.Acknowledge during acknowledged UPDATE:\n" + ex.Message, Logging.LogLevel.error);
                    // After a failure updated stays 0, so the job is neither queued nor given a
                    // status message.
                    transaction.Rollback();
                }
                finally
                {
                    tryToAcknowledge.Dispose();
                }

                //  We only write to the queue if we know, we updated the asynch_id to acknowledged = 'y'
                //  processmanager will check each asynch_id to see if it has been acknowledged prior to processing.
                if (updated > 0)
                {
                    // Locks the shared collection because the Controller thread removes items from
                    // it under the same lock.
                    lock (generalQueue)
                    {
                        ProcessQueueItem item = new ProcessQueueItem();
                        item.AsynchID = asynchID;
                        item.AsynchType = asynchType;
                        generalQueue.Add(item);
                    }

                    // Now update Asynch_messages so the status window can show the status.
                    OracleCommand tryToUpdateMessages = connection.CreateCommand();
                    // A new transaction, so a failed message update cannot undo the
                    // acknowledgement or the item already queued.
                    transaction = connection.BeginTransaction();
                    tryToUpdateMessages.Transaction = transaction;
                    // Changes every asynch_messages row for this id; zero matching rows is not
                    // treated as an error.
                    tryToUpdateMessages.CommandText = "UPDATE asynch_messages  "
                                                    + "   SET message = 'Server Acknowledged - Waiting to process'"
                                                    + " WHERE asynch_id = :asynch_id_in";
                    tryToUpdateMessages.Parameters.AddWithValue("asynch_id_in", asynchID);
                    try
                    {
                        tryToUpdateMessages.ExecuteNonQuery();
                        transaction.Commit();
                    }
                    catch (Exception ex)
                    {
                        logger.WriteToLogFile("Exception in Acknowledger.Acknowledge during message UPDATE:\n" + ex.Message, Logging.LogLevel.error);
                        transaction.Rollback();
                    }
                    finally
                    {
                        tryToUpdateMessages.Dispose();
                    }

                }
            }
            else
            {
                logger.WriteToLogFile("Inside Acknowledger.Acknowledge DID NOT FIND an unacknowledged Asynch_ID", Logging.LogLevel.debug);
            }
        }

        /// <summary>
        /// Only raises the flag; RunThread stops after finishing its current pass of three polls
        /// and then closes its connection.
        /// </summary>
        public void InitiateShutdown()
        {
            logger.WriteToLogFile("In Acknowledger.InitiateShutdown", Logging.LogLevel.debug);
            lock (localLockObject)
            {
                shutItDown = true;
            }
        }

        /// <summary>
        /// Opens the file in append mode, creating it if absent, and writes the id's default string
        /// form. Errors are logged and swallowed so the claim still goes ahead. Holding the
        /// generalQueue lock keeps the write from overlapping any change to that collection made
        /// under the same lock.
        /// </summary>
        private void WriteToQueueFile(double asynchID)
        {
            lock (generalQueue)
            {
                try
                {
                    using (StreamWriter queueWriter = new StreamWriter(queueFile, true))
                    {
                        queueWriter.WriteLine(asynchID.ToString());
                    }
                }
                catch (Exception ex)
                {
                    logger.WriteToLogFile("Error while writing to queue file: " + ex.Message, Logging.LogLevel.error);
                }
            }
        }

    }
}
