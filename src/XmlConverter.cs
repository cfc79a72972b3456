/*
 * Converts an object graph into an XmlDocument under a "root" element and rebuilds objects from
 * such a document. Each element gets a "type" attribute, and the writer picks a form by type:
 * plain text for strings, primitives, enums, decimal, DateTime and Color; the message plus a
 * StackTrace child for exceptions; the object's own ToXml for IXmlSerializable; "item" children
 * for dictionaries, arrays and other collections; then the Object2XmlConvertorRequired handler;
 * and finally BinaryFormatter bytes as Base64. The reader first matches the type attribute against
 * a fixed list of names, then resolves the type and mirrors the same branches, recursing into the
 * "item" children. Collections with more entries than MaxListCount are written as a type-and-count
 * summary instead of items.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Formatters.Binary;

using System.Xml;

using AldeVia.Diagnostics;

namespace AldeVia.Xml
{
    /// <summary>
    /// ConverterRequiredEventArgs
    /// </summary>
    public class ConverterRequiredEventArgs : EventArgs
    {
        /// <summary>
        /// 何を目的にコンバータが呼ばれたのかを判断するために保持される
        /// </summary>
        public object Object;
        /// <summary>
        /// コンバータが何かする場合は element に要素を作るなりしてください
        /// (element に直接 innerText してもいいです)
        /// </summary>
        public XmlElement Element;

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="element"></param>
        public ConverterRequiredEventArgs(object obj, XmlElement element)
        {
            // Object is stored unchecked because the reading path passes null here and expects a
            // handler that returns true to put its result in Object.
            Object = obj;

            ParameterValidator.ValidateNull("element", element);
            Element = element;
        }
    }

    /// <summary>
    /// ConverterRequiredHandler delegate
    /// </summary>
    public delegate bool ConverterRequiredHandler(object sender, ConverterRequiredEventArgs e);


    /// <summary>
    /// オブジェクトをXMLに変換するのはこのクラスが担当します
    /// </summary>
    public class XmlConverter
    {
        /// <summary>
        /// このクラスが未サポートの型を変換する必要がある時にイベントが発生します
        /// コンバータが何か処理を行う場合は true を返してください
        /// </summary>
        public ConverterRequiredHandler Object2XmlConvertorRequired;
        /// <summary>
        /// XMLをオブジェクトに変換する必要がある時にイベントが発生
        /// コンバータが何か処理を行う場合は true を返すこと
        /// オリジナル型の場合はここで教えてる必要がある
        /// </summary>
        public ConverterRequiredHandler Xml2ObjectConvertorRequired;


        /// <summary>
        /// Applies only when writing dictionaries, arrays and other ICollection values; the reader
        /// has no limit.
        /// </summary>
        private int _maxListCount = 256;

        /// <summary>
        /// リストの最大表示数
        /// </summary>
        public int MaxListCount
        {
            get
            {
                return _maxListCount;
            }
            set
            {
                // With a value of 0, an empty collection is still written as an element with no
                // items, but any non-empty one becomes a summary, because the checks use Count <=
                // MaxListCount.
                ParameterValidator.ValidateRange("MaxListCount", value, 0, int.MaxValue, true, true);
                _maxListCount = value;
            }
        }

        /// <summary>
        /// オブジェクトからXMLドキュメントに変換
        /// XMLにするには不適切な型はシリアライズして処理します
        /// 変換できないオブジェクトはソースを変更してください
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public XmlDocument Object2Xml(object obj)
        {
            ParameterValidator.ValidateNull("obj", obj);

            XmlDocument doc = new XmlDocument();
            // The declaration is written with no encoding and no standalone value.
            doc.AppendChild(doc.CreateXmlDeclaration("1.0", null, null));
            // The public Xml2Object looks this element up by the path "/root", so the name has to
            // stay the same in both methods.
            XmlElement root = doc.CreateElement("root");

            // メインの処理
            Object2Xml(obj, root);

            doc.AppendChild(root);

            return doc;
        }

        /// <summary>
        /// XMLドキュメントからオブジェクトに変換
        /// XMLにするには不適切な型はデシリアライズして処理します
        /// 変換できないXMLはソースを変更してください
        /// </summary>
        /// <param name="document"></param>
        /// <returns></returns>
        public object Xml2Object(XmlDocument document)
        {
            ParameterValidator.ValidateNull("document", document);

            // Documents produced by Object2Xml always have this element; the cast gives null if
            // the node is missing.
            XmlElement root = (XmlElement) document.SelectSingleNode("/root");

            // メインの処理
            return Xml2Object(root);
        }

        /// <summary>
        /// オブジェクトからXML要素に変換
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="element"></param>
        private void Object2Xml(object obj, XmlElement element)
		{
            // A null value becomes the text "NULL" with no type attribute; the reader checks both,
            // so a real string "NULL" still reads back as a string because it has a type
            // attribute.
            if (obj==null)
            {
                element.InnerText = "NULL";
                return;
            }

			Type type = obj.GetType();
            // コアライブラリ以外の System 型はアセンブリ名がないと Type.GetType で読み戻せない
            if (type.FullName.StartsWith("System.") && (type.Assembly == typeof(object).Assembly || obj is Color))
            {
                // An int is written as "System.Int32" and a Color as "System.Drawing.Color"; these
                // plain names are the ones the switch in Xml2Object matches before Type.GetType is
                // called.
                element.SetAttribute("type", type.FullName);
            }
            else
            {
                // Types outside the core library, including user types, get assembly-qualified
                // names so that Type.GetType can load them when reading.
                element.SetAttribute("type", type.AssemblyQualifiedName);
            }


            // String型
            if (obj is string)
			{
				element.InnerText = (string) obj;
			}
			// 基本型(stringを抜きにして)
			else if (type.IsPrimitive || type.IsEnum || obj is decimal || obj is DateTime || obj is Color)
			{
				// DateTime uses the round-trip "o" format so that RoundtripKind parsing keeps its
				// Kind; other values use ToString, which gives "Color [Red]" or "Color [A=255,
				// R=10, G=20, B=30]" for colors and the member name for enums.
				element.InnerText = obj is DateTime ? ((DateTime) obj).ToString("o") : obj.ToString();
			}
			// Exception型
			else if (obj is Exception)
			{
				Exception ex = (Exception) obj;
				// The message is the element text and the stack trace goes into a child element;
				// when reading, the element's InnerText joins both texts.
				element.InnerText = ex.Message;

				XmlElement exElement = element.OwnerDocument.CreateElement("StackTrace");
				exElement.InnerText = ex.StackTrace;
				element.AppendChild(exElement);
            }
            else if (obj is SerializableException)
            {
                // Read back through the same SerializableException branch as ordinary exceptions.
                element.InnerText = obj.ToString();
            }
			// IXmlSerializable型
			else if (obj is IXmlSerializable)
			{
				((IXmlSerializable) obj).ToXml(element);
			}
            // System型
            else
            {
                // IDictionary型
                if (obj is IDictionary)
                {
                    // Each entry becomes an item element with key and value children, each
                    // converted recursively, so nested collections and null keys or values follow
                    // the same rules.
                    if (((IDictionary)obj).Count <= MaxListCount)
                    {
                        foreach (object key in ((IDictionary)obj).Keys)
                        {
                            XmlElement itemElement = element.OwnerDocument.CreateElement("item");
                            element.AppendChild(itemElement);

                            XmlElement keyElement = element.OwnerDocument.CreateElement("key");
                            Object2Xml(key, keyElement);

                            itemElement.AppendChild(keyElement);

                            XmlElement valueElement = element.OwnerDocument.CreateElement("value");
                            Object2Xml(((IDictionary)obj)[key], valueElement);

                            itemElement.AppendChild(valueElement);
                        }
                    }
                    else
                    {
                        // The summary has the form "System.Collections.Hashtable (count=300)" and
                        // has no item children, so reading it gives an empty dictionary.
                        element.InnerText = obj.GetType().ToString() + " (count=" + ((IDictionary)obj).Count + ")";
                    }
                }
                // Array型
                else if (obj is Array)
                {
                    Array array = (Array)obj;

                    // The sizes of all dimensions are joined with commas, so int[2,3] gives "2,3";
                    // the reader uses this attribute to create an array of the same shape.
                    string str = (array.GetLength(0)).ToString();
                    for (int i = 1; i < array.Rank; i++)
                    {
                        str += "," + array.GetLength(i).ToString();
                    }

                    // The attribute is written before the size check, so even a summarized array
                    // keeps its shape.
                    element.SetAttribute("dimensions", str);

                    if (array.Length <= MaxListCount)
                    {
                        // foreach over a multidimensional array visits elements with the last
                        // index changing fastest, the order the reader's index counter repeats.
                        foreach (object val in array)
                        {
                            XmlElement valElement = element.OwnerDocument.CreateElement("item");
                            Object2Xml(val, valElement);
                            element.AppendChild(valElement);
                        }
                    }
                    else
                    {
                        // Here the item children are missing, so the reader returns an array of
                        // the right shape filled with default values.
                        element.InnerText = obj.GetType().ToString() + " (count=" + array.Length + ")";
                    }
                }
                // ICollection型
                else if (obj is ICollection)
                {
                    // Covers collections such as lists, queues and stacks, written in enumeration
                    // order; a Stack enumerates from its top.
                    if (((ICollection)obj).Count <= MaxListCount)
                    {
                        foreach (object val in ((ICollection)obj))
                        {
                            XmlElement valElement = element.OwnerDocument.CreateElement("item");
                            Object2Xml(val, valElement);
                            element.AppendChild(valElement);
                        }
                    }
                    else
                    {
                        element.InnerText = obj.GetType().ToString() + " (count=" + ((ICollection)obj).Count + ")";
                    }
                }
                else
                {
                    // The handler runs only for types none of the branches above took; the type
                    // attribute is already set, and returning true skips the default handling
                    // below.
                    if (Object2XmlConvertorRequired!=null)
                    {
                        ConverterRequiredEventArgs crEvent = new ConverterRequiredEventArgs(obj, element);
                        if (Object2XmlConvertorRequired(this, crEvent))
                        {
                            return;
                        }
                    }


                    if (type.IsSerializable)
                    {
                        // A serializable type becomes BinaryFormatter bytes, which are then Base64
                        // encoded.
                        BinaryFormatter f = new BinaryFormatter();

                        MemoryStream stream = new MemoryStream();
                        f.Serialize(stream, obj);
                        byte[] bin = new byte[stream.Length];
                        stream.Seek(0, SeekOrigin.Begin);
                        // The whole stream is copied into bin after seeking back to the start,
                        // because Serialize leaves the position at the end.
                        stream.Read(bin, 0, (int)stream.Length); 


                        StringWriter strWriter = new StringWriter();
                        // The bytes are wrapped in a separate Base64 element whose markup becomes
                        // escaped text in this element; the reader parses that text with its own
                        // XmlTextReader.
                        XmlTextWriter writer = new XmlTextWriter(strWriter);
                        writer.WriteStartElement("Base64");
                        writer.WriteBase64(bin, 0, bin.Length);
                        writer.WriteEndElement();
                        writer.Flush();

                        element.InnerText = strWriter.ToString();
                    }
                    else
                    {
                        // Without a handler, reading such an element back ends in
                        // NotSupportedException.
                        element.InnerText = obj.ToString();
                    }
                }
            }
		}


        /// <summary>
        /// XML要素からオブジェクトに変換
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
		private object Xml2Object(XmlElement element)
		{
            // null は型属性なしで書かれる
            if (element.InnerText=="NULL" && !element.HasAttribute("type"))
            {
                return null;
            }


            // The switch handles the names the writer gives to core-library primitives, decimal,
            // DateTime and Color; every other name goes on to Type.GetType.
            string type = element.GetAttribute("type");
            switch (type)
            {
                case "System.Boolean":
                    return bool.Parse(element.InnerText);
                case "System.Byte":
                    return byte.Parse(element.InnerText);
                case "System.Char":
                    return char.Parse(element.InnerText);
                case "System.Decimal":
                    return decimal.Parse(element.InnerText);
                case "System.Double":
                    return double.Parse(element.InnerText);
                case "System.Single":
                    return float.Parse(element.InnerText);
                case "System.Int16":
                    return short.Parse(element.InnerText);
                case "System.Int32":
                    return int.Parse(element.InnerText);
                case "System.Int64":
                    return long.Parse(element.InnerText);
                case "System.SByte":
                    return sbyte.Parse(element.InnerText);
                case "System.String":
                    return element.InnerText;
                case "System.UInt16":
                    return ushort.Parse(element.InnerText);
                case "System.UInt32":
                    return uint.Parse(element.InnerText);
                case "System.UInt64":
                    return ulong.Parse(element.InnerText);
                case "System.DateTime":
                    // RoundtripKind keeps the Utc, Local or Unspecified kind written by the "o"
                    // format.
                    return DateTime.Parse(element.InnerText, null, DateTimeStyles.RoundtripKind);
                case "System.Drawing.Color":
                    // "Color [" is 7 characters, so "Color [Red]" gives Substring(7, 11 - 8),
                    // which is "Red".
                    string colStr = element.InnerText;
                    //Color [A=0, R=0, G=0, B=0]
                    if (!colStr.Contains("A="))
                    {
                        // Color [Red] や Color [Empty] のような名前の形式
                        string name = colStr.Substring(7, colStr.Length - 8);
                        // The name "Empty" is mapped to Color.Empty directly instead of being
                        // looked up with FromName.
                        return name == "Empty" ? Color.Empty : Color.FromName(name);
                    }


                    // "Color [A=" is 9 characters, so for "Color [A=255, R=10, G=20, B=30]" the
                    // text from index 9 up to the first comma is "255".
                    int startIndex = 9;
                    int endIndex = colStr.IndexOf(',', startIndex);
                    int A = int.Parse(colStr.Substring(startIndex, endIndex - startIndex));

                    // Adding 4 skips ", R=" (and later ", G=" and ", B="), so R reads as "10" and
                    // G as "20".
                    startIndex = endIndex + 4;
                    endIndex = colStr.IndexOf(',', startIndex);
                    int R = int.Parse(colStr.Substring(startIndex, endIndex - startIndex));

                    startIndex = endIndex + 4;
                    endIndex = colStr.IndexOf(',', startIndex);
                    int G = int.Parse(colStr.Substring(startIndex, endIndex - startIndex));

                    startIndex = endIndex + 4;
                    // The last value runs up to the closing bracket, giving "30" for B.
                    endIndex = colStr.Length - 1;
                    int B = int.Parse(colStr.Substring(startIndex, endIndex - startIndex));

                    return Color.FromArgb(A, R, G, B);
            }
            // Returns null for a name that cannot be resolved; the null-conditional check keeps
            // that case out of the array branch.
            Type t = Type.GetType(type);
            if (t?.IsArray == true)
            {
                // "2,3" gives the arguments {2, 3}, and Activator.CreateInstance on an array type
                // uses them as the lengths of its dimensions.
                string[] dims = element.GetAttribute("dimensions").Split(',');
                object[] parameters = new object[dims.Length];
                for (int i = 0; i < dims.Length; i++)
                {
                    parameters[i] = int.Parse(dims[i]);
                }

                Array array = (Array)Activator.CreateInstance(t, parameters);
                XmlNodeList itemNodes = element.SelectNodes("item");

                // In one dimension, item i goes to index i; extra items past the length would make
                // SetValue throw.
                if (array.Rank == 1)
                {
                    for (int i = 0; i < itemNodes.Count; i++)
                    {
                        array.SetValue(Xml2Object((XmlElement)itemNodes[i]), i);
                    }
                }
                else
                {
                    // The indices work like an odometer: after each item the last index goes up,
                    // and a value equal to its dimension's length resets to 0 and carries into the
                    // index before it; for 2x3 this gives (0,0), (0,1), (0,2), (1,0), and so on.
                    int[] indices = new int[parameters.Length];
                    for (int i = 0; i < indices.Length; i++)
                        indices[i] = 0;

                    for (int i = 0; i < itemNodes.Count; i++)
                    {
                        array.SetValue(Xml2Object((XmlElement)itemNodes[i]), indices);

                        // 配列用インデックス作成
                        indices[indices.Length - 1]++;
                        for (int j = indices.Length - 1; j > 0; j--)
                        {
                            if (indices[j] == (int)parameters[j])
                            {
                                indices[j] = 0;
                                indices[j - 1]++;
                            }
                        }
                    }
                }
                return array;
            }


            // 上記以外
            object obj = null;
            // An unresolved type name (t is null) or a missing parameterless constructor both end
            // up in the catch block.
            try
            {
                obj = Activator.CreateInstance(t);
            }
            catch (Exception)
            {
                // 引数なしのコンストラクタがないシリアライズ可能な型は、型の判定用に未初期化で作る
                if (t == null || !t.IsSerializable)
                {
                    // Reached for unknown type names and for types that can neither be built
                    // without arguments nor serialized.
                    throw new NotSupportedException("One or more types in the xml document are not supported.");
                }
                obj = RuntimeHelpers.GetUninitializedObject(t);
            }

            // Enum型
            if (obj is Enum)
            {
                // Rebuilds the enum from the member name written by ToString, replacing the zero
                // value that CreateInstance gave.
                obj = Enum.Parse(t, element.InnerText);
            }
            // Exception型
            else if (obj is Exception || obj is SerializableException)
            {
                // Exceptions are not rebuilt as their own type: the stored type name and the
                // joined message and stack trace text go into a SerializableException.
                obj = new SerializableException(type, element.InnerText);
            }
            // IXmlSerializable型
            else if (obj is IXmlSerializable)
            {
                ((IXmlSerializable)obj).Parse(element);
            }
            // System型
            else
            {
                // IList型
                if (obj is IList)
                {
                    // The instance is filled through Add in item order, relying on the constructor
                    // having produced an empty list.
                    IList list = (IList) obj;
                    foreach (XmlElement valElement in element.SelectNodes("item"))
                    {
                        list.Add(Xml2Object(valElement));
                    }
                }
                // IDictionary型
                else if (obj is IDictionary)
                {
                    IDictionary dic = (IDictionary) obj;

                    // Each item needs both a key and a value child; the pair is converted
                    // recursively and added with IDictionary.Add.
                    foreach (XmlElement itemElement in element.SelectNodes("item"))
                    {
                        object key = Xml2Object((XmlElement) itemElement.SelectSingleNode("key"));
                        object val = Xml2Object((XmlElement) itemElement.SelectSingleNode("value"));
                        dic.Add(key, val);
                    }
                }
                // ICollection型 (Queue, Stack など IList 以外)
                else if (obj is ICollection)
                {
                    XmlNodeList itemNodes = element.SelectNodes("item");
                    // Elements go into an array typed by the first generic argument, or object for
                    // non-generic types.
                    Array items = Array.CreateInstance(t.IsGenericType ? t.GetGenericArguments()[0] : typeof(object), itemNodes.Count);
                    for (int i = 0; i < itemNodes.Count; i++)
                    {
                        items.SetValue(Xml2Object((XmlElement)itemNodes[i]), i);
                    }
                    // Stack は上から書かれるので下から積み直す
                    if (t.GetMethod("Push") != null)
                    {
                        // A Stack is written top first, so pushes of 1, 2, 3 are stored as 3, 2,
                        // 1; reversing back to 1, 2, 3 lets a constructor that pushes in order put
                        // 3 back on top.
                        Array.Reverse(items);
                    }
                    // Activator.CreateInstance is called with items, replacing the instance made
                    // above.
                    obj = Activator.CreateInstance(t, items);
                }
                else
                {
                    if (Xml2ObjectConvertorRequired!=null)
                    {
                        // Object starts as null; a handler that returns true must set
                        // crEvent.Object, which is returned as the result.
                        ConverterRequiredEventArgs crEvent = new ConverterRequiredEventArgs(null, element);
                        if (Xml2ObjectConvertorRequired(this, crEvent))
                        {
                            return crEvent.Object;
                        }
                    }


                    if (t.IsSerializable)
                    {
                        StringReader strReader = new StringReader(element.InnerText);
                        XmlTextReader reader = new XmlTextReader(strReader);
                        // Moves forward to the Base64 element written by the BinaryFormatter
                        // branch of Object2Xml.
                        while (reader.Read())
                        {
                            if (reader.Name=="Base64") break;
                        }

                        MemoryStream stream = new MemoryStream();
                        byte[] buffer = new byte[1024];
                        int readCount;
                        do
                        {
                            // Decodes up to 1024 bytes at a time; the loop stops once the reader
                            // has moved past the Base64 element and its name no longer matches.
                            readCount = reader.ReadBase64(buffer, 0, buffer.Length);
                            stream.Write(buffer, 0, readCount);
                        } while (reader.Name=="Base64");

                        stream.Seek(0, SeekOrigin.Begin);
                        BinaryFormatter b = new BinaryFormatter();
                        // The deserialized object replaces the placeholder instance made earlier
                        // for the type checks.
                        obj = b.Deserialize(stream);
                    }
                    else
                    {
                        throw new NotSupportedException();
                    }
                }
            }


            return obj;
        }
    }
}
