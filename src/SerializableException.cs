using System;

namespace AldeVia.Diagnostics
{
    /// <summary>
    /// 例外の型名とメッセージを保持します
    /// XMLから読み戻した例外はこのクラスになります
    /// </summary>
    [Serializable]
    public class SerializableException
    {
        private string _type;
        private string _message;

        /// <summary>
        /// constructor
        /// </summary>
        public SerializableException()
        {
        }

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="type">例外の型名</param>
        /// <param name="message">例外のメッセージ</param>
        public SerializableException(string type, string message)
        {
            _type = type;
            _message = message;
        }

        /// <summary>
        /// 例外と同じく "型名: メッセージ" を返します
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return _type + ": " + _message;
        }
    }
}
