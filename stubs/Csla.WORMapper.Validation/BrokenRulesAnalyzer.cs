// Stands in for Csla.WORMapper.Validation.BrokenRulesAnalyzer: finds broken rules of a business object by severity and name.
using System;
using System.Collections.Generic;
using System.Linq;
using Csla.Validation;

namespace Csla.WORMapper.Validation
{
    public static class BrokenRulesAnalyzer
    {
        public static List<BrokenRule> GetBrokenRules(Csla.Core.BusinessBase bo, RuleSeverity severity, string[] rulesToIgnore)
        {
            return bo.BrokenRulesCollection.Where(r => r.Severity == severity && (rulesToIgnore == null || !rulesToIgnore.Contains(r.RuleName))).ToList();
        }

        public static bool GetFirstBrokenRule(Csla.Core.BusinessBase bo, RuleSeverity severity, out string message)
        {
            BrokenRule rule = bo.BrokenRulesCollection.FirstOrDefault(r => r.Severity == severity);
            message = rule != null ? rule.Description : string.Empty;
            return rule != null;
        }

        /// <summary>The rule of that name ("rule://name/property" or just the name) on that property, or null.</summary>
        public static BrokenRule FindBrokenRule(BrokenRulesCollection rules, string ruleName, string propertyName)
        {
            return rules.FirstOrDefault(r => string.Equals(r.Property, propertyName, StringComparison.OrdinalIgnoreCase)
                && (r.RuleName == ruleName || r.RuleName == "rule://" + ruleName + "/" + r.Property));
        }
    }
}
