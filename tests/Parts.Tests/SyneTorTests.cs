/*
 * Renders a workflow through SyneTor against a SQLite file built from SyneTorSchema.sql, then
 * checks the node text, colours and link labels in the flow-chart control. The test seeds global
 * settings, the project's stored diagram, tasks, task instances, one workflow_task row and work
 * groups. IShowWorkflow then connects and opens the graphic, which is found among the
 * application's open forms and closed in finally, so a failed assertion does not leave it open. A
 * second test checks VLogger.ReplaceClientKey.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using AddFlow3Lib;
using AxAddFlow3Lib;
using Xunit;
using Zalsalin.APIWrapper;

namespace Parts.Tests
{
    public class SyneTorTests
    {
        /// <summary>
        /// Each task node's userData is its task id. A node linked from a task with tag 'users' is
        /// where the user or group names appear.
        /// </summary>
        private const string Diagram =
            "<diagram>" +
            "<node id='active' text='Review' userData='101'/><node id='activeUsers' text=''/>" +
            "<node id='overdue' text='Approve' userData='102'/>" +
            "<node id='done' text='Publish' userData='103'/><node id='doneUsers' text=''/>" +
            "<node id='planned' text='Archive' userData='104'/>" +
            "<node id='open' text='Sign' userData='105'/><node id='openUsers' text=''/>" +
            "<node id='twice' text='Check' userData='106'/>" +
            "<link src='active' dst='activeUsers' tag='users'/><link src='done' dst='doneUsers' tag='users'/>" +
            "<link src='open' dst='openUsers' tag='users'/>" +
            "</diagram>";

        [Fact]
        public void ShowWorkflowGraphicMarksEachTaskByItsStatus()
        {
            using (var dir = new TempFolder())
            {
                // The seed rows are inserted in one batch, with the diagram bound as $1 from its
                // UTF-8 bytes. Task 102's due time is already past while 101's lies far ahead, and
                // 103 has a completion time. Task 104 has only a workflow_task row, 105 has no
                // instance but two work groups, and 106 has two instances.
                string db = Database.Create(dir, "SyneTorSchema.sql");
                // ORACLE_SCHEMA and ORACLE_PASSWORD coded as the host stores them.
                Database.Execute(db, "INSERT INTO global VALUES ('ORACLE_SCHEMA', 'bButi3'), ('ORACLE_PASSWORD', 'b0FE*F&');" +
                    "INSERT INTO project VALUES (1, $1);" +
                    "INSERT INTO task VALUES (101, 'Review'), (102, 'Approve'), (103, 'Publish'), (104, 'Archive'), (105, 'Sign'), (106, 'Check');" +
                    "INSERT INTO task_instance VALUES (101, 50, 'a', 'ANNA', 'BERT', '2026-12-01 08:00:00', '2099-01-31 00:00:00', NULL);" +
                    "INSERT INTO task_instance VALUES (102, 50, 'a', 'ANNA', 'BERT', '2020-01-01 08:00:00', '2020-02-01 00:00:00', NULL);" +
                    "INSERT INTO task_instance VALUES (103, 50, 'c', 'CARL', 'BERT', '2026-11-01 08:00:00', NULL, '2026-11-03 16:30:00');" +
                    "INSERT INTO task_instance VALUES (106, 50, 'a', 'ANNA', 'BERT', '2026-12-02 08:00:00', NULL, NULL);" +
                    "INSERT INTO task_instance VALUES (106, 50, 'a', 'ANNA', 'BERT', '2026-12-01 08:00:00', NULL, NULL);" +
                    "INSERT INTO workflow_task VALUES (50, 104, 2, 'bday');" +
                    "INSERT INTO work_group VALUES (1, 'Editors'), (2, 'Legal');" +
                    "INSERT INTO task_work_group VALUES (105, 1), (105, 2);",
                    System.Text.Encoding.UTF8.GetBytes(Diagram));

                IShowWorkflow(db);
                // The graphic stays open as a form after the call, so the test takes the last
                // WorkflowGraphicHost among the open forms.
                Form host = Application.OpenForms.Cast<Form>().Last(f => f is SyneTor.WorkflowGraphicHost);
                try
                {
                    afNodes nodes = host.Controls.OfType<AxAddFlow>().Single().Nodes;
                    // Node items are numbered from 1 in document order: active 1, its users node
                    // 2, overdue 3, done 4, doneUsers 5, planned 6, open 7, openUsers 8, twice 9.
                    afNode active = nodes.Item(1), overdue = nodes.Item(3), done = nodes.Item(4), planned = nodes.Item(6), open = nodes.Item(7);

                    Assert.Equal("ACTIVE TASK\nReview\nStarted:" + Short(new DateTime(2026, 12, 1, 8, 0, 0)) +
                                 "\nDue:" + new DateTime(2099, 1, 31).ToShortDateString(), active.Text);
                    // Colours are compared as the raw integers the control reports. The active
                    // task uses 0x00FF00 at width 4, and the overdue task uses 0x0000FF.
                    Assert.Equal(0x00FF00, active.DrawColor);
                    Assert.Equal(4, active.DrawWidth);
                    Assert.Equal("ANNA", nodes.Item(2).Text);
                    // The label on the link from a task to its users node follows the task's
                    // state: 'Assigned to' when active, 'Completed by' when completed, and '(Pick
                    // Users)' when there is no instance.
                    Assert.Equal("Assigned to", active.OutLinks.Item(1).Text);

                    Assert.StartsWith("OVERDUE\nApprove", overdue.Text);
                    Assert.Equal(0x0000FF, overdue.DrawColor);

                    Assert.EndsWith("\nCompleted:" + Short(new DateTime(2026, 11, 3, 16, 30, 0)), done.Text);
                    Assert.Equal("Completed by", done.OutLinks.Item(1).Text);
                    Assert.Equal("CARL", nodes.Item(5).Text);

                    // A task with no instance but a workflow_task row shows its name and duration.
                    // A task with neither shows only its name.
                    Assert.Equal("Archive\n2 Business Days", planned.Text);
                    Assert.Equal("Sign", open.Text);
                    Assert.Equal("(Pick Users)", open.OutLinks.Item(1).Text);
                    // Each group name ends with a newline, including the last.
                    Assert.Equal("Editors\nLegal\n", nodes.Item(8).Text);
                    // Of several instances the last row read sets the text, without the others'.
                    Assert.Equal("ACTIVE TASK\nCheck\nStarted:" + Short(new DateTime(2026, 12, 1, 8, 0, 0)), nodes.Item(9).Text);
                }
                finally
                {
                    host.Close();
                }
            }
        }

        private static void IShowWorkflow(string db)
        {
            SyneTor.IShowZalsalinWorkflow workflow = new SyneTor.SyneTor();
            // The first argument is the SQLite file path.
            workflow.SetConnectData(db, "HOST", "hostpassword");
            // Project 1 and workflow id 50 match the seeded project, task_instance and
            // workflow_task rows.
            workflow.ShowWorkflowGraphic(1, 50, 10, 10, 800, 600);
        }

        private static string Short(DateTime date)
        {
            // Builds the culture's short date, a space, and the short time, which is the format
            // expected in the node text.
            return date.ToShortDateString() + " " + date.ToShortTimeString();
        }

        [Fact]
        public void ReplaceClientKeyDecodesAndRejectsShortValues()
        {
            var logger = new VLogger();
            Assert.Equal("OWNER", logger.ReplaceClientKey("bButi3"));
            // A one-character value gives an empty string rather than an error.
            Assert.Equal("", logger.ReplaceClientKey("b"));
        }
    }
}
