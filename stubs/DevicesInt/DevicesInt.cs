// Stand-in for the monitoring server's contract assembly DevicesInt: the types the device
// plug-ins implement and call, with the members they use.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace DevicesInt
{
    /// <summary>
    /// What the server calls on a device plug-in.
    /// </summary>
    public interface IDeviceInterface
    {
        DeviceControl GetController(string ip);
        string Getstatus(string ip);
        string Getparams(string ip);
        string Getlog(string ip, string logFilePath);
        string TrapHandle(string devName, byte[] serializedTrap, DateTime date);
    }

    /// <summary>
    /// A device's control for the server's main window and device editor.
    /// </summary>
    public abstract class DeviceControl
    {
        public enum ControlType
        {
            TextBox,
            Special,
            WWW
        }

        public class ParamInfo
        {
            public string Name { get; set; }
            public string Value { get; set; }
            public string StringFormat { get; set; }
            public bool CanSet { get; set; }
        }

        public abstract ControlType GetControlType { get; }
        public abstract object GetControl(CultureInfo cultureInfo = null);
        public abstract string ShowControl();
        public abstract List<ParamInfo> GetParametersList();
        public abstract string GetParametersString();
        public abstract string SetParameter(string paramValue, string paramName = null);
    }

    /// <summary>
    /// Turns the bytes the server received back into an object: T is built by its constructor
    /// that takes those bytes, which throws when they are not a T.
    /// </summary>
    public static class MySerializer
    {
        public static T Deserialize<T>(byte[] data, bool flag)
        {
            return (T)Activator.CreateInstance(typeof(T), data);
        }
    }
}
