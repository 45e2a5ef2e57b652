/*
 * Keeps a connection checked by sending a request through NetworkEngine on each ThreadTimer tick
 * and watching the replies. Start hooks the tick handler and the engine's onDisconnect, while Stop
 * or a disconnect unhooks both; Dispose also releases the timer and clears onHeartBeatTryOver. A
 * tick sends only while no more than maxIntervalMS has passed since Start or the last accepted
 * reply. Subclasses build the packet in Request, judge replies in Respond and set intervalMS and
 * maxIntervalMS.
 */
using System;
using Libs.Core;
using Libs.Utils;
using Libs.Threads;
using UnityEngine;

namespace GSocket
{
    /// <summary>
    /// 
    /// 心跳信息
    /// 
    /// </summary>
    public class HeartBeatSender : IDisposable
    {
        public Listener<HeartBeatSender> onHeartBeatTryOver;

        protected ThreadTimer _ticker;
        protected long _lastMS;
        /// <summary>
        /// Cleared by Stop before the timer stops, so a timeout reported afterwards only logs and
        /// does not raise onHeartBeatTryOver.
        /// </summary>
        private bool _isStart;

        public HeartBeatSender()
        {
        }
        ~HeartBeatSender()
        {
            Dispose();
        }

        public virtual void Dispose()
        {
            Log.Info(this, "心跳对象停止");

            NetworkEngine engine = NetworkEngine.GetInstance();

            engine.onDisconnect -= __onDisconnect;

            // Removing the delegate from itself with RemoveAll leaves the field null, dropping
            // every handler at once.
            if (onHeartBeatTryOver != null)
                onHeartBeatTryOver = (Listener<HeartBeatSender>)Delegate.RemoveAll(onHeartBeatTryOver, onHeartBeatTryOver);

            if (_ticker != null)
            {
                _ticker.onTicker -= __onTicker;
                _ticker.Stop();
                _ticker.Dispose();
            }

            // With _ticker null and finalization suppressed, a second Dispose skips the timer
            // branch.
            _ticker = null;
            GC.SuppressFinalize(this);
        }

        public int intervalMS
        {
            get;
            protected set;
        }

        public int maxIntervalMS
        {
            get;
            protected set;
        }

        public uint timespan
        {
            get;
            protected set;
        }

        /// <summary>
        /// 开始心跳
        /// </summary>
        public void Start()
        {
            if (_ticker == null)
                _ticker = new ThreadTimer(100, intervalMS, 0);

            // Handlers are attached only when the timer is not running, so a second Start does not
            // attach them twice.
            if (!_ticker.running)
            {
                NetworkEngine engine = NetworkEngine.GetInstance();

                engine.onDisconnect += __onDisconnect;

                // Resetting the reference time gives a restarted heartbeat a full maxIntervalMS
                // window.
                _lastMS = NetworkUtils.GetCurrentMS();
                _ticker.onTicker += __onTicker;
                _ticker.Reset();
                _ticker.Start();
            }
            _isStart = true;

        }
        /// <summary>
        /// 停止心跳
        /// </summary>
        public void Stop()
        {
            Log.Info(this, "停止心跳");
            _isStart = false;
            if (_ticker != null && _ticker.running)
            {
                NetworkEngine engine = NetworkEngine.GetInstance();

                engine.onDisconnect -= __onDisconnect;

                _ticker.onTicker -= __onTicker;
                _ticker.Stop();
            }
        }

        private void __onDisconnect(NetworkEngine engine)
        {
            Log.Warn(this, "网络连接断开，停止心跳");
            Stop();
        }

        /// <summary>
        /// 心跳
        /// </summary>
        /// <param name="ticker"></param>
        private void __onTicker(ThreadTimer ticker)
        {
            long heartDuration = NetworkUtils.GetCurrentMS() - _lastMS;
            // Example: maxIntervalMS is 10000 and the last accepted reply came at 50000 ms. A tick
            // at 60000 sends and one at 60001 does not. Later ticks keep skipping until an
            // accepted reply or Start moves _lastMS.
            if (heartDuration <= maxIntervalMS)
            {
                int cmd = 0;
                int subcmd = 0;
                byte[] request = null;

                Request(ref cmd, ref subcmd, ref request);
                Log.Info(this, "发送心跳包", cmd, subcmd);
                NetworkEngine.GetInstance().SendRequest(cmd, subcmd, request, __onRespond, __onTimeout, intervalMS);
            }
        }
        private void __onRespond(Message msg)
        {
            // Any reply clears the timeout count, but only a reply that Respond accepts moves
            // _lastMS, and the base Respond returns false.
            heartBeatTimeoutCount = 0;
            if (Respond(msg))
                _lastMS = NetworkUtils.GetCurrentMS();
        }
        private void __onTimeout(Message msg)
        {
            heartBeatTimeoutCount++;
            // Fires on the third timeout in a row and again on every further one until a reply
            // clears the count.
            if (heartBeatTimeoutCount > 2 && _isStart)
            {
                Log.Error(this, "心跳超时超过2次,触发事件回调");
                if (onHeartBeatTryOver != null)
                {
                    onHeartBeatTryOver(this);
                }
            }
            else
            {
                Log.Info(this, "心跳超时");
            }
        }

        protected int heartBeatTimeoutCount;
        /// <summary>
        /// 构造心跳协议
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="subcmd"></param>
        /// <param name="request"></param>
        protected virtual void Request(ref int cmd, ref int subcmd, ref byte[] request)
        {

        }

        /// <summary>
        /// 处理心跳协议
        /// </summary>
        /// <param name="msg"></param>
        /// <returns>返回true表示成功接受心跳包 返回false则表示未成功接受到心跳包</returns>
        protected virtual bool Respond(Message msg)
        {
            return false;
        }
    }
}
