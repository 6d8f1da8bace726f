/*
 * Hosts an AddFlow diagram control in a form and overlays each task node with workflow status from
 * Oracle. LoadFile records the workflow id, loads the diagram file, locks every node against
 * selection and resizing, then passes each node to SetTaskDetails. SetTaskDetails reads the task
 * instances for the task id held in the node's UserData. It lets BuildNodeText and
 * GetTaskDurationOverride compose the shown text, and sets colour and width itself. It then fills
 * the node reached by any outgoing link tagged "users" with the assignee or with GetUserList's
 * work group names. All queries share the one connection passed to LoadFile and the workflowId
 * field it sets.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.Data.OracleClient;
using AddFlow3Lib;

namespace SyneTor
{
	public class WorkflowGraphicHost : System.Windows.Forms.Form
	{
		/// <summary>
		/// Set by LoadFile before any node is processed and bound as :workflowId in the per-node
		/// queries; 0.0 until then.
		/// </summary>
		double		workflowId = 0.0;

		#region Controls
		
		private AxAddFlow3Lib.AxAddFlow axAddFlow1;
		#endregion

		private System.ComponentModel.IContainer components = null;

		public WorkflowGraphicHost()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			// Applied after InitializeComponent, which creates the control.
			this.axAddFlow1.MultiSel = true;
			this.axAddFlow1.CanReflexLink = false;
			this.axAddFlow1.CanMultiLink = false;
			this.axAddFlow1.Transparent = false;
		}

		/// <summary>
		/// Repaint stays off while nodes change and is restored in finally, even when loading or a
		/// node fails; errors are shown, not thrown.
		/// </summary>
		public void LoadFile(string fileName, double _workflowId, OracleConnection connection)
		{
			try
			{
				//set the repaint to false
				this.axAddFlow1.Repaint = false;

				//Do this first
				this.workflowId = _workflowId;
				this.axAddFlow1.DisplayHandles = false;

				//Load file
				this.axAddFlow1.LoadFile(fileName);

				//set the appropriate text and data fields
				int nodeCount = this.axAddFlow1.Nodes.Count;
				// AddFlow collections are indexed from 1 here, so the loops run from 1 through
				// Count.
				for(int i = 1;i<=nodeCount;i++)
				{
					afNode node = this.axAddFlow1.Nodes.Item(i);
					node.Selected = false;
					node.Selectable = false;
					node.Sizeable = false;
				}

				nodeCount = this.axAddFlow1.Nodes.Count;
				for(int i = 1;i<=nodeCount;i++)
				{
					afNode node = this.axAddFlow1.Nodes.Item(i);
					if (node != null)
					{
						this.SetTaskDetails(node, connection);
					}
				}
			}
			catch(System.Exception ex)
			{
				MessageBox.Show("Error while calling LoadFile: " + ex.Message);
			}
			finally
			{
				//Set repaint to true
				this.axAddFlow1.Repaint = true;
			}
		}

		/// <summary>
		/// Appends each work group name linked to the task, plus a newline, unless the text already
		/// contains that name as a substring. For example, text holding Sales skips a group named
		/// Sale but appends Audit. On a query error the text built so far is returned.
		/// </summary>
		private string GetUserList(double taskId, OracleConnection connection, string nodeText)
		{

			string newNodeText = nodeText;
			
			OracleDataReader rdr = null;
			
			string sqlText = "SELECT wg.work_group_name FROM work_group wg, task_work_group twg WHERE twg.task_id = :taskId AND twg.work_group_id =wg.work_group_id";

			try
			{

				OracleCommand cmd = connection.CreateCommand();
				cmd.CommandType = CommandType.Text;
				cmd.CommandText = sqlText;
				cmd.Parameters.AddWithValue("taskId", taskId);

				rdr = cmd.ExecuteReader();

				while (rdr.Read())
				{
					string userList = rdr.GetString(0);
					if (!newNodeText.Contains(userList))
					{
						newNodeText += userList + "\n";
					}
				}
				
			}
			catch(System.Exception ex)
			{
				MessageBox.Show("Error while getting workgroup user list data: " + ex.Message);
			} 
			finally
			{
				if (rdr != null)
					rdr.Close();
			}

			return newNodeText;

		}

		/// <summary>
		/// Returns the task's duration override in the current workflow as text, or an empty string
		/// when no row has a non-empty duration_flag or the query fails. The flag picks the unit
		/// and a duration above 1 adds an s: 3 with bday gives "3 Business Days", 1 with cday gives
		/// "1 Day", 2 with week gives "2 Weeks".
		/// </summary>
		private string GetTaskDurationOverride(double taskId, OracleConnection connection)
		{
			string nodeText = "";

			OracleDataReader rdr = null;
			
			string sqlText = "SELECT duration, duration_flag FROM workflow_task WHERE workflow_id = :workflowId"
								+ " AND task_id = :taskId AND duration_flag is not null and length(duration_flag) > 0";

			try
			{

				OracleCommand cmd = connection.CreateCommand();
				cmd.CommandType = CommandType.Text;
				cmd.CommandText = sqlText;
				cmd.Parameters.AddWithValue("workflowId", this.workflowId);
				cmd.Parameters.AddWithValue("taskId", taskId);

				rdr = cmd.ExecuteReader();

				if (rdr.Read())
				{
					double duration = rdr.GetDouble(0);
					nodeText = duration.ToString();
					
					string durationFlag = rdr.GetString(1);
					bool isPlural = duration>1;
					switch(durationFlag)
					{
						case "bday":
							nodeText += " Business Day";
							break;
						case "cday":
							nodeText += " Day";
							break;
						case "week":
							nodeText += " Week";
							break;
					}

					if (isPlural)
					{
						nodeText += "s";
					}
				}
				
			}
			catch(System.Exception ex)
			{
				MessageBox.Show("Error while getting task duration override data: " + ex.Message);
			} 
			finally
			{
				if (rdr != null)
					rdr.Close();
			}

			return nodeText;
		}

		/// <summary>
		/// Composes node text from the reader row SetTaskDetails has positioned: column 0 status, 3
		/// to 5 start, due and complete dates, 6 task name, 7 task id. Returns originalText
		/// unchanged when the status is null or empty or an error occurs; isOverdue is set only for
		/// an active task past its due date.
		/// </summary>
		private string BuildNodeText(string originalText, OracleDataReader rdr, OracleConnection connection, out bool isOverdue)
		{
			isOverdue = false;
			
			try
			{
				string userStatus = "";
				if (!rdr.IsDBNull(0))
				{
					userStatus = rdr.GetString(0);
					if (userStatus != null && userStatus.Length > 0)
					{
						// This default stands for a missing date; each later test uses >
						// defaultDate, so a null column adds no line.
						DateTime defaultDate = new DateTime(1900,1,1);
						string nodeText = "";

						DateTime startDate = defaultDate;
						if (!rdr.IsDBNull(3))
						{
							startDate = rdr.GetDateTime(3);
						}

						DateTime dueDate = defaultDate;
						if (!rdr.IsDBNull(4))
						{
							dueDate = rdr.GetDateTime(4);
						}
						
						DateTime completeDate = defaultDate;
						if (!rdr.IsDBNull(5))
						{
							completeDate = rdr.GetDateTime(5);
						}

						if (userStatus.CompareTo("a") == 0)
						{
							// For example, status a with a due date yesterday starts the text with
							// OVERDUE; with no due date it starts with ACTIVE TASK.
							if (dueDate > defaultDate && dueDate < DateTime.Now)
							{
								isOverdue = true;
								nodeText += "OVERDUE\n";
							}
							else
							{
								nodeText += "ACTIVE TASK\n";
							}
						}
						
						//Get the task duration override
						double taskId = rdr.GetDouble(7);
						// This nested query runs on the same connection while the caller's reader
						// is open. An override replaces the diagram text with the task name and
						// override on two lines. A result might read OVERDUE, then task name, then
						// 3 Business Days, then Started and Due lines, each on its own line.
						string userOverride = this.GetTaskDurationOverride(taskId, connection);
						
						if (userOverride.Length > 0)
						{
							string taskName = rdr.GetString(6);
							nodeText += taskName + "\n";
							nodeText += userOverride;
						}
						else
						{
							nodeText += originalText;
						}
						
						if (startDate > defaultDate)
						{
							nodeText += "\nStarted:" + startDate.ToShortDateString() + " " + startDate.ToShortTimeString();
						}

						if (dueDate > defaultDate)
						{
							nodeText += "\nDue:" + dueDate.ToShortDateString();
						}
						
						// The completion line is added only for status c with a completion date.
						if (userStatus.CompareTo("c") == 0)
						{
							if (completeDate > defaultDate)
							{
								nodeText += "\nCompleted:" + completeDate.ToShortDateString() + " " + completeDate.ToShortTimeString();
							}
						}
						
						return nodeText;
					}
				}
			}
			catch(System.Exception ex)
			{
				MessageBox.Show("Error: " + ex.Message);
			}
			
			return originalText;

		}

		/// <summary>
		/// Updates one node from its task instances in the current workflow, taking node.UserData
		/// as the task id.
		/// </summary>
		private void SetTaskDetails(AddFlow3Lib.afNode node, OracleConnection connection)
		{
			OracleDataReader rdr = null;
			OracleDataReader rdr2 = null;

			string userName = "";	
			string linkTitleText = "(Pick Users)";
			try
			{
				node.Hidden = false;
				node.Selected = true;

				double taskId = node.UserData;
				
				// Rows come newest start first and each row overwrites node.Text, so the final
				// text comes from the last row read. The assignee comes from the last a or c row;
				// colour and width, once set, are not reset by later rows.
				string sqlText = "SELECT ti.status, ti.username, ti.assigned_by, ti.start_date, ti.due_date, ti.complete_date, t.task_name, ti.task_id FROM task_instance ti, task t WHERE ti.task_id = :taskId"
								+ " AND workflow_id = :workflowId"
								+ " AND t.task_id = ti.task_id ORDER BY ti.start_date desc";

				OracleCommand cmd = connection.CreateCommand();
				cmd.CommandType = CommandType.Text;
				cmd.CommandText = sqlText;
				cmd.Parameters.AddWithValue("taskId", taskId);
				cmd.Parameters.AddWithValue("workflowId", this.workflowId);

				rdr = cmd.ExecuteReader();

				if (rdr.HasRows)
				{
					// Each row's text is built from the diagram's own text, not from the last row's.
					string originalText = node.Text;
					while(rdr.Read())
					{
						bool isOverdue = false;
						string nodeText = BuildNodeText(originalText, rdr, connection, out isOverdue);
						node.Text = nodeText;
						
						string nodeStatus = rdr.IsDBNull(0) ? "" : rdr.GetString(0);
						
						if (nodeStatus.CompareTo("a") == 0)
						{
							// The overdue check below runs after this, so an overdue active task
							// ends with the overdue colour.
							node.DrawColor = 0x00FF00;
							node.DrawWidth = 4;
							linkTitleText = "Assigned to";
							userName = rdr.GetString(1);
						}
						else if (nodeStatus.CompareTo("c") == 0)
						{
							linkTitleText = "Completed by";
							userName = rdr.GetString(1);
						}

						if (isOverdue)
						{
							node.DrawColor = 0x0000FF;
							node.DrawWidth = 4;
						}
					}
				}
				else
				{
					//Get the task name and show it instead
					string userOverride = this.GetTaskDurationOverride(taskId, connection);
					if (userOverride != null && userOverride.Length > 0)
					{
						string sqlText2 = "SELECT task_name FROM task WHERE task_id = :taskId";

						OracleCommand cmd2 = connection.CreateCommand();
						cmd2.CommandType = CommandType.Text;
						cmd2.CommandText = sqlText2;
						cmd2.Parameters.AddWithValue("taskId", taskId);

						rdr2 = cmd2.ExecuteReader();

						if (rdr2.Read())
						{
							string taskName = rdr2.GetString(0);
							if (taskName != null && taskName.Length > 0)
							{
								node.Text = taskName + "\n" + userOverride;
							}
						}
					}
				}

				//Set the node for the Users list
				afLinks links = node.OutLinks;
				for(int i=1;i<=links.Count;i++)
				{
					afLink link = links.Item(i);
					if (link.Tag == "users")
					{
						afNode dstNode = link.Dst;
						if (userName.Length > 0)
						{
							dstNode.Text = userName;
						}
						else
						{
							//Get list of users first
							dstNode.Text = GetUserList(taskId, connection, dstNode.Text);
						}
						link.Text = linkTitleText;
					}
				}

				node.Selected = false;


			}
			catch(System.Exception ex)
			{
				MessageBox.Show("Error while adjusting node: " + ex.Message);
			}
			finally
			{
				if (rdr != null)
				{
					rdr.Close();
				}
				if (rdr2 != null)
				{
					rdr2.Close();
				}
			}

		}

		/// <summary>
		/// Keeps the AddFlow control filling the client area, including after ShowWorkflowGraphic
		/// sets the form's size.
		/// </summary>
		private void WorkflowGraphicHost_Resize(object sender, System.EventArgs e)
		{
			try
			{
				axAddFlow1.Width = this.ClientRectangle.Width;
				axAddFlow1.Height = this.ClientRectangle.Height;
			}
			catch(System.Exception ex)
			{
				MessageBox.Show("Error in WorkflowGraphicHost_Resize: " + ex.Message);
			}
		}

		/// <summary>
		/// Clears the diagram's nodes when the window closes, then forces a garbage collection.
		/// </summary>
		private void WorkflowGraphicHost_FormClosed(object sender, System.Windows.Forms.FormClosedEventArgs e)
		{
			this.axAddFlow1.Nodes.Clear();
			GC.Collect();
		}

		#region Windows Form Designer generated code
		private void WorkflowGraphicHost_Load(object sender, System.EventArgs e)
		{
		
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if( components != null )
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WorkflowGraphicHost));
			this.axAddFlow1 = new AxAddFlow3Lib.AxAddFlow();
			((System.ComponentModel.ISupportInitialize)(this.axAddFlow1)).BeginInit();
			this.SuspendLayout();
			// 
			// axAddFlow1
			// 
			this.axAddFlow1.Location = new System.Drawing.Point(0, 0);
			this.axAddFlow1.Name = "axAddFlow1";
			this.axAddFlow1.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("axAddFlow1.OcxState")));
			this.axAddFlow1.Size = new System.Drawing.Size(440, 359);
			this.axAddFlow1.TabIndex = 0;
			// 
			// WorkflowGraphicHost
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6f, 13f);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(740, 447);
			this.Controls.Add(this.axAddFlow1);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "WorkflowGraphicHost";
			this.Text = "SyneTor";
			this.Load += new System.EventHandler(this.WorkflowGraphicHost_Load);
			this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.WorkflowGraphicHost_FormClosed);
			this.Resize += new System.EventHandler(this.WorkflowGraphicHost_Resize);
			((System.ComponentModel.ISupportInitialize)(this.axAddFlow1)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion
	}
}
