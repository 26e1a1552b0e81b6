using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using Evvarix.Helpers;
using PILEDControl;
using Ubisys;
using Xunit;

// the gateways save their light table whenever stored scenes change and read it at Connect: one box at a time starts fresh
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NeoLinkBox.Tests
{
    /// <summary>
    /// One NeoLink box joined as App.CreateNeoLinkBox joins it (server, gateway, daytime cycle, player) on its own
    /// port, and the NeoLink app's socket: bound in network namespace nlbtest (made by .ci/run), because the box
    /// answers the sender's address on its own listening port.
    /// </summary>
    sealed class Box : IDisposable
    {
        const string Ns = "nlbtest";
        static readonly IPAddress BoxIp = IPAddress.Parse("10.213.7.1"), AppIp = IPAddress.Parse("10.213.7.2");
        static int _lastPort = 24100;   // below the ephemeral ports, which the box's send socket takes
        static readonly byte[] Probe = { 4, 0, 0x5A };   // Network_Status sub-mode 4: answered with data[1] = 0

        public readonly int Port = Interlocked.Increment(ref _lastPort);
        public readonly NeoLinkBoxServer Server;
        public readonly ColorControlDeviceGroups Gw;
        readonly UdpClient _app;

        static readonly string Folder = Directory.CreateTempSubdirectory("neolinkbox-tests").FullName;
        static readonly string SequenceFile = Path.Combine(Folder, "Sequences.xml");

        static Box()
        {
            ThreadPool.SetMinThreads(100, 100);   // every box blocks two pool threads (its send and receive loops)
            // the stand-ins' settings (and the log) live in a temp folder; the lights join when a network opens
            Settings.DataFolder = Folder;
            Settings.GetInstance().Write("UBISYS", "JoinLights", "0x1A01:Desk,0x1A02:Door,0x1A03:Shelf,0x2B01:Wall:Switch,0x2B02:Hall:Motion,0x2B03:Spot:Light,0x2B04:Node:Unknown");
            Settings.GetInstance().Write("LUNATONE", "JoinLights", "1:Ballast A,2:Ballast B,3:Ballast C");
            File.WriteAllText(SequenceFile, "<Sequences><Sequence ID=\"3\"><Scene Duration=\"60\"/></Sequence></Sequences>");
        }

        /// <summary>a box on a connected gateway (ubisys, or Lunatone for dali) whose lights have joined</summary>
        public Box(bool dali = false)
        {
            _app = BindInNamespace(Port);
            Gw = dali ? new LTLunatone() : new LTUbisys();
            foreach (string table in Directory.GetFiles(Folder, "*.json"))
                File.Delete(table);
            Gw.Initialize("");
            Gw.Connect();
            Gw.PermitJoin(true);
            Gw.PermitJoin(false);
            Server = new NeoLinkBoxServer(Port);
            Server.Start();
            Until(() => IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners().Any(ep => ep.Port == Port), "server listens");
            Server.AddObserver(Gw);
            Server.DTCycle = new DaytimeCCT();
            // made outside xunit's synchronization context, so the player raises its events on its timer threads
            Server.Player = System.Threading.Tasks.Task.Run(() => new SequencePlayer((IColorControl)Gw)).Result;
            Assert.True(Server.Player.Load(SequenceFile, false));
        }

        /// <summary>sends a frame: mode byte, address byte, then the payload padded to 25 bytes</summary>
        public void Send(NeoLinkMode mode, byte address, params byte[] data) => SendRaw(new[] { (byte)mode, address }.Concat(data).Concat(new byte[25 - data.Length]).ToArray());

        public void SendRaw(byte[] datagram) => _app.Send(datagram, datagram.Length, new IPEndPoint(BoxIp, Port));

        /// <summary>
        /// All replies to the frames sent so far: sends a probe after them and collects what arrives before its answer
        /// (the box handles and answers frames in order).
        /// </summary>
        public List<byte[]> Replies()
        {
            Send(NeoLinkMode.NeoLinkMode_Network_Status, 0, Probe);
            var got = new List<byte[]>();
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < 3000)
            {
                using var cts = new CancellationTokenSource(3000 - (int)sw.ElapsedMilliseconds);
                byte[] r;
                try { r = _app.ReceiveAsync(cts.Token).AsTask().GetAwaiter().GetResult().Buffer; }
                catch (OperationCanceledException) { break; }
                if (r[0] == (byte)NeoLinkMode.NeoLinkMode_Network_Status && r[2] == Probe[0] && r[4] == Probe[2])
                    return got;
                got.Add(r);
            }
            Assert.Fail("the box did not answer the probe within 3 s");
            return null;
        }

        /// <summary>sends a frame and returns the payload of its one reply (mode and address byte checked)</summary>
        public byte[] Ask(NeoLinkMode mode, byte address, params byte[] data)
        {
            Send(mode, address, data);
            var r = Assert.Single(Replies());
            Assert.Equal(new[] { (byte)mode, address }, r.Take(2));
            return r.Skip(2).ToArray();
        }

        /// <summary>the gateway's device with NeoLink number nr</summary>
        public KeyValuePair<ushort, DeviceData> Light(int nr) => Gw.Devices.First(d => d.Value.Nr == nr);

        /// <summary>the stand-in's current output of a light, read back through a stored scene (id 255)</summary>
        public DT8LampState State(ushort address)
        {
            var s = (IScene)Gw;
            s.StoreScene(address, 0, 255, DestinationMode.DEVICE);
            return s.ViewScene(address, 0, 255, DestinationMode.DEVICE);
        }

        /// <summary>seconds the light still identifies, read as the ZCL attribute IdentifyTime</summary>
        public int IdentifyTime(ushort address)
        {
            ((LTUbisys)Gw).ReadAttributes(address, CLUSTER_ID.IDENTIFY, new List<int> { 0 });
            return int.Parse(Gw.Devices[address].Attributes[CLUSTER_ID.IDENTIFY][0].StringVal);
        }

        public static void Until(Func<bool> done, string what, int ms = 3000)
        {
            var sw = Stopwatch.StartNew();
            while (!done())
            {
                if (sw.ElapsedMilliseconds > ms)
                    Assert.Fail($"not within {ms} ms: {what}");
                Thread.Sleep(20);
            }
        }

        [DllImport("libc", SetLastError = true)]
        static extern int setns(int fd, int nstype);

        static UdpClient BindInNamespace(int port)
        {
            string path = "/var/run/netns/" + Ns;
            if (!File.Exists(path))
                Assert.Fail($"network namespace {Ns} is missing: run `bash .ci/run` as root, it creates it");
            UdpClient c = null;
            Exception err = null;
            var t = new Thread(() =>
            {
                try
                {
                    using var ns = File.OpenHandle(path);
                    if (setns((int)ns.DangerousGetHandle(), 0x40000000) != 0)   // CLONE_NEWNET, this thread only
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    c = new UdpClient(new IPEndPoint(AppIp, port));           // the socket stays in the namespace
                }
                catch (Exception e) { err = e; }
            });
            t.Start();
            t.Join();
            if (err != null)
                Assert.Fail($"cannot bind the app socket in namespace {Ns}: {err.Message}");
            return c;
        }

        public void Dispose()
        {
            Server.Stop();   // as App.OnExit stops it (Dispose at once would race the listener's end)
            Server.Player.Dispose();
            Server.DTCycle.Dispose();
            _app.Dispose();
        }
    }
}
