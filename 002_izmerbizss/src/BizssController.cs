/*
 * Presents one device, identified by its IP address, to the host through DeviceControl. Parameter
 * reads and writes go straight to BIZSS.Getparams and BIZSS.Setparams, and GetParametersList turns
 * the "name:value;" string into ParamInfo records. GetControl returns a WPF ParametersControl
 * bound to this controller. MyCurrentCulture is static, so a single culture is shared by every
 * controller and control in the process.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DevicesInt;
using izmer_bizss.Resources;

namespace izmer_bizss
{
    public class BizssController : DeviceControl
    {
        public string IpAddress { get; set; }

        public static CultureInfo MyCurrentCulture { get; set; }

        public BizssController(string ip)
        {
            IpAddress = ip;
        }

        public override ControlType GetControlType
        {
            get { return ControlType.Special; }
        }
        public override object GetControl(CultureInfo cultureInfo=null)
        {
            return new ParametersControl(this,cultureInfo);
        }

        public override string ShowControl()
        {
            return "not_implemented";
        }
        /// <summary>
        /// разбивает строку параметров на список параметров 
        /// </summary>
        public override List<ParamInfo> GetParametersList()
        {
            var parString = GetParametersString();

            // A device error surfaces as an exception whose message has the "err:" prefix removed;
            // ParametersControl shows that message as its status.
            if (parString.StartsWith("err:"))
                throw new System.Exception(parString.Remove(0, 4));

            var parts = parString.Split(new[] {';'}, System.StringSplitOptions.RemoveEmptyEntries);
            var pars = new List<ParamInfo>(parts.Count());

            var parNum = 0;
            foreach (var par in parts)
            {
                var para = new ParamInfo();
                // Attributes depend only on position in Getparams' output order: the second entry
                // (signal quality) gets a one-digit format, and the fourth and fifth (standard and
                // norm) are marked settable. The Name and Value set for the first entry are
                // overwritten below, like those of every other entry.
                switch (parNum++)
                {
                    case 0:
                        para.Name = para.Value = par;
                        break;
                    case 1:
                        para.StringFormat = "[0-9]{1}";
                        break;
                    case 2:
                        break;
                    case 3:
                        para.CanSet = true;
                        break;
                    case 4:
                        para.CanSet = true;
                        break;
                    case 5:
                        break;
                    case 6:
                        break;
                }
                // Every part must contain ':', otherwise index 1 throws. Everything after the
                // first ':' becomes the value, so the time in Дата/Время keeps its own ':'.
                var parsChunked = par.Split(new[] {':'}, 2);
                para.Name = parsChunked[0];
                para.Value = parsChunked[1];
                pars.Add(para);
            }

            return pars;
        }
        /// <summary>
        /// Как есть, пропускает запрос на устройство
        /// </summary>
        public override string GetParametersString()
        {
            return BIZSS.Getparams(IpAddress);
        }

        public override string SetParameter(string paramValue, string paramName = null)
        {
            // paramName is ignored, and paramValue must be the whole nine-digit string that
            // PrepareParams builds.
            return BIZSS.Setparams(IpAddress, paramValue);
        }
    }
}
