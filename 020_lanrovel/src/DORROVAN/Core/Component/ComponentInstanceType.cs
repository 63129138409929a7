/*
 * Lists the kinds of component instance, from storage to UI.
 */
namespace DORROVAN.Core.Component
{
    internal enum ComponentInstanceType
    {
        Storage,
        Sequence,
        Foundation,
        Deck,
        Controller,
        UI
    }
}
