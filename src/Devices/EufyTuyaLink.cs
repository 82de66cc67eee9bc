using System;
using System.Collections.Generic;
using System.Threading;
using Newtonsoft.Json.Linq;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
	/// <summary>
	/// Tuya local-control client for a single Eufy device.
	/// Performs the v3.3/v3.5 session handshake, then exchanges DP updates with the device over TCP
	/// port 6668.
	/// </summary>
	public class EufyTuyaLink: IDisposable
	{
		public const int cPort = 6668;

    #region Events

		/// <summary>
		/// Invoked when there is console output to print.
		/// </summary>
		public Action<string> onConsole;

		/// <summary>
		/// Invoked when an exception is caught.
		/// </summary>
		public Action<string, Exception> onException;

		/// <summary>
		/// Invoked when the device session is established (true) or lost (false).
		/// </summary>
		public Action<bool> onReady;

		/// <summary>
		/// Invoked with a DP update (or DP status report) received from the device.
		/// </summary>
		public Action<JObject> onDps;

		/// <summary>
		/// Invoked with the working protocol version (e.g. "3.3", "3.5") once the session is established.
		/// </summary>
		public Action<string> onVersion;

    #endregion

    #region Properties

		/// <summary>
		/// The device's IP address.
		/// </summary>
		public string address { get { return _address; } private set { _address = value; } }

		/// <summary>
		/// The device's Tuya LocalKey.
		/// </summary>
		public string key { get { return _key; } }

		/// <summary>
		/// The protocol version currently in use ("3.3"/"3.5").
		/// </summary>
		public string version { get { return _codec.version; } }

		/// <summary>
		/// True while the device session is established and control is possible.
		/// </summary>
		public bool isReady { get { return _ready; } }

		/// <summary>
		/// Tuya TCP port (6668 by default).
		/// </summary>
		public int port { get { return _port; } set { _port = value; } }

    #endregion

    #region Constructors

		/// <summary>
		/// Constructs a new instance.
		/// </summary>
		/// <param name="id">The device's Tuya DevID.</param>
		/// <param name="localKey">The device's LocalKey.</param>
		/// <param name="version">Initial protocol version ("3.3" or "3.5").</param>
		public EufyTuyaLink(string id, string localKey, string version)
		{
			_id = id;
			// A null key becomes an empty string, so the codec and later retries always get a
			// non-null key.
			_key = localKey ?? string.Empty;
			_codec = new TuyaCodec(_key, version);
		}

    #endregion

    #region Methods

		/// <summary>
		/// Sets the console action any time after construction.
		/// </summary>
		public void setConsole(Action<string> console)
		{
			onConsole = console;
			lock (_lock)
			{
				if (_tcp != null) _tcp.onConsole = console;
			}
		}

		/// <summary>
		/// Points the link at the device's current IP address and (re)starts the TCP client if
		/// needed. Asynchronous: returns once the connect is initiated; the Tuya session is then
		/// established by the connect / receive / disconnect handlers.
		/// </summary>
		public bool Link(string ip)
		{
			onConsole?.Invoke("Tuya::remote control link " + _id + ", " + ip);
			if (_disposed || string.IsNullOrEmpty(ip)) return false;

			var link = default(SOLNOTECTcp);
			var tcp = default(SOLNOTECTcp);
			lock (_lock)
			{
				if (_disposed) return false;
				// Already linked to the same address: keep the session rather than restarting it.
				if (_tcp != null && _tcp.isLinked && address == ip)
				  return true;

				// Link is also the callback of this timer, so a pending retry must not fire a
				// second reconnect.
				_linkTimer?.Dispose(); _linkTimer = null;	// a (re)connect is underway: stop the re-link retries

				link = _tcp;
				_address = ip;
				// Each handler captures this client, so events from a replaced client are dropped
				// by the link != _tcp checks.
				tcp = new SOLNOTECTcp
				{
					autoReconnect = true,
					reconnectDelay = 30,
					connectTimeout = 5,
				  traceRx = false,
				  onConsole = onConsole,
				  onException = onException,
					onConnected = () => ThreadPool.QueueUserWorkItem(o => tuyaLinked(tcp)),
					onDisconnected = () => tuyaLost(tcp),
					onRx = (b) => tuyaRx(tcp, b)
				};
				_tcp = tcp;
			}
			link?.Dispose();
			// The old client is disposed outside the lock, because its own disconnect handler may
			// take the lock; that handler then ignores it, since _tcp already points at the new
			// client.
			return tcp.Link(ip, port, false);
		}

		/// <summary>
		/// Sends a DPS data update request ("control") to the device using the current protocol version.
		/// </summary>
		/// <param name="dps">The DPS map, e.g. { "20": true } as JObject.</param>
		/// <returns>True if the frame handed off to the socket.</returns>
		public bool control(JObject dps)
		{
			onConsole?.Invoke("Tuya::control " + _id + ", " + dps.ToString(Newtonsoft.Json.Formatting.None));

			byte[] frame;
			var link = default(SOLNOTECTcp);
			lock (_lock)
			{
				if (!isReady || _tcp == null) return false;
				var epoch = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
				if (_codec.version == TuyaCodec.cV35)
				{
					frame = _codec.encode(TuyaFrame.cControlNew, ++_seq, new JObject {
						{ "protocol", 5 },
						{ "t", epoch },
						{ "data", new JObject { { "dps", dps } } } }.ToString(Newtonsoft.Json.Formatting.None));
				}
				else
				{
					frame = _codec.encode(TuyaFrame.cControl, ++_seq, new JObject {
						{ "devId", _id },
						{ "uid", string.Empty },
						{ "t", epoch.ToString() },
						{ "dps", dps } }.ToString(Newtonsoft.Json.Formatting.None));
				}
				link = _tcp;
			}
			return link.TxSend(frame);
		}

    #endregion

    #region Privates/internals

		private void handshook(bool ready)
		{
			_ready = ready;
		}

		/// <summary>
		/// TCP connected: restart the frame buffer and an establish-timeout, and begin the session
		/// (v3.5 key negotiation first; if the session fails, switch to the other version).
		/// </summary>
		private void tuyaLinked(SOLNOTECTcp link)
		{
			onConsole?.Invoke("Tuya::connected, starting session " + _id + ", " + address + ", " + _codec.version);
			try
			{
				lock (_lock)
				{
					if (link != _tcp) return;
					_rx.Clear();
					_codec.reset();
					_stage2 = false;
					_lastRx = DateTime.UtcNow;
				}

				if (_codec.version == TuyaCodec.cV35 && !v35startSession(link))
				{
				  tuyaRetry(link);	// didn't get that done, try the other version of the protocol
					return;
				}
				tuyaBegin(link);

				// wait for the (stage-2) established signal, timing out if we dont get it
				var deadline = DateTime.UtcNow.AddSeconds(5);
				// Polls every 100 ms for up to 5 s. It stops early if the client was replaced or
				// dropped, because then a retry would act on a stale link.
				while (DateTime.UtcNow < deadline && !_stage2 && link == _tcp && link.isConnected)
				  Thread.Sleep(100);
				if (link != _tcp) return;
				if (!_stage2)
				{
				  // A dropped socket is left to the disconnect handler and auto-reconnect, so only
				  // a live but silent session switches version.
				  if (link.isConnected)
				    tuyaRetry(link);	// didn't get that done, try the other version of the protocol
					return;
				}

				// handshake passed: we're Tuya level!
				lock (_lock)
				{
					if (link != _tcp) return;
					// Set under the lock so control() never sees ready against a different client.
					handshook(true);
				}
				onConsole?.Invoke("Tuya[" + _id + "]::established, using " + _codec.version);
				onVersion?.Invoke(_codec.version);

				// The heartbeat starts before onReady, so a listener that sends at once still has
				// the silence watchdog running.
				tuyaHeartbeat(link);
				onReady?.Invoke(true);
			}
			catch (Exception ex)
			{
				onException?.Invoke(nameof(tuyaLinked), ex);
				// Any failure during setup discards this client and starts from a fresh one.
				tuyaRelink(link);	// we didn't get our way: this should restart the process
			}
		}

		/// <summary>
		/// v3.5 key negotiation: SESS_KEY_NEG_START out, SESS_KEY_NEG_RESPONSE (4) in, verified and
		/// answered with FINISH (done).
		/// </summary>
		private bool v35startSession(SOLNOTECTcp link)
		{
			onConsole?.Invoke("Tuya::encoding SESS_KEY_NEG_START " + _id);
			// The event is reset before the start frame goes out, so a reply left from an earlier
			// attempt cannot satisfy this wait.
			_resp.Reset();
			_resp35 = null;

			byte[] start;
			lock (_lock) start = _codec.sessionStart(++_seq);
			if (!link.TxSend(start)) return false;
			// Fails if no reply (command 4) arrives within 5 s, which makes the caller switch
			// protocol version.
			if (!_resp.WaitOne(5000) || _resp35 == null) return false;

			byte[] answer;
			lock (_lock) answer = _codec.sessionAnswer(_resp35, ++_seq);
			// A null answer means the codec rejected the device reply.
			return answer != null && link.TxSend(answer);
		}

		private void tuyaBegin(SOLNOTECTcp link)
		{
			byte[] ping;
			lock (_lock)
			{
				var epoch = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
				if (_codec.version != TuyaCodec.cV35)
				  ping = _codec.encode(TuyaFrame.cQuery, ++_seq, new JObject {
					{ "devId", _id },
					{ "gwId", _id },
					{ "uid", _id },
					{ "t", epoch } }.ToString(Newtonsoft.Json.Formatting.None));
				else
				  ping = _codec.encode(TuyaFrame.cQueryNew, ++_seq, "{}");
			}
			link.TxSend(ping);
		}

		private void tuyaHeartbeat(SOLNOTECTcp link)
		{
			tuyaDisableHB();
			lock (_lock) _linkHB = new SOLNOTECTimer((Object o) =>
				{
				  tuyaHB(link);
				}, 10d, true, false);
		}

		private void tuyaDisableHB()
		{
			lock (_lock)
			{
				_linkHB?.Dispose();
				_linkHB = null;
			}
		}

		private void tuyaHB(SOLNOTECTcp link)
		{
			if (!isReady || link != _tcp) return;

			// silent too long => treat it as lost
			if ((DateTime.UtcNow - _lastRx).TotalSeconds > 35)
			{
				onConsole?.Invoke("Tuya[" + _id + "]::link timeout (no heartbeat).");
				tuyaRelink(link);
				return;
			}
			byte[] beat;
			// Heartbeats use sequence 0 and leave _seq unchanged.
			lock (_lock) beat = _codec.encode(TuyaFrame.cHeartbeat, 0, new JObject {{ "devId", _id }, { "uid", _id }}.ToString(Newtonsoft.Json.Formatting.None));
			link.TxSend(beat);
		}

		private void tuyaRetry(SOLNOTECTcp link)
		{
			var prev = _codec.version;
			// Versions alternate on each failed attempt, so a device keeps being tried with 3.5,
			// then 3.3, then 3.5, and so on.
			var alt = prev == TuyaCodec.cV35 ? TuyaCodec.cV33 : TuyaCodec.cV35;
			onConsole?.Invoke("Tuya[" + _id + "]::no session with " + prev + ", will retry with " + alt);
			lock (_lock)
			{
				if (link != _tcp) return;
				// A new codec is built for the other version with the same key, which drops any
				// session state of the old one.
				_codec = new TuyaCodec(_key, alt);
			}
			tuyaRelink(link);
		}

		/// <summary>
		/// Socket closed: mark not ready and report it.
		/// </summary>
		private void tuyaLost(SOLNOTECTcp link)
		{
			onConsole?.Invoke("Tuya::link lost " + _id);
			bool wasReady;
			lock (_lock)
			{
				if (link != _tcp) return;
				wasReady = isReady;
				handshook(false);
			}
			tuyaDisableHB();
			if (wasReady && !_disposed) onReady?.Invoke(false);
		}

		private void tuyaRx(SOLNOTECTcp link, byte[] b)
		{
			List<TuyaFrame> frames;
			lock (_lock)
			{
				if (link != _tcp) return;
				// Bytes accumulate across reads because a frame can arrive split over several
				// receives.
				_rx.AddRange(b);
				frames = _codec.decode(_rx);
			}
			// Frames are delivered outside the lock because handlers such as onDps may call back
			// into control().
			foreach (var f in frames) deliver(f);
		}

		/// <summary>
		/// Called on the receive thread: routes one decoded frame (key negotiation reply, heartbeat
		/// reply, control reply or DP report).
		/// </summary>
		private void deliver(TuyaFrame f)
		{
			onConsole?.Invoke(string.Format("Tuya[{0}]::frame cmd={1} rc={2} len={3}",
				_id, f.command, f.returnCode, f.payload.Length));
			// Any frame counts as activity for the 35 s silence check, not only heartbeat replies.
			_lastRx = DateTime.UtcNow;

			// v3.5 key negotiation reply
			if (f.command == TuyaFrame.cSessionReply)
			{
				_resp35 = f;
				_resp.Set();
				return;
			}
			
			if (f.command == TuyaFrame.cHeartbeat)
			{	// heartbeat reply
				_stage2 = true;
				return;
			}

			// not JSON payload
			if (f.payload.Length == 0 || f.payload[0] != '{')
			{
				// A non-JSON reply to the begin (10/16) or control (7/13) commands still shows the
				// session works.
				if (f.command == TuyaFrame.cQuery || f.command == TuyaFrame.cQueryNew || f.command == TuyaFrame.cControl || f.command == TuyaFrame.cControlNew)
				{
					_stage2 = true;
				}
				return;
			}

			try
			{
				var payload = JObject.Parse(f.text);
				// Any well-formed JSON frame also confirms the session.
				_stage2 = true;
				// proprietary json payload
				var dps = (payload["data"]?["dps"] ?? payload["dps"]) as JObject;
				if (dps != null && dps.Count > 0)
				  onDps?.Invoke(dps);
			}
			catch (Exception ex)
			{
				onException?.Invoke(nameof(deliver), ex);
			}
		}

		/// <summary>
		/// The connection is gone (no session, or heartbeat timeout): tear down the TCP client so the
		/// next Link() opens a fresh one, relink at once and again after a delay, and report not ready.
		/// </summary>
		private void tuyaRelink(SOLNOTECTcp link)
		{
			onConsole?.Invoke("Tuya::not linked; re-checking " + _id);
			var ip = address;
			void relink(object o)
			{
				link.Dispose();
				Link(ip);
			}
			bool wasReady;
			lock (_lock)
			{
				if (link != _tcp || _disposed) return;
				wasReady = isReady;
				handshook(false);
				// Clearing _tcp stops Link() from returning early on this client and makes its
				// late events be ignored.
				_tcp = null;								// next Link() connects fresh (no close race)
				_linkTimer?.Dispose();					// try to relink again after a while
				// The 30 s timer is a second attempt in case the immediate relink below does not
				// connect.
				_linkTimer = new SOLNOTECTimer(relink, 30d, false, false);
			}

			tuyaDisableHB();	// drop the (soon moot) heartbeat too
			// The immediate relink runs on the thread pool because Link may be called from this
			// client's own handler thread.
			ThreadPool.QueueUserWorkItem(relink);
			// Not-ready is reported only once, on the change from ready.
			if (wasReady) onReady?.Invoke(false);
		}

		/// <summary>
		/// Ends the link: stops the timers and disposes the TCP client.
		/// </summary>
		public void Dispose()
		{
			onConsole?.Invoke("Tuya::disposing " + _id);
			// Set before taking the lock so a concurrent Link() gives up early.
			_disposed = true;
			var link = default(SOLNOTECTcp);
			lock (_lock)
			{
				_linkTimer?.Dispose();
				_linkHB?.Dispose();
				link = _tcp;
				_tcp = null;
			}
			link?.Dispose();
		}

	#endregion

	#region Instance Data

		private TuyaCodec _codec;
		private TuyaFrame _resp35;
		private readonly string _id;
		private readonly object _lock = new object();
		private readonly List<byte> _rx = new List<byte>();
		private readonly AutoResetEvent _resp = new AutoResetEvent(false);
		private SOLNOTECTcp _tcp;
		private SOLNOTECTimer _linkHB;
		private SOLNOTECTimer _linkTimer;
		private DateTime _lastRx = DateTime.UtcNow;
		/// <summary>
		/// Incremented under _lock for every session, begin and control frame.
		/// </summary>
		private uint _seq = 1;
		private bool _stage2;
		private readonly string _key;
		private string _address = string.Empty;
		private int _port = cPort;
		private volatile bool _disposed;
		private bool _ready;

	#endregion
	}
}
