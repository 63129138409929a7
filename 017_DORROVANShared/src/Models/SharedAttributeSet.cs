/*
 * A named list of values, with an id and a kind string.
 */
using System.Collections.Generic;

namespace DORROVAN.Shared.Models
{
public class SharedAttributeSet
{
  public string Id = "";
  public string Name = "";
  public string Kind = "";
  public List<string> Values = new List<string>();
}
}
