/*
 * Tests XmlConverter with xUnit, mostly by round trip: RoundTrip feeds Object2Xml's document
 * straight into Xml2Object, and each test compares the result with the input. Other tests inspect
 * the written document for its shape, the Base64 form, exception output, the MaxListCount cap and
 * the handlers for unknown types.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Xml;

using AldeVia.Diagnostics;
using Xunit;

namespace AldeVia.Xml.Tests
{
    public class XmlConverterTests
    {
        /// <summary>
        /// xUnit creates a new test class instance for each test, so MaxListCount and handler
        /// changes made in one test never reach another.
        /// </summary>
        private readonly XmlConverter _converter = new XmlConverter();

        private object RoundTrip(object obj)
        {
            return _converter.Xml2Object(_converter.Object2Xml(obj));
        }

        [Fact]
        public void BaseValuesRoundTrip()
        {
            Assert.Equal("text", RoundTrip("text"));
            Assert.Equal(42, RoundTrip(42));
            Assert.Equal(1.25, RoundTrip(1.25));
            Assert.Equal(2.5m, RoundTrip(2.5m));
            Assert.Equal(-12.345m, RoundTrip(-12.345m));
            // Pins the written form: a root element with the full type name in its type attribute
            // and the decimal as plain text.
            Assert.Equal("<root type=\"System.Decimal\">2.5</root>", _converter.Object2Xml(2.5m).DocumentElement.OuterXml);
            Assert.Equal(DayOfWeek.Friday, RoundTrip(DayOfWeek.Friday));
            DateTime date = new DateTime(2026, 12, 13, 10, 20, 30);
            Assert.Equal(date, RoundTrip(date));
            // Milliseconds and a UTC Kind are set because DateTime equality compares ticks only,
            // so the Kind gets its own assertion.
            DateTime precise = new DateTime(2026, 12, 13, 10, 20, 30, 456, DateTimeKind.Utc);
            DateTime preciseBack = Assert.IsType<DateTime>(RoundTrip(precise));
            Assert.Equal(precise, preciseBack);
            Assert.Equal(DateTimeKind.Utc, preciseBack.Kind);
            Assert.Equal(Color.FromArgb(10, 20, 30, 40), RoundTrip(Color.FromArgb(10, 20, 30, 40)));
            // Color equality also compares the known-color and empty state, so equal ARGB values
            // alone would not pass these checks.
            Assert.Equal(Color.Red, RoundTrip(Color.Red));
            Assert.Equal(Color.Empty, RoundTrip(Color.Empty));
        }

        [Fact]
        public void CollectionsRoundTrip()
        {
            ArrayList list = (ArrayList)RoundTrip(new ArrayList { "a", 1, null });
            Assert.Equal(new object[] { "a", 1, null }, list.ToArray());

            // table[2] finds its entry only if the key comes back as an int rather than as text.
            Hashtable table = (Hashtable)RoundTrip(new Hashtable { { "one", 1 }, { 2, "two" } });
            Assert.Equal(2, table.Count);
            Assert.Equal(1, table["one"]);
            Assert.Equal("two", table[2]);

            Assert.Equal(new[] { 3, 1, 2 }, RoundTrip(new[] { 3, 1, 2 }));
            int[,] matrix = { { 1, 2, 3 }, { 4, 5, 6 } };
            Assert.Equal(matrix, RoundTrip(matrix));
            int[,,] cube = { { { 1, 2 }, { 3, 4 } }, { { 5, 6 }, { 7, 8 } } };
            Assert.Equal(cube, RoundTrip(cube));

            Color[] colors = { Color.FromArgb(1, 2, 3, 4) };
            Assert.Equal(colors, RoundTrip(colors));
            List<int[]> arrays = (List<int[]>)RoundTrip(new List<int[]> { new[] { 5, 6 } });
            Assert.Equal(new[] { 5, 6 }, Assert.Single(arrays));
            Assert.Equal(new[] { 1, 2 }, (Queue<int>)RoundTrip(new Queue<int>(new[] { 1, 2 })));
            // The stack pushes a then b, so it enumerates b then a; the round trip must keep that
            // top-first order.
            Assert.Equal(new[] { "b", "a" }, (Stack<string>)RoundTrip(new Stack<string>(new[] { "a", "b" })));
        }

        /// <summary>
        /// Writes its fields as x and y attributes on the element the converter supplies, and Parse
        /// reads them back from the same attributes.
        /// </summary>
        public class Point : IXmlSerializable
        {
            public int X;
            public int Y;

            public void ToXml(XmlElement element)
            {
                element.SetAttribute("x", X.ToString());
                element.SetAttribute("y", Y.ToString());
            }

            public void Parse(XmlElement element)
            {
                X = int.Parse(element.GetAttribute("x"));
                Y = int.Parse(element.GetAttribute("y"));
            }
        }

        [Fact]
        public void XmlSerializableRoundTrip()
        {
            Point point = (Point)RoundTrip(new Point { X = 3, Y = -4 });
            Assert.Equal(3, point.X);
            Assert.Equal(-4, point.Y);
        }

        /// <summary>
        /// Marked Serializable but not IXmlSerializable, so the converter writes it in its Base64
        /// form, as the test below checks.
        /// </summary>
        [Serializable]
        public class Person
        {
            public string Name;
            public int Age;
        }

        /// <summary>
        /// Has no parameterless constructor; its round trip shows the Base64 path can rebuild an
        /// object without one.
        /// </summary>
        [Serializable]
        public class Named
        {
            public string Name;

            public Named(string name)
            {
                Name = name;
            }
        }

        [Fact]
        public void SerializableRoundTripsThroughBase64()
        {
            XmlDocument doc = _converter.Object2Xml(new Person { Name = "Hanako", Age = 30 });
            Assert.StartsWith("<Base64>", doc.DocumentElement.InnerText);

            Person person = (Person)_converter.Xml2Object(doc);
            Assert.Equal("Hanako", person.Name);
            Assert.Equal(30, person.Age);

            Assert.Equal("Taro", ((Named)RoundTrip(new Named("Taro"))).Name);
        }

        [Fact]
        public void ExceptionReadsBackAsSerializableException()
        {
            Exception thrown;
            // Thrown and caught rather than just constructed, so that StackTrace is filled in and
            // contains this test's method name.
            try
            {
                throw new InvalidOperationException("boom");
            }
            catch (Exception ex)
            {
                thrown = ex;
            }

            XmlDocument doc = _converter.Object2Xml(thrown);
            // The message is the root element's first child text node, ahead of child elements
            // such as StackTrace.
            Assert.Equal("boom", doc.DocumentElement.FirstChild.Value);
            Assert.Contains(nameof(ExceptionReadsBackAsSerializableException), doc.SelectSingleNode("/root/StackTrace").InnerText);

            // Reading back does not rebuild the original exception type; it yields a
            // SerializableException whose text starts with the type name and message.
            SerializableException read = Assert.IsType<SerializableException>(_converter.Xml2Object(doc));
            Assert.StartsWith("System.InvalidOperationException: boom", read.ToString());

            Assert.IsType<SerializableException>(RoundTrip(read));
        }

        public class Unknown
        {
            public string Value;

            public override string ToString()
            {
                return "unknown";
            }
        }

        [Fact]
        public void ConverterHandlersConvertUnknownTypes()
        {
            _converter.Object2XmlConvertorRequired = (sender, e) =>
            {
                e.Element.InnerText = ((Unknown)e.Object).Value;
                return true;
            };
            _converter.Xml2ObjectConvertorRequired = (sender, e) =>
            {
                e.Object = new Unknown { Value = e.Element.InnerText };
                return true;
            };

            XmlDocument doc = _converter.Object2Xml(new Unknown { Value = "custom" });
            Assert.Equal("custom", ((Unknown)_converter.Xml2Object(doc)).Value);

            // With only the reading handler removed, the same document can no longer be read, and
            // Xml2Object throws NotSupportedException.
            _converter.Xml2ObjectConvertorRequired = null;
            Assert.Throws<NotSupportedException>(() => _converter.Xml2Object(doc));
        }

        [Fact]
        public void MaxListCountCapsWrittenItems()
        {
            // At a cap of 2, a two-item list is written in full, while a three-item list gets no
            // item elements, only its type name and count as text.
            _converter.MaxListCount = 2;
            Assert.Equal(2, _converter.Object2Xml(new List<int> { 1, 2 }).SelectNodes("/root/item").Count);
            XmlDocument doc = _converter.Object2Xml(new List<int> { 1, 2, 3 });
            Assert.Empty(doc.SelectNodes("/root/item"));
            Assert.Equal("System.Collections.Generic.List`1[System.Int32] (count=3)", doc.DocumentElement.InnerText);

            // Zero is accepted; a negative value throws and leaves the earlier setting of 0 in
            // place.
            _converter.MaxListCount = 0;
            Assert.Throws<ArgumentOutOfRangeException>(() => _converter.MaxListCount = -1);
            Assert.Equal(0, _converter.MaxListCount);
        }

        [Fact]
        public void NullArgumentsAreRefused()
        {
            Assert.Equal("obj", Assert.Throws<ArgumentNullException>(() => _converter.Object2Xml(null)).ParamName);
            Assert.Equal("document", Assert.Throws<ArgumentNullException>(() => _converter.Xml2Object(null)).ParamName);
            Assert.Equal("element", Assert.Throws<ArgumentNullException>(() => new ConverterRequiredEventArgs(1, null)).ParamName);
        }
    }
}
