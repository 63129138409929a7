/*
 * Holds only a component's instance type, settable after creation.
 */
namespace DORROVAN.Core.Component;

internal class ComponentInstanceDefinition
{
    public ComponentInstanceType InstanceType { get; set; }
}
