/*
 * Runs one echo execution inside a single process. A ServiceBusTrigger with an echo script is
 * started. An AppFabricTriggerService aimed at the same namespace and path sends seven parameters
 * of different types. The response's exit status, success flag, results and failure chain are then
 * printed. Start must come before Execute because it creates the buffer the request is sent to,
 * and Stop runs in finally so that buffer is deleted even when Execute throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using DataSpiderTrigger;
using Sollador.DataSpider.Service;

namespace TriggerExample
{
    /// <summary>
    /// パラメータをそのまま戻り値として返すトリガーを実行する例です。
    /// </summary>
    public class Program
    {
        public static void Main()
        {
            // 各paramを同じキー・型のresultとして返すスクリプト
            ServiceBusTrigger trigger = new ServiceBusTrigger("sollador-example", "echo",
                parameters => parameters.Elements("param").Select(param => new XElement("result",
                    param.Attribute("key"), param.Attribute("type"), param.Value)));
            trigger.Start();
            try
            {
                AppFabricTriggerService service = new AppFabricTriggerService("sollador-example", "echo", "owner", "secret");
                XmlDocument document = new XmlDocument();
                document.LoadXml("<order id=\"7\">Tea &amp; cake</order>");
                service.PutParam("name", "Sollador <DataSpider>");
                service.PutParam("count", 42);
                service.PutParam("price", 1234.5m);
                service.PutParam("date", new DateTime(2026, 12, 11, 10, 20, 30, 123));
                service.PutParam("enabled", true);
                service.PutParam("data", new byte[] { 1, 2, 3 });
                service.PutParam("order", document);

                ExecutionResponse response = service.Execute();
                Console.WriteLine("ExitStatus: " + response.ExitStatus);
                Console.WriteLine("Succeeded: " + response.Succeeded);
                foreach (KeyValuePair<String, Object> result in response.Results)
                {
                    Object value = result.Value;
                    // Concatenation would print only the type name of a byte array or an
                    // XmlDocument, so those become text first: the bytes 1, 2, 3 print as
                    // 01-02-03.
                    if (value is byte[])
                    {
                        value = BitConverter.ToString((byte[])value);
                    }
                    else if (value is XmlDocument)
                    {
                        value = ((XmlDocument)value).OuterXml;
                    }
                    Console.WriteLine(result.Key + " = " + value);
                }
                // Failures are chained through Next, one per exception in the script's
                // inner-exception chain; after a success Failure is null and nothing is printed.
                for (ExecutionFailure failure = response.Failure; failure != null; failure = failure.Next)
                {
                    Console.WriteLine("Failure " + failure.Id + ": " + failure.Type + ": " + failure.Message);
                }
            }
            finally
            {
                trigger.Stop();
            }
        }
    }
}
