// AppFabric SDK (Microsoft.ServiceBus) のスタンドインです。
// SDK はどのレジストリからも入手できないため、AppFabricTriggerService が呼び出すメンバーだけを持ちます。
// メッセージバッファはプロセスのメモリ上にあり、Service Bus そのものの代わりをします。
// クレデンシャルは保持するだけで検証しません（サインインは再現しません）。
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;

namespace Microsoft.ServiceBus
{
    /// <summary>
    /// クレデンシャルの種類です。
    /// </summary>
    public enum TransportClientCredentialType
    {
        SharedSecret
    }

    /// <summary>
    /// 通信の保護ポリシーです。
    /// </summary>
    public enum TransportProtectionPolicy
    {
        AllPaths
    }

    /// <summary>
    /// 認可ポリシーです。
    /// </summary>
    public enum AuthorizationPolicy
    {
        Required
    }

    /// <summary>
    /// ServiceBusのアドレスを生成します。
    /// </summary>
    public static class ServiceBusEnvironment
    {
        /// <summary>
        /// ネームスペースとパスに固有のアドレスを生成します。
        /// </summary>
        /// <param name="scheme">スキームです。</param>
        /// <param name="serviceNamespace">ServiceBusネームスペースです。</param>
        /// <param name="servicePath">ServiceBus接続パスです。</param>
        /// <returns>アドレスです。</returns>
        public static Uri CreateServiceUri(String scheme, String serviceNamespace, String servicePath)
        {
            // The real SDK forms the host from the namespace followed by the Service Bus host
            // suffix; this stub uses the namespace alone as the host name.
            return new UriBuilder(scheme, serviceNamespace) { Path = servicePath }.Uri;
        }
    }

    /// <summary>
    /// SharedSecretクレデンシャルです。
    /// </summary>
    public class SharedSecretCredential
    {
        public String IssuerName { get; set; }

        public String IssuerSecret { get; set; }
    }

    /// <summary>
    /// クレデンシャルの値です。
    /// </summary>
    public class TransportClientCredentials
    {
        private readonly SharedSecretCredential sharedSecret = new SharedSecretCredential();

        public SharedSecretCredential SharedSecret
        {
            get { return sharedSecret; }
        }
    }

    /// <summary>
    /// ServiceBusへ接続する際のクレデンシャルです。
    /// </summary>
    public class TransportClientEndpointBehavior
    {
        private readonly TransportClientCredentials credentials = new TransportClientCredentials();

        public TransportClientCredentialType CredentialType { get; set; }

        public TransportClientCredentials Credentials
        {
            get { return credentials; }
        }
    }

    /// <summary>
    /// メッセージバッファのポリシーです。
    /// </summary>
    public class MessageBufferPolicy
    {
        public TransportProtectionPolicy TransportProtection { get; set; }

        public AuthorizationPolicy Authorization { get; set; }

        /// <summary>
        /// 未使用のままこの時間が経つとバッファは破棄されます。
        /// </summary>
        public TimeSpan ExpiresAfter { get; set; } = new TimeSpan(0, 5, 0);

        /// <summary>
        /// バッファに置けるメッセージの最大数です。
        /// </summary>
        public int MaxMessageCount { get; set; } = 10;
    }

    /// <summary>
    /// メッセージバッファのクライアントです。
    /// プロセス内のすべてのクライアントは、アドレスをキーとする一つのバッファ表を共有します。
    /// </summary>
    public class MessageBufferClient
    {
        // アドレス -> バッファの表です。ロックと待ち合わせにも使います。
        private static readonly Dictionary<String, Buffer> Buffers = new Dictionary<String, Buffer>();

        private readonly String address;

        private MessageBufferClient(Uri address)
        {
            this.address = address.AbsoluteUri;
        }

        /// <summary>
        /// アドレスに空のメッセージバッファを生成します。
        /// </summary>
        public static MessageBufferClient CreateMessageBuffer(TransportClientEndpointBehavior credential, Uri address, MessageBufferPolicy policy)
        {
            MessageBufferClient client = new MessageBufferClient(address);
            lock (Buffers)
            {
                Buffers[client.address] = new Buffer(policy);
                Monitor.PulseAll(Buffers);
            }
            return client;
        }

        /// <summary>
        /// アドレスにあるメッセージバッファのクライアントを返却します。
        /// </summary>
        public static MessageBufferClient GetMessageBuffer(TransportClientEndpointBehavior credential, Uri address)
        {
            return new MessageBufferClient(address);
        }

        /// <summary>
        /// メッセージをバッファに置きます。空きがなければタイムアウトまで待ちます。
        /// </summary>
        public void Send(Message message, TimeSpan timeout)
        {
            DateTime deadline = DateTime.UtcNow + timeout;
            // 送信と同じく、失敗してもメッセージは読み終えた状態になります
            MessageBuffer copy = message.CreateBufferedCopy(Int32.MaxValue);
            lock (Buffers)
            {
                Buffer buffer;
                while ((buffer = Find()).Messages.Count >= buffer.Policy.MaxMessageCount)
                {
                    if (!Wait(deadline))
                    {
                        throw new TimeoutException("The message buffer is full: " + address);
                    }
                }
                buffer.Messages.Enqueue(copy);
                Monitor.PulseAll(Buffers);
            }
        }

        /// <summary>
        /// 最も古いメッセージを取り出します。なければタイムアウトまで待ちます。
        /// </summary>
        public Message Retrieve(TimeSpan timeout)
        {
            DateTime deadline = DateTime.UtcNow + timeout;
            lock (Buffers)
            {
                Buffer buffer;
                while ((buffer = Find()).Messages.Count == 0)
                {
                    if (!Wait(deadline))
                    {
                        throw new TimeoutException("No message arrived: " + address);
                    }
                }
                Monitor.PulseAll(Buffers);
                return buffer.Messages.Dequeue().CreateMessage();
            }
        }

        /// <summary>
        /// メッセージバッファを削除します。
        /// </summary>
        public void DeleteMessageBuffer()
        {
            lock (Buffers)
            {
                Buffers.Remove(address);
                Monitor.PulseAll(Buffers);
            }
        }

        /// <summary>
        /// バッファを探し、使用時刻を更新します。ないか期限切れならEndpointNotFoundExceptionです。
        /// </summary>
        private Buffer Find()
        {
            Buffer buffer;
            if (Buffers.TryGetValue(address, out buffer) && DateTime.UtcNow - buffer.LastUsed > buffer.Policy.ExpiresAfter)
            {
                Buffers.Remove(address);
                buffer = null;
            }
            if (buffer == null)
            {
                throw new EndpointNotFoundException("No message buffer at " + address);
            }
            buffer.LastUsed = DateTime.UtcNow;
            return buffer;
        }

        /// <summary>
        /// 期限まで表の変化を待ちます。期限を過ぎていればfalseです。
        /// </summary>
        private static bool Wait(DateTime deadline)
        {
            TimeSpan remaining = deadline - DateTime.UtcNow;
            if (remaining <= TimeSpan.Zero)
            {
                return false;
            }
            Monitor.Wait(Buffers, remaining);
            return true;
        }

        private class Buffer
        {
            public readonly Queue<MessageBuffer> Messages = new Queue<MessageBuffer>();
            public readonly MessageBufferPolicy Policy;
            public DateTime LastUsed = DateTime.UtcNow;

            public Buffer(MessageBufferPolicy policy)
            {
                Policy = policy;
            }
        }
    }
}
