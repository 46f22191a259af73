/*
 * Parses the trigger's XML reply into a read-only result object. CreateInstance loads the string
 * and reads the head identifiers, the exit status and the success flag. It links the failure
 * elements into a chain through their id and nextId attributes, and deserializes each result
 * through ExecutionDataFactory according to its type attribute. All setters are private, so
 * callers see only the values taken from the reply.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Sollador.DataSpider.Service
{
    /// <summary>
    /// トリガーとの通信の実行処理のレスポンスです。
    /// </summary>
    public class ExecutionResponse
    {
        /// <summary>
        /// The absolute paths select from the document root, and the other names are relative to
        /// head, body or a failure element. If a required node is missing, SelectSingleNode returns
        /// null and the following .InnerText or .Value throws NullReferenceException.
        /// </summary>
        private const string HeadNodePath = "/executionResponse/head";
        private const string ServiceNamespaceNodeName = "serviceNamespace";
        private const string ServicePathNodeName = "servicePath";
        private const string SessionIdNodeName = "sessionId";
        private const string BodyNodePath = "/executionResponse/body";
        private const string ExitStatusNodeName = "exitStatus";
        private const string SucceededNodeName = "succeeded";
        private const string FailureNodePathFromBody = "failures/failure";
        private const string FailureTypeNodeName = "type";
        private const string FailureMessageNodeName = "message";
        private const string FailureDetailNodeName = "detail";
        private const string FailureIdAttrName = "id";
        private const string FailureNextIdAttrName = "nextId";
        private const string ResultNodePathFromBody = "results/result";
        private const string ResultKeyAttrName = "key";
        private const string ResultTypeAttrName = "type";

        private readonly string serviceNamespace;
        private readonly string servicePath;
        private readonly string sessionId;

        private int exitStatus;
        private bool succeeded;
        private ExecutionFailure failure;
        /// <summary>
        /// Starts empty and is filled only by CreateInstance, so a reply with no results leaves it
        /// empty rather than null.
        /// </summary>
        private Dictionary<string, Object> results = new Dictionary<string, Object>();

        /// <summary>
        /// コンストラクタです。
        /// </summary>
        /// <param name="serviceNamespace">ServiceBusネームスペースです。</param>
        /// <param name="servicePath">ServiceBus接続パスです。</param>
        /// <param name="sessionId">セッションIDです。</param>
        private ExecutionResponse(string serviceNamespace, string servicePath, string sessionId)
        {
            this.serviceNamespace = serviceNamespace;
            this.servicePath = servicePath;
            this.sessionId = sessionId;
        }

        /// <summary>
        /// ServiceBusネームスペースを取得します。
        /// </summary>
        /// <value>
        /// ServiceBusネームスペースです。
        /// </value>
        public string ServiceNamespace
        {
            get { return serviceNamespace; }
        }

        /// <summary>
        /// ServiceBus接続パスを取得します。
        /// </summary>
        /// <value>
        /// ServiceBus接続パスです。
        /// </value>
        public string ServicePath
        {
            get { return servicePath; }
        }

        /// <summary>
        /// セッションIDを取得します。
        /// </summary>
        /// <value>
        /// セッションIDです。
        /// </value>
        public string SessionId
        {
            get { return sessionId; }
        }

        /// <summary>
        /// 終了ステータスを取得します。
        /// </summary>
        /// <value>
        /// 終了ステータスです。
        /// </value>
        public int ExitStatus
        {
            get { return exitStatus; }
            private set { this.exitStatus = value; }
        }

        /// <summary>
        /// 成功したか否かを取得します。
        /// </summary>
        /// <value>
        /// 実行成功でtrue、失敗の場合はfalseです。
        /// </value>
        public bool Succeeded
        {
            get { return succeeded; }
            private set { this.succeeded = value; }
        }

        /// <summary>
        /// 実行失敗情報を取得します。
        /// </summary>
        /// <value>
        /// 実行失敗情報です。
        /// </value>
        public ExecutionFailure Failure
        {
            get { return failure; }
            private set { failure = value; }
        }

        /// <summary>
        /// 戻り値を取得します。
        /// </summary>
        /// <value>
        /// 戻り値を格納した辞書です。
        /// </value>
        public Dictionary<string, Object> Results
        {
            get { return results; }
            private set { results = value; }
        }

        /// <summary>
        /// 受信したメッセージからExecutionResponseのインスタンスを生成します。
        /// </summary>
        /// <param name="retrievedMessage">受信したメッセージです。</param>
        /// <returns>生成したExecutionResponseのインスタンスを返却します。</returns>
        internal static ExecutionResponse CreateInstance(String retrievedMessage)
        {
            XmlDocument messageDoc = new XmlDocument();
            // Throws XmlException if the received text is not well-formed XML.
            messageDoc.LoadXml(retrievedMessage);

            // Head部を解析してインスタンス生成
            XmlNode headNode = messageDoc.SelectSingleNode(HeadNodePath);
            String serviceNamespace = headNode.SelectSingleNode(ServiceNamespaceNodeName).InnerText;
            String servicePath = headNode.SelectSingleNode(ServicePathNodeName).InnerText;
            String sessionId = headNode.SelectSingleNode(SessionIdNodeName).InnerText;
            // The head values become the identifier properties exactly as read from the reply.
            ExecutionResponse instance = new ExecutionResponse(serviceNamespace, servicePath, sessionId);

            XmlNode bodyNode = messageDoc.SelectSingleNode(BodyNodePath);
            // 終了ステータスを取得
            String exitStatusString = bodyNode.SelectSingleNode(ExitStatusNodeName).InnerText;
            // Int32.Parse and Boolean.Parse throw FormatException on text such as "" or "yes";
            // Boolean.Parse accepts "true" in any case.
            instance.exitStatus = Int32.Parse(exitStatusString);
            // 成功/失敗を取得
            String succeededString = bodyNode.SelectSingleNode(SucceededNodeName).InnerText;
            instance.succeeded = Boolean.Parse(succeededString);

            // 失敗情報を取得
            XmlNodeList failureNodeList = bodyNode.SelectNodes(FailureNodePathFromBody);
            // The first failure in document order becomes the head of the chain and is not put in
            // failureTable. Every later failure is indexed by its id, and a repeated id keeps the
            // last one.
            ExecutionFailure firstFailure = null;
            Dictionary<String, ExecutionFailure> failureTable = new Dictionary<String, ExecutionFailure>();
            foreach (XmlNode failureNode in failureNodeList)
            {
                String type = failureNode.SelectSingleNode(FailureTypeNodeName).InnerText;
                String message = failureNode.SelectSingleNode(FailureMessageNodeName).InnerText;
                String detail = failureNode.SelectSingleNode(FailureDetailNodeName).InnerText;
                String id = failureNode.SelectSingleNode("@" + FailureIdAttrName).Value;
                XmlNode nextIdNode = failureNode.SelectSingleNode("@" + FailureNextIdAttrName);
                // A missing nextId attribute becomes an empty string, which ends the chain in the
                // loop below.
                String nextId = "";
                if (nextIdNode != null)
                {
                    nextId = nextIdNode.Value;
                }
                ExecutionFailure failure = new ExecutionFailure(type, message, detail, id, nextId);
                if (firstFailure == null)
                {
                    firstFailure = failure;
                }
                else
                {
                    failureTable[id] = failure;
                }
            }
            // Walks from the first failure, looking up each NextId and linking to it. Example:
            // A(id 1, nextId 2), B(id 2, nextId 3) and C(id 3, no nextId) give A→B→C. A nextId
            // that names the first failure or no failure at all throws KeyNotFoundException, and a
            // failure not reached from the first stays unlinked.
            for (
                ExecutionFailure current = firstFailure;
                current != null && !String.IsNullOrEmpty(current.NextId);
                current = current.Next)
            {
                current.Next = failureTable[current.NextId];
            }
            // A reply with no failure elements leaves Failure null.
            instance.Failure = firstFailure;

            // 結果を取得
            XmlNodeList resultNodeList = bodyNode.SelectNodes(ResultNodePathFromBody);
            foreach (XmlNode resultNode in resultNodeList)
            {
                // Both attributes are required. Add throws ArgumentException on a repeated key,
                // and an unknown type name throws KeyNotFoundException from the factory.
                String key = resultNode.SelectSingleNode("@" + ResultKeyAttrName).Value;
                String type = resultNode.SelectSingleNode("@" + ResultTypeAttrName).Value;
                // InnerText is the text content with one level of XML escaping already decoded;
                // the String and XML converters then run Unescape on it as well.
                String result = resultNode.InnerText;
                ExecutionData data = ExecutionDataFactory.GetExecutionDataFromTypeName(type);
                instance.Results.Add(key, data.Deserialize(result));
            }
            return instance;
        }
    }

}
