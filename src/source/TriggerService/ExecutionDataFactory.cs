/*
 * Converts parameter and result values to and from the text form used in the request and response
 * XML. A static constructor registers one shared instance of each of eight converters. Each is
 * indexed by its wire type name and, except for the null converter, by its .NET type.
 * ExecutionRequest looks converters up by value to serialize parameters, and ExecutionResponse
 * looks them up by the type attribute to deserialize results. Every converter pairs a type name
 * and a target type with Serialize and Deserialize, and shares Escape and Unescape through the
 * abstract base class.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Globalization;

namespace Sollador.DataSpider.Service
{
    /// <summary>
    /// 実行データのファクトリです。
    /// </summary>
    internal class ExecutionDataFactory
    {
        /// <summary>
        /// These strings are written to and read from the type attribute, and lookups by them are
        /// ordinal and case-sensitive, so "xml" would not match "XML".
        /// </summary>
        private const string StringTypeName = "String";
        private const string IntegerTypeName = "Integer";
        private const string DecimalTypeName = "Decimal";
        private const string DateTypeName = "Date";
        private const string BooleanTypeName = "Boolean";
        private const string ByteTypeName = "Byte";
        private const string XmlTypeName = "XML";
        private const string NullTypeName = "Null";

        // オブジェクトの型名 -> ExecutionDataへのマッピングのテーブル
        private static Dictionary<String, TemplateExecutionData> TypeNameTable;
        // オブジェクトの型 -> ExecutionDataへのマッピングのテーブル
        private static Dictionary<Type, TemplateExecutionData> TypeTable;

        /// <summary>
        /// Runs once before the first use of the class; the tables are not changed afterwards, so
        /// the converters act as shared, stateless instances.
        /// </summary>
        static ExecutionDataFactory()
        {
            TypeNameTable = new Dictionary<String, TemplateExecutionData>();
            TypeTable = new Dictionary<Type, TemplateExecutionData>();

            List<TemplateExecutionData> dataList = new List<TemplateExecutionData>()
            {
                new StringExecutionData(), new IntegerExecutionData(), new DecimalExecutionData(),
                new BooleanExecutionData(), new DateExecutionData(), new ByteExecutionData(),
                new XmlExecutionData(), new NullExecutionData()
            };
            foreach (TemplateExecutionData item in dataList)
            {
                // Indexer assignment means a repeated type name would replace the earlier entry
                // rather than throw.
                TypeNameTable[item.TypeName] = item;
                // NullExecutionData has no target type, so it is reachable only by the name "Null"
                // or through the null branch of GetExecutionDataFromValue.
                if (item.TargetType != null)
                {
                    TypeTable[item.TargetType] = item;
                }
            }
        }

        /// <summary>
        /// 渡された値に対応する実行データを返却します。
        /// </summary>
        /// <param name="value">値です。</param>
        /// <returns>対応する実行データです。</returns>
        public static ExecutionData GetExecutionDataFromValue(Object value)
        {
            // Null cannot be a dictionary key, so it is handled first; it maps to type "Null" and
            // serializes to an empty string.
            if (value == null)
            {
                return new NullExecutionData();
            }
            else
            {
                // Lookup is by exact runtime type: string, int, decimal, bool, DateTime, byte[]
                // and XmlDocument. A subclass or any other type, such as long, throws
                // KeyNotFoundException.
                return TypeTable[value.GetType()];
            }
        }

        /// <summary>
        /// 渡された型名に対応する実行データを返却します。
        /// </summary>
        /// <param name="typeName">型名です。</param>
        /// <returns>対応する実行データです。</returns>
        public static ExecutionData GetExecutionDataFromTypeName(String typeName)
        {
            if (typeName == null)
            {
                // A null name is rejected here, while an unknown name throws KeyNotFoundException
                // from the indexer below.
                throw new ArgumentException("type name is null.");
            }
            else
            {
                return TypeNameTable[typeName];
            }
        }

        /// <summary>
        /// 実行データを実装するテンプレートクラスです。
        /// </summary>
        private abstract class TemplateExecutionData : ExecutionData
        {
            /// <summary>
            /// TargetType is the key in TypeTable; TypeName is the key in TypeNameTable and the
            /// value written to the type attribute.
            /// </summary>
            private readonly Type targetType;
            private readonly String typeName;

            /// <summary>
            /// コンストラクタです。
            /// </summary>
            /// <param name="typeName">型名です。</param>
            /// <param name="targetType">.NETでの対応する型名です。</param>
            public TemplateExecutionData(String typeName, Type targetType)
            {
                this.typeName = typeName;
                this.targetType = targetType;
            }

            /// <summary>
            /// 対象とする型を取得します。
            /// </summary>
            /// <value>
            /// .NETでの対象とする型です。
            /// </value>
            public Type TargetType
            {
                get { return targetType; }
            }

            /// <summary>
            /// 型名を取得します。
            /// 実行処理のビルト引数・戻り値として扱う際の型名です。
            /// </summary>
            /// <value>
            /// 実行処理のビルト引数・戻り値として扱う際の型名です。
            /// </value>
            public String TypeName
            {
                get { return typeName; }
            }

            /// <summary>
            /// 渡されたオブジェクトをシリアライズした文字列を返却します。
            /// </summary>
            /// <param name="value">シリアライズするオブジェクトです。</param>
            /// <returns>シリアライズした文字列です。</returns>
            public abstract String Serialize(Object value);

            /// <summary>
            /// 渡された文字列を逆シリアライズしたオブジェクトを返却します。
            /// </summary>
            /// <param name="stringValue">逆シリアライズする文字列です。</param>
            /// <returns>逆シリアライズしたオブジェクトです。</returns>
            public abstract Object Deserialize(String stringValue);
            
            /// <summary>
            /// 文字列をエスケープ処理した文字列を返却します。
            /// </summary>
            /// <param name="xml">エスケープ処理する文字列です。</param>
            /// <returns>エスケープ処理した文字列を返却します。</returns>
            protected String Escape(String xml)
            {
                // The ampersand is replaced first so that the '&' of entities added afterwards is
                // not escaped again. Example: "a<b&c" becomes "a&lt;b&amp;c".
                xml = xml.Replace("&", "&amp;");
                xml = xml.Replace("<", "&lt;");
                xml = xml.Replace(">", "&gt;");
                xml = xml.Replace("'", "&apos;");
                xml = xml.Replace("\"", "&quot;");
                return xml;
            }

            /// <summary>
            /// 文字列をアンエスケープ処理した戻り値を返却します。
            /// </summary>
            /// <param name="xml">アンエスケープ処理する文字列です。</param>
            /// <returns>アンエスケープ処理した文字列を返却します。</returns>
            protected String Unescape(String xml)
            {
                // Only these five entities are reversed; any other entity, such as a numeric
                // character reference, is left unchanged.
                xml = xml.Replace("&lt;", "<");
                xml = xml.Replace("&gt;", ">");
                xml = xml.Replace("&apos;", "'");
                xml = xml.Replace("&quot;", "\"");
                // "&amp;"は最後に戻します（先に戻すと"&amp;lt;"が"<"になるため）
                xml = xml.Replace("&amp;", "&");
                return xml;
            }
        }

        /// <summary>
        /// 文字列を取扱う実行データの実装です。
        /// </summary>
        private class StringExecutionData : TemplateExecutionData
        {
            public StringExecutionData()
                : base(StringTypeName, typeof(String))
            { }

            public override String Serialize(Object value)
            {
                // The escaped text becomes element content in ExecutionRequest, and XElement
                // escapes it once more when written, so '<' goes out as "&amp;lt;".
                return Escape(value.ToString());
            }

            public override Object Deserialize(String value)
            {
                return Unescape(value);
            }
        }

        /// <summary>
        /// 整数を取扱う実行データの実装です。
        /// </summary>
        private class IntegerExecutionData : TemplateExecutionData
        {
            public IntegerExecutionData()
                : base(IntegerTypeName, typeof(Int32))
            { }

            public override String Serialize(Object value)
            {
                // Produces plain digits with an optional minus sign; Int32.Parse throws
                // FormatException or OverflowException on bad or out-of-range text.
                return value.ToString();
            }

            public override Object Deserialize(String value)
            {
                return Int32.Parse(value);
            }
        }

        /// <summary>
        /// 実数を取扱う実行データの実装です。
        /// </summary>
        private class DecimalExecutionData : TemplateExecutionData
        {
            public DecimalExecutionData()
                : base(DecimalTypeName, typeof(Decimal))
            { }

            public override String Serialize(Object value)
            {
                // Decimal.ToString and Decimal.Parse both use the current thread culture, so the
                // decimal separator follows it, e.g. "1.5" or "1,5".
                return value.ToString();
            }

            public override Object Deserialize(String value)
            {
                return Decimal.Parse(value);
            }
        }

        /// <summary>
        /// ブール値を取扱う実行データの実装です。
        /// </summary>
        private class BooleanExecutionData : TemplateExecutionData
        {
            public BooleanExecutionData()
                : base(BooleanTypeName, typeof(Boolean))
            { }

            public override String Serialize(Object value)
            {
                // Writes "True" or "False"; Boolean.Parse accepts either case and surrounding
                // whitespace and throws FormatException on anything else.
                return value.ToString();
            }

            public override Object Deserialize(String value)
            {
                return Boolean.Parse(value);
            }
        }

        /// <summary>
        /// 日付を取扱う実行データの実装です。
        /// </summary>
        private class DateExecutionData : TemplateExecutionData
        {
            public DateExecutionData()
                : base(DateTypeName, typeof(DateTime))
            { }

            public override String Serialize(Object value)
            {
                DateTime dateValue = (DateTime)value;
                // The zzzz offset is written in a form such as "+09:00". LastIndexOf finds that
                // colon because the offset comes after the time's colons, and removing it gives
                // "+0900".
                String serializedValue = dateValue.ToString("yyyy-MM-dd HH:mm:ss.fffzzzz");
                return serializedValue.Remove(serializedValue.LastIndexOf(":"), 1);
            }

            public override Object Deserialize(String value)
            {
                // Parses with invariant culture and requires milliseconds and an offset. Because
                // an offset is present, DateTime.ParseExact returns the value converted to local
                // time.
                return DateTime.ParseExact(value, "yyyy-MM-dd HH:mm:ss.fffzzzz", DateTimeFormatInfo.InvariantInfo);
            }
        }

        /// <summary>
        /// バイト配列を取扱う実行データの実装です。
        /// </summary>
        private class ByteExecutionData : TemplateExecutionData
        {
            public ByteExecutionData()
                : base(ByteTypeName, typeof(Byte[]))
            { }

            public override String Serialize(Object value)
            {
                // Base64 carries arbitrary bytes as XML-safe text; an empty array yields an empty
                // string.
                return Convert.ToBase64String((Byte[])value);
            }

            public override Object Deserialize(String value)
            {
                // Decoding the whole char array gives the same bytes as Convert.FromBase64String;
                // invalid Base64 throws FormatException.
                char[] charArray = value.ToCharArray();
                return Convert.FromBase64CharArray(charArray, 0, charArray.Length);
            }
        }
        
        /// <summary>
        /// XMLを取扱う実行データの実装です。
        /// </summary>
        private class XmlExecutionData : TemplateExecutionData
        {
            public XmlExecutionData()
                : base(XmlTypeName, typeof(XmlDocument))
            { }

            public override String Serialize(Object value)
            {
                XmlDocument docValue = (XmlDocument)value;
                // OuterXml is the whole document as markup. Escaping makes it plain text, so it
                // sits inside the param element as text rather than as child nodes.
                return Escape(docValue.OuterXml);
            }

            public override Object Deserialize(String value)
            {
                XmlDocument doc = new XmlDocument();
                // LoadXml throws XmlException if the unescaped text is not well-formed, and an
                // empty string fails because a document needs a root element.
                doc.LoadXml(Unescape(value));
                return doc;
            }
        }

        /// <summary>
        /// 未定義を取扱う実行データの実装です。
        /// </summary>
        private class NullExecutionData : TemplateExecutionData
        {
            public NullExecutionData()
                : base(NullTypeName, null)
            { }

            public override String Serialize(Object value)
            {
                // Empty content together with type "Null" marks a null parameter; Deserialize
                // ignores its input and returns null.
                return String.Empty;
            }

            public override Object Deserialize(String value)
            {
                return null;
            }
        }
    }
}
