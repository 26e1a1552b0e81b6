/*
 * Runs a UDP server that decodes incoming NeoLink frames, turns each frame's address byte into a
 * lighting short address and destination mode, and passes the frame to a mode-specific handler.
 * Handlers drive the registered lighting controllers, which are kept one per device type, and may
 * queue a reply. Three background tasks connected by two bounded queues do the work: Listen fills
 * the receive queue, ReceiveFrames drains it and dispatches, and SendFrames drains the send queue
 * onto the network. Start must run before observers are added, because Start clears the observer
 * list. Stop completes the send queue and closes the socket, which ends all three tasks in turn.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Net.Sockets;
using System.Net;
using Evvarix.Helpers;
using PILEDControl;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Threading.Tasks;
using System.Collections;
using System.Diagnostics.Eventing.Reader;

namespace NeoLinkBox
{

	/// <summary>
	/// class to implement NeoLinkBox protocol.
	/// Every connected device(e.g. Ubisys DeviceManager) will be handled as observer class.
	/// This device will forward the messages to all connected observers.
	/// </summary>
	public class NeoLinkBoxServer : IDisposable
	{
		#region Con/De structor

		/// <summary>
		/// The same port is used for listening and as the destination port of every reply. The
		/// queues and the listening socket are not created here but in Start.
		/// </summary>
		public NeoLinkBoxServer(int port)
		{
			_done = false;
			_listenPort = port;
			_sendToPort = port;
			_isRunning = false;
			_log = Logger.GetInstance();

			// Holds at most one controller per device type, because AddObserver refuses a second
			// controller of a type already present.
			_clients = new Dictionary<PILEDControl.DeviceType, ColorControlDevice>(1);
			// A separate unbound client used only by SendFrames, so replies never go out through
			// the listening socket.
			_udpclient = new UdpClient();

			// setup static command-methods  (mode->method)
			_ModeHandlers = new Dictionary<int, NeoLinkHandlerDelegate>()
			{
				{(int)NeoLinkMode.NeoLinkMode_StartUp, HandleStartup},
				{(int)NeoLinkMode.NeoLinkMode_Network_Status, HandleNetworkStatus},
				{(int)NeoLinkMode.NeoLinkMode_Network, HandleNetwork},
				{(int)NeoLinkMode.NeoLinkMode_Identify, HandleIdentify},
				{(int)NeoLinkMode.NeoLinkMode_Group_Config, HandleGroups },
				{(int)NeoLinkMode.NeoLinkMode_Group_Refresh, HandleGroups},
				{(int)NeoLinkMode.NeoLinkMode_Group_ViewName, HandleGroups},
				{(int)NeoLinkMode.NeoLinkMode_Brightness, HandleBrightness},
				{(int)NeoLinkMode.NeoLinkMode_CCT, HandleCCT},
				{(int)NeoLinkMode.NeoLinkMode_RGB, HandleRGB},
				{(int)NeoLinkMode.NeoLinkMode_XY, HandleXY },
				{(int)NeoLinkMode.NeoLinkMode_Scene_Config, HandleScenes},
				{(int)NeoLinkMode.NeoLinkMode_Scene_Call, HandleScenes},
				{(int)NeoLinkMode.NeoLinkMode_Scene_View, HandleScenes}
			};
		}

		#endregion


		#region Private
		private const Int32 POS_STARTDATA = 0;
		/// <summary>
		/// Loop flag for Listen. Stop sets it to true, and Listen's finally block sets it again
		/// when the socket fails or closes.
		/// </summary>
		private bool _done = false;

		private UdpClient _listener;
		private Int32 _listenPort = 0;

		private Int32 _sendToPort = 0;
		private Boolean _isRunning; // running state of the service

		private Logger _log;

		/// <summary>
		/// send channel dedicated for sending of responses to NeoLink app
		/// </summary>
		private UdpClient _udpclient;

		/// <summary>
		/// Container to store received frames temporarly for further processing
		/// </summary>
		private BlockingCollection<NeoLinkData2> _bcReceive;

		/// <summary>
		/// Container to store frames to be sent temporarly for further processing
		/// </summary>
		private BlockingCollection<NeoLinkData2> _bcSend;

		/// <summary>
		/// The observer list. Broadcast-style handlers iterate over every entry, while _ccd uses
		/// only the entry the dictionary enumerates first.
		/// </summary>
		private IDictionary<PILEDControl.DeviceType, PILEDControl.ColorControlDevice> _clients;

		/// <summary>
		/// interface to control what lighting device is connected, up to now Ubisys and Lunatone are implemented
		/// </summary>
		private PILEDControl.ColorControlDevice _ccd => _clients.Count == 0 ? null : _clients[_clients.First().Key];

		/// <summary>
		/// Maps a frame's mode byte to its handler. The three group modes share HandleGroups and
		/// the three scene modes share HandleScenes, and those shared handlers branch again on
		/// byMode.
		/// </summary>
		private IDictionary<Int32, NeoLinkHandlerDelegate> _ModeHandlers;

		// Daytime CCT
		public DaytimeCCT DTCycle;

		// Scene & Sequences player 
		public SequencePlayer Player;

		// Mode1(StratUp) counter
		Int32 _cntModus1 = 0;

		#endregion


		#region UDP Receive & Send implementation

		/// <summary>
		/// Start the thread-based execute
		/// </summary>
		public void Start()
		{
			try
			{
				// stop if already done
				if (_isRunning)
					return;
				// Clears the loop flag so that a Listen started after an earlier Stop can enter
				// its loop again.
				_done = false;

				_log.Debug(String.Format("NeoLinkBoxServer starting..."));

				// setup queues for receiving and sending frames
				_bcReceive = new BlockingCollection<NeoLinkData2>(new ConcurrentQueue<NeoLinkData2>(), 10);
				// Both queues are bounded to 10 frames, so Add blocks the producer (Listen or a
				// handler) while 10 frames are waiting.
				_bcSend = new BlockingCollection<NeoLinkData2>(new ConcurrentQueue<NeoLinkData2>(), 10);
				// Any observers added before this call are dropped here, so AddObserver has to be
				// called after Start.
				_clients.Clear();

				// run process for sending responses
				Task.Run(() =>
				{
					SendFrames();
				});

				// The three loops run as independent tasks and Start returns at once. _isRunning
				// only becomes true after Listen has bound its socket and entered its loop.
				Task.Run(() =>
				{
					ReceiveFrames();
				});

				Task.Run(() =>
				{
					Listen();
				});

				_log.Info("NeoLinkBoxServer started");
			}
			catch (Exception ex)
			{
				_log.Error(ex.Message);
			}
		}

		/// <summary>
		/// process for continual receive of incoming UDP messages
		/// </summary>
		private async void Listen()
		{
			// The using block disposes the socket when the loop ends, including when Stop's Close
			// makes the pending ReceiveAsync throw.
			using (_listener = new UdpClient())
			{
				try
				{
					// Binds to every local interface on the configured port. If binding fails, the
					// outer catch logs the error and the finally block still completes the receive
					// queue.
					_listener.Client.Bind(new IPEndPoint(IPAddress.Any, _listenPort));
					_log.Info("UDPServer started Port=" + _listenPort);

					while (!_done)
					{
						// Set on every loop pass. This is the flag that Start and Stop check.
						_isRunning = true;

						UdpReceiveResult udpresult = await _listener.ReceiveAsync();
						NeoLinkData nl = new NeoLinkData(udpresult.Buffer);

						// Frames that NeoLinkData marks as not OK are dropped silently, with no
						// log entry and no reply.
						if (nl.isOK)
						{
							try
							{
								_log.Debug($"Received data from {udpresult.RemoteEndPoint.Address}: mode={Enum.GetName(typeof(NeoLinkMode), nl.byMode)}({nl.byMode})");

								ushort shortAddress = 0;
								DestinationMode mode = default(DestinationMode);

								// determine, whom the message was addressed
								if (GetShortAddress(nl.byAddress, ref shortAddress, ref mode))
								{
									// put the frame into the receive queue
									NeoLinkData2 frame = new NeoLinkData2(nl, udpresult.RemoteEndPoint, shortAddress, mode);
									// The frame keeps the sender's endpoint, so any reply built
									// from it goes back to that host.
									_bcReceive.Add(frame);
								}
							}
							catch (Exception ex)
							{
								_log.Error(ex.Message);
							}
						}
					}
				}
				catch (Exception ex)
				{
					_log.Error(ex.Message);
				}
				finally
				{
					_log.Info("UDPServer stopped");
					_done = true;
					// Marks the receive queue complete so that ReceiveFrames stops once the queue
					// is empty.
					_bcReceive.CompleteAdding();
					_isRunning = false;
				}
			}
		}

		/// <summary>
		/// Stops the thread-based execution
		/// </summary>
		public void Stop()
		{
			// Does nothing if Listen has not entered its loop yet, for example right after Start
			// or after the socket has already failed.
			if (!_isRunning)
				return;

			_log.Debug(String.Format("NeoLinkBoxServer stopping..."));

			// stop send thread
			_bcSend.CompleteAdding();

			// stop receive thread
			_done = true;
			// Closing the socket makes the awaited ReceiveAsync in Listen fail, which runs
			// Listen's finally block and completes the receive queue.
			_listener.Close();

			_log.Debug(String.Format("NeoLinkBoxServer stopped!"));
		}


		#region RECEIVE
		/// <summary>
		/// process for handling received frames
		/// </summary>
		private void ReceiveFrames()
		{
			try
			{
				// Take throws InvalidOperationException when the queue is completed while waiting.
				// The empty catch below turns that into a normal end of this loop.
				while (!_bcReceive.IsCompleted)
				{
					var d = _bcReceive.Take();

					// The log line reads data[0] to data[5], so every frame's data array must hold
					// at least six bytes.
					_log.Debug($"mode:{Enum.GetName(typeof(NeoLinkMode), d.nl.byMode)}({d.nl.byMode})\taddress:{d.nl.byAddress}\tdata:0x{d.nl.data[0]:X2} 0x{d.nl.data[1]:X2} 0x{d.nl.data[2]:X2} 0x{d.nl.data[3]:X2} 0x{d.nl.data[4]:X2} 0x{d.nl.data[5]:X2}");

					// Unregistered modes are logged and skipped. Handlers are looked up by the raw
					// mode byte.
					if (_ModeHandlers.ContainsKey(d.nl.byMode))
					{
						try
						{
							// stop all sequences, if a command different to brightness has arrived
							if (d.nl.byMode != (byte)NeoLinkMode.NeoLinkMode_Brightness)
							{
								if ((Player != null && Player.Sequences.isSequenceRunning))
									Player.StopAll();
							}

							// invoke static method now
							_ModeHandlers[d.nl.byMode]?.Invoke(ref d);
						}
						catch (Exception ex)
						{
							_log.Error(ex.Message);
						}
					}
					else
						_log.Error($"Unknown Mode:{d.nl.byMode}");

					// Processes at most about ten frames per second. Because the queue holds 10
					// frames, a burst of incoming frames makes Listen block on Add.
					Thread.Sleep(100);
				}
			}
			catch (InvalidOperationException) { }
			catch (Exception ex)
			{
				_log.Error(ex.Message);
			}
		}

		#endregion


		#region SEND
		/// <summary>
		/// process for sending responses
		/// </summary>
		private void SendFrames()
		{
			try
			{
				while (!_bcSend.IsCompleted)
				{
					var d = _bcSend.Take();

					// Serialises the frame's mode, address and data into byArrBuffer, which is
					// what gets sent.
					d.nl.ToByteArray();

					// The reply goes to the sender's IP address but on the configured port, not on
					// the source port the request came from.
					IPEndPoint ep = new IPEndPoint(d.ep.Address, _sendToPort);
					_udpclient.Send(d.nl.byArrBuffer, d.nl.byArrBuffer.Length, ep);

					_log.Debug($"Sent data to {d.ep.Address}: mode:{Enum.GetName(typeof(NeoLinkMode), d.nl.byMode)}({d.nl.byMode})\taddress:{d.nl.byAddress}\tdata:0x{d.nl.data[0]:X2} 0x{d.nl.data[1]:X2} 0x{d.nl.data[2]:X2} 0x{d.nl.data[3]:X2} 0x{d.nl.data[4]:X2} 0x{d.nl.data[5]:X2}");

					// The same 100 ms pause as on the receive side, limiting replies to about ten
					// per second.
					Thread.Sleep(100);
				}
			}
			catch (InvalidOperationException) { }
			catch (Exception ex)
			{
				_log.Error(ex.Message);
			}
		}

		#endregion
		#endregion

		#region static command handlers

		private void HandleBrightness(ref NeoLinkData2 frame)
		{
			// Brightness is data[0]. Fade time is the little-endian word in data[1..2] times 100,
			// so a value of 5 becomes 500. The product is truncated to 16 bits.
			byte br = frame.nl.data[0];
			ushort FadeTime = (ushort)(BitConverter.ToUInt16(frame.nl.data, 1) * 100);

			// forward it to whole list
			foreach (var ccd in _clients)
			{
				if (ccd.Value is IColorControl)
				{
					(ccd.Value as IColorControl).setBrightness(frame.shortAddress, br, FadeTime, frame.mode, 255);
				}
			}
		}

		private void HandleCCT(ref NeoLinkData2 frame)
		{
			// Colour temperature is read from data[0..1] and passed unchanged as mireds. Fade time
			// is data[2..3] times 100.
			var cct = BitConverter.ToUInt16(frame.nl.data, 0);
			ushort FadeTime = (ushort)(BitConverter.ToUInt16(frame.nl.data, 2) * 100);

			foreach (var ccd in _clients)
			{
				if (ccd.Value is IColorControl)
				{
					(ccd.Value as IColorControl).setMired(frame.shortAddress, cct, FadeTime, frame.mode, 255);
				}
			}
		}

		private void HandleRGB(ref NeoLinkData2 frame)
		{

			// Three colour bytes from data[0..2], followed by the fade word in data[3..4].
			byte[] rgb = { frame.nl.data[0], frame.nl.data[1], frame.nl.data[2] };
			ushort FadeTime = (ushort)(BitConverter.ToUInt16(frame.nl.data, 3) * 100);

			foreach (var ccd in _clients)
			{
				if (ccd.Value is IColorControl)
				{
					(ccd.Value as IColorControl).setRGB(frame.shortAddress, rgb, FadeTime, frame.mode, 255);
				}
			}
		}

		private void HandleXY(ref NeoLinkData2 frame)
		{
			// Each CIE coordinate is a 16-bit word scaled to 0..1. For example, 32768 / 65535
			// gives about 0.5. Fade time comes from data[4..5].
			CIECoords xy = new CIECoords(BitConverter.ToUInt16(frame.nl.data, 0) / 65535.0, BitConverter.ToUInt16(frame.nl.data, 2) / 65535.0);
			ushort FadeTime = (ushort)(BitConverter.ToUInt16(frame.nl.data, 4) * 100);

			foreach (var ccd in _clients)
			{
				if (ccd.Value is IColorControl)
				{
					(ccd.Value as IColorControl).setXy(frame.shortAddress, xy, FadeTime, frame.mode, 255);
				}
			}
		}

		private void HandleIdentify(ref NeoLinkData2 frame)
		{
			byte time = frame.nl.data[0]; //in 1 second unit. 0-255. If 0, stop identifying; If 0xFF, identify for 255 seconds.

			foreach (var ccd in _clients)
			{
				if (ccd.Value is IIdentify)
				{
					(ccd.Value as IIdentify).Identify(frame.shortAddress, time, frame.mode);
				}
			}
		}

		private void HandleStartup(ref NeoLinkData2 frame)
		{
			// Replies only to every third StartUp frame: the counter reaches 3, the fixed bytes
			// are written and the frame is echoed, then the counter goes back to 0.
			_cntModus1++;
			if (_cntModus1 % 3 == 0)
			{
				// StartUp
				frame.nl.data[0] = 0x64;
				frame.nl.data[1] = 0x0A;
				frame.nl.data[2] = 0x01;

				if (!_bcSend.IsCompleted)
					_bcSend.Add(frame);

				_cntModus1 = 0;
			}
		}

		private void HandleNetworkStatus(ref NeoLinkData2 frame)
		{
			// The sub-mode is in data[0]: 0 gives a device summary, 1 to 4 give address info, and
			// 32 gives a device name. Any other value gets no reply.
			switch (frame.nl.data[0])
			{
				//                NetworkStatus: totalDevice,0,0,1,2,3,4

				case 0:
					HandleNetworkStatusSubMode0(ref frame);
					break;

				case 1:
				case 2:
				case 3:
				case 4:
					HandleNetworkStatusControlAddresses(ref frame);
					break;
				case 32:
					HandleNetworkStatusControlName(ref frame);
					break;
			}
		}

		private void HandleNetworkStatusSubMode0(ref NeoLinkData2 frame)
		{
			// The Ubisys and Lunatone checks are separate, so whichever type _ccd is produces its
			// own reply. Any other controller type gets no reply.
			if (_ccd is LTUbisys)
			{
				LTUbisys ltubisys = (_ccd as LTUbisys);

				// data[0] is 0 when connected and 1 otherwise. Every count is cast to a byte, so
				// 300 devices would be reported as 44.
				frame.nl.data[0] = (byte)(ltubisys.isConnected ? 0 : 1);
				frame.nl.data[1] = (byte)ltubisys.Devices.Count;    //Counter.AllDevices.Count;
				frame.nl.data[2] = 0;
				// Counts per Zigbee device type fill data[3] to data[7], and data[2] is always 0.
				frame.nl.data[3] = (byte)ltubisys.Devices.Where(t => t.Value.type == ZigbeeDevice.LightBulb).Count();   //Counter.LightBulbs.Count;
				frame.nl.data[4] = (byte)ltubisys.Devices.Where(t => t.Value.type == ZigbeeDevice.Switch).Count();      //Counter.Switches.Count;
				frame.nl.data[5] = (byte)ltubisys.Devices.Where(t => t.Value.type == ZigbeeDevice.Motion).Count();      //Counter.Sensors.Count;
				frame.nl.data[6] = (byte)ltubisys.Devices.Where(t => t.Value.type == ZigbeeDevice.Light).Count();       //Counter.Light.Count;
				frame.nl.data[7] = (byte)ltubisys.Devices.Where(t => t.Value.type == ZigbeeDevice.Unknown).Count();     //Counter.Unknown.Count;
				if (!_bcSend.IsCompleted)
					_bcSend.Add(frame);
			}

			if (_ccd is LTLunatone)
			{
				frame.nl.data[0] = (byte)((_ccd as LTLunatone).isConnected ? 0 : 1);
				frame.nl.data[1] = (byte)(_ccd as LTLunatone).Devices.Count;    //Counter.AllDevices.Count;
				frame.nl.data[2] = 0;
				// Lunatone reports its total device count as the light-bulb count and zero for
				// every other category.
				frame.nl.data[3] = (byte)(_ccd as LTLunatone).Devices.Count;   //Counter.LightBulbs.Count;
				frame.nl.data[4] = 0;      //Counter.Switches.Count;
				frame.nl.data[5] = 0;      //Counter.Sensors.Count;
				frame.nl.data[6] = 0;       //Counter.Light.Count;
				frame.nl.data[7] = 0;     //Counter.Unknown.Count;
				if (!_bcSend.IsCompleted)
					_bcSend.Add(frame);
			}
		}

		private void HandleNetworkStatusControlAddresses(ref NeoLinkData2 frame)
		{
			// Unknown
			frame.nl.data[1] = 0;
			// Echoes the request with data[1] cleared to 0.
			if (!_bcSend.IsCompleted)
				_bcSend.Add(frame);
		}

		private void HandleNetworkStatusControlName(ref NeoLinkData2 frame)
		{
			if (_ccd is PILEDControl.ColorControlDeviceGroups)
			{
				if ((_ccd as ColorControlDeviceGroups).Devices.ContainsKey(frame.shortAddress))
				{
					// data[2] is the name length, capped at 22, and up to 22 ASCII name bytes
					// follow from data[3]. For example, "Lamp" gives data[2]=4 and
					// data[3..6]='L','a','m','p'. An unknown address gets no reply.
					frame.nl.data[2] = (byte)Math.Min((_ccd as PILEDControl.ColorControlDeviceGroups).Devices[frame.shortAddress].Name.Length, 22);
					byte[] name = Encoding.ASCII.GetBytes((_ccd as PILEDControl.ColorControlDeviceGroups).Devices[frame.shortAddress].Name);
					for (int i = 0; i < name.Length && i < 22; i++)
						frame.nl.data[2 + i + 1] = name[i];
					if (!_bcSend.IsCompleted)
						_bcSend.Add(frame);
				}
			}
		}

		private void HandleNetwork(ref NeoLinkData2 frame)
		{

			// The network action is data[0]: 0 is ignored, 1 resets, 2 goes to commissioning, and
			// 3 releases one device.
			byte action = frame.nl.data[0];
			switch (action)
			{
				case 0:
					break;

				case 1:
					// Network Reset ACK
					HandleReset(ref frame);
					break;
				case 2:
					// Commissioning
					HandleCommissioning(ref frame);
					break;

				case 3:
					// Release
					HandleRelease(ref frame);
					break;

				default:
					_log.Error(string.Format("Unknown NeoLinkSubMode_NETWORK action:{0}", action));
					break;
			}
		}

		private void HandleReset(ref NeoLinkData2 frame)
		{
			// Needs a controller that supports both network setup and groups. Otherwise there is
			// no reply.
			if (_ccd is INetworkSetup && _ccd is IGroup)
			{
				// ReleaseAllDevices
				(_ccd as INetworkSetup).ReleaseAllDevices();

				// Resetnack= Response
				frame.nl.data[0] = 3;
				// After all devices are released, data[1] is 0 if the device list is now empty and
				// 1 if any device remains.
				if ((_ccd as IGroup).Devices.Count == 0)
					frame.nl.data[1] = 0;
				else
					frame.nl.data[1] = 1;

				if (!_bcSend.IsCompleted)
					_bcSend.Add(frame);
			}
		}

		private void HandleRelease(ref NeoLinkData2 frame)
		{
			// The device to release is the word in data[5..6], in machine byte order. It is not
			// taken from the frame's address byte.
			ushort shortaddrRelease = BitConverter.ToUInt16(frame.nl.data, 5);
			byte actType = frame.nl.data[4];

			// 0x3 to be used for removing a device from the network
			if (_ccd is INetworkSetup && _ccd is IGroup)
			{
				// remove only, if devices is available
				bool res = (_ccd as IGroup).Devices.TryGetValue(shortaddrRelease, out DeviceData dd);
				// Release is only requested for a device that is in the list. The list is checked
				// again afterwards.
				if (res)
					(_ccd as INetworkSetup).ReleaseDevice(shortaddrRelease);

				// search for device now
				res = (_ccd as IGroup).Devices.TryGetValue(shortaddrRelease, out dd);

				// Resetack=Response   
				frame.nl.data[0] = 3;
				// data[1] is 1 when the device is still listed after the release request and 0
				// when it is gone or was never there.
				frame.nl.data[1] = res == true ? (byte)1 : (byte)0;

				if (!_bcSend.IsCompleted)
					_bcSend.Add(frame);
			}
		}

		/// <summary>
		/// The most recent commissioning frame. PermitJoin reuses it to send an unrequested close
		/// reply when the join window ends.
		/// </summary>
		private NeoLinkData2 ccframe;

		private void HandleCommissioning(ref NeoLinkData2 frame)
		{
			byte action2 = frame.nl.data[1];
			// Saved before the switch so that the PermitJoin callback can reply to this requester
			// later.
			ccframe = frame;


			switch (action2)
			{
				case 0:
					// open network
					OpenNetwork();
					SendCCFrame(ref ccframe, action2);
					break;

				// Status polls are answered at most once every 2 seconds, measured from
				// _lastUpdateFrame. Polls inside that window get no reply.
				case 1:
					// control status: send update every 2 seconds
					if (DateTime.Now.Subtract(_lastUpdateFrame).TotalSeconds >= 2)
					{
						SendCCFrame(ref ccframe, action2);
						_lastUpdateFrame = DateTime.Now;
					}
					break;

				case 2:
					// close network
					CloseNetwork();
					SendCCFrame(ref ccframe, action2);
					break;

				case 3:
					HandleQueryControlName(ref frame);
					break;

				case 4:
					HandleSetControlName(ref frame);
					break;

				default:
					_log.Error(string.Format("Unknown NeoLinkSubMode_Commissioning action2:{0}", action2));
					break;
			}
		}

		private void OpenNetwork()
		{
			try
			{
				if (_ccd is ColorControlDeviceGroups)
				{
					// Joining is only requested when the controller does not already allow it, so
					// repeated open commands do not restart it.
					if (!(_ccd as ColorControlDeviceGroups).AssociationPermit)
						(_ccd as ColorControlDeviceGroups).PermitJoin(true);
				}
			}
			catch (Exception e)
			{
				_log.Error(e.Message);
			}
		}

		private void CloseNetwork()
		{
			try
			{
				// Unlike OpenNetwork, this closes joining without checking the current state
				// first.
				if (_ccd is ColorControlDeviceGroups)
					(_ccd as ColorControlDeviceGroups).PermitJoin(false);
			}
			catch (Exception e)
			{
				_log.Error(e.Message);
			}
		}

		private void SendCCFrame(ref NeoLinkData2 frame, byte action2)
		{
			try
			{
				if (_ccd != null)
				{
					// The reply uses data[0]=2. data[1] is 2 after a close and 1 for open or
					// status.
					frame.nl.data[0] = 2;     // CommissioningACK/ Frame response

					if (action2 == 2)
						frame.nl.data[1] = 2; // close
					else
						frame.nl.data[1] = 1;   // open

					// Counts light-bulb devices. If _ccd is not a ColorControlDeviceGroups, the
					// cast gives null, the call throws, and the catch logs the error with no reply
					// sent.
					frame.nl.data[2] = (byte)(_ccd as PILEDControl.ColorControlDeviceGroups).Devices.Count(t => t.Value.type == ZigbeeDevice.LightBulb); //totalUnitsControlled
					frame.nl.data[3] = 0;
					if (!_bcSend.IsCompleted)
						_bcSend.Add(frame);
				}
			}
			catch (Exception e)
			{
				_log.Error(e.Message);
			}
		}

		/// <summary>
		/// Starts at construction time, so the first status poll within 2 seconds of creating the
		/// server gets no reply.
		/// </summary>
		private DateTime _lastUpdateFrame = DateTime.Now;


		// callback from ColorControlGroups class to update App
		private void PermitJoin(bool AssociationPermit)
		{
			// update=Response ack
			if (!AssociationPermit)
				SendCCFrame(ref ccframe, 2);
		}

		private void HandleQueryControlName(ref NeoLinkData2 frame)
		{
			if (_ccd is ColorControlDeviceGroups)
			{
				// Builds the same name reply layout as HandleNetworkStatusControlName: length in
				// data[2], ASCII bytes from data[3].
				if ((_ccd as ColorControlDeviceGroups).Devices.ContainsKey(frame.shortAddress))
				{
					frame.nl.data[2] = (byte)Math.Min((_ccd as PILEDControl.ColorControlDeviceGroups).Devices[frame.shortAddress].Name.Length, 22);
					byte[] name = Encoding.ASCII.GetBytes((_ccd as PILEDControl.ColorControlDeviceGroups).Devices[frame.shortAddress].Name);
					for (int i = 0; i < name.Length && i < 22; i++)
						frame.nl.data[2 + i + 1] = name[i];
					if (!_bcSend.IsCompleted)
						_bcSend.Add(frame);
				}
			}
		}

		private void HandleSetControlName(ref NeoLinkData2 frame)
		{
			bool res = false;
			if (_ccd is ColorControlDeviceGroups)
			{
				if ((_ccd as ColorControlDeviceGroups).Devices.ContainsKey(frame.shortAddress))
				{
					// The new name is data[2] bytes of ASCII starting at data[3]. A length past
					// the end of the data array makes GetString throw, and the frame is dropped by
					// ReceiveFrames' catch.
					byte len = frame.nl.data[2];
					var newName = Encoding.ASCII.GetString(frame.nl.data, 3, len);
					(_ccd as PILEDControl.ColorControlDeviceGroups).Devices[frame.shortAddress].Name = newName;
					res = true;
				}
			}
			// A reply is always sent: data[2] is 0 when the name was set and 1 when the controller
			// or device was not found.
			frame.nl.data[2] = (byte)(res ? 0 : 1);
			if (!_bcSend.IsCompleted)
				_bcSend.Add(frame);
		}

		private void HandleGroups(ref NeoLinkData2 frame)
		{
			// forward it to whole list
			foreach (var ccd in _clients)
			{
				// Only the first observer is examined. If it does not support groups, the frame is
				// ignored, and the final break stops the loop after one pass in every case.
				if (!(ccd.Value is IGroup))
					break;

				if (frame.nl.byMode == (byte)NeoLinkMode.NeoLinkMode_Group_Config)
					HandleGroupConfig(ref frame, ccd.Value as IGroup);
				else if (frame.nl.byMode == (byte)NeoLinkMode.NeoLinkMode_Group_Refresh)
					HandleGroupRefresh(ref frame, ccd.Value as IGroup);
				else if (frame.nl.byMode == (byte)NeoLinkMode.NeoLinkMode_Group_ViewName)
					HandleGroupNameRefresh(ref frame, ccd.Value as IGroup);

				break;
			}
		}

		private void HandleGroupConfig(ref NeoLinkData2 frame, IGroup ccd)
		{
			// The sub-command in data[1] selects add, remove or remove-all. The outcome goes back
			// in data[2] as 0 for success and 1 for failure.
			bool res = false;
			byte grpNr = frame.nl.data[0];
			var cmd = frame.nl.data[1];
			switch (cmd)
			{
				case 0:       //add              
					// On add, the group name is data[2] bytes of ASCII starting at data[3].
					byte len = frame.nl.data[2];
					var grpName = Encoding.ASCII.GetString(frame.nl.data, 3, len);

					ccd.AddToGroup(frame.shortAddress, grpNr, grpName);

					// For a known group, the name is updated and success means the device now
					// appears in it. For an unknown group, a new group entry is created and the
					// reply reports failure.
					if (ccd.Groups.ContainsKey(grpNr))
					{
						ccd.Groups[grpNr].Name = grpName;
						res = ccd.Groups[grpNr].Devices.Contains(frame.shortAddress);
					}
					else
						ccd.Groups.Add(grpNr, new Group(grpNr, grpName));

					break;

				case 1:     //remove

					ccd.RemoveFromGroup(frame.shortAddress, grpNr);
					// Remove succeeds only if the group is known and no longer lists the device.
					if (ccd.Groups.ContainsKey(grpNr))
						res = !ccd.Groups[grpNr].Devices.Contains(frame.shortAddress);

					break;

				case 2:     //remove all

					ccd.RemoveFromAllGroups(frame.shortAddress);
					// wait, the lighting device will answer individually 
					System.Threading.Thread.Sleep(500);
					// The pause gives the device time to answer before membership is checked. With
					// no groups known at all, the reply reports failure.
					if (ccd.Groups.Count > 0)
						res = !ccd.Groups.Values.SelectMany(g => g.Devices).Contains(frame.shortAddress);

					break;

				default:
					res = false;
					break;
			}

			// Groupack
			frame.nl.data[2] = (byte)(res ? 0 : 1);
			if (!_bcSend.IsCompleted)
				_bcSend.Add(frame);
		}

		private void HandleGroupRefresh(ref NeoLinkData2 frame, IGroup ccd)
		{
			// An unknown device gets no reply. data[0] holds the group count and data[1] onward
			// hold one id byte per group, so the data array must hold count+1 bytes.
			if (ccd.Devices.ContainsKey(frame.shortAddress))
			{
				// GroupMembership: a byte for number of groups, followed by number of group id values (1~128).
				frame.nl.data[0] = (byte)ccd.Devices[frame.shortAddress].Groups.Count;
				for (int i = 0; i < ccd.Devices[frame.shortAddress].Groups.Count; i++)
					frame.nl.data[i + 1] = (byte)ccd.Devices[frame.shortAddress].Groups[i];
				if (!_bcSend.IsCompleted)
					_bcSend.Add(frame);
			}
		}

		private void HandleGroupNameRefresh(ref NeoLinkData2 frame, IGroup ccd)
		{
			// The group number is data[0]. ViewGroup plus the 500 ms pause give the device time to
			// report the group's short name before it is read.
			var grpNr = frame.nl.data[0];
			// needed to update shortname
			ccd.ViewGroup(frame.shortAddress, grpNr);
			// wait, the lighting device will answer individually 
			System.Threading.Thread.Sleep(500);

			// if group exist and device is part of one
			if (ccd.Devices.ContainsKey(frame.shortAddress) && ccd.Groups.ContainsKey(grpNr))
			{
				frame.nl.data[1] = 0;   // reserved
				// data[2] holds the full short-name length, but at most 22 bytes are copied from
				// data[3] onward, so a longer name reports more bytes than it sends.
				frame.nl.data[2] = (byte)ccd.Groups[grpNr].ShortName.Length;

				byte[] name = Encoding.ASCII.GetBytes(ccd.Groups[grpNr].ShortName);
				for (int i = 0; i < name.Length && i < 22; i++)
					frame.nl.data[2 + i + 1] = name[i];

				if (!_bcSend.IsCompleted)
					_bcSend.Add(frame);
			}
		}


		private void HandleScenes(ref NeoLinkData2 frame)
		{
			// forward it to whole list
			foreach (var ccd in _clients)
			{
				// Unlike groups, every scene-capable observer receives the frame. Scene_View
				// frames reach this method but match neither branch, so nothing happens for them.
				if (ccd.Value is IScene)
				{
					if (frame.nl.byMode == (byte)NeoLinkMode.NeoLinkMode_Scene_Config)
						HandleScenesConfig(ref frame, ccd.Value as IScene);
					else if (frame.nl.byMode == (byte)NeoLinkMode.NeoLinkMode_Scene_Call)
						HandleCallSequence(ref frame, ccd.Value as IScene);
				}
			}
		}

		private void HandleScenesConfig(ref NeoLinkData2 frame, IScene ccd)
		{
			// The scene number is data[0] and the sub-command is data[1]. Every call targets
			// frame.shortAddress in group mode, whatever mode the frame was addressed with.
			// Unknown sub-commands do nothing and no reply is sent.
			byte scenenr = frame.nl.data[0];
			var cmd = frame.nl.data[1];
			switch (cmd)
			{
				case 0: //store

					ccd.StoreScene(frame.shortAddress, 0, scenenr, DestinationMode.GROUP);
					break;

				case 1:     //remove
					ccd.RemoveScene(frame.shortAddress, 0, scenenr, DestinationMode.GROUP);
					break;

				case 2: //remove all Scenes

					ccd.RemoveAllScenes(frame.shortAddress, 0, DestinationMode.GROUP);
					break;

				case 3:
					ccd.RecallScene(frame.shortAddress, 0, scenenr, DestinationMode.GROUP);
					break;

				default:
					break;
			}
		}

		// call sequence scene 15
		private void HandleCallSequence(ref NeoLinkData2 frame, IScene ccd)
		{
			// The id in data[0] chooses the target: 1 and 2 drive the daytime cycle, and any other
			// id starts a player sequence with that number.
			byte id = frame.nl.data[0];
			byte cmd = frame.nl.data[1];

			// No 1 and 2 are for daytime base cycle
			if (id == 1 || id == 2)
			{
				StartDTCycle(id, cmd);
			}
			else
			{
				StartSequence(id, cmd);
			}
		}

		private void StartDTCycle(int id, byte cmd)
		{
			if (DTCycle != null)
			{
				// A command of 24 or more switches the cycle off. Any lower value switches it on
				// with the base2000 algorithm, but only if it is not already on.
				if (cmd >= 24)
				{
					DTCycle.Enable(false, false, null);
				}
				else
				{
					if (!DTCycle.IsEnabled)
					{
						DTCycle.algorithm = DTAlgorithm.base2000;
						DTCycle.Enable(true, false, null);
					}
				}
			}
		}

		private void StartSequence(int id, byte cmd)
		{
			if (Player != null)
			{
				// A command of 24 or more stops every sequence. Any lower value starts sequence id
				// from the current time, and the command's value is not used otherwise.
				if (cmd >= 24)
				{
					Player.StopAll();
				}
				else
				{
					Player.Start((uint)id, DateTime.Now);
				}
			}
		}

		/// <summary>
		/// determines by number == 0				-> DestinationMode.BROADCAST
		///               1 >= number <=200		-> DestinationMode.DEVICE
		///               201 >= number <=216	-> DestinationMode.GROUP
		///               
		/// check, which addresse should be used for sending ( ref short address) to  the Lighting device
		/// </summary>
		/// <param name="number"></param>
		/// <param name="shortAddress"></param>
		/// <param name="mode"></param>
		/// <returns></returns>
		private bool GetShortAddress(byte number, ref ushort shortAddress, ref DestinationMode mode)
		{
			// Address byte mapping: 0 is broadcast using the controller's broadcast address, 1 to
			// 200 are device numbers looked up in the controller's device list, and 201 to 216 are
			// groups 1 to 16. Anything else returns false.
			bool res = false;

			// 0 is broadcast
			if (number == 0)
			{
				mode = DestinationMode.BROADCAST;
				// Uses _ccd, so broadcast frames need a registered controller.
				shortAddress = _ccd.Broadcast_Address;
				res = true;
			}

			if (number >= 1 && number <= 200)
			{
				mode = DestinationMode.DEVICE;

				// The byte is matched against each device's Nr, not used as the short address
				// itself, and the first match's key becomes the short address. With no match, the
				// frame is dropped.
				var v = (_ccd as IGroup).Devices.Where(t => t.Value.Nr == number);
				if (v == null || !v.Any())
					return false;

				shortAddress = v.First().Key;
				res = true;
			}
			else if (number >= 201 && number <= 216)
			{
				mode = DestinationMode.GROUP;
				// Group numbers are offset by 200, so address byte 203 selects group 3.
				shortAddress = (ushort)(number - 200);
				res = true;
			}
			else
			{
				//Undefined, No Response
			}

			return res;
		}

		/// <summary>
		/// called by Broadcast server to complement the handlers in this class
		/// </summary>
		/// <param name="ccd"></param>
		/// <returns></returns>
		public bool AddObserver(ColorControlDevice ccd)
		{
			// Only one controller per device type is allowed. A second controller of the same type
			// is refused and the method returns false.
			var res = _clients.TryGetValue(ccd.DeviceInfo.deviceType, out _);
			if (!res)
			{
				_clients.Add(ccd.DeviceInfo.deviceType, ccd);

				// who will be announced about Permission joinrequest ?
				if (_clients.Count == 1 && ccd is ColorControlDeviceGroups)
				{
					(_ccd as ColorControlDeviceGroups).OnPermitJoin -= PermitJoin;
					(_ccd as ColorControlDeviceGroups).OnPermitJoin += PermitJoin;
				}
			}

			return !res;
		}

		public bool RemoveObserver(ColorControlDevice ccd)
		{
			// The handler is detached from the stored instance for that device type, which can be
			// a different object from the one passed in.
			var res = _clients.TryGetValue(ccd.DeviceInfo.deviceType, out var ccd2);
			if (res)
			{
				_clients.Remove(ccd.DeviceInfo.deviceType);
				if (ccd2 is ColorControlDeviceGroups)
					(ccd2 as ColorControlDeviceGroups).OnPermitJoin -= PermitJoin;
			}

			return res;
		}

		#endregion

		#region IDisposable Support
		private bool disposedValue;

		private void Dispose(bool disposing)
		{
			if (!disposedValue)
			{
				if (disposing)
				{
					// Stop returns early if the server never started, and null checks cover queues
					// that Start never created, so disposing an unstarted server is safe.
					Stop();
					if (_udpclient != null)
						_udpclient.Close();

					if (_bcSend != null)
						_bcSend.Dispose();

					if (_bcReceive != null)
						_bcReceive.Dispose();
				}

				disposedValue = true;
			}
		}

		public void Dispose()
		{
			Dispose(true);
		}
		#endregion
	}
}
