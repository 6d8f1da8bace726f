/*
 * Tests the ValviVia controller against a SQLite file built from ValviViaSchema.sql. The
 * controller takes the user's queued jobs from asynch_processes, acknowledges them, and runs the
 * procedure body stored for each job type. Tests either launch the built program under mono with
 * encrypted arguments, or call Controller.Startup directly and wait on its private thread. Private
 * members such as thread, logger, maxProcessors and OKToShutdown are reached through reflection.
 * Startup can show a message box, so tests that may hit one run it on a task with a time limit.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ValviVia;
using Xunit;

namespace Parts.Tests
{
    public class ValviViaTests
    {
        // "ANNA", "OWNER" and "secret" as the launching program encrypts them.
        private const string User = "b7tt7", Owner = "bButi3", Password = "b0FE*F&";

        private static string NewDatabase(TempFolder dir)
        {
            string db = Database.Create(dir, "ValviViaSchema.sql");
            // The controller's per-user queue file lives in this folder.
            Directory.CreateDirectory(dir["queue"]);
            return db;
        }

        private static void AddJob(string db, int id, int type)
        {
            // Each job belongs to the launching user, is marked initiated, and gets a 'Submitted'
            // message. $1 serves as the id in both statements.
            Database.Execute(db, "INSERT INTO asynch_processes (asynch_id, asynch_type, username, initiated) VALUES ($1, $2, 'ANNA', 'y');" +
                                 "INSERT INTO asynch_messages VALUES ($1, 'Submitted')", id, type);
        }

        private static object Field(object target, string name)
        {
            // Reads a private instance field by name. If the field is renamed, GetField returns
            // null and the call fails with NullReferenceException.
            return target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        /// <summary>Startup, then waits for the controller's Run thread to shut down.</summary>
        private static void RunController(string db, string queueFile)
        {
            var controller = new Controller();
            controller.Startup("ANNA", "OWNER", "secret", db, queueFile);
            // Join returns false after two minutes, which fails the test instead of letting it
            // hang.
            Assert.True(((Thread)Field(controller, "thread")).Join(TimeSpan.FromSeconds(120)), "the controller did not shut down");
        }

        [Fact]
        public void ProgramStartedAsUsersStartItCompletesAJobAndExits()
        {
            using (var dir = new TempFolder())
            {
                string db = NewDatabase(dir);
                AddJob(db, 7, 1);
                string exe = typeof(Controller).Assembly.Location;
                // The arguments are the encrypted user, owner and password, then the database path
                // and the queue folder. Here the program gets the folder, while Startup in the
                // other tests gets the queue file path.
                var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + User + " " + Owner + " \"" + Password + "\" \"" + db + "\" \"" + dir["queue"] + "\"");
                start.UseShellExecute = false;
                using (Process process = Process.Start(start))
                {
                    // 120000 ms, that is, two minutes.
                    Assert.True(process.WaitForExit(120000), "ValviVia did not exit");
                }
                // Job 7 is type 1, the type the load test routes through SynchronousLoad.
                Assert.Equal("y", Database.Scalar(db, "SELECT completed FROM asynch_processes WHERE asynch_id = 7"));
                // The queue file name is the user name followed by AsynchQueue.txt, and the file
                // is empty once the job has been processed.
                Assert.Equal("", File.ReadAllText(Path.Combine(dir["queue"], "ANNAAsynchQueue.txt")));
            }
        }

        [Fact]
        public void DecryptReadsTheLaunchersArguments()
        {
            Assert.Equal("ANNA", Controller.Decrypt(User));
            Assert.Equal("OWNER", Controller.Decrypt(Owner));
            Assert.Equal("secret", Controller.Decrypt(Password));
        }

        [Fact]
        public void StartupAcknowledgesAndProcessesEachTypeThroughItsProcedure()
        {
            using (var dir = new TempFolder())
            {
                string db = NewDatabase(dir);
                // Each procedure body is replaced with SQL that marks its own job completed and
                // writes the procedure's name into cleared, so the checks can tell which procedure
                // ran. :clone_id, :delete_id and :approve_id are parameters the controller binds,
                // and the final SELECT 0 is the body's result.
                Database.Execute(db, "UPDATE procedures SET body = $1 WHERE name = 'SynchronousClone'",
                    "UPDATE asynch_processes SET completed = 'y', cleared = 'SynchronousClone' WHERE asynch_id = :clone_id; SELECT 0");
                Database.Execute(db, "UPDATE procedures SET body = $1 WHERE name = 'SynchronousDelete'",
                    "UPDATE asynch_processes SET completed = 'y', cleared = 'SynchronousDelete' WHERE asynch_id = :delete_id; SELECT 0");
                Database.Execute(db, "UPDATE procedures SET body = $1 WHERE name = 'SynchronousApproveDescendants'",
                    "UPDATE asynch_processes SET completed = 'y', cleared = 'SynchronousApproveDescendants' WHERE asynch_id = :approve_id; SELECT 0");
                // Types 3, 5 and 6 go to the clone, delete and approve-descendants procedures, as
                // the cleared values checked below show.
                AddJob(db, 1, 3);
                AddJob(db, 2, 5);
                AddJob(db, 3, 6);
                // A type no procedure serves is dropped, so the queue still empties.
                AddJob(db, 5, 9);
                // Job 4 belongs to another user and gets no message, so it must stay
                // unacknowledged.
                Database.Execute(db, "INSERT INTO asynch_processes (asynch_id, asynch_type, username, initiated) VALUES (4, 5, 'OTHER', 'y')");
                string queueFile = Path.Combine(dir["queue"], "ANNAAsynchQueue.txt");

                RunController(db, queueFile);

                Assert.Equal("SynchronousClone", Database.Scalar(db, "SELECT cleared FROM asynch_processes WHERE asynch_id = 1"));
                Assert.Equal("SynchronousDelete", Database.Scalar(db, "SELECT cleared FROM asynch_processes WHERE asynch_id = 2"));
                Assert.Equal("SynchronousApproveDescendants", Database.Scalar(db, "SELECT cleared FROM asynch_processes WHERE asynch_id = 3"));
                // There are four acknowledgements, for jobs 1, 2, 3 and 5. The unserved type 9 job
                // is counted, but the other user's job 4 is not.
                Assert.Equal(4L, Database.Scalar(db, "SELECT count(*) FROM asynch_messages WHERE message = 'Server Acknowledged - Waiting to process'"));
                Assert.Equal(DBNull.Value, Database.Scalar(db, "SELECT acknowledged FROM asynch_processes WHERE asynch_id = 4"));
                Assert.Equal("", File.ReadAllText(queueFile));
            }
        }

        [Fact]
        public void WaitingLoadIsRunAgainBeforeShutdown()
        {
            using (var dir = new TempFolder())
            {
                string db = NewDatabase(dir);
                // The first call answers -799 (wait); the second completes the load.
                Database.Execute(db, "UPDATE procedures SET body = $1 WHERE name = 'SynchronousLoad'",
                    "UPDATE asynch_processes SET completed = CASE WHEN cleared = 'w' THEN 'y' END, cleared = 'w' WHERE asynch_id = :load_id;" +
                    "SELECT CASE WHEN completed = 'y' THEN 0 ELSE -799 END FROM asynch_processes WHERE asynch_id = :load_id");
                // The load body uses cleared as a visit marker. The first call sets it to 'w' and
                // leaves completed NULL, so the SELECT gives -799. The next call sees 'w', sets
                // completed to 'y', and the SELECT gives 0.
                AddJob(db, 9, 1);
                RunController(db, Path.Combine(dir["queue"], "ANNAAsynchQueue.txt"));
                Assert.Equal("y", Database.Scalar(db, "SELECT completed FROM asynch_processes WHERE asynch_id = 9"));

                // A load on a wait list keeps the controller from shutting down.
                var controller = new Controller();
                // A controller that was never started is given one processor whose wait queue
                // holds job 9 and whose main queue is empty.
                var waiting = new Collection<ProcessQueueItem> { new ProcessQueueItem { AsynchID = 9, AsynchType = 1 } };
                controller.processors.Add(new ProcessorQueueInformation { Queue = new Collection<ProcessQueueItem>(), WaitQueue = waiting });
                typeof(Controller).GetField("logger", BindingFlags.NonPublic | BindingFlags.Instance)
                    .SetValue(controller, new Logging(dir["log.txt"], Logging.LogLevel.error));
                MethodInfo okToShutdown = typeof(Controller).GetMethod("OKToShutdown", BindingFlags.NonPublic | BindingFlags.Instance);
                // Even with an empty main queue, a non-empty wait queue makes OKToShutdown return
                // false.
                Assert.False((bool)okToShutdown.Invoke(controller, null));
            }
        }

        [Fact]
        public void StartupWithoutAUserNameStartsNothing()
        {
            using (var dir = new TempFolder())
            {
                string db = NewDatabase(dir);
                var controller = new Controller();
                Task startup = Task.Run(() => controller.Startup("", "OWNER", "secret", db, Path.Combine(dir["queue"], "q.txt")));
                // The message box that reports the missing name is closed as a user would.
                for (int i = 0; i < 100 && !startup.IsCompleted; i++)
                {
                    Thread.Sleep(200);
                    foreach (Form box in Application.OpenForms.Cast<Form>().ToList())
                    {
                        box.BeginInvoke(new Action(box.Close));
                    }
                }
                Assert.True(startup.Wait(TimeSpan.FromSeconds(5)), "Startup did not finish");
                // No thread was created, so the controller loop never started.
                Assert.Null(Field(controller, "thread"));
            }
        }

        [Fact]
        public void SessionsMaxIsClampedAndDefaultsToThree()
        {
            using (var dir = new TempFolder())
            {
                string db = NewDatabase(dir);
                // profile_value 7 gives 3, 0 gives 1, 2 stays 2, and NULL gives the default of 3.
                // The value is therefore kept within 1 to 3.
                Assert.Equal(3, MaxProcessorsFor(db, dir, "7"));
                Assert.Equal(1, MaxProcessorsFor(db, dir, "0"));
                Assert.Equal(2, MaxProcessorsFor(db, dir, "2"));
                Assert.Equal(3, MaxProcessorsFor(db, dir, null));
            }
        }

        private static int MaxProcessorsFor(string db, TempFolder dir, string value)
        {
            // The cast lets a null value bind as DBNull.Value. The statement has no WHERE, so
            // every system_profile row gets the value.
            Database.Execute(db, "UPDATE system_profile SET profile_value = $1", (object)value ?? DBNull.Value);
            var controller = new Controller();
            // A thread already set keeps Startup from starting the controller loop.
            typeof(Controller).GetField("thread", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(controller, new Thread(() => { }));
            // A failing Startup opens a message box, so it runs aside and is given a time limit.
            Task startup = Task.Run(() => controller.Startup("ANNA", "OWNER", "secret", db, Path.Combine(dir["queue"], "q.txt")));
            Assert.True(startup.Wait(TimeSpan.FromSeconds(20)), "Startup did not finish");
            // Reads the count Startup stored from system_profile.
            return (int)Field(controller, "maxProcessors");
        }
    }
}
