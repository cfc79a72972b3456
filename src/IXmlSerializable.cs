using System.Xml;

namespace AldeVia.Xml
{
	/// <summary>
	/// XML形式でシリアライズできるオブジェクトが継承してください
	/// </summary>
	public interface IXmlSerializable
	{
		/// <summary>
		/// XML要素オブジェクトに変換します
		/// </summary>
        void ToXml(XmlElement element);
        /// <summary>
		/// XML要素オブジェクトからパースします
        /// </summary>
        void Parse(XmlElement element);
	}
}
