/*
 * Plugin contract that maps a changed container to a list of auto-complete steps.
 */
using lanrovel.plugins.models;
namespace lanrovel.plugins.interfaces;

public interface IVisualHint : IPlugin
{
  List<AutoCompleteStep> OnContainerChanged(ContainerDto container);
}
