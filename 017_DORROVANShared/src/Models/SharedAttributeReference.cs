/*
 * Links an attribute name to a shared value set id, with enabled flags.
 */
using System.Collections.Generic;

namespace DORROVAN.Shared.Models
{
public class SharedAttributeReference
{
  public string AttributeName = "";
  public string SharedAttributeSetId = "";
  public List<bool> EnabledStates = new List<bool>();
}
}
