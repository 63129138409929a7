/*
 * Applies added components and zone plugin lists, each reporting success as a bool, and gathers
 * visual hint and auto-sort steps for a move.
 */
using System.Collections.Generic;
using lanrovel.plugins.interfaces;
using lanrovel.plugins.models;

internal interface ITurnApplyOps
{
    bool ApplyAddComponent(DorrovanComponentInfo component);

    bool ApplySetZonePlugins(
        ContainerAddress address,
        List<string> pluginNames);

    List<AutoCompleteStep> CollectVisualHintSteps(Move move);

    List<AutoCompleteStep> CollectAutoSortSteps(Move move);
}
