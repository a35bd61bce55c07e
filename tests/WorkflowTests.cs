/*
 * Drives MyWorkflow through the example Server's text commands and checks the status line each
 * command returns. It also checks the row the workflow's database steps leave in WFL_REQUISITIONS,
 * read through WORKFLOW_CONNECTION_STRING. xUnit builds a new test object for each test, so every
 * test gets its own Server, loaded from employees.csv. Each test also gets a random requisition
 * name, which keeps rows from separate tests and runs apart.
 */
using System;
using System.IO;
using MIBERA.Example;
using MySqlConnector;
using Xunit;

namespace MIBERA.Tests {
    // Runs MyWorkflow as the example server does, on the MariaDB that WORKFLOW_CONNECTION_STRING names.
    public class WorkflowTests {
        private Server server = new Server(Path.Combine(AppContext.BaseDirectory, "employees.csv"));
        private string requisition = "PR-" + Guid.NewGuid().ToString("N");

        private string Run(string command, string argument = "") {
            // Run("submit", "STAFF1 reset") sends "submit <requisition> STAFF1 reset"; an empty
            // argument leaves a trailing space, which Execute's split drops.
            return server.Execute(command + " " + requisition + " " + argument);
        }

        // STATUS, USERNAME, NOTE and ASSIGNED_USER of the requisition's row.
        private object[] Recorded() {
            using (MySqlConnection connection = new MySqlConnection(Environment.GetEnvironmentVariable("WORKFLOW_CONNECTION_STRING"))) {
                connection.Open();
                MySqlCommand command = new MySqlCommand("SELECT STATUS, USERNAME, NOTE, ASSIGNED_USER FROM WFL_REQUISITIONS WHERE ID = @id", connection);
                command.Parameters.AddWithValue("@id", requisition);
                using (MySqlDataReader reader = command.ExecuteReader()) {
                    // Fails the test if the workflow wrote no row for the requisition.
                    Assert.True(reader.Read());
                    return new object[] { reader[0], reader[1], reader[2], reader[3] };
                }
            }
        }

        [Fact]
        public void SubmitSendsTheDocumentToTheDepartmentManagerUpTheChain() {
            Assert.Equal(requisition + ": held by MGR1 (Mia Manager)", Run("submit", "STAFF1"));
        }

        [Fact]
        public void ApproveAtEachStepMovesTheDocumentOnAndTheAssignmentCompletes() {
            Run("submit", "STAFF1");
            Assert.Equal(requisition + ": held by EMPLOYEE2 (Employee Two)", Run("approve"));
            Assert.Equal(new object[] { 1, "MGR1", DBNull.Value, DBNull.Value }, Recorded());
            Assert.Equal(requisition + ": held by PROC1 (Pat Procurement)", Run("approve"));
            Assert.Equal(new object[] { 1, "EMPLOYEE2", DBNull.Value, DBNull.Value }, Recorded());
            Assert.Equal(requisition + ": held by EMPLOYEE1 (Employee One)", Run("approve"));
            Assert.Equal(requisition + ": held by PROC1 (Pat Procurement)", Run("approve"));
            Assert.Equal(requisition + ": completed", Run("assign", "BUYER1"));
            Assert.Equal("BUYER1", Recorded()[3]);
        }

        [Theory]
        [InlineData(0, "reset", 0)]
        [InlineData(1, "", 4)]
        [InlineData(2, "reset", 0)]
        [InlineData(3, "", 4)]
        public void RejectAtEachStepRecordsTheResetRuleAndTerminates(int approvals, string reset, int status) {
            Run("submit", "STAFF1 " + reset);
            for (int i = 0; i < approvals; i++) {
                Run("approve");
            }
            // Each step ends at its own terminate activity: 0 approvals expects
            // terminateActivity2, and 3 approvals expects terminateActivity5.
            Assert.Equal(requisition + ": terminated: Terminated by terminateActivity" + (approvals + 2), Run("reject"));
            Assert.Equal(status, Recorded()[0]);
        }

        [Fact]
        public void AnEventTheWorkflowIsNotWaitingForIsAnErrorAndTheWorkflowGoesOn() {
            Run("submit", "STAFF1");
            // The refused assign leaves the instance waiting on its current step, so the next
            // approve still goes through.
            Assert.EndsWith(" is not waiting for RaiseAssignDocumentWorkflowEvent", Run("assign", "BUYER1"));
            Assert.Equal(requisition + ": held by EMPLOYEE2 (Employee Two)", Run("approve"));
            Run("reject");
            // The reject ended the instance and the runtime dropped it, so the event can no longer
            // be delivered.
            Assert.EndsWith(" is not running", Run("approve"));
        }
    }
}
