/*
 * Converts between an XmlDocument and an object of type T with XmlSerializer. It reads from the
 * document's root element, and writes the serialized text into a new document.
 */
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Garlezo.Core.Serialization
{
	public class KxSerialization<T>
	{
		public T GetObjectFromXml(XmlDocument xml)
		{
			T retVal = default(T);
			XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));
			XmlNodeReader xmlNodeReader = new XmlNodeReader(xml.DocumentElement);
			retVal = (T)xmlSerializer.Deserialize(xmlNodeReader);
			return retVal;
		}

		public XmlDocument GetXmlFromObject(T obj)
		{
			XmlDocument retVal = null;
			// A null object gives a null document rather than an empty one.
			if (obj != null) {
				retVal = new XmlDocument();
				XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));
				StringBuilder stringBuilder = new StringBuilder();
				StringWriter stringWriter = new StringWriter(stringBuilder);
				xmlSerializer.Serialize(stringWriter, obj);
				retVal.LoadXml(stringBuilder.ToString());
			}
			return retVal;
		}
	}
}
