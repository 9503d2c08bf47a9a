using System;

namespace Detector.DataManagement
{
    /// <summary>
    /// The detection table that handlers and plug-ins fill. Inserting or changing a section and
    /// parameter that are already there updates the value.
    /// </summary>
    public class ExtractedParamsTableWrap
    {
        public ExtractedParamsTableWrap()
        {
            ParamsDS = new ExtractedParamsDS();
        }

        public ExtractedParamsDS ParamsDS { get; private set; }

        public void InsertParam(ParamItem item)
        {
            InsertParam(item.Section, item.Parameter, item.Value);
        }

        public void InsertParam(string section, string param, string value)
        {
            ExtractedParamsDS.ParamsTableRow row = ParamsDS.ParamsTable.FindBySectionNameParamName(section, param);
            if (row == null)
                ParamsDS.ParamsTable.AddParamsTableRow(section, param, value);
            else
                row.Value = value;
        }

        public void ChangeParam(string section, string param, string value)
        {
            InsertParam(section, param, value);
        }

        /// <summary>The value, or null when the section has no such parameter.</summary>
        public string GetParam(string section, string param)
        {
            ExtractedParamsDS.ParamsTableRow row = ParamsDS.ParamsTable.FindBySectionNameParamName(section, param);
            return row == null ? null : row.Value;
        }
    }
}
