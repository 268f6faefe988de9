/*
 * Supplies a fixed IWorkflowContext for running a step outside Dynamics 365. The record's entity
 * name and id come from the constructor, and five ids are fresh Guids. Every other member stays at
 * its type's default or an empty collection.
 */
using System;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Workflow;

namespace Example
{
    /// <summary>
    /// The workflow context that Dynamics 365 hands a running step, for the record that the workflow
    /// runs on: the ids that the host gives are new for each run, the rest are empty or defaults.
    /// </summary>
    public class WorkflowContext : IWorkflowContext
    {
        public WorkflowContext(string primaryEntityName, Guid primaryEntityId)
        {
            PrimaryEntityName = primaryEntityName;
            PrimaryEntityId = primaryEntityId;
        }

        public string PrimaryEntityName { get; }
        public Guid PrimaryEntityId { get; }
        /// <summary>
        /// Each initializer runs once per instance, so a step that reads these ids twice, or a test
        /// that compares them with the step's outputs, sees the same value; two contexts get
        /// different ids.
        /// </summary>
        public Guid CorrelationId { get; } = Guid.NewGuid();
        public Guid OperationId { get; } = Guid.NewGuid();
        public Guid? RequestId { get; } = Guid.NewGuid();
        public Guid InitiatingUserId { get; } = Guid.NewGuid();
        public Guid UserId { get; } = Guid.NewGuid();

        /// <summary>
        /// Members without initializers read as null, zero, false, Guid.Empty or DateTime.MinValue,
        /// so a step sees no secondary entity, stage, parent context or message.
        /// </summary>
        public string SecondaryEntityName { get; }
        public string StageName { get; }
        public int WorkflowCategory { get; }
        public int WorkflowMode { get; }
        public IWorkflowContext ParentContext { get; }
        public int Mode { get; }
        public int IsolationMode { get; }
        public int Depth { get; }
        public string MessageName { get; }
        /// <summary>
        /// These collections are empty but never null, so a step can look up parameters or images
        /// without a null check.
        /// </summary>
        public ParameterCollection InputParameters { get; } = new ParameterCollection();
        public ParameterCollection OutputParameters { get; } = new ParameterCollection();
        public ParameterCollection SharedVariables { get; } = new ParameterCollection();
        public Guid BusinessUnitId { get; }
        public Guid OrganizationId { get; }
        public string OrganizationName { get; }
        public EntityImageCollection PreEntityImages { get; } = new EntityImageCollection();
        public EntityImageCollection PostEntityImages { get; } = new EntityImageCollection();
        public EntityReference OwningExtension { get; }
        public bool IsExecutingOffline { get; }
        public bool IsOfflinePlayback { get; }
        public bool IsInTransaction { get; }
        public DateTime OperationCreatedOn { get; }
    }
}
