/*
 * Wraps a native socket library behind a managed singleton that correlates requests and replies by
 * command pair. Init pins a reply buffer, creates the native engine and registers two static
 * callbacks, and SetHosts, SetUUID and SetGroupID configure it. SendRequest and AddRespond store
 * handlers in _msgMap under (cmd, subcmd). The native side writes each reply into the pinned
 * buffer and signals __onMsg, which reads the header and payload and passes them to the main
 * thread through ThreadBridge. handleRespondData then matches a pending request by sequence number
 * or fans the reply out to standing handlers, and connection events fire onConnect or onDisconnect
 * only when the state changes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using Libs.Utils;
using Libs.Crypto;
using Libs.Core;
using Libs.Threads;
using ProtoBuf;

namespace GSocket
{
	public class NetworkEngine : IDisposable
	{
		private const string _dllName = "gsocket";
		/// <summary>
		/// Set only by GetInstance and cleared by Dispose. The static callbacks route every reply
		/// and connection event through this object, not through whichever object called Init.
		/// </summary>
		private static NetworkEngine _instance = null;
		
		[DllImport (_dllName)]
		private static  extern void GSocket_create_engine(int clienttype, int version, IntPtr buffer, GSocketCallback logCb, GSocketCallback msgCb);
		[DllImport (_dllName)]
		private static  extern void GSocket_set_hosts(IntPtr hosts);
		[DllImport (_dllName)]
		private static  extern void GSocket_set_uuid_str(string userId, string stkey);
		[DllImport (_dllName)]
		private static extern void GSocket_set_uuid_byte(string userId,IntPtr stKey, int stKeySize);		
		[DllImport (_dllName)]
		private static extern void GSocket_set_group_id(int groupID);
		[DllImport (_dllName)]
		private static extern int GSocket_get_authData(string userName, IntPtr passwordMD5, IntPtr result);
		[DllImport (_dllName)]
		private static extern int GSocket_get_gtkey(IntPtr passwordMD5, IntPtr authKey, int authKeySize, IntPtr result);
		[DllImport (_dllName)]
		private static extern int GSocket_send_request(int cmd, int subcmd, IntPtr buffer, int bufferSize, int expiredTime);
		[DllImport (_dllName)]
		private static extern void GSocket_close();
		[DllImport (_dllName)]
		private static extern void GSocket_release_engine();
		[DllImport (_dllName)]
		private static extern void GSocket_reconnect(int clienttype);
		

		/// <summary>
		/// Invoked on the main thread by handleConnection, and only when the connected state
		/// actually changes.
		/// </summary>
		public Listener<NetworkEngine> onConnect;
		public Listener<NetworkEngine> onDisconnect;
		public Listener<NetworkEngine> onData;
		
		private byte[] _buffer;
		/// <summary>
		/// Pins _buffer so the address given to the native engine stays fixed. It is freed by the
		/// next Init or by Dispose.
		/// </summary>
		private GCHandle _bufferHandle;
		
		/// <summary>
		/// Null until Init and again after Dispose. send, addRespond, RemoveAllRespond and the
		/// reply handler all dereference it.
		/// </summary>
		private Dictionary<int, Dictionary<int, object>> _msgMap;
		
		/// <summary>
		/// Holding the callback delegates in fields keeps them reachable while native code keeps
		/// their function pointers. A collected delegate would leave the native side calling into
		/// freed code.
		/// </summary>
		private GSocketCallback _logCb;
		private GSocketCallback _msgCb;
		
		private int _clientType;
		
		private bool _connected;
		
		/// <summary>
		/// Kept so that ReConnect can send the same host list again.
		/// </summary>
		private string[] _hosts;
		private int[] _ports;
		
		/// <summary>
		/// Created on first call. After Dispose clears _instance, the next call builds a fresh
		/// engine that needs Init again.
		/// </summary>
		public static NetworkEngine GetInstance()
		{
			if(_instance == null)
			{
				_instance = new NetworkEngine();
			}
			return _instance;
		}

		public NetworkEngine()
		{
		}
		
		~NetworkEngine()
		{
			Dispose();
		}
		
		/// <summary>
		/// Releases the pinned buffer, drops every registered handler and listener, and clears
		/// _instance so in-flight callbacks return early. It then closes the native socket.
		/// SuppressFinalize stops the finalizer from running this a second time.
		/// </summary>
		public void Dispose()
		{
			Log.Info("GSocket.NetworkEngine", "NetworkEngine Destroy");
			
			if(_bufferHandle.IsAllocated) _bufferHandle.Free();
			_buffer = null;
			
			if(_msgMap != null)
			{
				_msgMap.Clear();
			}
			_msgMap = null;
			
			_logCb = null;
			_msgCb = null;

			if(onConnect != null) Delegate.RemoveAll(onConnect, onConnect);
			onConnect = null;
			if(onDisconnect != null) Delegate.RemoveAll(onDisconnect, onDisconnect);
			onDisconnect = null;
			if(onData != null) Delegate.RemoveAll(onData, onData);
			onData = null;
			
			_instance = null;
			
			GSocket_close();
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Calling Init again frees the old pin and replaces both the buffer and _msgMap. Every
		/// pending request and broadcast handler is lost.
		/// </summary>
		public void Init(bool logEnabled = true, string logPath = null, int clientType = 3)
		{
			// 100 KB area the native side writes replies into. Each reply is a 16-byte header
			// (cmd, subcmd, seq, size), followed by size payload bytes. It stays pinned until the
			// next Init or Dispose.
			if(_bufferHandle.IsAllocated) _bufferHandle.Free();
			_buffer = new byte[1024 * 100];
			_msgMap = new Dictionary<int, Dictionary<int, object>>();
			
			_logCb = __onLog;
			_msgCb = __onMsg;
			
			_clientType = clientType;
			
			_bufferHandle = GCHandle.Alloc(_buffer, GCHandleType.Pinned);
			// The buffer must be pinned before this call, because the native engine keeps its
			// address and writes every reply there.
			GSocket_create_engine(_clientType, NetworkUtils.VERSION, _bufferHandle.AddrOfPinnedObject(), _logCb, _msgCb);
		}
		
		public bool connected
		{
			get { return _connected; }
		}

        public void SetUUID(string uuid, string gtkey)
        {
            GSocket_set_uuid_str(uuid, gtkey);
        }

        /// <summary>
        /// The key stays pinned only for the duration of the native call, and the handle is freed
        /// as soon as it returns.
        /// </summary>
        public void SetUUID(string uuid, byte[] gtkey)
		{
			GCHandle handle = GCHandle.Alloc(gtkey, GCHandleType.Pinned);
			GSocket_set_uuid_byte(uuid, handle.AddrOfPinnedObject(), gtkey.Length);
			handle.Free();
		}
		
		/// <summary>
		/// Serializes an int count, each host through WriteUTF, then an int count and each port as
		/// an int. The two counts are written separately, and nothing here checks that they match.
		/// ReConnect relies on this having been called first, since it passes the stored arrays
		/// back in.
		/// </summary>
		public void SetHosts(string[] hosts, int[] ports)
		{
			_hosts = hosts;
			_ports = ports;
			using(ByteArray hostsBytes = new ByteArray(32, 32))
			{
				hostsBytes.WriteInt(hosts.Length);
				for(int i = 0; i < hosts.Length; i ++)
				{
					hostsBytes.WriteUTF(hosts[i]);
				}
				hostsBytes.WriteInt(ports.Length);
				for(int i = 0; i < ports.Length; i ++)
				{
					hostsBytes.WriteInt(ports[i]);
				}
				GCHandle handle = GCHandle.Alloc(hostsBytes.bytes, GCHandleType.Pinned);
				GSocket_set_hosts(handle.AddrOfPinnedObject());
				handle.Free();
			}
		}

        public void SetGroupID(int groupID)
        {
            GSocket_set_group_id(groupID);
        }
		
		/// <summary>
		/// Pins the value returned by MD5.MD5StringToHex along with a 128-byte result area. It then
		/// copies out exactly the number of bytes the native call reports. For example, a return of
		/// 40 yields a 40-byte array.
		/// </summary>
		public byte[] GetAuthData(string userName, string passwordMD5)
		{
			GCHandle passwordHandle = GCHandle.Alloc(MD5.MD5StringToHex(passwordMD5), GCHandleType.Pinned);
			byte[] result = new byte[128];
			GCHandle resultHandle = GCHandle.Alloc(result, GCHandleType.Pinned);
			int length = GSocket_get_authData(userName, passwordHandle.AddrOfPinnedObject(), resultHandle.AddrOfPinnedObject());
			passwordHandle.Free();
			resultHandle.Free();
			
			using(ByteArray r = new ByteArray(result, length, 32, ByteArray.EndianEnum.Big))
			{
				r.position = 0;
				return r.ReadBytes(length);
			}
		}

		/// <summary>
		/// Works the same way as GetAuthData, with authKey and its length also passed to the native
		/// call.
		/// </summary>
		public byte[] GetGtKey(string passwordMD5, byte[] authKey)
		{
			GCHandle passwordHandle = GCHandle.Alloc(MD5.MD5StringToHex(passwordMD5), GCHandleType.Pinned);
			GCHandle authKeyHandle = GCHandle.Alloc(authKey, GCHandleType.Pinned);
			byte[] result = new byte[128];
			GCHandle resultHandle = GCHandle.Alloc(result, GCHandleType.Pinned);
			int length = GSocket_get_gtkey(passwordHandle.AddrOfPinnedObject(), authKeyHandle.AddrOfPinnedObject(), authKey.Length, resultHandle.AddrOfPinnedObject());
			passwordHandle.Free();
			authKeyHandle.Free();
			resultHandle.Free();
			
			using(ByteArray r = new ByteArray(result, length, 32, ByteArray.EndianEnum.Big))
			{
				r.position = 0;
				return r.ReadBytes(length);
			}
		}

		/// <summary>
		/// Re-creates the native engine with the same buffer and callbacks. Once Init has run,
		/// _bufferHandle still pins _buffer, so the address passed here stays fixed after this
		/// temporary handle is freed. The group ID is always reset to 0, not to any value passed
		/// earlier to SetGroupID.
		/// </summary>
		public void ReConnect()
		{
			GCHandle handle = GCHandle.Alloc(_buffer, GCHandleType.Pinned);
			GSocket_create_engine(_clientType, NetworkUtils.VERSION, handle.AddrOfPinnedObject(), _logCb, _msgCb);
			handle.Free();
			SetHosts(_hosts, _ports);
			SetGroupID(0);
		}
		
		/// <summary>
		/// Closes only the native socket. _msgMap, its handlers and the listeners are kept, unlike
		/// in Dispose.
		/// </summary>
		public void Close()
		{
			GSocket_close();
		}
		
		/// <summary>
		/// Sends raw bytes with no response type, so replies leave respondPbObject unset.
		/// </summary>
		public void SendRequest(int cmd, int subcmd, byte[] requestData,
		                        OnRespond onRespond, OnTimeout onTimeout = null, int expiredTime = 100000)
		{
			send(cmd, subcmd, requestData, null, onRespond, onTimeout, expiredTime);
		}

		/// <summary>
		/// T is the type used to decode the reply. The request object is serialized with
		/// ProtoBufUtils.GetBytes.
		/// </summary>
		public void SendRequest<T>(int cmd, int subcmd, object requestData,
		                        OnRespond onRespond, OnTimeout onTimeout = null, int expiredTime = 100000)
		{
			send (cmd, subcmd, ProtoBufUtils.GetBytes(requestData), typeof(T), onRespond, onTimeout, expiredTime);
		}

		/// <summary>
		/// Each _msgMap slot for a (cmd, subcmd) holds one kind of value: a List&lt;Message&gt; of
		/// pending requests, or a Boardcast of standing handlers. A request on a Boardcast slot is
		/// sent unstored, and its reply goes to the handlers.
		/// </summary>
		private void send(int cmd, int subcmd, byte[] requestData,
			System.Type respondPbType,
		                  OnRespond onRespond, OnTimeout onTimeout = null, int expiredTime = 100000)
		{
			Message msg = new Message();
			msg.cmd = cmd;
			msg.subcmd = subcmd;
			msg.requestData = requestData;
			msg.onRespond = onRespond;
			msg.onTimeout = onTimeout;
			msg.respondPbType = respondPbType;
			
			Dictionary<int, object> subMap;
			if(_msgMap.TryGetValue(msg.cmd, out subMap) == false)
			{
				subMap = new Dictionary<int, object>();
				_msgMap[msg.cmd] = subMap;
			}
			
			object v;
			if(subMap.TryGetValue(msg.subcmd, out v) == false)
			{
				List<Message> collection = new List<Message>();
				subMap[msg.subcmd] = collection;
				collection.Add(msg);
			}
			else
			{
				(v as List<Message>)?.Add(msg);
			}

			// The message is stored before its seq is known. seq comes from the native send's
			// return value and is what handleRespondData compares against.
			GCHandle handle = GCHandle.Alloc(requestData, GCHandleType.Pinned);
			msg.seq = GSocket_send_request(cmd, subcmd, handle.AddrOfPinnedObject(), requestData.Length, expiredTime);
			handle.Free();
			Log.Info(this, "发送Request", cmd, subcmd, requestData.Length, msg.seq);
		}
		
		public void AddRespond(int cmd, int subcmd, OnRespond onRespond)
		{
			addRespond(cmd, subcmd, null, onRespond);
		}

		public void AddRespond<T>(int cmd, int subcmd, OnRespond onRespond)
		{
			addRespond(cmd, subcmd, typeof(T), onRespond);
		}

		/// <summary>
		/// Handlers accumulate under one Boardcast. The last non-null response type wins for all of
		/// them. A slot of pending requests is replaced, dropping them as RemoveRespond does.
		/// </summary>
		private void addRespond(int cmd, int subcmd, System.Type respondPbType, OnRespond onRespond)
		{
			Dictionary<int, object> subMap;
			if(_msgMap.TryGetValue(cmd, out subMap) == false)
			{
				subMap = new Dictionary<int, object>();
				_msgMap[cmd] = subMap;
			}
			
			object v;
			Boardcast collection = null;
			if(subMap.TryGetValue(subcmd, out v) == false || !(v is Boardcast))
			{
				collection = new Boardcast();
				subMap[subcmd] = collection;
				collection.cmd = cmd;
				collection.subcmd = subcmd;
			}
			else
			{
				collection = v as Boardcast;
			}
			// A null type keeps whichever type was set earlier for this slot.
			if(respondPbType != null)
			{
				collection.respondPbType = respondPbType;
			}
			collection.respondList.Add(onRespond);
		}
		
		/// <summary>
		/// Removes the whole slot. A Boardcast is disposed, while pending requests are simply
		/// dropped and their onTimeout never fires.
		/// </summary>
		public void RemoveRespond(int cmd, int subcmd)
		{
			Dictionary<int, object> subMap;
			object v;
			if(_msgMap.TryGetValue(cmd, out subMap) == true)
			{
				if(subMap.TryGetValue(subcmd, out v) == true)
				{
					if(v is Boardcast)
					{
						(v as Boardcast).Dispose();
					}
					subMap.Remove(subcmd);
				}
			}
		}

		/// <summary>
		/// Acts only on Boardcast slots. A Boardcast left with no handlers stays in the map.
		/// </summary>
		public void RemoveRespond(int cmd, int subcmd, OnRespond onRespond)
		{
			Dictionary<int, object> subMap;
			object v;
			if(_msgMap.TryGetValue(cmd, out subMap) == true)
			{
				if(subMap.TryGetValue(subcmd, out v) == true && v is Boardcast)
				{
					(v as Boardcast).respondList.Remove(onRespond);
				}
			}
		}

		/// <summary>
		/// Also discards pending requests without calling them back. It throws if Init has not run,
		/// because _msgMap is null then.
		/// </summary>
		public void RemoveAllRespond()
		{
			_msgMap.Clear();
		}
		
		/// <summary>
		/// The text is formatted on the native callback thread, and the logging itself runs on the
		/// main thread.
		/// </summary>
		[MonoPInvokeCallback(typeof(GSocketCallback))]
		private static void __onLog(string args)
		{
			string logstr = Log.GetDebugString("GSocket.NetworkEngine", "onLog", args);
			ThreadBridge.ExecuteAtMainThread(()=>{
				Log.Info(null, logstr);
			});
		}
		
		[MonoPInvokeCallback(typeof(GSocketCallback))]
		private static void __onMsg(string args)
		{
			if(_instance == null) return;
			switch(args)
			{
				case "onMessage":
				case "onTimeout":
				{
					// The header is four big-endian ints at offset 0, with the payload right after
					// it. A size of 20 reads bytes 16 to 35. A size of zero or less leaves
					// respondData null.
					using(ByteArray datas = new ByteArray(_instance._buffer, 0, 32, ByteArray.EndianEnum.Big))
					{
						int cmd = datas.ReadInt();
						int subcmd = datas.ReadInt();
						int seq = datas.ReadInt();
						int size = datas.ReadInt();
						byte[] respondData = null;
                        if (size > 0)
                        {
                            // With a 102400-byte buffer the largest payload accepted is 102400 −
                            // 16 = 102384. Anything larger leaves the switch and the reply is
                            // silently dropped.
                            if (size > _instance._buffer.Length - 4 * sizeof(int))
                            {
                                break;
                            }
                            respondData = datas.ReadBytes(size);
                        }
						ThreadBridge.ExecuteAtMainThread(new Listener<string, int, int, int, byte[]>(handleRespondData), args, cmd, subcmd, seq, respondData);
					}
					break;
				}
				// Connection changes are applied on the main thread, so they run in order with
				// reply handling.
				case "didChannelConnectToHost":
				{
					ThreadBridge.ExecuteAtMainThread(new Listener<bool>(handleConnection), true);
					break;
				}
				case "didChannelDisconnect":
				case "onConnectionFailure":
				{
					ThreadBridge.ExecuteAtMainThread(new Listener<bool>(handleConnection), false);
					break;
				}
			}
		}
		
		/// <summary>
		/// Cdecl matches the native caller, and the message arrives as a marshalled string.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void GSocketCallback(string msg);

		/// <summary>
		/// Runs on the main thread. A reply with no slot, or with no pending request matching its
		/// seq, is ignored.
		/// </summary>
		private static void handleRespondData(string args, int cmd, int subcmd, int seq, byte[] respondData)
		{
			if(_instance == null) return;
			Log.Info("GSocket.NetworkEngine", "处理消息回调", args, "cmd", cmd, "subcmd", subcmd, "seq", seq);
			
			Dictionary<int, object> subMap;
			object v;
			if(_instance._msgMap.TryGetValue(cmd, out subMap) == true && subMap.TryGetValue(subcmd, out v) == true)
			{
				if(v is List<Message>)
				{
					List<Message> msgList = v as List<Message>;
					for(int i = 0; i < msgList.Count; i ++)
					{
						Message msg = msgList[i];
						// Every message with this seq is completed and removed, and i-- keeps the
						// loop from skipping the element shifted into slot i.
						if(msg.seq == seq)
						{
							msg.respondData = respondData;
							// A timeout usually carries no payload, so decoding happens only when
							// both a type and data are present.
							if(msg.respondPbType != null && respondData != null)
							{
								msg.respondPbObject = ProtoBufUtils.GetProto(msg.respondPbType, respondData);
							}
							if(args == "onMessage" && msg.onRespond != null)
							{
								msg.onRespond(msg);
							}
							else if(args == "onTimeout" && msg.onTimeout != null)
							{
								msg.onTimeout(msg);
							}
							msg.Dispose();
							msgList.RemoveAt(i);
							i --;
						}
					}
				}
				else if(v is Boardcast)
				{
					// The Boardcast stays registered and is reused for each later reply, with its
					// data overwritten. Handlers run in the order they were added.
					Boardcast broadcast = v as Boardcast;
					broadcast.respondData = respondData;
					if(broadcast.respondPbType != null)
					{
						broadcast.respondPbObject = ProtoBufUtils.GetProto(broadcast.respondPbType, respondData);
					}
					foreach(OnRespond respond in broadcast.respondList)
					{
						respond(broadcast);
					}
				}
			}
		}

		/// <summary>
		/// Only changes of state are acted on. For example, didChannelDisconnect followed by
		/// onConnectionFailure produces a single onDisconnect.
		/// </summary>
		private static void handleConnection(bool connected)
		{
			if(_instance == null) return;

			if(connected && !_instance._connected)
			{
				Log.Info(_instance, "网络连接已连接");
				_instance._connected = true;
				if(_instance.onConnect != null)
				{
					_instance.onConnect(_instance);
				}
			}
			else if(!connected && _instance._connected)
			{
				Log.Info(_instance, "网络连接已中断");
				_instance._connected = false;
				if(_instance.onDisconnect != null)
				{
					_instance.onDisconnect(_instance);
				}
			}
		}
	}
}
