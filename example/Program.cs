// The example host: it does the part of Dynamics 365 that runs a workflow step, and no more. It
// creates the step, hands it a workflow context for the record as an extension, fills its inputs
// and prints its outputs, through the WorkflowInvoker of stubs/System.Activities.
// Usage: dotnet run --project example -- <Step> [--entity <logical name>] [--id <guid>] [<Input>=<value> ...]
using System;
using System.Activities;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using CustodianCRMPlugin;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Workflow;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var steps = typeof(CodeActivityHelpers).Assembly.GetTypes()
                .Where(t => typeof(CodeActivity).IsAssignableFrom(t) && !t.IsAbstract).ToList();
            var stepType = steps.FirstOrDefault(t => args.Length > 0
                && (t.Name.Equals(args[0], StringComparison.OrdinalIgnoreCase) || t.Name.Equals(args[0] + "CodeActivity", StringComparison.OrdinalIgnoreCase)));
            if (stepType == null)
            {
                Console.Error.WriteLine("usage: example <Step> [--entity <logical name>] [--id <guid>] [<Input>=<value> ...]");
                Console.Error.WriteLine("steps: " + string.Join(", ", steps.Select(t => t.Name.Replace("CodeActivity", "")).OrderBy(n => n)));
                return 2;
            }

            string entity = null;
            var id = Guid.Empty;
            var inputs = new Dictionary<string, string>();
            for (var i = 1; i < args.Length; i++)
            {
                if (args[i] == "--entity" && i + 1 < args.Length)
                    entity = args[++i];
                else if (args[i] == "--id" && i + 1 < args.Length)
                    id = Guid.Parse(args[++i]);
                else if (args[i].Contains('='))
                    inputs[args[i].Substring(0, args[i].IndexOf('='))] = args[i].Substring(args[i].IndexOf('=') + 1);
            }

            try
            {
                foreach (var output in Run((CodeActivity)Activator.CreateInstance(stepType), inputs, new WorkflowContext(entity, id)))
                    Console.WriteLine($"{output.Key}: {output.Value}");
                return 0;
            }
            catch (InvalidPluginExecutionException ex)
            {
                Console.Error.WriteLine("Error: " + ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// Runs one step as the host does: inputs by their [Input] names, converted to each
        /// argument's type, with the [Default] value for those not given; returns the outputs that
        /// were set by their [Output] names, in declaration order.
        /// </summary>
        public static List<KeyValuePair<string, object>> Run(CodeActivity step, IDictionary<string, string> inputs, IWorkflowContext context)
        {
            var properties = step.GetType().GetProperties();
            var arguments = new Dictionary<string, object>();
            foreach (var property in properties)
            {
                var input = property.GetCustomAttribute<InputAttribute>();
                if (input == null)
                    continue;
                if (!inputs.TryGetValue(input.Name, out var value))
                    value = property.GetCustomAttribute<DefaultAttribute>()?.Value;
                if (value != null)
                    arguments[property.Name] = Convert.ChangeType(value, property.PropertyType.GetGenericArguments()[0], CultureInfo.InvariantCulture);
            }

            var invoker = new WorkflowInvoker(step);
            invoker.Extensions.Add(context);
            var outputs = invoker.Invoke(arguments);
            return properties
                .Where(p => p.GetCustomAttribute<OutputAttribute>() != null && outputs.ContainsKey(p.Name))
                .Select(p => new KeyValuePair<string, object>(p.GetCustomAttribute<OutputAttribute>().Name, outputs[p.Name]))
                .ToList();
        }
    }
}
