/*
 * Drives a NeoLink UDP box end to end: each test builds a Box, sends frames made of a mode, an
 * address byte and data bytes, and checks either the reply bytes or the gateway, light, scene or
 * sequence state the frame left behind. Send is used for jobs the box does not answer, with
 * Replies then expected empty, while Ask reads back the answer. The two Text helpers encode and
 * read the length-prefixed ASCII names the frames carry. Each Box is disposed at the end of its
 * test, and the start tests stop and restart its server on the same port.
 */
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Evvarix.Helpers;
using PILEDControl;
using Xunit;
using static PILEDControl.NeoLinkMode;

namespace NeoLinkBox.Tests
{
    /// <summary>The box's network and group jobs, one test each (lights 1-7: Desk, Door, Shelf, Wall, Hall, Spot, Node).</summary>
    public class NetworkJobTests
    {
        /// <summary>
        /// Puts the length in a single byte before the ASCII characters, so "Desk" becomes 4, 'D',
        /// 'e', 's', 'k'.
        /// </summary>
        internal static byte[] Text(string s) => new[] { (byte)s.Length }.Concat(Encoding.ASCII.GetBytes(s)).ToArray();
        /// <summary>
        /// Reads the length byte at index at and that many characters after it; the tests pass 2,
        /// where names start in a reply.
        /// </summary>
        internal static string Text(byte[] data, int at) => Encoding.ASCII.GetString(data, at + 1, data[at]);

        [Fact]
        public void StartUp_IsAnsweredEveryThirdFrame()
        {
            using var box = new Box();
            // The first two StartUp frames draw no reply; only the third does, and its answer must
            // begin with the three bytes checked below.
            box.Send(NeoLinkMode_StartUp, 0);
            box.Send(NeoLinkMode_StartUp, 0);
            Assert.Empty(box.Replies());
            Assert.Equal(new byte[] { 0x64, 0x0A, 0x01 }, box.Ask(NeoLinkMode_StartUp, 0).Take(3));
        }

        [Theory]
        [InlineData(false, new byte[] { 0, 7, 0, 3, 1, 1, 1, 1 }, "Door")]   // ubisys: connected, all, -, bulbs, switches, motion, lights, unknown
        [InlineData(true, new byte[] { 0, 3, 0, 3, 0, 0, 0, 0 }, "Ballast B")]
        public void NetworkStatus_CountsLightsAndNamesOne(bool dali, byte[] counts, string name2)
        {
            using var box = new Box(dali);
            // With address 0 and data 0 the first eight reply bytes are the counts, so the light
            // sets with and without DALI give different rows.
            Assert.Equal(counts, box.Ask(NeoLinkMode_Network_Status, 0, 0).Take(8));
            // Extra data bytes are sent here, and the reply echoes sub-mode 3 first and ends its
            // first three bytes with 9, the last byte sent.
            Assert.Equal(new byte[] { 3, 0, 9 }, box.Ask(NeoLinkMode_Network_Status, 0, 3, 7, 9).Take(3));   // sub-modes 1-4: [1] = 0
            // Address 2 with data 32 asks for light 2's name, which is "Door" in the plain light
            // set.
            Assert.Equal(name2, Text(box.Ask(NeoLinkMode_Network_Status, 2, 32), 2));
        }

