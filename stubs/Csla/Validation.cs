// Stands in for CSLA .NET 3.x Csla.Validation: rule registration and checking, broken rules and their
// collection, and the exception Save() throws for an invalid object.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Csla.Validation
{
    public enum RuleSeverity
    {
        Error,
        Warning,
        Information
    }

    public class RuleArgs
    {
        public string Description { get; set; }

        public RuleSeverity Severity { get; set; }

        public bool StopProcessing { get; set; }
    }

    public delegate bool RuleHandler<T, R>(T target, R e) where R : RuleArgs;

    public class ValidationRules
    {
        private class Rule
        {
            public string Name;
            public string PropertyName;
            public int Priority;
            public Func<object, RuleArgs, bool> Handler;
        }

        private readonly object _target;
        private readonly List<Rule> _rules = new List<Rule>();
        private readonly List<KeyValuePair<string, string>> _dependencies = new List<KeyValuePair<string, string>>();
        private readonly BrokenRulesCollection _brokenRules = new BrokenRulesCollection();

        internal ValidationRules(object target)
        {
            _target = target;
        }

        internal BrokenRulesCollection BrokenRules
        {
            get { return _brokenRules; }
        }

        public void AddRule<T>(RuleHandler<T, RuleArgs> handler, string propertyName)
        {
            AddRule(handler, propertyName, 0);
        }

        public void AddRule<T>(RuleHandler<T, RuleArgs> handler, string propertyName, int priority)
        {
            _rules.Add(new Rule
            {
                Name = "rule://" + handler.Method.Name + "/" + propertyName,
                PropertyName = propertyName,
                Priority = priority,
                Handler = (target, e) => handler((T)target, e)
            });
        }

        public void AddDependentProperty(string propertyName, string dependentPropertyName, bool isBidirectional)
        {
            _dependencies.Add(new KeyValuePair<string, string>(propertyName, dependentPropertyName));
            if (isBidirectional)
                _dependencies.Add(new KeyValuePair<string, string>(dependentPropertyName, propertyName));
        }

        public void CheckRules()
        {
            foreach (string propertyName in _rules.Select(r => r.PropertyName).Distinct().ToList())
                CheckPropertyRules(propertyName);
        }

        public void CheckRules(string propertyName)
        {
            CheckPropertyRules(propertyName);
            foreach (var dependency in _dependencies.Where(d => d.Key == propertyName).ToList())
                CheckPropertyRules(dependency.Value);
        }

        private void CheckPropertyRules(string propertyName)
        {
            bool stop = false;
            foreach (Rule rule in _rules.Where(r => r.PropertyName == propertyName).OrderBy(r => r.Priority).ToList())
            {
                _brokenRules.RemoveAll(b => b.RuleName == rule.Name);
                if (stop)
                    continue;
                // This stub creates the args without a property name, whereas CSLA gives each rule
                // a RuleArgs that carries the name of the property it checks.
                var args = new RuleArgs();
                if (!rule.Handler(_target, args))
                    _brokenRules.Add(new BrokenRule(rule.Name, args.Description, args.Severity, propertyName));
                // In this stub only StopProcessing ends the remaining rules of a property, whereas
                // CSLA also skips rules with a priority above its ProcessThroughPriority setting
                // once an earlier rule for that property has failed.
                stop = args.StopProcessing;
            }
        }
    }

    [Serializable]
    public class BrokenRule
    {
        internal BrokenRule(string ruleName, string description, RuleSeverity severity, string property)
        {
            RuleName = ruleName;
            Description = description;
            Severity = severity;
            Property = property;
        }

        public string RuleName { get; private set; }

        public string Description { get; private set; }

        public RuleSeverity Severity { get; private set; }

        public string Property { get; private set; }
    }

    [Serializable]
    public class BrokenRulesCollection : List<BrokenRule>
    {
        public int ErrorCount
        {
            get { return this.Count(r => r.Severity == RuleSeverity.Error); }
        }

        public int WarningCount
        {
            get { return this.Count(r => r.Severity == RuleSeverity.Warning); }
        }

        public BrokenRule GetFirstMessage(string property, RuleSeverity severity)
        {
            return this.FirstOrDefault(r => r.Property == property && r.Severity == severity);
        }

        public void RemoveAtDirect(int index)
        {
            RemoveAt(index);
        }

        public override string ToString()
        {
            return string.Join(Environment.NewLine, this.Select(r => r.Description));
        }

        public string ToString(RuleSeverity severity)
        {
            return string.Join(Environment.NewLine, this.Where(r => r.Severity == severity).Select(r => r.Description));
        }
    }

    [Serializable]
    public class ValidationException : Exception
    {
        public ValidationException(string message)
            : base(message)
        {
        }
    }
}
