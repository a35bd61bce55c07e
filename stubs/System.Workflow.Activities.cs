// Stand-in for Windows Workflow Foundation 3's System.Workflow.Activities (System.Workflow.Activities.dll), which Mono and .NET do not carry.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Workflow.ComponentModel;
using System.Workflow.Runtime;
using System.Xml.Linq;

namespace System.Workflow.Activities {
    public class SequentialWorkflowActivity : CompositeActivity {
    }

    public class EventDrivenActivity : CompositeActivity {
    }

    public class IfElseBranchActivity : CompositeActivity {
        public Rules.RuleConditionReference Condition { get; set; }
    }

    // Runs its first branch whose condition is missing or true.
    public class IfElseActivity : CompositeActivity {
        protected internal override IEnumerable<HandleExternalEventActivity[]> Execute(WorkflowInstance instance) {
            foreach (IfElseBranchActivity branch in Activities) {
                if (branch.Condition == null || branch.Condition.Evaluate(instance.Workflow)) {
                    foreach (HandleExternalEventActivity[] waiting in branch.Execute(instance)) {
                        yield return waiting;
                    }
                    yield break;
                }
            }
        }
    }

    // Waits for the event of the first activity of any branch, then runs that branch.
    public class ListenActivity : CompositeActivity {
        protected internal override IEnumerable<HandleExternalEventActivity[]> Execute(WorkflowInstance instance) {
            // Every branch must start with a HandleExternalEventActivity here, or the cast throws;
            // WF3 also accepts other event activities, such as a delay.
            yield return Activities.Select(branch => (HandleExternalEventActivity)((CompositeActivity)branch).Activities[0]).ToArray();
            foreach (HandleExternalEventActivity[] waiting in instance.ReceivedActivity.Parent.Execute(instance)) {
                yield return waiting;
            }
        }
    }

    public class HandleExternalEventActivity : Activity {
        public string EventName { get; set; }
        public Type InterfaceType { get; set; }

        // Waits for its event unless a Listen has already received it.
        protected internal override IEnumerable<HandleExternalEventActivity[]> Execute(WorkflowInstance instance) {
            if (instance.ReceivedActivity != this) {
                yield return new HandleExternalEventActivity[] { this };
            }
            OnInvoked(instance.ReceivedArgs);
        }

        protected virtual void OnInvoked(EventArgs e) {
        }
    }

    [AttributeUsage(AttributeTargets.Interface)]
    public class ExternalDataExchangeAttribute : Attribute {
    }

    public class ExternalDataEventArgs : EventArgs {
        public Guid InstanceId { get; private set; }

        public ExternalDataEventArgs(Guid instanceId) {
            InstanceId = instanceId;
        }
    }

    public class ExternalDataExchangeService {
        public WorkflowRuntime Runtime { get; internal set; }

        // Listens to every event of the service's [ExternalDataExchange] interfaces: a raised event resumes the instance
        // that its arguments name, on the raiser's thread, and what the instance throws goes back to the raiser.
        public void AddService(object service) {
            foreach (Type type in service.GetType().GetInterfaces().Where(type => type.IsDefined(typeof(ExternalDataExchangeAttribute), false))) {
                foreach (EventInfo info in type.GetEvents()) {
                    EventHandler<ExternalDataEventArgs> handler = (sender, e) => Runtime.GetWorkflow(e.InstanceId).Deliver(type, info.Name, e);
                    info.AddEventHandler(service, Delegate.CreateDelegate(info.EventHandlerType, handler.Target, handler.Method));
                }
            }
        }
    }
}

namespace System.Workflow.Activities.Rules {
    public class RuleConditionReference {
        public string ConditionName { get; set; }

        // Evaluates the named condition of the workflow type's rules resource, "<full type name>.rules", as the designer writes it.
        public bool Evaluate(Activity workflow) {
            Type type = workflow.GetType();
            XDocument rules;
            using (Stream stream = type.Assembly.GetManifestResourceStream(type.FullName + ".rules")) {
                rules = XDocument.Load(stream);
            }
            XElement condition = rules.Descendants().First(e => e.Name.LocalName == "RuleExpressionCondition" && (string)e.Attribute("Name") == ConditionName);
            return (bool)EvaluateExpression(Part(condition, "Expression"), workflow);
        }

        // Reads only the CodeDom expression shapes that the project's rules use.
        private static object EvaluateExpression(XElement expression, Activity workflow) {
            switch (expression.Name.LocalName) {
                case "CodeThisReferenceExpression":
                    return workflow;
                case "CodePrimitiveExpression":
                    return Part(expression, "Value").Value;
                case "CodePropertyReferenceExpression":
                    object target = EvaluateExpression(Part(expression, "TargetObject"), workflow);
                    return target.GetType().GetProperty((string)expression.Attribute("PropertyName")).GetValue(target);
                case "CodeBinaryOperatorExpression" when (string)expression.Attribute("Operator") == "ValueEquality":
                    return Equals(EvaluateExpression(Part(expression, "Left"), workflow), EvaluateExpression(Part(expression, "Right"), workflow));
            }
            throw new NotSupportedException("Rule expression " + expression.Name.LocalName);
        }

        // The element held by the property element "<element>.<name>".
        private static XElement Part(XElement element, string name) {
            return element.Element(XName.Get(element.Name.LocalName + "." + name, element.Name.NamespaceName)).Elements().First();
        }
    }
}
