// Stand-in for the MIBERA workflow server's libraries (MIBERA.Workflow.Activities, .Data and .DocumentBase), which no registry serves.
using System;
using System.Collections.Generic;
using System.Data;
using System.Workflow.Activities;
using System.Workflow.ComponentModel;
using System.Workflow.Runtime;
using MIBERA.Workflow.Data;
using MIBERA.Workflow.DocumentBase;
using MySqlConnector;

namespace MIBERA.Workflow.Activities {
    public class SquentialWF : SequentialWorkflowActivity {
        public Category Category { get; set; }
    }

    public enum ParameterType {
        Text
    }

    public class Parameter {
        public string Name { get; set; }
        public ParameterType Type { get; set; }
        public string Value { get; set; }
    }

    // The server passes the imported form fields as the workflow's properties, so nothing is left to run here.
    public class ImportPageActivity : Activity {
        public string ActionButton { get; set; }
        public List<Parameter> DynamicProperties { get; set; }
        public string FilePath { get; set; }
    }

    // Sends the document to the first manager up from EmployeeUserName who holds Position.
    public class ManagerActivity : Activity {
        public static DependencyProperty EmployeeUserNameProperty = DependencyProperty.Register("EmployeeUserName", typeof(string), typeof(ManagerActivity));
        public string EmployeeUserName {
            get { return (string)GetValue(EmployeeUserNameProperty); }
            set { SetValue(EmployeeUserNameProperty, value); }
        }
        public bool AllowEditOnForm { get; set; }
        public string ManagerEmail { get; set; }
        public string ManagerUserName { get; set; }
        public string Position { get; set; }

        protected internal override IEnumerable<HandleExternalEventActivity[]> Execute(WorkflowInstance instance) {
            EmployeeDirectory directory = instance.WorkflowRuntime.GetService<EmployeeDirectory>();
            Employee manager = directory.Find(e => e.UserName == EmployeeUserName);
            do {
                manager = directory.Find(e => e.UserName == manager.ManagerUserName);
            } while (manager.Position != Position);
            ManagerUserName = manager.UserName;
            ManagerEmail = manager.Email;
            DocumentHolders.Send(instance, manager.UserName);
            yield break;
        }
    }

    public class EmployeeActivity : Activity {
        public bool AllowEditOnForm { get; set; }
        public string EmployeeName { get; set; }
        public string UserEmail { get; set; }
        public string UserName { get; set; }

        protected internal override IEnumerable<HandleExternalEventActivity[]> Execute(WorkflowInstance instance) {
            DocumentHolders.Send(instance, UserName);
            yield break;
        }
    }

    public class PositionActivity : Activity {
        public bool AllowEditOnForm { get; set; }
        public string Position { get; set; }

        protected internal override IEnumerable<HandleExternalEventActivity[]> Execute(WorkflowInstance instance) {
            DocumentHolders.Send(instance, instance.WorkflowRuntime.GetService<EmployeeDirectory>().Find(e => e.Position == Position).UserName);
            yield break;
        }
    }

    public class InitiatorActivity : Activity {
        protected internal override IEnumerable<HandleExternalEventActivity[]> Execute(WorkflowInstance instance) {
            DocumentHolders.Send(instance, (string)instance.Workflow.GetType().GetProperty("Initiator").GetValue(instance.Workflow));
            yield break;
        }
    }

    public class ApproveDocumentActivity : HandleExternalEventActivity {
        public string ActionTitle { get; set; }
        public IDocument Document { get; set; }
    }

    public class RejectDocumentActivity : HandleExternalEventActivity {
        public string ActionTitle { get; set; }
        public IDocument Document { get; set; }
    }

    public class AssignDocumentActivity : HandleExternalEventActivity {
        public IDocument Document { get; set; }
        public string EmployeeName { get; set; }
        public string sAttachments { get; set; }
        public string sComments { get; set; }

        protected override void OnInvoked(EventArgs e) {
            DocumentEventArgs args = (DocumentEventArgs)e;
            EmployeeName = args.EmployeeName;
            sComments = args.sComments;
            sAttachments = args.sAttachments;
        }
    }

