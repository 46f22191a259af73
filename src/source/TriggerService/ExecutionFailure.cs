using System;

namespace Sollador.DataSpider.Service
{
    /// <summary>
    /// エラー情報です。
    /// </summary>
    public class ExecutionFailure
    {
        /// <summary>
        /// One entry of a failure chain read from the response. Entries are linked through Next
        /// after all of them are parsed.
        /// </summary>
        private readonly String type;
        private readonly String message;
        private readonly String detail;
        private readonly String id;
        private readonly String nextId;
        /// <summary>
        /// Not readonly because ExecutionResponse links it after construction. It stays null at the
        /// end of the chain.
        /// </summary>
        private ExecutionFailure next;

        /// <summary>
        /// コンストラクタです。
        /// </summary>
        /// <param name="type">エラースタック情報です。</param>
        /// <param name="message">メッセージです。</param>
        /// <param name="detail">詳細です。</param>
        /// <param name="id">ID情報です。</param>
        /// <param name="nextId">次のエラー情報ID情報です。</param>
        internal ExecutionFailure(String type, String message, String detail, String id, String nextId)
        {
            this.type = type;
            this.message = message;
            this.detail = detail;
            this.id = id;
            // nextId is an empty string, not null, when the response gave no nextId. An empty
            // value ends the chain.
            this.nextId = nextId;
        }

        /// <summary>
        /// エラースタック情報を取得します。
        /// </summary>
        /// <value>
        /// エラースタック情報です。
        /// </value>
        public string Type
        {
            get { return type; }
        }

        /// <summary>
        /// メッセージを取得します。
        /// </summary>
        /// <value>
        /// メッセージです。
        /// </value>
        public string Message
        {
            get { return message; }
        }

        /// <summary>
        /// 詳細を取得します。
        /// </summary>
        /// <value>
        /// 詳細です。
        /// </value>
        public string Detail
        {
            get { return detail; }
        }

        /// <summary>
        /// ID情報を取得します。
        /// </summary>
        /// <value>
        /// ID情報です。
        /// </value>
        public string Id
        {
            get { return id; }
        }

        /// <summary>
        /// 次のエラー情報ID情報を取得します。
        /// </summary>
        /// <value>
        /// 次のエラー情報を保持するID情報です。
        /// </value>
        public string NextId
        {
            get { return nextId; }
        }

        /// <summary>
        /// 次のエラー情報を取得します。
        /// </summary>
        /// <value>
        /// 次のエラー情報です。
        /// </value>
        public ExecutionFailure Next
        {
            get { return next; }
            internal set { next = value; }
        }
    }
}
