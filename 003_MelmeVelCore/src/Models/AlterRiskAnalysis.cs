using System.Collections.Generic;
using MelmeVel.Core.Enums;

namespace MelmeVel.Core.Models
{
    
    /// Represents a detailed risk analysis of an ALTER TABLE statement.
    
    public sealed class AlterRiskAnalysis
    {
        
        /// Gets or sets the compiled overall risk level of the statement.
        
        public AlterRiskLevel OverallRisk { get; set; }

        
        /// Gets or sets a value indicating whether user confirmation is required before execution.
        
        public bool RequiresConfirmation { get; set; }

        
        /// Gets or sets a value indicating whether the alteration requires table rewrite or long exclusive lock.
        
        public bool RequiresTableRebuild { get; set; }

        
        /// Gets or sets the estimated number of rows that will be locked or rebuilt.
        
        public long? EstimatedAffectedRows { get; set; }

        
        /// Gets or sets the individual component risk findings.
        
        public IReadOnlyList<AlterRiskFinding> Findings { get; set; } = System.Array.Empty<AlterRiskFinding>();
    }

    
    /// Represents a single query component risk finding.
    
    public sealed class AlterRiskFinding
    {
        
        /// Gets or sets the risk level.
        
        public AlterRiskLevel Level { get; set; } = AlterRiskLevel.Low;

        
        /// Gets or sets the finding description.
        
        public string Description { get; set; } = string.Empty;

        
        /// Gets or sets the affected identifier name.
        
        public string? ObjectName { get; set; }

        
        /// Gets or sets a formatted mitigation suggestion.
        
        public string? Recommendation { get; set; }
    }
}
