/*
 * Message carries one request's command numbers, sequence, request and reply bytes, the reply type
 * or parsed object, and the reply and timeout callbacks. Boardcast adds a list of reply handlers
 * and a per-key cache of parsed objects. Construction and finalization call ReferenceUtils.Ref and
 * UnRef as a pair, and Dispose drops the references the object holds.
 */
using System;
using System.Collections.Generic;

namespace GSocket
{
    public class Message
    {
        #region 成员变量
        public int type;
        public int cmd;
        public int subcmd;
        public int seq;

        //请求的内容数组
        public byte[] requestData;
        //返回的内容数组
        public byte[] respondData;

        //回调的 pb 类型
        public Type respondPbType;

        //回调的 pb 对象（用于保存回调中的 pb 数据，主要有广播协议的不同人处理不同的TypeObject）
        public object respondPbObject;
        #endregion

        #region 回调
        internal OnRespond onRespond;
        internal OnTimeout onTimeout;
        #endregion

        #region 构造析构函数
        public Message()
        {
            Libs.Utils.ReferenceUtils.Ref(this);
        }
        ~Message()
        {
            Dispose();

            Libs.Utils.ReferenceUtils.UnRef(this);
        }

        public virtual void Dispose()
        {
            requestData = null;
            respondData = null;
            respondPbType = null;
            respondPbObject = null;
            onRespond = null;
            onTimeout = null;
        }
        #endregion
    }

    /// <summary>
    /// 如果是广播协议，此广播协议可以接受多个协议
    /// </summary>
    public class Boardcast : Message
    {
        //緩存起來
        private Dictionary<int, object> _protoMap;
        //回调函数处理
        internal List<OnRespond> respondList = new List<OnRespond>();

        public override void Dispose()
        {
            base.Dispose();
            respondList = null;
        }
        /// <summary>
        /// Parses bytes as T only the first time key i is asked for. Later calls return the cached
        /// object whatever bytes are passed, and asking for a different T under the same key throws
        /// InvalidCastException at the cast.
        /// </summary>
        public T GetProto<T>(int i, byte[] bytes)
        {
            if (_protoMap == null)
                _protoMap = new Dictionary<int, object>();

            object proto;
            if (!_protoMap.TryGetValue(i, out proto))
            {
                //如果没有此协议，则在此解析
                proto = ProtoBuf.ProtoBufUtils.GetProto(typeof(T), bytes);
                _protoMap[i] = proto;
            }
            return (T)proto;

        }
    }
}
