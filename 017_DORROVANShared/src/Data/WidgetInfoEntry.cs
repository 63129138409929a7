/*
 * Holds a widget's uid, name and spec JSON, each defaulting to an empty string.
 */
using System;

namespace DORROVAN.Shared.Data
{
    [Serializable]
    public class WidgetInfoEntry
    {
        public string Uid = "";
        public string Name = "";
        public string SpecJson = "";
    }
}
