/*
 * Declares the shape of a schema definition: an ExecutionControl with an evaluation restriction,
 * per-distributer date windows and trails control, plus models holding one Source. BuiltSchema
 * wraps a definition, and SchemaComparer refuses every comparison.
 */
using EVBERO.CommissionEngine.BackendAPIs.DataContract;
using EVBERO.CommissionEngine.Core.Persistence.Interfaces.Models;

namespace EVBERO.CommissionEngine.Core.Domain
{
    // The schema definitions and their enums, read by CommissionServies.SchemasAndEvaluations only;
    // no endpoint reaches that code, so nothing builds them here.
    public static class CommissionEngineEnums
    {
        /// <summary>
        /// Members are numbered 0 to 4 in the order written, so inserting or reordering members
        /// changes the number of each later one.
        /// </summary>
        public enum SchemaStatus { NotRun, Activated, Approved, SuccessfullyApproved, Rejected }

        public enum EvaluationRestriction { None, AMBMatch }
    }

    public enum ApprovalStatus { Pending, Approved, Rejected }

    public class DistributersExecutionControl
    {
        /// <summary>
        /// Every field is nullable, so a distributer entry may carry no id, or leave its start or
        /// end open.
        /// </summary>
        public int? DistributerId { get; set; }
        public DateTime? DistributerStartDate { get; set; }
        public DateTime? DistributerEndDate { get; set; }
    }

    public class ExecutionControl
    {
        public CommissionEngineEnums.EvaluationRestriction EvaluationRestriction { get; set; }
        public List<DistributersExecutionControl> DistributersExecutionControl { get; set; }
        public TrailsControl TrailsControl { get; set; }
    }

    public class SchemaDefinition
    {
        public ExecutionControl ExecutionControl { get; set; }
        public SchemaModels Models { get; set; }
    }

    public class SchemaModels
    {
        public Source Source { get; set; }
    }

    public class BuiltSchema
    {
        public SchemaDefinition Schema { get; set; }
    }

    public class SchemaComparer
    {
        public Schema Compare(SchemaDefinition first, SchemaDefinition second)
        {
            // Every call throws whatever the arguments, nulls included, so no caller ever receives
            // a Schema from here.
            throw new NotSupportedException("Schema comparison is not part of this service.");
        }
    }
}
