// Stand-in for Windows Workflow Foundation 3's System.Workflow.ComponentModel (System.Workflow.ComponentModel.dll), which Mono and .NET do not carry.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Workflow.Activities;
using System.Workflow.Runtime;

namespace System.Workflow.ComponentModel {
    public class DependencyProperty {
        public object DefaultValue;

        /// <summary>
        /// The name and owner type are dropped in this stub, unlike WF3, whose DependencyProperty
        /// keeps them as Name and OwnerType.
        /// </summary>
        public static DependencyProperty Register(string name, Type propertyType, Type ownerType) {
            DependencyProperty property = new DependencyProperty();
            property.DefaultValue = propertyType.IsValueType ? Activator.CreateInstance(propertyType) : null;
            return property;
        }
    }

    public class DependencyObject {
        private Dictionary<DependencyProperty, object> values = new Dictionary<DependencyProperty, object>();
        private Dictionary<DependencyProperty, ActivityBind> bindings = new Dictionary<DependencyProperty, ActivityBind>();

        // A bound property of an activity is resolved at run time, from that activity's place in the tree.
        public object GetValue(DependencyProperty dependencyProperty) {
            ActivityBind bind = GetBinding(dependencyProperty);
            if (bind != null) {
                return bind.GetRuntimeValue((Activity)this);
            }
            object value;
            return values.TryGetValue(dependencyProperty, out value) ? value : dependencyProperty.DefaultValue;
        }

        public void SetValue(DependencyProperty dependencyProperty, object value) {
            values[dependencyProperty] = value;
        }

        public ActivityBind GetBinding(DependencyProperty dependencyProperty) {
            ActivityBind bind;
            return bindings.TryGetValue(dependencyProperty, out bind) ? bind : null;
        }

        public void SetBinding(DependencyProperty dependencyProperty, ActivityBind bind) {
            bindings[dependencyProperty] = bind;
        }
    }

    public class ActivityBind {
        public string Name { get; set; }
        public string Path { get; set; }

        // Name is the workflow itself or one of its activities; Path a property of it.
        public object GetRuntimeValue(Activity activity) {
            Activity root = activity;
            while (root.Parent != null) {
                root = root.Parent;
            }
            Activity target = root.Name == Name ? root : ((CompositeActivity)root).GetActivityByName(Name);
            return target.GetType().GetProperty(Path).GetValue(target);
        }
    }

    public class WorkflowParameterBinding : DependencyObject {
        public static DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(object), typeof(WorkflowParameterBinding));
        public string ParameterName { get; set; }
        public object Value {
            get { return GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }
    }

    public class Activity : DependencyObject {
        public string Name { get; set; }
        public CompositeActivity Parent { get; internal set; }

        // Runs the activity; each item yielded is the set of event activities it waits on, one of which resumes it.
        protected internal virtual IEnumerable<HandleExternalEventActivity[]> Execute(WorkflowInstance instance) {
            yield break;
        }
    }

    public class ActivityCollection : Collection<Activity> {
        private CompositeActivity owner;

        public ActivityCollection(CompositeActivity owner) {
            this.owner = owner;
        }

        /// <summary>
        /// Adding a child never checks the owner's CanModifyActivities in this stub, unlike WF3,
        /// which throws while that flag is false.
        /// </summary>
        protected override void InsertItem(int index, Activity item) {
            item.Parent = owner;
            base.InsertItem(index, item);
        }
    }

    // Runs its children in order, as the sequence-based activities of WF3 do.
    public class CompositeActivity : Activity {
        public ActivityCollection Activities { get; private set; }
        public bool CanModifyActivities { get; set; }

        public CompositeActivity() {
            Activities = new ActivityCollection(this);
        }

        public Activity GetActivityByName(string name) {
            foreach (Activity activity in Activities) {
                if (activity.Name == name) {
                    return activity;
                }
                CompositeActivity composite = activity as CompositeActivity;
                Activity found = composite == null ? null : composite.GetActivityByName(name);
                if (found != null) {
                    return found;
                }
            }
            return null;
        }

        protected internal override IEnumerable<HandleExternalEventActivity[]> Execute(WorkflowInstance instance) {
            foreach (Activity activity in Activities) {
                foreach (HandleExternalEventActivity[] waiting in activity.Execute(instance)) {
                    yield return waiting;
                }
            }
        }
    }

    public class TerminateActivity : Activity {
        protected internal override IEnumerable<HandleExternalEventActivity[]> Execute(WorkflowInstance instance) {
            throw new WorkflowTerminatedException("Terminated by " + Name);
        }
    }

    public class WorkflowTerminatedException : Exception {
        public WorkflowTerminatedException(string message) : base(message) {
        }
    }
}

namespace System.Workflow.ComponentModel.Compiler {
    [AttributeUsage(AttributeTargets.Class)]
    public class WorkflowMarkupSourceAttribute : Attribute {
        /// <summary>
        /// Both arguments are ignored in this stub, unlike WF3, whose attribute exposes them as
        /// FileName and MD5Digest.
        /// </summary>
        public WorkflowMarkupSourceAttribute(string fileName, string md5Digest) {
        }
    }
}
