/*
 * Exercises AppFabricTriggerService against the stub ServiceBusTrigger and the in-memory
 * MessageBufferClient, so caller, trigger and buffers all run in the test process. Four tests go
 * through the Execute helper, which starts a trigger on its own path, lets a callback set timeouts
 * and parameters, calls Execute and stops the trigger in finally. The other two drive a service
 * directly, one of them against a full buffer it creates itself. All buffers share one static
 * table keyed by address, so each test uses a distinct path under the shared namespace.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using DataSpiderTrigger;
using Microsoft.ServiceBus;
using Xunit;

namespace Sollador.DataSpider.Service.Tests
{
    public class AppFabricTriggerServiceTest
    {
        private const String Namespace = "sollador-test";

        // 各paramを同じキー・型のresultとして返すスクリプトです。
        private static IEnumerable<XElement> Echo(XElement parameters)
        {
            // Only attribute and text content is copied, so every type conversion is left to how
            // the service encodes params and decodes results: a param with key count and text -42
            // comes back with the same key, type and text.
            return parameters.Elements("param").Select(param => new XElement("result",
                param.Attribute("key"), param.Attribute("type"), param.Value));
        }

        private static ExecutionResponse Execute(String path, Func<XElement, IEnumerable<XElement>> script, Action<AppFabricTriggerService> prepare)
        {
            ServiceBusTrigger trigger = new ServiceBusTrigger(Namespace, path, script);
            trigger.Start();
            try
            {
                AppFabricTriggerService service = new AppFabricTriggerService(Namespace, path, "owner", "secret");
                service.RetrieveTimeoutSec = 1;
                prepare(service);
                return service.Execute();
            }
            finally
            {
                // Stop deletes the request buffer, so the trigger's waiting Retrieve throws
                // EndpointNotFoundException and its thread returns; Join waits for that, so no
                // trigger outlives its test.
                trigger.Stop();
            }
        }

        [Fact]
        public void ExecuteWithoutTriggerThrowsEndpointNotFound()
        {
            AppFabricTriggerService service = new AppFabricTriggerService(Namespace, "no-trigger", "owner", "secret");
            // No buffer exists at this path, so the stub's Find throws EndpointNotFoundException
            // on sending; the test expects that exception, not a timeout, even with a retry
            // allowed.
            service.SendRetryTimes = 1;
            Assert.Throws<EndpointNotFoundException>(() => service.Execute());
        }

        [Fact]
        public void SendIsRetriedUntilSendRetryTimes()
        {
            // 空きのないトリガーのバッファ。1.5秒後に空く
            Uri address = ServiceBusEnvironment.CreateServiceUri("https", Namespace, "busy");
            // MaxMessageCount 1 plus the filler leaves the buffer full, so the service's first
            // send waits in the stub's Send until its deadline.
            MessageBufferClient buffer = MessageBufferClient.CreateMessageBuffer(new TransportClientEndpointBehavior(), address, new MessageBufferPolicy { MaxMessageCount = 1 });
            buffer.Send(Message.CreateMessage(MessageVersion.Default, String.Empty, "filler"), TimeSpan.Zero);
            // Timeline: the first send, limited to 1 s, times out at about 1 s; the one retry may
            // wait until about 2 s, and the Retrieve at 1.5 s frees the slot and its PulseAll
            // wakes the sender.
            new Thread(() => { Thread.Sleep(1500); buffer.Retrieve(TimeSpan.Zero).Close(); }).Start();

            AppFabricTriggerService service = new AppFabricTriggerService(Namespace, "busy", "owner", "secret");
            service.SendTimeoutSec = 1;
            service.SendRetryTimes = 1;
            service.RetrieveTimeoutSec = 1;
            // Nothing answers on this path and the receive is not retried, so the reply wait ends
            // in the TimeoutException asserted below.
            service.RetrieveRetryTimes = 0;
            // 再送した要求はトリガーに届き、応答がないため受信がタイムアウトする
            Assert.Throws<TimeoutException>(() => service.Execute());
            // The slot holds one message and the filler is gone, so this is the retried request,
            // proving the retry reached the buffer.
            using (Message request = buffer.Retrieve(TimeSpan.Zero))
            {
                Assert.Equal("executionRequest", XElement.Parse(request.GetBody<String>()).Name.LocalName);
            }
        }

        [Fact]
        public void ExecuteReturnsParamsAsTypedResults()
        {
            DateTime date = new DateTime(2026, 12, 11, 10, 20, 30, 123);
            XmlDocument document = new XmlDocument();
            document.LoadXml("<order id=\"7\">Tea &amp; cake &lt; 5</order>");
            String sentDate = null;
            ExecutionResponse response = Execute("echo", parameters =>
            {
                // Captures the date text as the trigger receives it; for a local offset of +09:00
                // the expected text ends in +0900.
                sentDate = parameters.Elements("param").Single(param => (String)param.Attribute("key") == "date").Value;
                return Echo(parameters);
            }, service =>
            {
                // Special characters plus an already escaped &lt; check that the value is escaped
                // and unescaped exactly once.
                service.PutParam("text", "& < > ' \" &lt;");
                service.PutParam("none", (String)null);
                service.PutParam("count", -42);
                service.PutParam("price", 1234.5m);
                service.PutParam("date", date);
                service.PutParam("enabled", true);
                service.PutParam("data", new byte[] { 0, 1, 255 });
                service.PutParam("order", document);
            });

            Assert.Equal(Namespace, response.ServiceNamespace);
            Assert.Equal("echo", response.ServicePath);
            // The trigger uses the whole session id as the path of the reply buffer.
            Assert.StartsWith("echo@", response.SessionId);
            Assert.Equal(0, response.ExitStatus);
            Assert.True(response.Succeeded);
            Assert.Null(response.Failure);
            Assert.Equal("& < > ' \" &lt;", response.Results["text"]);
            Assert.Null(response.Results["none"]);
            Assert.Equal(-42, response.Results["count"]);
            Assert.Equal(1234.5m, response.Results["price"]);
            Assert.Equal(date, response.Results["date"]);
            Assert.Equal(true, response.Results["enabled"]);
            Assert.Equal(new byte[] { 0, 1, 255 }, response.Results["data"]);
            Assert.Equal(document.OuterXml, ((XmlDocument)response.Results["order"]).OuterXml);
            // トリガーが受け取る日付の形式（タイムゾーンはコロンなし）
            Assert.Equal("2026-12-11 10:20:30.123" + date.ToString("zzz").Replace(":", ""), sentDate);
        }

        [Fact]
        public void ExecuteReadsFailureChain()
        {
            // The stub trigger reports failure 1 for the outer exception with nextId 2 and failure
            // 2 for the inner one, expected here as Failure and Failure.Next.
            ExecutionResponse response = Execute("failing", parameters =>
            {
                throw new InvalidOperationException("outer", new ArgumentException("inner"));
            }, service => { });

            Assert.False(response.Succeeded);
            Assert.NotEqual(0, response.ExitStatus);
            Assert.Empty(response.Results);
            Assert.Equal("System.InvalidOperationException", response.Failure.Type);
            Assert.Equal("outer", response.Failure.Message);
            // Detail is the stack trace: the outer exception was thrown and has one, while the
            // inner one was only constructed, so its StackTrace is null and the trigger writes an
            // empty string.
            Assert.NotEmpty(response.Failure.Detail);
            Assert.Equal("System.ArgumentException", response.Failure.Next.Type);
            Assert.Equal("inner", response.Failure.Next.Message);
            Assert.Empty(response.Failure.Next.Detail);
            Assert.Null(response.Failure.Next.Next);
        }

        [Fact]
        public void RetrieveIsRetriedUntilRetrieveRetryTimes()
        {
            // 1500 ms is longer than one one-second reply wait and shorter than two.
            Func<XElement, IEnumerable<XElement>> late = parameters =>
            {
                Thread.Sleep(1500);
                return Echo(parameters);
            };
            ExecutionResponse response = Execute("late", late, service =>
            {
                service.RetrieveRetryTimes = 1;
                service.PutParam("count", 1);
            });
            Assert.Equal(1, response.Results["count"]);

            // Without a retry the only wait ends at about 1 s, before the reply, so Execute
            // throws.
            Assert.Throws<TimeoutException>(() => Execute("late-timeout", late, service => service.RetrieveRetryTimes = 0));
        }

        [Fact]
        public void VanishedReceiveBufferIsCreatedAgain()
        {
            ExecutionResponse response = Execute("vanishing", parameters =>
            {
                // 呼び出し元の受信バッファを削除し、再生成されるのを待つ
                String sessionId = parameters.Parent.Parent.Element("head").Element("sessionId").Value;
                Uri address = ServiceBusEnvironment.CreateServiceUri("https", Namespace, sessionId);
                // GetMessageBuffer in the stub only wraps the address, so this deletes the
                // caller's reply buffer without its client, and PulseAll wakes a waiting Retrieve
                // there, which then throws EndpointNotFoundException.
                MessageBufferClient.GetMessageBuffer(new TransportClientEndpointBehavior(), address).DeleteMessageBuffer();
                // Unless the caller creates the buffer again within this pause, the trigger's Send
                // throws EndpointNotFoundException, Run drops the reply and the caller times out.
                Thread.Sleep(500);
                return Echo(parameters);
            }, service =>
            {
                service.RetrieveRetryTimes = 1;
                service.PutParam("count", 2);
            });
            Assert.Equal(2, response.Results["count"]);
        }
    }
}
