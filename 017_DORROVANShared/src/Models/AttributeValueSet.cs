/*
 * Holds an attribute's list of values with a parallel list of enabled flags, and returns only the
 * enabled values.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DORROVAN.Shared.Models
{





public class AttributeValueSet
{
  public List<string> GetEnabledValues()
{
  var result = new List<string>();
  for (int i = 0; i < Values.Count; i++)
  {
    // A value with no flag at its index counts as enabled, so an empty flag list returns every
    // value.
    bool enabled = (i < EnabledStates.Count) ? EnabledStates[i] : true;
    if (enabled) result.Add(Values[i]);
  }
  return result;
}

  public string Attribute = "";
  public string Kind = "";
  public string RawInput = "";
  public List<string> Values = new List<string>();
  public List<bool> EnabledStates = new List<bool>();
}
}
