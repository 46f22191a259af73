// DataSpider ServiceBusトリガーのスタンドインです。
// 実際のトリガーはDataSpiderのスクリプトを実行するサーバーで、ここでは入手できません。
// サービスパスのメッセージバッファで実行要求を受け取り、スクリプトとして渡された関数を実行し、
// ExecutionRequest / ExecutionResponse の形式で実行結果をセッションIDのバッファへ返します。
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Xml.Linq;
using Microsoft.ServiceBus;

namespace DataSpiderTrigger
{
    /// <summary>
    /// ServiceBus経由で実行要求を受け付けるトリガーです。
    /// </summary>
    public class ServiceBusTrigger
    {
        private readonly String serviceNamespace;
        private readonly String servicePath;
        private readonly Func<XElement, IEnumerable<XElement>> script;
        private readonly TransportClientEndpointBehavior credential = new TransportClientEndpointBehavior();
        private MessageBufferClient requestClient;
        private Thread thread;

        /// <summary>
        /// コンストラクタです。
        /// </summary>
        /// <param name="serviceNamespace">ServiceBusネームスペースです。</param>
        /// <param name="servicePath">ServiceBus接続パスです。</param>
        /// <param name="script">paramsノードを受け取り、resultノードを返すスクリプトです。</param>
        public ServiceBusTrigger(String serviceNamespace, String servicePath, Func<XElement, IEnumerable<XElement>> script)
        {
            this.serviceNamespace = serviceNamespace;
            this.servicePath = servicePath;
            this.script = script;
        }

        /// <summary>
        /// サービスパスにメッセージバッファを生成し、実行要求の受付を開始します。
        /// </summary>
        public void Start()
        {
            Uri address = ServiceBusEnvironment.CreateServiceUri("https", serviceNamespace, servicePath);
            requestClient = MessageBufferClient.CreateMessageBuffer(credential, address, new MessageBufferPolicy());
            thread = new Thread(Run);
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// メッセージバッファを削除し、受付を終了します。
        /// </summary>
        public void Stop()
        {
            requestClient.DeleteMessageBuffer();
            thread.Join();
        }

        /// <summary>
        /// 実行要求を受信し、実行結果をセッションIDのバッファへ送信します。
        /// </summary>
        private void Run()
        {
            while (true)
            {
                XElement request;
                try
                {
                    using (Message message = requestClient.Retrieve(new TimeSpan(0, 1, 0)))
                    {
                        request = XElement.Parse(message.GetBody<String>());
                    }
                }
                catch (TimeoutException)
                {
                    continue;
                }
                catch (EndpointNotFoundException)
                {
                    // Stop()でバッファが削除された
                    return;
                }

                XElement head = request.Element("head");
                Uri responseAddress = ServiceBusEnvironment.CreateServiceUri("https", serviceNamespace, head.Element("sessionId").Value);
                using (Message response = Message.CreateMessage(MessageVersion.Default, String.Empty, Execute(request).ToString()))
                {
                    try
                    {
                        MessageBufferClient.GetMessageBuffer(credential, responseAddress).Send(response, new TimeSpan(0, 1, 0));
                    }
                    catch (Exception)
                    {
                        // 呼び出し元が受信を諦めた場合などは応答を捨てて受付を続ける
                    }
                }
            }
        }

        /// <summary>
        /// スクリプトを実行し、executionResponseを生成します。
        /// </summary>
        private XElement Execute(XElement request)
        {
            XElement failures = new XElement("failures");
            XElement results = new XElement("results");
            try
            {
                results.Add(script(request.Element("body").Element("params")));
            }
            catch (Exception exception)
            {
                int id = 1;
                for (Exception current = exception; current != null; current = current.InnerException, id++)
                {
                    XElement failure = new XElement("failure", new XAttribute("id", id),
                        new XElement("type", current.GetType().FullName),
                        new XElement("message", current.Message),
                        new XElement("detail", current.StackTrace ?? String.Empty));
                    if (current.InnerException != null)
                    {
                        failure.Add(new XAttribute("nextId", id + 1));
                    }
                    failures.Add(failure);
                }
            }
            bool succeeded = !failures.HasElements;
            return new XElement("executionResponse",
                request.Element("head"),
                new XElement("body",
                    new XElement("exitStatus", succeeded ? 0 : 1),
                    new XElement("succeeded", succeeded),
                    failures,
                    results));
        }
    }
}
