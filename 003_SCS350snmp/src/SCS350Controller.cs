/*
 * Supplies the control object that the worker hands out. It reports a text-box control type, but
 * gives null for the control itself and for the parameter list. Showing, listing or setting
 * parameters all return the string "not_implemented".
 */
using System.Collections.Generic;
using System.Globalization;
using DevicesInt;

namespace SCS_350_snmp
{
    /// <summary>
    /// Every override returns a constant, so callers get the same answer whatever culture,
    /// parameter name or value they pass.
    /// </summary>
    class Scs350Controller : DeviceControl
    {
        public override ControlType GetControlType
        {
            get { return ControlType.TextBox; }
        }

        public override object GetControl(CultureInfo cultureInfo = null)
        {
            return null;
        }

        public override string ShowControl()
        {
            return "not_implemented";
        }

        public override List<ParamInfo> GetParametersList()
        {
            return null;
        }

        public override string GetParametersString()
        {
            return "not_implemented";
        }

        public override string SetParameter(string paramValue, string paramName = null)
        {
            return "not_implemented";
        }
    }
}