        [Fact]
        public void Network_NamesCommissionsReleasesAndResets()
        {
            const NeoLinkMode nw = NeoLinkMode_Network;
            using var box = new Box();
            // Address 1 with data 2, 3 reads light 1's name; data 2, 4 plus a name renames it, and
            // reply byte 2 is 0 on success.
            Assert.Equal("Desk", Text(box.Ask(nw, 1, 2, 3), 2));
            Assert.Equal(0, box.Ask(nw, 1, new byte[] { 2, 4 }.Concat(Text("Reading")).ToArray())[2]);
            Assert.Equal("Reading", box.Light(1).Value.Name);

            // open (ack: open, 3 bulbs), status (answered at most every 2 s), closed by the gateway (its OnPermitJoin acks), closed by the app
            Assert.Equal(new byte[] { 2, 1, 3, 0 }, box.Ask(nw, 0, 2, 0).Take(4));
            Assert.True(box.Gw.AssociationPermit);
            // Status polls are sent for up to 4000 ms until one reply shows the open state,
            // because status is answered at most every 2 s and one poll may be skipped.
            Box.Until(() => { box.Send(nw, 0, 2, 1); return box.Replies().Any(r => r[2] == 2 && r[3] == 1); }, "a commissioning status", 4000);
            box.Gw.PermitJoin(false);
            // Closing the permit from the gateway side must push exactly one unsolicited reply
            // carrying 2, 2, 3.
            Assert.Equal(new byte[] { 2, 2, 3 }, Assert.Single(box.Replies()).Skip(2).Take(3));
            box.Ask(nw, 0, 2, 0);
            box.Send(nw, 0, 2, 2);
            var closed = box.Replies();
            Assert.False(box.Gw.AssociationPermit);
            Assert.NotEmpty(closed);
            // All replies are checked rather than a single one, since closing from the app can
            // also raise the gateway's own OnPermitJoin ack, and both carry 2, 2.
            Assert.All(closed, r => Assert.Equal(new byte[] { 2, 2 }, r.Skip(2).Take(2)));

            // release light 3 (short address in data[5..6]), then reset
            ushort a = box.Light(3).Key;
            // The short address goes low byte first, so 0x1234 would be sent as 0x34, 0x12.
            Assert.Equal(new byte[] { 3, 0 }, box.Ask(nw, 0, 3, 0, 0, 0, 0, (byte)a, (byte)(a >> 8)).Take(2));
            Assert.False(box.Gw.Devices.ContainsKey(a));
            // Seven lights less the released one leaves six.
            Assert.Equal(6, box.Gw.Devices.Count);
            Assert.Equal(new byte[] { 3, 0 }, box.Ask(nw, 0, 1).Take(2));
            Assert.Empty(box.Gw.Devices);
        }

        [Fact]
        public void GroupConfig_AddsRemovesAndRemovesFromAll()
        {
            using var box = new Box();
            var (a, light) = box.Light(1);
            // Data 3, 0 plus "Hall" adds light 1 to group 3 under that name; reply byte 2 is 0 on
            // success.
            Assert.Equal(0, box.Ask(NeoLinkMode_Group_Config, 1, new byte[] { 3, 0 }.Concat(Text("Hall")).ToArray())[2]);
            Assert.Equal(0, box.Ask(NeoLinkMode_Group_Config, 1, new byte[] { 4, 0 }.Concat(Text("Stairs")).ToArray())[2]);
            Assert.Equal(("Hall", "Stairs"), (box.Gw.Groups[3].Name, box.Gw.Groups[4].Name));
            Assert.Equal(new ushort[] { 3, 4 }, light.Groups);
            Assert.Contains(a, box.Gw.Groups[3].Devices);

            // Data 3, 1 removes light 1 from group 3 only, so group 4 stays in its list.
            Assert.Equal(0, box.Ask(NeoLinkMode_Group_Config, 1, 3, 1)[2]);
            Assert.Equal(new ushort[] { 4 }, light.Groups);
            Assert.DoesNotContain(a, box.Gw.Groups[3].Devices);

            // Data 0, 2 removes the light from every group it is in, whatever the group byte
            // holds.
            Assert.Equal(0, box.Ask(NeoLinkMode_Group_Config, 1, 0, 2)[2]);
            Assert.Empty(light.Groups);
            Assert.DoesNotContain(a, box.Gw.Groups[4].Devices);

            Assert.Equal(1, box.Ask(NeoLinkMode_Group_Config, 1, 9, 1)[2]);   // a group that does not exist: failed
            Assert.Equal(1, box.Ask(NeoLinkMode_Group_Config, 1, 4, 7)[2]);   // an unknown command: failed
        }

