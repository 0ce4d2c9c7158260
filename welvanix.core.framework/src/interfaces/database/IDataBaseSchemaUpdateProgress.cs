/*
 * Settable counters for schema update progress: the current step and the total number of steps.
 */
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.interfaces.database
{
    public interface IDataBaseSchemaUpdateProgress : IFeature
    {
        int SchemaProcessingStep { get; set; }
        int TotalSchemaStepCount { get; set; }
    }
}
