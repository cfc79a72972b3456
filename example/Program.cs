/*
 * Builds a Hashtable of mixed values, including a rank-2 array and an ArrayList, and converts it
 * to an XmlDocument with XmlConverter. It prints that document to the console, then reads the
 * document back into a Hashtable and prints each key with its value.
 */
using System;
using System.Collections;
using System.Linq;
using System.Xml;

namespace AldeVia.Xml.Example
{
    /// <summary>
    /// オブジェクトをXMLに変換し、XMLから読み戻す例
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            Hashtable data = new Hashtable();
            data["name"] = "AldeVia";
            data["count"] = 3;
            data["matrix"] = new int[,] { { 1, 2 }, { 3, 4 } };
            data["list"] = new ArrayList { "a", 1.5 };
            data["date"] = new DateTime(2026, 12, 13, 9, 30, 0);

            XmlConverter converter = new XmlConverter();
            XmlDocument doc = converter.Object2Xml(data);
            doc.Save(Console.Out);
            Console.WriteLine();

            Hashtable back = (Hashtable)converter.Xml2Object(doc);
            foreach (DictionaryEntry entry in back)
            {
                // Strings are excluded because they are also IEnumerable and would otherwise be
                // joined character by character; the rank-2 array enumerates row by row, so it
                // prints as "1, 2, 3, 4".
                string value = entry.Value is IEnumerable && !(entry.Value is string)
                    ? string.Join(", ", ((IEnumerable)entry.Value).Cast<object>())
                    : entry.Value.ToString();
                Console.WriteLine(entry.Key + " = " + value);
            }
        }
    }
}
