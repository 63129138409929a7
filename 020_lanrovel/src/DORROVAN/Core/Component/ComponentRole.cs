/*
 * Lists the roles a component can take: storage, sequence, foundation or waste.
 */
namespace DORROVAN.Core.Component
{
    internal enum ComponentRole
    {
        Storage,
        Sequence,
        Foundation,
        Waste
    }
}
