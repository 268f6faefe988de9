// Stand-in for the .NET Framework workflow runtime (System.Activities), which neither this
// machine nor Mono has and which no served package provides. It holds only what the workflow
// steps and the example host call: arguments, CodeActivity and a WorkflowInvoker that runs one
// activity with its inputs and extensions and returns the outputs it set.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace System.Activities
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class RequiredArgumentAttribute : Attribute
    {
    }

    public abstract class Argument
    {
        internal object Value;

        internal bool IsSet;
    }

    public class InArgument<T> : Argument
    {
        public T Get(CodeActivityContext context)
        {
            return Value == null ? default(T) : (T)Value;
        }

        public void Set(CodeActivityContext context, T value)
        {
            Value = value;
            IsSet = true;
        }
    }

    public class OutArgument<T> : Argument
    {
        public T Get(CodeActivityContext context)
        {
            return Value == null ? default(T) : (T)Value;
        }

        public void Set(CodeActivityContext context, T value)
        {
            Value = value;
            IsSet = true;
        }
    }

    public class CodeActivityContext
    {
        private readonly IList<object> extensions;

        internal CodeActivityContext(IList<object> extensions)
        {
            this.extensions = extensions;
        }

        public T GetExtension<T>() where T : class
        {
            return extensions.OfType<T>().FirstOrDefault();
        }
    }

    public abstract class CodeActivity
    {
        protected abstract void Execute(CodeActivityContext context);

        internal void Run(CodeActivityContext context)
        {
            Execute(context);
        }
    }

    public class WorkflowInvoker
    {
        private readonly CodeActivity activity;

        public WorkflowInvoker(CodeActivity activity)
        {
            this.activity = activity;
        }

        public IList<object> Extensions { get; } = new List<object>();

        /// <summary>
        /// Gives each argument property its input by property name, runs the activity and returns
        /// the outputs it set, by property name. An exception from Execute reaches the caller as
        /// it was thrown.
        /// </summary>
        public IDictionary<string, object> Invoke(IDictionary<string, object> inputs)
        {
            var arguments = new Dictionary<PropertyInfo, Argument>();
            foreach (var property in activity.GetType().GetProperties())
            {
                if (!typeof(Argument).IsAssignableFrom(property.PropertyType)) continue;
                var argument = (Argument)property.GetValue(activity);
                if (argument == null)
                {
                    argument = (Argument)Activator.CreateInstance(property.PropertyType);
                    property.SetValue(activity, argument);
                }
                argument.Value = null;
                argument.IsSet = false;
                if (inputs != null && inputs.TryGetValue(property.Name, out var input))
                {
                    argument.Value = input;
                }
                arguments[property] = argument;
            }

            activity.Run(new CodeActivityContext(Extensions));

            var outputs = new Dictionary<string, object>();
            foreach (var pair in arguments)
            {
                var type = pair.Key.PropertyType;
                if (type.GetGenericTypeDefinition() == typeof(OutArgument<>) && pair.Value.IsSet)
                {
                    outputs[pair.Key.Name] = pair.Value.Value;
                }
            }
            return outputs;
        }
    }
}
