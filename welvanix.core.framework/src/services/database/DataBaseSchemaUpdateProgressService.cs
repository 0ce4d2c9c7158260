/*
 * Holds two settable integers for schema update progress, a current step and a total step count,
 * with no checks of their own.
 */
using welvanix.core.framework.interfaces;
using welvanix.core.framework.interfaces.database;

namespace welvanix.core.framework.services.database
{
    public sealed class DataBaseSchemaUpdateProgressService : Service, IDataBaseSchemaUpdateProgress
    {
        #region IDataBaseSchemaUpdateProgress Members

        public int SchemaProcessingStep { get; set; }

        public int TotalSchemaStepCount { get; set; }

        #endregion IDataBaseSchemaUpdateProgress Members
    }

}
