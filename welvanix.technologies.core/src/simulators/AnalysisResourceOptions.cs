/*
 * Holds the settings for a simulated resource analysis. These are the claim and technology ids,
 * probabilities and caps for object errors and warnings, per-analyzer probabilities and action and
 * hint limits keyed by string, and how many explanations go with each action or hint.
 */
namespace welvanix.technologies.core.simulators
{
    public sealed class AnalysisResourceOptions 
        : ResourceOptions<welvanix.technologies.core.data.analyzer.ResourceAnalysisResultData>
    {
        public int ClaimId {get;set;}
        public int TechnologyId {get;set;}
        
        public bool SaveResourceObjects { get; set; } = true;
        
        public double ObjectErrorProbability {get;set;}
        public double ObjectWarningProbability {get;set;}
        public System.Collections.Generic.Dictionary<string, double> AnalyzerProbabilities { get; } = new System.Collections.Generic.Dictionary<string, double>();

        public int MaxObjectErrors {get;set;}
        public int MaxObjectWarnings {get;set;}
        /// <summary>
        /// Like the other dictionaries here, this one is get-only and created with the object, so
        /// callers add entries to it rather than assign a new instance.
        /// </summary>
        public System.Collections.Generic.Dictionary<string,int> MaxAnalyzerActions { get; } = new System.Collections.Generic.Dictionary<string,int>();
        public System.Collections.Generic.Dictionary<string,int> MaxAnalyzerHints { get; } = new System.Collections.Generic.Dictionary<string,int>();
        
        public int ExplanationsPerAction {get;set;} = 2;
        public int ExplanationsPerHint {get;set;} = 2;
    }
}
