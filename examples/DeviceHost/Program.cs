// Example host: does the monitoring server's part. It loads a device plug-in, creates its
// IDeviceInterface and calls it from commands read on standard input, one a line:
//   <func> [args...]          CallMethod(func, args)
//   trap <devName> [port]     one datagram received on that UDP port (162) goes to TrapHandle
//   control <ip>              GetController(ip): its type, web address, parameter list
//   set <ip> <value>          GetController(ip).SetParameter(value)
// "cam <ip>" instead opens a window with the camera control.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using _3S_Cam;
using DevicesInt;

namespace DeviceHost
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            if (args[0] == "cam")
            {
                var form = new Form { Text = "http://" + args[1], AutoSize = true };
                form.Controls.Add(new CamWebElement(args[1]));
                Application.Run(form);
                return;
            }

            var assembly = Assembly.LoadFrom(args[0]);
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                // The WPF panel's types do not load where WPF is absent; the rest do.
                types = e.Types.Where(t => t != null).ToArray();
            }
            var type = types.First(t => typeof(IDeviceInterface).IsAssignableFrom(t));
            var device = (IDeviceInterface)Activator.CreateInstance(type);
            var callMethod = type.GetMethod("CallMethod", BindingFlags.Public | BindingFlags.Static);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                try
                {
                    Console.WriteLine(Run(device, callMethod, words));
                }
                catch (Exception e)
                {
                    Console.WriteLine("exception: " + (e.InnerException ?? e).Message);
                }
            }
        }

        private static string Run(IDeviceInterface device, MethodInfo callMethod, string[] words)
        {
            switch (words[0])
            {
                case "trap":
                    var port = words.Length > 2 ? int.Parse(words[2]) : 162;
                    using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port)))
                    {
                        var from = new IPEndPoint(IPAddress.Any, 0);
                        var datagram = udp.Receive(ref from);
                        return device.TrapHandle(words[1], datagram, DateTime.Now);
                    }
                case "control":
                    var control = device.GetController(words[1]);
                    var text = new StringBuilder("type: " + control.GetControlType);
                    // The Special control is the WPF panel, which is not created here.
                    if (control.GetControlType == DeviceControl.ControlType.WWW)
                        text.AppendLine().Append("control: " + control.GetControl());
                    var parameters = control.GetParametersList();
                    if (parameters != null)
                        foreach (var p in parameters)
                            text.AppendLine().Append(p.Name + "=" + p.Value + (p.CanSet ? " (settable)" : ""));
                    return text.ToString();
                case "set":
                    return device.GetController(words[1]).SetParameter(words[2]);
            }
            // CallMethod takes params string[] in one plug-in and params object[] in the others.
            var pars = Array.CreateInstance(callMethod.GetParameters()[1].ParameterType.GetElementType(), words.Length - 1);
            Array.Copy(words, 1, pars, 0, pars.Length);
            return (string)callMethod.Invoke(null, new object[] { words[0], pars });
        }
    }
}