    // Runs CommandText as a stored procedure on MariaDB, which stands in for the SQL server that the connection string names.
    // WORKFLOW_CONNECTION_STRING, when set, replaces the connection string's text.
    public class DatabaseActivity : Activity {
        public string CommandText { get; set; }
        public ConnectionString ConnectionString { get; set; }
        public DataSet DataSet { get; set; }
        public bool ExecuteDataset { get; set; }
        public List<WorkflowParameterBinding> ParameterBindings { get; private set; } = new List<WorkflowParameterBinding>();
        public int RowsAffected { get; set; }
        public string SourceTable { get; set; }

        protected internal override IEnumerable<HandleExternalEventActivity[]> Execute(WorkflowInstance instance) {
            using (MySqlConnection connection = new MySqlConnection(Environment.GetEnvironmentVariable("WORKFLOW_CONNECTION_STRING") ?? ConnectionString.ConnectionStringText)) {
                MySqlCommand command = new MySqlCommand(CommandText, connection);
                command.CommandType = CommandType.StoredProcedure;
                foreach (WorkflowParameterBinding parameter in ParameterBindings) {
                    ActivityBind bind = parameter.GetBinding(WorkflowParameterBinding.ValueProperty);
                    object value = bind != null ? bind.GetRuntimeValue(this) : parameter.Value;
                    command.Parameters.AddWithValue(parameter.ParameterName, "null".Equals(value) ? DBNull.Value : value);
                }
                connection.Open();
                if (ExecuteDataset) {
                    DataSet = new DataSet();
                    RowsAffected = new MySqlDataAdapter(command).Fill(DataSet);
                } else {
                    RowsAffected = command.ExecuteNonQuery();
                }
            }
            yield break;
        }
    }
}

namespace MIBERA.Workflow.Data {
    public enum DatasourceType {
        SqlDatabase
    }

    public class ConnectionString {
        public string ConnectionStringText { get; set; }
        public DatasourceType DatasourceType { get; set; }
        public string Name { get; set; }
    }
}

namespace MIBERA.Workflow.DocumentBase {
    public enum Category {
        Approval
    }

    public interface IDocument {
    }

    public class DocumentEventArgs : ExternalDataEventArgs {
        public string EmployeeName;
        public string sComments;
        public string sAttachments;

        public DocumentEventArgs(Guid instanceId) : base(instanceId) {
        }
    }

    [ExternalDataExchange]
    public interface IDocumentService {
        event EventHandler<DocumentEventArgs> RaiseApproveDocumentWorkflowEvent;
        event EventHandler<DocumentEventArgs> RaiseRejectDocumentWorkflowEvent;
        event EventHandler<DocumentEventArgs> RaiseAssignDocumentWorkflowEvent;
    }

    // The server's side of the document actions: each raises its event to the workflow instance.
    public class DocumentService : IDocumentService {
        public event EventHandler<DocumentEventArgs> RaiseApproveDocumentWorkflowEvent;
        public event EventHandler<DocumentEventArgs> RaiseRejectDocumentWorkflowEvent;
        public event EventHandler<DocumentEventArgs> RaiseAssignDocumentWorkflowEvent;

        public void Approve(Guid instanceId) {
            RaiseApproveDocumentWorkflowEvent(this, new DocumentEventArgs(instanceId));
        }

        public void Reject(Guid instanceId) {
            RaiseRejectDocumentWorkflowEvent(this, new DocumentEventArgs(instanceId));
        }

        public void Assign(Guid instanceId, string employeeName) {
            DocumentEventArgs args = new DocumentEventArgs(instanceId);
            args.EmployeeName = employeeName;
            RaiseAssignDocumentWorkflowEvent(this, args);
        }
    }

    public class Employee {
        public string UserName;
        public string Name;
        public string Email;
        public string Position;
        public string ManagerUserName;
    }

    // The server's directory of employees, a service of the workflow runtime.
    public class EmployeeDirectory : List<Employee> {
    }

    // The server's record of who holds each workflow instance's document, a service of the workflow runtime.
    public class DocumentHolders : Dictionary<Guid, string> {
        public static void Send(WorkflowInstance instance, string userName) {
            instance.WorkflowRuntime.GetService<DocumentHolders>()[instance.InstanceId] = userName;
        }
    }
}
