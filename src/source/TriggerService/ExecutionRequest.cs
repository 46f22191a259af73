/*
 * Builds the XML request that asks the trigger to run, from the connection identifiers and the
 * parameter dictionary. AppFabricTriggerService creates one for each Execute, passing the session
 * id of its reply buffer, and sends the string form of the returned document. Each parameter
 * becomes a param element. Its text is the converter's serialized value, and its key and type
 * attributes let the receiver pick the matching converter.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Sollador.DataSpider.Service
{
    /// <summary>
    /// 実行依頼処理のデータを表現します。
    /// </summary>
    internal class ExecutionRequest
    {
        #region XMLのノード名定数
        /// <summary>
        /// Element and attribute names of the request; XML names are case-sensitive, so the
        /// receiver has to use exactly these.
        /// </summary>
        private const string ExecutionRequestNodeName = "executionRequest";
        private const string HeadNodeName = "head";
        private const string ServiceNamespaceNodeName = "serviceNamespace";
        private const string ServicePathNodeName = "servicePath";
        private const string SessionIdNodeName = "sessionId";
        private const string BodyNodeName = "body";
        private const string ParamsNodeName = "params";
        private const string ParamNodeName = "param";
        private const string ParamKeyAttrName = "key";
        private const string ParamTypeAttrName = "type";
        #endregion

        private readonly String serviceNamespace;
        private readonly String servicePath;
        private readonly String sessionId;

        /// <summary>
        /// コンストラクタです。
        /// </summary>
        /// <param name="serviceNamespace">ServiceBusネームスペースです。</param>
        /// <param name="servicePath">ServiceBus接続パスです。</param>
        /// <param name="sessionId">セッションIDです。</param>
        public ExecutionRequest(String serviceNamespace, String servicePath, String sessionId)
        {
            this.serviceNamespace = serviceNamespace;
            this.servicePath = servicePath;
            this.sessionId = sessionId;
        }

        /// <summary>
        /// メッセージを生成します。
        /// </summary>
        /// <param name="paramTable">パラメータテーブルです。</param>
        /// <returns>メッセージです。</returns>
        public XDocument CreateSendMessage(Dictionary<String, Object> paramTable)
        {
            // execution_request ノード
            XElement executionRequestNode = new XElement(ExecutionRequestNodeName);

            ////////////////////////////////
            // head配下
            ////////////////////////////////
            // execution_request/head
            XElement headNode = new XElement(HeadNodeName,
                new XElement(ServiceNamespaceNodeName, serviceNamespace),
                new XElement(ServicePathNodeName, servicePath),
                new XElement(SessionIdNodeName, sessionId));
            executionRequestNode.Add(headNode);

            ////////////////////////////////
            // body配下
            ////////////////////////////////
            // execution_request/body
            XElement bodyNode = new XElement(BodyNodeName);

            // params
            XElement paramsNode = new XElement(ParamsNodeName);
            // Parameters are written in the dictionary's enumeration order, and an empty
            // dictionary still yields an empty params element. A value with no converter throws
            // KeyNotFoundException here, before anything is sent.
            foreach (KeyValuePair<String, Object> param in paramTable)
            {
                // 値に対応ExecutionDataに対するマッピングを取得する
                ExecutionData executionData = ExecutionDataFactory.GetExecutionDataFromValue(param.Value);

                // param
                XElement paramNode = new XElement(ParamNodeName, executionData.Serialize(param.Value));

                // key
                paramNode.Add(new XAttribute(ParamKeyAttrName, param.Key));

                // type
                paramNode.Add(new XAttribute(ParamTypeAttrName, executionData.TypeName));

                paramsNode.Add(paramNode);
            }

            bodyNode.Add(paramsNode);
            executionRequestNode.Add(bodyNode);

            // The result looks like executionRequest/head holding serviceNamespace, servicePath
            // and sessionId, plus executionRequest/body/params holding entries such as <param
            // key="count" type="Integer">3</param>. XDocument.ToString, which the sender uses,
            // leaves this declaration out.
            XDeclaration declaration = new XDeclaration("1.0", "utf-8", "yes");
            return new XDocument(declaration, executionRequestNode);
        }
    }
}
