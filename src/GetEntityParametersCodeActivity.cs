/*
 * Workflow step that copies the identifiers of the current run from the workflow context into
 * string output arguments, so that later steps can use them; it calls no service and changes no
 * data.
 */
using System.Activities;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Workflow;

namespace CustodianCRMPlugin
{
    /// <summary>
    /// GetEntityParameters Activity.
    /// </summary>
    public class GetEntityParametersCodeActivity : CodeActivity
    {

        /// <summary>
        /// Primary Entity ID.
        /// </summary>
        [ArgumentDescription("Primary Entity ID.")]
        [Output("PrimaryEntityID")]
        public OutArgument<string> PrimaryEntityId { get; set; }


        /// <summary>
        /// Primary Entity Name.
        /// </summary>
        [ArgumentDescription("Primary Entity Name.")]
        [Output("PrimaryEntityName")]
        public OutArgument<string> PrimaryEntityName { get; set; }


        /// <summary>
        /// Secondary Entity Name.
        /// </summary>
        [ArgumentDescription("Secondary Entity Name.")]
        [Output("SecondaryEntityName")]
        public OutArgument<string> SecondaryEntityName { get; set; }


        /// <summary>
        /// Request ID.
        /// </summary>
        [ArgumentDescription("Request ID.")]
        [Output("Request Id")]
        public OutArgument<string> RequestId { get; set; }


        /// <summary>
        /// Correlation ID.
        /// </summary>
        [ArgumentDescription("Correlation ID.")]
        [Output("Correlation Id")]
        public OutArgument<string> CorrelationId { get; set; }


        /// <summary>
        /// InitiatingUser ID.
        /// </summary>
        [ArgumentDescription("InitiatingUser ID.")]
        [Output("InitiatingUser Id")]
        public OutArgument<string> InitiatingUserId { get; set; }


        /// <summary>
        /// Operation ID.
        /// </summary>
        [ArgumentDescription("Operation ID.")]
        [Output("Operation Id")]
        public OutArgument<string> OperationId { get; set; }


        /// <summary>
        /// Each Guid is written with its default ToString, which is the hyphenated form.
        /// </summary>
        protected override void Execute(CodeActivityContext executionContext)
        {
            var context = executionContext.GetExtension<IWorkflowContext>();

            // If the host supplies no IWorkflowContext extension, none of the outputs can be
            // filled, so the step stops here with a plugin exception instead of a null reference
            // further down.
            if (context == null)
            {
                throw new InvalidPluginExecutionException("Failed to retrieve workflow context.");
            }

            // Set outputs
            PrimaryEntityId.Set(executionContext, context.PrimaryEntityId.ToString());
            // RequestId is nullable. When it has no value, the Request Id output is left unset
            // instead of being given an empty string.
            if (context.RequestId.HasValue)
                RequestId.Set(executionContext, context.RequestId.Value.ToString());

            // Entity names pass through unchanged, so a null or empty name in the context becomes
            // a null or empty output.
            PrimaryEntityName.Set(executionContext, context.PrimaryEntityName);
            SecondaryEntityName.Set(executionContext, context.SecondaryEntityName);
            // These Guids are converted with no HasValue check, so these three outputs are set on
            // every run.
            CorrelationId.Set(executionContext, context.CorrelationId.ToString());
            InitiatingUserId.Set(executionContext, context.InitiatingUserId.ToString());
            OperationId.Set(executionContext, context.OperationId.ToString());
        }
    }
}