        [Fact]
        public void GroupRefresh_ListsTheLightsGroups()
        {
            using var box = new Box();
            box.Gw.AddToGroup(box.Light(2).Key, 5, "Five");
            box.Gw.AddToGroup(box.Light(2).Key, 9, "Nine");
            // The reply starts with 2 and then lists groups 5 and 9 in the order they were added,
            // followed by 0.
            Assert.Equal(new byte[] { 2, 5, 9, 0 }, box.Ask(NeoLinkMode_Group_Refresh, 2).Take(4));
        }

        [Fact]
        public void GroupViewName_AnswersTheNameTheLightStores()
        {
            using var box = new Box();
            box.Gw.AddToGroup(box.Light(2).Key, 6, "Kitchen and dining room");
            // The expected name is the group's ShortName, not the long name it was added with,
            // because that is what the light stores and answers.
            Assert.Equal(box.Gw.Groups[6].ShortName, Text(box.Ask(NeoLinkMode_Group_ViewName, 2, 6), 2));
            Assert.StartsWith("Kitchen", box.Gw.Groups[6].ShortName);
        }
    }

    /// <summary>The box's light jobs, one test each, and the rules of the address byte and of frames.</summary>
    public class LightJobTests
    {
        [Fact]
        public void Identify_StartsAndStopsIdentifying()
        {
            using var box = new Box();
            ushort a = box.Light(2).Key;
            box.Send(NeoLinkMode_Identify, 2, 30);
            Assert.Empty(box.Replies());
            // The range allows for the identify time counting down between the send and the read.
            Assert.InRange(box.IdentifyTime(a), 29, 30);
            Assert.Equal(0, box.IdentifyTime(box.Light(1).Key));
            box.Send(NeoLinkMode_Identify, 2, 0);
            Assert.Empty(box.Replies());
            Assert.Equal(0, box.IdentifyTime(a));
        }

        [Fact]
        public void Brightness_SetsLevelAndFade()
        {
            using var box = new Box();
            // The fade byte counts 100 ms steps, so 5 gives the 500 ms checked below.
            box.Send(NeoLinkMode_Brightness, 2, 100, 5, 0);   // level, fade 5 x 100 ms
            Assert.Empty(box.Replies());
            var s = box.State(box.Light(2).Key);
            Assert.Equal((100, 500), (s.Level, s.fadetime));
            // Light 1 is untouched and keeps 254, the level every light starts at in these tests.
            Assert.Equal(254, box.State(box.Light(1).Key).Level);
        }

        [Fact]
        public void CCT_SetsTheMiredValueOfTheFrame()
        {
            using var box = new Box();
            // Mired is sent low byte first: 0x72, 0x01 is 0x0172, which is 370.
            box.Send(NeoLinkMode_CCT, 2, 0x72, 0x01, 3, 0);   // 370, fade 3 x 100 ms
            Assert.Empty(box.Replies());
            var s = box.State(box.Light(2).Key);
            Assert.Equal((ColorStatus.CCT, 370, 300), (s.state, s.Mirek, s.fadetime));
        }

        [Fact]
        public void RGB_SetsRedGreenBlue()
        {
            using var box = new Box();
            // The fade byte 2 gives 200 ms.
            box.Send(NeoLinkMode_RGB, 2, 255, 128, 7, 2, 0);
            Assert.Empty(box.Replies());
            var s = box.State(box.Light(2).Key);
            Assert.Equal((ColorStatus.RGB, 255, 128, 7, 200), (s.state, s.r, s.g, s.b, s.fadetime));
        }

