/*
 * Describes a group of Count components that share an identifier, primitive type, instance type,
 * site and group index and one set of properties. Member names and sequence indices are not
 * stored; NameGenerator and SequenceIdGenerator map an integer to them. The constructor is
 * private, so instances come only from ComponentGroupDefinitionBuilder. Its Build refuses to
 * create a group until every required value, including both generators, has been given.
 */
using System;

namespace DORROVAN.Core.Component;

internal class ComponentGroupDefinition
{
    public string ComponentId { get; private set; }
    public string BaseName { get; private set; }
    /// <summary>
    /// Maps an integer to a display name; the constructor's fallback numbers from one, turning base
    /// name Pile and 0 into Pile 1.
    /// </summary>
    public Func<int, string> NameGenerator { get; private set; }
    /// <summary>
    /// Maps an integer to a sequence index; the constructor's fallback returns the integer
    /// unchanged.
    /// </summary>
    public Func<int, int> SequenceIdGenerator { get; private set; }
    public DorrovanPrimitiveType ComponentType { get; private set; }
    public ComponentInstanceType InstanceType { get; private set; }
    public int GroupIndex { get; private set; }
    public int SiteIndex { get; private set; }
    /// <summary>
    /// Stored as given: zero or negative counts are not rejected here.
    /// </summary>
    public int Count { get; private set; }
    public ComponentProperties Properties { get; private set; }
    /// <summary>
    /// A null identifier or base name throws ArgumentNullException; null generators and null
    /// properties receive the fallbacks assigned below.
    /// </summary>
    private ComponentGroupDefinition(
        string componentId,
        string baseName,
        Func<int, string> nameGenerator,
        Func<int, int> sequenceIdGenerator,
        DorrovanPrimitiveType componentType,
        ComponentInstanceType instanceType,
        int siteIndex,
        int groupIndex,
        int count,
        ComponentProperties properties)
    {
        ComponentId = componentId ?? throw new ArgumentNullException(nameof(componentId));
        BaseName = baseName ?? throw new ArgumentNullException(nameof(baseName));
        NameGenerator = nameGenerator ?? ((i) => $"{baseName} {i + 1}");
        SequenceIdGenerator = sequenceIdGenerator ?? ((i) => i);
        ComponentType = componentType;
        InstanceType = instanceType;
        SiteIndex = siteIndex;
        GroupIndex = groupIndex;
        Count = count;
        Properties = properties ?? new ComponentProperties();
    }

    public static ComponentGroupDefinition.ComponentGroupDefinitionBuilder CreateBuilder() => new();

    public class ComponentGroupDefinitionBuilder
    {
        private string? _componentId;
        private string? _baseName;
        private Func<int, string>? _nameGenerator;
        private Func<int, int>? _sequenceIdGenerator;
        private DorrovanPrimitiveType? _componentType;
        private ComponentInstanceType? _instanceType;
        /// <summary>
        /// Starts at 0, and WithSiteIndex only accepts a non-null int, so the SiteIndex check in
        /// Build passes even when WithSiteIndex is never called.
        /// </summary>
        private int? _siteIndex = 0; 
        private int? _groupIndex;
        private int? _count;
        private ComponentProperties? _properties;

        public ComponentGroupDefinition.ComponentGroupDefinitionBuilder WithComponentId(string componentId)
        {
          this._componentId = componentId;
          return this;
        }

        public ComponentGroupDefinition.ComponentGroupDefinitionBuilder WithBaseName(string baseName)
        {
          this._baseName = baseName;
          return this;
        }

        public ComponentGroupDefinition.ComponentGroupDefinitionBuilder WithNameGenerator(Func<int, string> nameGenerator)
        {
          this._nameGenerator = nameGenerator;
          return this;
        }

        public ComponentGroupDefinition.ComponentGroupDefinitionBuilder WithSequenceIdGenerator(
          Func<int, int> sequenceIdGenerator)
        {
          this._sequenceIdGenerator = sequenceIdGenerator;
          return this;
        }

        public ComponentGroupDefinition.ComponentGroupDefinitionBuilder WithComponentType(
          DorrovanPrimitiveType componentType)
        {
          this._componentType = componentType;
          return this;
        }

        public ComponentGroupDefinition.ComponentGroupDefinitionBuilder WithInstanceType(
          ComponentInstanceType instanceType)
        {
          this._instanceType = instanceType;
          return this;
        }

        public ComponentGroupDefinition.ComponentGroupDefinitionBuilder WithSiteIndex(int siteIndex)
        {
          this._siteIndex = siteIndex;
          return this;
        }

        public ComponentGroupDefinition.ComponentGroupDefinitionBuilder WithGroupIndex(int groupIndex)
        {
          this._groupIndex = groupIndex;
          return this;
        }

        public ComponentGroupDefinition.ComponentGroupDefinitionBuilder WithCount(int count)
        {
          this._count = count;
          return this;
        }

        public ComponentGroupDefinition.ComponentGroupDefinitionBuilder WithProperties(
          ComponentProperties properties)
        {
          this._properties = properties;
          return this;
        }

        /// <summary>
        /// Unlike ComponentDefinitionBuilder, this builder has no defaults for group index, count
        /// or the two generators. Each missing value throws InvalidOperationException, checked in
        /// the order listed, so only the first missing one is reported. Properties alone is
        /// optional and becomes a default ComponentProperties.
        /// </summary>
        public ComponentGroupDefinition Build()
        {
          if (this._componentId == null)
            throw new InvalidOperationException("ComponentId is required");
          if (this._baseName == null)
            throw new InvalidOperationException("BaseName is required");
          if (!this._componentType.HasValue)
            throw new InvalidOperationException("ComponentType is required");
          if (!this._instanceType.HasValue)
            throw new InvalidOperationException("InstanceType is required");
          if (!this._siteIndex.HasValue)
            throw new InvalidOperationException("SiteIndex is required");
          if (!this._groupIndex.HasValue)
            throw new InvalidOperationException("GroupIndex is required");
          if (!this._count.HasValue)
            throw new InvalidOperationException("Count is required");
          if (this._nameGenerator == null)
            throw new InvalidOperationException("NameGenerator is required");
          if (this._sequenceIdGenerator == null)
            throw new InvalidOperationException("SequenceIdGenerator is required");
          return new ComponentGroupDefinition(_componentId, _baseName, this._nameGenerator, this._sequenceIdGenerator, this._componentType.Value, this._instanceType.Value, this._siteIndex.Value, this._groupIndex.Value, this._count.Value, this._properties ?? new ComponentProperties());
        }
    }
}
