using MessageProxyLib.MQ;

namespace Evbevik.Plugin.Messages
{
    /// <summary>
    /// One link in a chain of byte transforms; each link receives the output of the link before it.
    /// </summary>
    public interface IMessageTransformPlugin : IPlugIn
    {
        /// <summary>
        /// When a view is requesting the transformation, if plugin thinks is can transform, it could return true
        /// </summary>
        /// <returns></returns>
        bool IsApplicable(BasicQueueDescription queue);

        /// <summary>
        /// When this method is called, do the transformation (decoding) and return the decoded bytes so the next in the chain or the view
        /// can continue using it
        /// </summary>
        /// <param name="originalBytes">Original byte buffer instance</param>
        /// <returns></returns>
        byte[] DecodeBody(byte[] originalBytes);

        /// <summary>
        /// When this method is called, do the mtransformation (decoding) and return the decoded bytes so the next in the chain or the view
        /// can continue using it
        /// </summary>
        /// <param name="originalBytes"> Original byte buffer instance</param>
        /// <returns></returns>
        byte[] DecodeExtension(byte[] originalBytes);

        /// <summary>
        /// When this method is called, do the transformation (encoding) and return the encoded bytes so the next in the chain or the view
        /// can continue using it. 
        /// This method is called when a message is being created and every plugin in the chain
        /// has to encode the bytes that could eventually be encoded again by the next guy in the chain (sort of encrypting)
        /// </summary>
        /// <param name="bytes"> Original byte buffer instance</param>
        /// <returns>Encoded bytes</returns>
        byte[] Encode(byte[] bytes);
    }
}