        [Fact]
        public void XY_SetsTheChromaticity()
        {
            using var box = new Box();
            // Each coordinate is low byte first: 0x500D is 20493 and 0x5439 is 21561.
            box.Send(NeoLinkMode_XY, 2, 0x0D, 0x50, 0x39, 0x54, 1, 0);   // x 20493/65535, y 21561/65535
            Assert.Empty(box.Replies());
            var s = box.State(box.Light(2).Key);
            Assert.Equal((ColorStatus.xy, 20493, 21561, 100), (s.state, s.x, s.y, s.fadetime));
        }

        [Fact]
        public void SceneConfig_StoresRecallsRemovesAndRemovesAll()
        {
            // In these tests address 216 reaches group 16, as the address-byte test shows too.
            const byte address = 216;   // group 16: the box sends scene commands to a group
            using var box = new Box();
            ushort a = box.Light(2).Key;
            var (light, scenes) = ((IColorControl)box.Gw, (IScene)box.Gw);
            box.Gw.AddToGroup(a, 16, "Sixteen");
            // The light is set to 250 mired at level 40 before storing, so the stored scenes are
            // CCT scenes at that level.
            light.setMired(a, 250, 0, DestinationMode.DEVICE);
            light.setBrightness(a, 40, 0, DestinationMode.DEVICE);
            box.Send(NeoLinkMode_Scene_Config, address, 4, 0);
            box.Send(NeoLinkMode_Scene_Config, address, 5, 0);
            Assert.Empty(box.Replies());
            light.setBrightness(a, 90, 0, DestinationMode.DEVICE);
            // After the level was moved to 90, recalling scene 4 must bring it back to the stored
            // 40.
            box.Send(NeoLinkMode_Scene_Config, address, 4, 3);
            Assert.Empty(box.Replies());
            Assert.Equal(40, box.State(a).Level);

            // Removing scene 4 leaves scene 5 stored, which the next two asserts check.
            box.Send(NeoLinkMode_Scene_Config, address, 4, 1);
            Assert.Empty(box.Replies());
            Assert.Equal(ColorStatus.UnDef, scenes.ViewScene(a, 0, 4, DestinationMode.DEVICE).state);
            Assert.Equal(ColorStatus.CCT, scenes.ViewScene(a, 0, 5, DestinationMode.DEVICE).state);
            // Data 0, 2 removes every scene, including those of light 1, which is not in group 16.
            box.Send(NeoLinkMode_Scene_Config, address, 0, 2);
            Assert.Empty(box.Replies());
            Assert.Equal(ColorStatus.UnDef, scenes.ViewScene(a, 0, 5, DestinationMode.DEVICE).state);
            Assert.Equal(ColorStatus.UnDef, scenes.ViewScene(box.Light(1).Key, 0, 5, DestinationMode.DEVICE).state);
        }

        [Fact]
        public void SceneCall_SwitchesTheDaytimeCycleAndSequences()
        {
            using var box = new Box();
            var (cycle, sequences) = (box.Server.DTCycle, box.Server.Player.Sequences);
            // A different algorithm is set first so that the switch to base2000 by scene 1 can be
            // seen.
            cycle.algorithm = DTAlgorithm.Luminer;
            box.Send(NeoLinkMode_Scene_Call, 0, 1, 0);
            Assert.Empty(box.Replies());
            Assert.Equal((true, DTAlgorithm.base2000), (cycle.IsEnabled, cycle.algorithm));
            box.Send(NeoLinkMode_Scene_Call, 0, 2, 24);
            Assert.Empty(box.Replies());
            Assert.False(cycle.IsEnabled);

            box.Send(NeoLinkMode_Scene_Call, 0, 3, 0);   // polled, not probed: every frame but Brightness stops the sequences
            // The sequence starts on its own, so the test polls for it rather than checking at
            // once.
            Box.Until(() => sequences.isSequenceRunning, "sequence 3 plays");
            Assert.Equal(3, Assert.Single(sequences.ListRunning).ID);
            box.Send(NeoLinkMode_Scene_Call, 0, 3, 24);
            Box.Until(() => !sequences.isSequenceRunning, "sequence 3 stops");
            // Stopping the sequence must not turn the daytime cycle back on.
            Assert.False(cycle.IsEnabled);
        }

