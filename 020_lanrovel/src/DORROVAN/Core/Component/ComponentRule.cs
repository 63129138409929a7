/*
 * Records one rule: its type, a string-keyed parameter dictionary and a priority. It can be
 * created directly or through ComponentRuleBuilder, which requires only the type and defaults to
 * an empty dictionary and priority 0.
 */
using System;
using System.Collections.Generic;

namespace DORROVAN.Core.Component;

internal class ComponentRule
{
    public RuleType Type { get; }
    public IReadOnlyDictionary<string, object> Parameters { get; }
    public int Priority { get; }

    public ComponentRule(RuleType type, IReadOnlyDictionary<string, object>? parameters = null, int priority = 0)
    {
        Type = type;
        // The given dictionary is kept as the same instance, and null becomes an empty one, so
        // Parameters is never null.
        Parameters = parameters ?? new Dictionary<string, object>();
        Priority = priority;
    }

    public static ComponentRule.ComponentRuleBuilder CreateBuilder() => new();

    public class ComponentRuleBuilder
    {
        private RuleType? _type;
        private IReadOnlyDictionary<string, object>? _parameters;
        private int? _priority;

        public ComponentRule.ComponentRuleBuilder WithType(RuleType type)
        {
          this._type = type;
          return this;
        }

        public ComponentRule.ComponentRuleBuilder WithParameters(
          IReadOnlyDictionary<string, object> parameters)
        {
          this._parameters = parameters;
          return this;
        }

        public ComponentRule.ComponentRuleBuilder WithPriority(int priority)
        {
          this._priority = priority;
          return this;
        }

        public ComponentRule Build()
        {
            if (_type == null)
                throw new InvalidOperationException("Type is required");

            var parameters = _parameters ?? new Dictionary<string, object>();
            var priority = _priority ?? 0;

            return new ComponentRule(_type.Value, parameters, priority);
        }
    }
}
