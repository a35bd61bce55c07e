// Stand-in for Windows Workflow Foundation 3's System.Workflow.Runtime (System.Workflow.Runtime.dll), which Mono and .NET do not carry.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Workflow.Activities;
using System.Workflow.ComponentModel;

namespace System.Workflow.Runtime {
    public class WorkflowRuntime {
        private List<object> services = new List<object>();
        private Dictionary<Guid, WorkflowInstance> instances = new Dictionary<Guid, WorkflowInstance>();

        public event EventHandler<WorkflowEventArgs> WorkflowCompleted;
        public event EventHandler<WorkflowTerminatedEventArgs> WorkflowTerminated;

        public void AddService(object service) {
            services.Add(service);
            ExternalDataExchangeService exchange = service as ExternalDataExchangeService;
            if (exchange != null) {
                exchange.Runtime = this;
            }
        }

        /// <summary>
        /// Gives the first service of the type, or the default when there is none; WF3 instead
        /// throws when more than one service of that type was added.
        /// </summary>
        public T GetService<T>() {
            return services.OfType<T>().FirstOrDefault();
        }

        // Creates the workflow and sets its public properties of those names.
        public WorkflowInstance CreateWorkflow(Type workflowType, Dictionary<string, object> namedArgumentValues) {
            Activity workflow = (Activity)Activator.CreateInstance(workflowType);
            foreach (KeyValuePair<string, object> argument in namedArgumentValues) {
                workflowType.GetProperty(argument.Key).SetValue(workflow, argument.Value);
            }
            WorkflowInstance instance = new WorkflowInstance(this, workflow);
            instances.Add(instance.InstanceId, instance);
            return instance;
        }

        public WorkflowInstance GetWorkflow(Guid instanceId) {
            WorkflowInstance instance;
            if (!instances.TryGetValue(instanceId, out instance)) {
                throw new InvalidOperationException("Workflow " + instanceId + " is not running");
            }
            return instance;
        }

        internal void OnEnded(WorkflowInstance instance, Exception exception) {
            instances.Remove(instance.InstanceId);
            if (exception == null && WorkflowCompleted != null) {
                WorkflowCompleted(this, new WorkflowEventArgs(instance));
            } else if (exception != null && WorkflowTerminated != null) {
                WorkflowTerminated(this, new WorkflowTerminatedEventArgs(instance, exception));
            }
        }
    }

    public class WorkflowInstance {
        private IEnumerator<HandleExternalEventActivity[]> steps;
        private HandleExternalEventActivity[] waiting = new HandleExternalEventActivity[0];
        internal HandleExternalEventActivity ReceivedActivity;
        internal EventArgs ReceivedArgs;

        public Guid InstanceId { get; private set; }
        public WorkflowRuntime WorkflowRuntime { get; private set; }
        public Activity Workflow { get; private set; }

        internal WorkflowInstance(WorkflowRuntime runtime, Activity workflow) {
            InstanceId = Guid.NewGuid();
            WorkflowRuntime = runtime;
            Workflow = workflow;
        }

        /// <summary>
        /// The workflow runs on the caller's thread in this stub, unlike WF3's default scheduler,
        /// which uses thread-pool threads, so here Start returns only after the first wait or the
        /// end.
        /// </summary>
        public void Start() {
            steps = Workflow.Execute(this).GetEnumerator();
            Run();
        }

        internal void Deliver(Type interfaceType, string eventName, EventArgs args) {
            HandleExternalEventActivity activity = Array.Find(waiting, a => a.InterfaceType == interfaceType && a.EventName == eventName);
            if (activity == null) {
                throw new InvalidOperationException("Workflow " + InstanceId + " is not waiting for " + eventName);
            }
            ReceivedActivity = activity;
            ReceivedArgs = args;
            Run();
        }

        // Runs on the caller's thread until the workflow waits for an event, completes, or terminates by an exception.
        private void Run() {
            try {
                if (steps.MoveNext()) {
                    waiting = steps.Current;
                    return;
                }
            } catch (Exception exception) {
                WorkflowRuntime.OnEnded(this, exception);
                return;
            }
            WorkflowRuntime.OnEnded(this, null);
        }
    }

    public class WorkflowEventArgs : EventArgs {
        public WorkflowInstance WorkflowInstance { get; private set; }

        public WorkflowEventArgs(WorkflowInstance instance) {
            WorkflowInstance = instance;
        }
    }

    public class WorkflowTerminatedEventArgs : WorkflowEventArgs {
        public Exception Exception { get; private set; }

        public WorkflowTerminatedEventArgs(WorkflowInstance instance, Exception exception) : base(instance) {
            Exception = exception;
        }
    }
}