        [Theory]
        [InlineData(0, new[] { 1, 2, 3, 4, 5, 6, 7 })]   // broadcast
        [InlineData(3, new[] { 3 })]                      // a light's number
        [InlineData(216, new[] { 1, 3 })]                 // group 16
        [InlineData(8, new int[0])]                       // a number no light has: dropped
        [InlineData(217, new int[0])]                     // neither light nor group: dropped
        public void AddressByte_ReachesAllALightOrAGroup(byte address, int[] reached)
        {
            using var box = new Box();
            // Lights 1 and 3 form group 16, so address 216 must reach just those two.
            box.Gw.AddToGroup(box.Light(1).Key, 16, "Sixteen");
            box.Gw.AddToGroup(box.Light(3).Key, 16, "Sixteen");
            box.Send(NeoLinkMode_Brightness, address, 7);
            Assert.Empty(box.Replies());
            // Collects the numbers of the lights left at level 7, in order, to compare them with
            // the lights the address should reach.
            Assert.Equal(reached, box.Gw.Devices.Values.Where(d => box.State(d.Address).Level == 7).Select(d => d.Nr).OrderBy(n => n));
        }

        [Theory]
        [InlineData(99, 27)]                               // a frame of an unknown mode
        [InlineData(0, 27)]                                // mode 0: no frame
        [InlineData((byte)NeoLinkMode_Brightness, 1)]      // too short: no frame
        [InlineData((byte)NeoLinkMode_Brightness, 28)]     // too long: no frame
        public void UnknownModeOrNoFrame_ChangesNothing(byte mode, int length)
        {
            using var box = new Box();
            var datagram = new byte[length];
            datagram[0] = mode;
            // Frames of length 2 or less get no address or level, so the length-1 frame holds only
            // the mode byte.
            if (length > 2)
                (datagram[1], datagram[2]) = (2, 7);   // light 2, level 7
            box.SendRaw(datagram);
            Assert.Empty(box.Replies());
            // Every light must still be at its starting level of 254, showing the frame was
            // dropped.
            Assert.All(box.Gw.Devices.Keys, a => Assert.Equal(254, box.State(a).Level));
        }
    }

    /// <summary>The box's start: it listens again after a stop, and after a start whose port was taken.</summary>
    public class StartTests
    {
        /// <summary>
        /// Restarts the server and waits until the port is listening again, then registers the
        /// gateway again.
        /// </summary>
        static void StartAgain(Box box)
        {
            Thread.Sleep(500);   // the listener ends on its own thread
            box.Server.Start();
            // Polls the system's list of active UDP listeners until the box's port shows up.
            Box.Until(() => IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners().Any(ep => ep.Port == box.Port), "server listens");
            box.Server.AddObserver(box.Gw);   // Start forgets the gateways, as at the first start
        }

        [Fact]
        public void Start_AfterAStopOrATakenPort_AnswersAgain()
        {
            using var box = new Box();
            box.Server.Stop();
            StartAgain(box);
            // Reply byte 1 is the count of 7 lights, which proves the restarted server answers.
            Assert.Equal(7, box.Ask(NeoLinkMode_Network_Status, 0, 0)[1]);

            box.Server.Stop();
            // Gives the stopped listener time to release the port before another socket takes it.
            Thread.Sleep(500);
            // Holds the port with another socket so that the next Start cannot bind it; the socket
            // is closed before StartAgain.
            using (new UdpClient(box.Port))
            {
                box.Server.Start();   // the port is taken: the start fails, the process goes on
                Thread.Sleep(500);
            }
            StartAgain(box);
            Assert.Equal(7, box.Ask(NeoLinkMode_Network_Status, 0, 0)[1]);
        }
    }
}
