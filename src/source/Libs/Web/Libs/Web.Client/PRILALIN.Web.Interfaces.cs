namespace PRILALIN.Web
{
    using System.IO;
    using System.Net;

    public interface IHttpContentDeserializer
    {
        /// <summary>
        /// Deserializes the <paramref name="response"/> content into an instance of <typeparamref name="T"/>.
        /// </summary>
        /// <typeparam name="T">The type to where to deserialize.</typeparam>
        /// <param name="response">The response from where to take the content.</param>
        /// <returns>An instance of <typeparamref name="T"/> with the values from the <paramref name="response"/> content.</returns>
        T Execute<T>(HttpWebResponse response);
    }

    /// <summary>
    /// Writes content of type T either to a writer for the given content type or directly into a
    /// request.
    /// </summary>
    public interface IHttpContentSerializer
    {
        void Execute<T>(StreamWriter writer, string contentType, T content);

        void Execute<T>(HttpWebRequest request, T content);
    }
}
