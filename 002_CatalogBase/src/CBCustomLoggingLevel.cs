/*
 * Describes a custom logging level as a plain data holder: an id, a name and description, the
 * statistic category it reports under, a list of log events and a numeric event value, with the
 * statistic categories and the log events declared as nested enums.
 */
using System.Collections.Generic;

namespace CatalogBase
{
    public class CBCustomLoggingLevel
    {
        public long Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public CustomLogLevelStatistic Statistic { get; set; }

        public List<CustomLogEvent> CustomLogEvents { get; set; }

        public long CustomLogEventValue { get; set; }

        public void AddCustomLogEvent(CustomLogEvent customLogEvent)
        {
        }

        public enum CustomLogLevelStatistic
        {
            Execution,
            Volume,
            Performance
        }

        public enum CustomLogEvent
        {
            //Base Custom Log Events
            OnVariableValueChanged,
            OnExecutionStatusChanged,
            OnPreExecute,
            OnPostExecute,
            OnPreValidate,
            OnPostValidate,
            OnWarning,
            OnInformation,
            OnError,
            OnTaskFailed,
            OnProgress,
            OnQueryCancel,
            OnBreakpointHit,
            OnCustomEvent,
            Diagnostic,
            DiagnosticEx,
            NonDiagnostic,
            //Base Custom Log Events with IncludeContext Flag
            OnVariableValueChanged_IncludeContext = 32,
            OnExecutionStatusChanged_IncludeContext,
            OnPreExecute_IncludeContext,
            OnPostExecute_IncludeContext,
            OnPreValidate_IncludeContext,
            OnPostValidate_IncludeContext,
            OnWarning_IncludeContext,
            OnInformation_IncludeContext,
            OnError_IncludeContext,
            OnTaskFailed_IncludeContext,
            OnProgress_IncludeContext,
            OnQueryCancel_IncludeContext,
            OnBreakpointHit_IncludeContext,
            OnCustomEvent_IncludeContext,
            Diagnostic_IncludeContext,
            DiagnosticEx_IncludeContext,
            NonDiagnostic_IncludeContext,

        }
    }
}
