using System;
using System.IO;
using System.Xml.Serialization;

namespace MonoMobile.Dialogs.Remote.Discovery
{
	/// <summary>
	/// Reads the objects that discovery messages carry as XML.
	/// </summary>
	public static class SerializerHelpers
	{
		/// <summary>
		/// Throws InvalidOperationException when the bytes are not XML for type.
		/// </summary>
		public static object Deserialize(byte[] data, Type type)
		{
			using (var stream = new MemoryStream(data))
				return new XmlSerializer(type).Deserialize(stream);
		}
	}
}
