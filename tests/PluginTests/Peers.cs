using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// The plug-ins keep static state and resolve files against the working directory.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PluginTests
{
    static class Output
    {
        /// <summary>
        /// The server runs plug-ins from the folder that holds SharpSnmpLib.dll and the MIB file.
        /// </summary>
        public static void Enter()
        {
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
        }
    }

    /// <summary>
    /// A UDP peer on address:port that records each request and answers it.
    /// </summary>
    sealed class UdpPeer : IDisposable
    {
        private readonly UdpClient _udp;
        public readonly List<byte[]> Requests = new List<byte[]>();

        public UdpPeer(string address, int port, Func<string, byte[]> answer)
        {
            _udp = new UdpClient(new IPEndPoint(IPAddress.Parse(address), port));
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var from = new IPEndPoint(IPAddress.Any, 0);
                        var request = _udp.Receive(ref from);
                        lock (Requests) Requests.Add(request);
                        var reply = answer(Encoding.ASCII.GetString(request));
                        _udp.Send(reply, reply.Length, from);
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _udp.Close();
        }
    }

    /// <summary>
    /// Debian's snmpd serving a config file of stubs/ or a config text given here.
    /// </summary>
    sealed class Snmpd : IDisposable
    {
        private readonly Process _process;

        public Snmpd(string config, string text = null)
        {
            if (text != null)
            {
                config = Path.Combine(Path.GetTempPath(), "snmpd-" + Guid.NewGuid() + ".conf");
                File.WriteAllText(config, "rocommunity public\n" + text);
            }
            var started = new ManualResetEventSlim();
            _process = new Process
            {
                StartInfo = new ProcessStartInfo("snmpd", "-f -C -Lo -c " + Path.GetFullPath(config))
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                }
            };
            _process.OutputDataReceived += (sender, e) =>
            {
                if (e.Data != null && e.Data.StartsWith("NET-SNMP version")) started.Set();
            };
            _process.Start();
            _process.BeginOutputReadLine();
            if (!started.Wait(15000))
                throw new Exception("snmpd did not start with " + config);
        }

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
        }
    }
}
