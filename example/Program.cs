// Plays the MIBERA workflow server's part, and no more: it runs MyWorkflow for the requisitions that standard input names,
// one command a line: submit <requisition> <initiator> [reset], approve <requisition>, reject <requisition>, assign <requisition> <employee>.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Workflow.Activities;
using System.Workflow.Runtime;
using MIBERA.Workflow.DocumentBase;

namespace MIBERA.Example {
    /// <summary>
    /// Owns one workflow runtime and the services its activities read. Each command runs the
    /// workflow on the calling thread until the workflow waits again or ends, so Execute can report
    /// its state at once.
    /// </summary>
    public class Server {
        private WorkflowRuntime runtime = new WorkflowRuntime();
        private EmployeeDirectory directory = new EmployeeDirectory();
        private DocumentHolders holders = new DocumentHolders();
        private DocumentService documents = new DocumentService();
        private Dictionary<string, Guid> requisitions = new Dictionary<string, Guid>();
        /// <summary>
        /// Holds the outcome text for each ended instance, written by the handlers below; the
        /// runtime itself forgets an instance once it ends.
        /// </summary>
        private Dictionary<Guid, string> ended = new Dictionary<Guid, string>();

        public Server(string employeesFile) {
            // Skip(1) drops the header row. Each later row needs five comma-separated fields, or
            // the indexing throws and the server is never built.
            foreach (string line in File.ReadAllLines(employeesFile).Skip(1)) {
                string[] fields = line.Split(',');
                Employee employee = new Employee();
                employee.UserName = fields[0];
                employee.Name = fields[1];
                employee.Email = fields[2];
                employee.Position = fields[3];
                employee.ManagerUserName = fields[4];
                directory.Add(employee);
            }
            runtime.AddService(directory);
            runtime.AddService(holders);
            ExternalDataExchangeService exchange = new ExternalDataExchangeService();
            // The document service joins the exchange, not the runtime: the exchange hooks its
            // events, so Approve, Reject and Assign resume the instance that their arguments name.
            runtime.AddService(exchange);
            exchange.AddService(documents);
            runtime.WorkflowCompleted += (sender, e) => ended[e.WorkflowInstance.InstanceId] = "completed";
            runtime.WorkflowTerminated += (sender, e) => ended[e.WorkflowInstance.InstanceId] = "terminated: " + e.Exception.Message;
        }

        // Carries out one command and tells where its requisition stands now.
        public string Execute(string command) {
            // An empty command leaves no words, so words[0] throws into the catch below.
            string[] words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            try {
                switch (words[0]) {
                    case "submit":
                        Dictionary<string, object> form = new Dictionary<string, object>();
                        form["ctrlRequisitonNumberTBValue"] = words[1];
                        form["ctrlRequisitonNumberTBText"] = words[1];
                        // Only a fourth word of exactly "reset" gives "True"; "submit PR-1 STAFF1"
                        // gives "False".
                        form["ctrlresetckeckbox"] = words.Length > 3 && words[3] == "reset" ? "True" : "False";
                        form["wfDropDownList12162Value"] = "";
                        form["wfDropDownList12162Text"] = "";
                        form["chkDelete"] = "False";
                        form["Initiator"] = words[2];
                        WorkflowInstance instance = runtime.CreateWorkflow(typeof(MyWorkflow), form);
                        // Stored before Start, which runs the workflow to its first wait or to its
                        // end, so the status lookup below finds the id either way.
                        requisitions[words[1]] = instance.InstanceId;
                        instance.Start();
                        break;
                    case "approve":
                        documents.Approve(requisitions[words[1]]);
                        break;
                    case "reject":
                        documents.Reject(requisitions[words[1]]);
                        break;
                    case "assign":
                        documents.Assign(requisitions[words[1]], words[2]);
                        break;
                    default:
                        return "unknown command: " + words[0];
                }
                Guid id = requisitions[words[1]];
                // Checked first, because the holder entry stays behind after the workflow ends.
                if (ended.ContainsKey(id)) {
                    return words[1] + ": " + ended[id];
                }
                // Throws if no activity has sent the document yet; holder is null if its user name
                // is missing from the directory.
                Employee holder = directory.Find(e => e.UserName == holders[id]);
                return words[1] + ": held by " + holder.UserName + " (" + holder.Name + ")";
            } catch (Exception e) {
                // Errors thrown inside the workflow become terminations, not exceptions here; this
                // catches lookup errors and refused deliveries.
                return "error: " + e.Message;
            }
        }

        public static void Main() {
            Server server = new Server(Path.Combine(AppContext.BaseDirectory, "employees.csv"));
            string line;
            while ((line = Console.ReadLine()) != null) {
                if (line.Trim().Length > 0) {
                    Console.WriteLine(server.Execute(line));
                }
            }
        }
    }
}
