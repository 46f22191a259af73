/*
 * Runs a remote execution over Service Bus message buffers and returns its parsed result. The
 * caller stores parameters with PutParam and may set the timeout and retry properties, then calls
 * Execute. Execute creates a reply buffer named by a fresh session id and sends an XML request
 * built by ExecutionRequest to the buffer at servicePath. It then waits for the reply in its own
 * buffer, deletes that buffer and hands the reply text to ExecutionResponse. The shared-secret
 * credential built in the constructor is used for every buffer call, and parameters stay in one
 * dictionary across calls, so a later Execute sends them again.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;
using Microsoft.ServiceBus;
using System.ServiceModel.Channels;
using System.ServiceModel;

namespace Sollador.DataSpider.Service
{
    /// <summary>
    /// ServiceBus経由でトリガーにアクセスし実行処理を操作するためのAPIです。
    /// </summary>
    public class AppFabricTriggerService
    {
        // デフォルト送信要求タイムアウト秒数です。
        private static int DefaultSendTimeoutsec = 60;
        // デフォルト受信要求タイムアウト秒数です。
        private static int DefaultRetrieveTimeoutsec = 20;

        /// <summary>
        /// The namespace is combined with servicePath for the send address and with the session id
        /// for the reply buffer address, both through ServiceBusEnvironment.CreateServiceUri.
        /// </summary>
        private readonly String serviceNamespace;
        private readonly String servicePath;
        private readonly String issuerName;
        private readonly String issuerSecret;
        /// <summary>
        /// Built once in the constructor and passed to every GetMessageBuffer and
        /// CreateMessageBuffer call made by this instance.
        /// </summary>
        private readonly TransportClientEndpointBehavior credential;

        /// <summary>
        /// Number of extra attempts after the first failed send: the default 0 means a single send,
        /// 2 would allow 3 sends in total.
        /// </summary>
        private int sendRetryTimes = 0;
        private int sendTimeoutSec = DefaultSendTimeoutsec;
        /// <summary>
        /// Timeouts are whole seconds, turned into TimeSpan(0, 0, sec) on each attempt.
        /// </summary>
        private int retrieveTimeoutSec = DefaultRetrieveTimeoutsec;
        /// <summary>
        /// Number of extra receive attempts: the default 10 allows up to 11 waits of
        /// retrieveTimeoutSec each, about 220 seconds with the default 20.
        /// </summary>
        private int retrieveRetryTimes = 10;

        #region MessageBufferPolicyに渡す値
        // デフォルト値：TransportProtectionPolicy.AllPaths
        private TransportProtectionPolicy transportProtectionPolicy = TransportProtectionPolicy.AllPaths;
        // デフォルト値：AuthorizationPolicy.Required
        private AuthorizationPolicy authorizationPolicy = AuthorizationPolicy.Required;
        // デフォルト：5分
        private TimeSpan expiresAfter = new TimeSpan(0, 5, 0);
        // デフォルト：10個（受信Relayの最大設定可能値）
        private int maxMessageCount = 10;
        #endregion

        /// <summary>
        /// 実行処理のパラメータを格納します。
        /// </summary>
        private Dictionary<String, Object> paramDictionary = new Dictionary<String, Object>();

        /// <summary>
        /// コンストラクタです。
        /// </summary>
        /// <param name="serviceNamespace">
        /// ServiceBusネームスペースです。
        /// </param>
        /// <param name="servicePath">
        /// ServiceBus接続パスです。
        /// </param>
        /// <param name="issuerName">
        /// ServiceBus SharedSecretクレデンシャルの接続先の名前です。
        /// </param>
        /// <param name="issuerSecret">
        /// ServiceBus SharedSecretクレデンシャルの暗号キーです。
        /// </param>
        public AppFabricTriggerService(String serviceNamespace, String servicePath, String issuerName, String issuerSecret)
        {
            this.serviceNamespace = serviceNamespace;
            this.servicePath = servicePath;
            this.issuerName = issuerName;
            this.issuerSecret = issuerSecret;
            // The behavior is configured here and not changed afterwards, so the issuer values
            // passed in are the only credentials ever used.
            this.credential = new TransportClientEndpointBehavior();
            // 認証方法をSharedSecretに設定
            credential.CredentialType = TransportClientCredentialType.SharedSecret;
            // SharedSecret認証情報を設定
            credential.Credentials.SharedSecret.IssuerName = issuerName;
            credential.Credentials.SharedSecret.IssuerSecret = issuerSecret;
        }

        /// <summary>
        /// 実行処理を行い、実行結果・失敗情報を取得します。
        /// </summary>
        /// <returns>
        /// 実行結果・失敗情報です。
        /// </returns>
        public ExecutionResponse Execute()
        {
            // A new id on every call gives each Execute its own reply buffer, so a reply left over
            // from an earlier call is not read by this one.
            String sessionId = CreateSessionId();

            // The reply buffer is created before the request is sent, so the trigger's answer has
            // a buffer to land in; if creation throws, nothing is sent and the finally block is
            // not entered.
            MessageBufferClient bufferClient = CreateRetrieveMessageBuffer(sessionId);
            String retrievedMessage = null;
            try
            {
                // If sending or receiving still fails once its retries are used up, the exception
                // propagates after the finally block and no response is built.
                retrievedMessage = SendAndRetrieve(bufferClient, sessionId);
            }
            finally
            {
                // 受信バッファを削除
                bufferClient.DeleteMessageBuffer();
            }
            // Parsing works on the string already received, so it can run after the buffer is
            // gone; malformed reply text throws here.
            return ExecutionResponse.CreateInstance(retrievedMessage);
        }

        /// <summary>
        /// ServiceBus経由で実行要求メッセージを送信し、実行結果を受信します。
        /// </summary>
        /// <param name="retrieveClient">
        /// 実行結果を受信用のMessageBufferClientです。
        /// </param>
        /// <param name="sessionId">
        /// 実行依頼を行うセッションIDです。
        /// </param>
        /// <returns>
        /// 実行結果です。
        /// </returns>
        private String SendAndRetrieve(MessageBufferClient retrieveClient, String sessionId)
        {
            // The request goes to the existing buffer at servicePath, while the reply comes back
            // on the buffer named by sessionId that CreateRetrieveMessageBuffer created.
            Uri address = ServiceBusEnvironment.CreateServiceUri("https", serviceNamespace, servicePath);

            // 送信バッファクライアント生成
            MessageBufferClient sendClient = MessageBufferClient.GetMessageBuffer(credential, address);

            // The session id is written into the request head, which is what ties this request to
            // the reply buffer address.
            ExecutionRequest executionRequest = new ExecutionRequest(serviceNamespace, servicePath, sessionId);

            // メッセージ生成
            XDocument sendMessageDoc = executionRequest.CreateSendMessage(paramDictionary);

            // トリガーにメッセージを送信
            SendMessageToTrigger(sendClient, sendMessageDoc);

            // トリガーから結果を受信
            return RetrieveMessageFromTrigger(retrieveClient, sessionId);
        }

        /// <summary>
        /// パラメータを渡します。
        /// </summary>
        /// <param name="key">キー名です。</param>
        /// <param name="value">値です。</param>
        public void PutParam(String key, String value)
        {
            // Indexer assignment overwrites an existing key, so the last PutParam for a key wins.
            // Each overload stores a value whose runtime type ExecutionDataFactory maps to a type
            // name, e.g. int to "Integer" and byte[] to "Byte".
            paramDictionary[key] = value;
        }

        /// <summary>
        /// パラメータを渡します。
        /// </summary>
        /// <param name="key">キー名です。</param>
        /// <param name="value">値です。</param>
        public void PutParam(String key, int value)
        {
            paramDictionary[key] = value;
        }

        /// <summary>
        /// パラメータを渡します。
        /// </summary>
        /// <param name="key">キー名です。</param>
        /// <param name="value">値です。</param>
        public void PutParam(String key, decimal value)
        {
            paramDictionary[key] = value;
        }

        /// <summary>
        /// パラメータを渡します。
        /// </summary>
        /// <param name="key">キー名です。</param>
        /// <param name="value">値です。</param>
        public void PutParam(String key, DateTime value)
        {
            paramDictionary[key] = value;
        }

        /// <summary>
        /// パラメータを渡します。
        /// </summary>
        /// <param name="key">キー名です。</param>
        /// <param name="value">値です。</param>
        public void PutParam(String key, bool value)
        {
            paramDictionary[key] = value;
        }

        /// <summary>
        /// パラメータを渡します。
        /// </summary>
        /// <param name="key">キー名です。</param>
        /// <param name="value">値です。</param>
        public void PutParam(String key, byte[] value)
        {
            paramDictionary[key] = value;
        }

        /// <summary>
        /// パラメータを渡します。
        /// </summary>
        /// <param name="key">キー名です。</param>
        /// <param name="value">値です。</param>
        public void PutParam(String key, XmlDocument value)
        {
            // The XmlDocument is stored by reference, so changes made to it before Execute show up
            // in the message that is sent.
            paramDictionary[key] = value;
        }

        /// <summary>
        /// 送信要求タイムアウト秒数を設定します。
        /// </summary>
        /// <value>
        /// 送信要求タイムアウト秒数です。
        /// </value>
        public int SendTimeoutSec
        {
            get { return sendTimeoutSec; }
            // No range check is made; the value feeds TimeSpan(0, 0, sec) on every send attempt.
            set { sendTimeoutSec = value; }
        }

        /// <summary>
        /// 受信要求タイムアウト秒数を設定します。
        /// </summary>
        /// <value>
        /// 受信要求タイムアウト秒数です。
        /// </value>
        public int RetrieveTimeoutSec
        {
            get { return retrieveTimeoutSec; }
            set { retrieveTimeoutSec = value; }
        }

        /// <summary>
        /// 送信要求リトライ回数を設定します。
        /// </summary>
        /// <value>
        /// 送信要求リトライ回数です。
        /// </value>
        public int SendRetryTimes
        {
            get { return sendRetryTimes; }
            set { sendRetryTimes = value; }
        }

        /// <summary>
        /// 受信要求リトライ回数を設定します。
        /// </summary>
        /// <value>
        /// 受信要求リトライ回数です。
        /// </value>
        public int RetrieveRetryTimes
        {
            get { return retrieveRetryTimes; }
            // No range check; the value is compared against the failure count in
            // RetrieveMessageFromTrigger.
            set { retrieveRetryTimes = value; }
        }

        /// <summary>
        /// セッションIDを生成します。
        /// </summary>
        /// <returns>生成したセッションIDを返却します。</returns>
        private String CreateSessionId()
        {
            // Example: a servicePath of "trigger1" yields "trigger1@" followed by the GUID in its
            // default hyphenated form, and the same string becomes the reply buffer path.
            Guid randomId = System.Guid.NewGuid();
            // トリガーのサービスバスパスとの連結（"トリガーサービス名@GUID"の形式）を返却する
            return servicePath + '@' + randomId;
        }

        /// <summary>
        /// 受信用MessageBufferを生成します。
        /// </summary>
        /// <param name="sessionId">受信用セッションIDです。</param>
        /// <returns>生成したMessageBufferを返却します。</returns>
        private MessageBufferClient CreateRetrieveMessageBuffer(String sessionId)
        {
            // Create a MessageBufferPolicy for security of the MessageBuffer.
            MessageBufferPolicy buffPolicy = new MessageBufferPolicy();
            // MessageBufferPolicyに設定値を入れています
            buffPolicy.TransportProtection = transportProtectionPolicy;
            // These policy fields have no setters in this class, so every reply buffer expires
            // after 5 minutes and holds at most 10 messages.
            buffPolicy.Authorization = authorizationPolicy;
            buffPolicy.ExpiresAfter = expiresAfter;
            buffPolicy.MaxMessageCount = maxMessageCount;

            // MessageBufferPolicyの設定を反映します。
            // ServiceUr.CreateURIでMessageBufferの「PATH」を指定出来ます。
            Uri retrieveAddress = ServiceBusEnvironment.CreateServiceUri("https", serviceNamespace, sessionId);
            // CreateMessageBuffer creates the buffer on the service side; Execute removes it again
            // with DeleteMessageBuffer in its finally block.
            return MessageBufferClient.CreateMessageBuffer(credential, retrieveAddress, buffPolicy);
        }

        /// <summary>
        /// トリガーにメッセージを送信します。
        /// </summary>
        /// <param name="sendClient">送信用MessageBufferClientです。</param>
        /// <param name="sendMessageDoc">送信するメッセージです。</param>
        private void SendMessageToTrigger(MessageBufferClient sendClient, XDocument sendMessageDoc)
        {
            // リトライを考慮して送信
            bool isSuccess = false;
            // Failed attempts are counted against sendRetryTimes, so the total number of sends is
            // sendRetryTimes + 1.
            int sendFailedCount = 0;
            while (!isSuccess)
            {
                try
                {
                    //WCFプログラミングモデルの標準の仕組みで作成したメッセージを送信します。
                    // 送信したメッセージは再送できないため、送信ごとに作成します。
                    using (Message sendMessage = Message.CreateMessage(MessageVersion.Default,
                        string.Empty, sendMessageDoc.ToString()))
                    {
                        // Send the message and wait up to the send timeout for the MessageBuffer to accept the message.
                        // If you receive an exception it is likely that the internet is not available or the
                        // AppFabric endpoint could not be contacted in the allotted time.
                        sendClient.Send(sendMessage, new TimeSpan(0, 0, sendTimeoutSec));
                    }
                    isSuccess = true;
                }
                catch (Exception exception)
                {
                    // リトライの回数によって可能性：
                    // ネットワークエラー
                    // ServiceBus側でメッセージバッファが破棄された
                    // 既存バッファの待ち超過（未受信の送信メッセージが10になった状態で送信）
                    sendFailedCount++;
                    // With the default sendRetryTimes of 0, the first failure is rethrown at once.
                    // Any exception type leads to a retry, and the next attempt starts without a
                    // pause.
                    if (sendFailedCount > sendRetryTimes)
                    {
                        // リトライ回数を超過した場合は送信を諦める
                        throw exception;
                    }
                }
            }
        }

        /// <summary>
        /// トリガーからメッセージを受信します。
        /// </summary>
        /// <param name="retrieveClient">受信用MessageBufferClientです。</param>
        /// <param name="sessionId">受信用セッションIDです。</param>
        /// <returns>トリガーから受信したメッセージです。</returns>
        private String RetrieveMessageFromTrigger(MessageBufferClient retrieveClient, String sessionId)
        {
            // Holds the message body once a Retrieve succeeds; the loop only ends through that
            // success or a throw.
            String retrievedMessage = null;

            int retrieveFailedCount = 0;
            bool isSuccess = false;
            while (!isSuccess)
            {
                try
                {
                    // Retrieve waits up to retrieveTimeoutSec for a message; a timeout surfaces as
                    // an exception and counts as a failed attempt like any other error.
                    using (Message message = retrieveClient.Retrieve(new TimeSpan(0, 0, retrieveTimeoutSec)))
                    {
                        // メッセージ本文を取得
                        retrievedMessage = message.GetBody<String>();
                        isSuccess = true;
                    }
                }
                catch (System.Exception exception)
                {
                    // リトライの回数によって可能性：
                    // ネットワークエラー
                    // ServiceBus側でメッセージバッファが破棄された
                    retrieveFailedCount++;
                    // The limit is checked before the buffer is rebuilt, so once retries are used
                    // up the last exception is rethrown without creating another buffer.
                    if (retrieveFailedCount > retrieveRetryTimes)
                    {
                        throw exception;
                    }

                    // メッセージバッファが破棄された場合はバッファを再生成
                    if (exception is EndpointNotFoundException)
                    {
                        // Only EndpointNotFoundException rebuilds the buffer at the same
                        // session-id address; any other error retries on the existing client. The
                        // new client replaces only this local variable, and Execute calls
                        // DeleteMessageBuffer on the client it passed in.
                        retrieveClient = CreateRetrieveMessageBuffer(sessionId);
                    }
                }
            }
            // Reached only after a successful Retrieve has set the value.
            return retrievedMessage;
        }
    }
}
