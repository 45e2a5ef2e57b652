using System;
using System.IO;

namespace ProtoBuf
{
	/// <summary>
	/// The project's helper beside protobuf-net.
	/// </summary>
	public static class ProtoBufUtils
	{
		public static byte[] GetBytes(object proto)
		{
			using (MemoryStream stream = new MemoryStream())
			{
				Serializer.NonGeneric.Serialize(stream, proto);
				return stream.ToArray();
			}
		}

		/// <summary>
		/// Null bytes read as an empty message.
		/// </summary>
		public static object GetProto(Type type, byte[] bytes)
		{
			using (MemoryStream stream = new MemoryStream(bytes ?? new byte[0]))
			{
				return Serializer.NonGeneric.Deserialize(type, stream);
			}
		}
	}
}
