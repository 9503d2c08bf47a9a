using System;

namespace Detector.DataManagement
{
    /// <summary>
    /// One detected value: a parameter of a section. Two items are equal when their section and
    /// parameter are.
    /// </summary>
    public class ParamItem
    {
        public ParamItem(string section, string parameter, string value)
        {
            Section = section;
            Parameter = parameter;
            Value = value;
        }

        public string Section { get; private set; }
        public string Parameter { get; private set; }
        public string Value { get; set; }

        public override bool Equals(object obj)
        {
            ParamItem other = obj as ParamItem;
            return other != null && other.Section == Section && other.Parameter == Parameter;
        }

        public override int GetHashCode()
        {
            return (Section ?? string.Empty).GetHashCode() ^ (Parameter ?? string.Empty).GetHashCode();
        }
    }
}
