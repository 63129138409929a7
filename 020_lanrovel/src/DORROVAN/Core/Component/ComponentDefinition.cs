/*
 * Describes one component: its identifier, display name, primitive type, site, group and sequence
 * indices, and the placement rules in Properties. It can be created directly or through
 * ComponentDefinitionBuilder. That builder's Build requires type, identifier and name, fills
 * missing indices with 0 and missing properties with a default ComponentProperties, then calls the
 * public constructor. All properties keep public setters, so an instance can still change after
 * construction.
 */
using System;

namespace DORROVAN.Core.Component;

internal class ComponentDefinition
{
    public string ComponentId { get; set; }
    public string Name { get; set; }
    public DorrovanPrimitiveType DORROVANComponentType { get; set; }
    public int GroupIndex { get; set; } = 0;
    public int SiteIndex { get; set; } = 0;
    public int SequenceIndex { get; set; } = 0;

    public ComponentProperties Properties { get; set; }

    /// <summary>
    /// A null identifier or name throws ArgumentNullException, and a null properties argument
    /// becomes a fresh default set. The index parameters come in site, group, sequence order.
    /// </summary>
    public ComponentDefinition(
        string componentId,
        string name,
        DorrovanPrimitiveType dorrovanPrimitiveType,
        int siteIndex = 0,
        int groupIndex = 0,
        int sequenceIndex = 0,
        ComponentProperties? properties = null)
    {
        ComponentId = componentId ?? throw new ArgumentNullException(nameof(componentId));
        Name = name ?? throw new ArgumentNullException(nameof(name));
        DORROVANComponentType = dorrovanPrimitiveType;
        SiteIndex = siteIndex;
        GroupIndex = groupIndex;
        SequenceIndex = sequenceIndex;
        Properties = properties ?? new ComponentProperties();
    }
    public static ComponentDefinition.ComponentDefinitionBuilder CreateBuilder() => new();

    /// <summary>
    /// The site index is left out of this text.
    /// </summary>
    public override string ToString() =>
        $"{DORROVANComponentType} Component '{Name}' (ID: {ComponentId}) at group {GroupIndex}, sequence {SequenceIndex}";
    public class ComponentDefinitionBuilder
    {
        private string? _componentId;
        private string? _name;
        private DorrovanPrimitiveType? _dorrovanComponent;
        private int? _groupIndex;
        private int? _sequenceIndex;
        /// <summary>
        /// Starts at 0 while the group and sequence indices start unset; all three end up 0 when
        /// never set.
        /// </summary>
        private int? _siteIndex = 0;
        private ComponentProperties? _properties;

        public ComponentDefinition.ComponentDefinitionBuilder WithComponentId(string componentId)
        {
          this._componentId = componentId;
          return this;
        }

        public ComponentDefinition.ComponentDefinitionBuilder WithName(string name)
        {
          this._name = name;
          return this;
        }

        public ComponentDefinition.ComponentDefinitionBuilder WithType(DorrovanPrimitiveType type)
        {
          this._dorrovanComponent = type;
          return this;
        }

        public ComponentDefinition.ComponentDefinitionBuilder WithGroupIndex(int groupIndex)
        {
          this._groupIndex = groupIndex;
          return this;
        }

        public ComponentDefinition.ComponentDefinitionBuilder WithSiteIndex(int siteIndex)
        {
          this._siteIndex = siteIndex;
          return this;
        }

        public ComponentDefinition.ComponentDefinitionBuilder WithSequenceIndex(int sequenceIndex)
        {
          this._sequenceIndex = sequenceIndex;
          return this;
        }

        public ComponentDefinition.ComponentDefinitionBuilder WithProperties(ComponentProperties properties)
        {
          this._properties = properties;
          return this;
        }

        /// <summary>
        /// The checks run in this order, so when several values are missing, only the type is
        /// reported.
        /// </summary>
        public ComponentDefinition Build()
        {
            if (_dorrovanComponent == null)
                throw new InvalidOperationException("Type is required");
            if (_componentId == null)
                throw new InvalidOperationException("ComponentId is required");
            if (_name == null)
                throw new InvalidOperationException("Name is required");

            var groupIndex = _groupIndex ?? 0;
            var sequenceIndex = _sequenceIndex ?? 0;
            var siteIndex = _siteIndex ?? 0;
            var properties = _properties ?? new ComponentProperties();

            // Arguments follow the constructor's site, group, sequence order, which differs from
            // the group, site, sequence order of the With methods.
            return new ComponentDefinition(_componentId, _name, _dorrovanComponent.Value, siteIndex, groupIndex, sequenceIndex, properties);
        }
    }
}
