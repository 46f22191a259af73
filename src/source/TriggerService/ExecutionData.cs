using System;

namespace Sollador.DataSpider.Service
{
    /// <summary>
    /// 実行依頼データの基底インタフェースです。
    /// </summary>
    internal interface ExecutionData
    {
        /// <summary>
        /// 型名を取得します。
        /// 実行処理のビルト引数・戻り値として扱う際の型名です。
        /// </summary>
        /// <value>
        /// 実行処理のビルト引数・戻り値として扱う際の型名です。
        /// </value>
        String TypeName { get; }

        /// <summary>
        /// 渡されたオブジェクトから割り当てられた型のシリアライズを実行し、文字列を返却します。
        /// </summary>
        /// <param name="value">シリアライズを実行するオブジェクトです。</param>
        /// <returns>シリアライズした文字列です。</returns>
        String Serialize(Object value);


        /// <summary>
        /// 渡された文字列を逆シリアライズし、割り当てられた型のオブジェクトを返却します。
        /// </summary>
        /// <param name="stringValue">逆シリアライズを実行する文字列です。</param>
        /// <returns>逆シリアライズしたオブジェクトです。</returns>
        Object Deserialize(String stringValue);
    }
}
