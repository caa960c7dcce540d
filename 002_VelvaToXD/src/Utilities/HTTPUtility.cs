using Newtonsoft.Json;
using VelvaTo.Core.Interfaces;
using VelvaTo.XD.Controllers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using static VelvaTo.Core.Converters.XmlConverter;
using static VelvaTo.Core.Enums.Enums;

namespace VelvaTo.XD.Utilities
{
    /// <summary>
    /// Classe que trata as requisições HTTP
    /// </summary>
    public class HTTPUtility
    {
        /// <summary>
        /// Instância das configurações do VelvaTo
        /// </summary>
        public static ISmartApp SmartApp => UnityController.SmartApp;

        /// <summary>
        /// Método que executa uma requisição GET HTTP.
        /// </summary>
        /// <param name="URI">Endereço completo da requisição</param>
        /// <param name="Parameters">Parametros da requisição - Ex: $id=1</param>
        /// <param name="Headers">Headers que podem ser anexados a requisição</param>
        /// <param name="Object">Resultado de sucesso da requisição</param>
        /// <param name="ErrorType">Tipo de erro da requisição</param>
        /// <param name="ErrorDescription">Descrição de erro da requisição</param>
        /// <returns>Retorna true/false em relação ao sucesso da requisição</returns>
        public static bool GET(string URI, string Parameters, Dictionary<string, string> Headers, out string Object, out string ErrorType, out string ErrorDescription)
        {
            // Only WebException is caught. Other exceptions, such as UriFormatException from a
            // malformed URI or ArgumentException from a restricted header name, propagate to the
            // caller.
            try
            {
                if (!string.IsNullOrWhiteSpace(Parameters))
                    Parameters = $"?{Parameters}";

                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create($"{URI}{Parameters}");
                // The response is transparently decompressed, so ReadToEnd yields plain text even
                // when the server sends gzip or deflate.
                httpWebRequest.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

                // Headers.Add throws for restricted headers such as Content-Type, User-Agent or
                // Accept. Those must go through the dedicated properties instead. Adding a
                // duplicate name appends a second value rather than replacing the first.
                if (Headers != null && Headers.Any())
                    foreach (KeyValuePair<string, string> header in Headers)
                        httpWebRequest.Headers.Add(header.Key, header.Value);

                // Debug tracing logs header values as given, through JsonConvert. A null Headers
                // dictionary is logged as "null".
                if (SmartApp?.Debug == true)
                    SmartApp.Logger.Info($"HTTPUtility.GET. URI: {URI}. Parameters: {Parameters}. Headers: {JsonConvert.SerializeObject(Headers)}.");

                // For 4xx and 5xx statuses HttpWebRequest throws a WebException instead of
                // returning a response. Error bodies are therefore read only in the catch block.
                using (HttpWebResponse response = (HttpWebResponse)httpWebRequest.GetResponse())
                {
                    using (Stream streamResponse = response.GetResponseStream())
                    {
                        using (StreamReader streamReader = new StreamReader(streamResponse))
                        {
                            Object = streamReader.ReadToEnd();

                            ErrorType = string.Empty;
                            ErrorDescription = string.Empty;

                            return true;
                        }
                    }
                }
            }
            catch (WebException webException)
            {
                Object = null;
                ErrorType = webException.Status.ToString();
                ErrorDescription = webException.Message;

                string developerError = string.Empty;

                // Response is null when no HTTP reply arrived, as with DNS failures, refused
                // connections or timeouts. In that case ErrorDescription keeps the exception
                // message and Object stays null.
                if (webException.Response is HttpWebResponse httpResponse)
                {
                    HttpStatusCode statusCode = httpResponse.StatusCode;
                    string statusDescription = httpResponse.StatusDescription;

                    using (Stream streamResponse = httpResponse.GetResponseStream())
                    {
                        using (StreamReader streamReader = new StreamReader(streamResponse))
                        {
                            // On an HTTP error Object receives the error body, so a non-null
                            // Object does not mean success. Callers must check the return value.
                            Object = streamReader.ReadToEnd();
                        }
                    }

                    // This replaces the exception message with the status code name and reason
                    // phrase. For example, 404 gives "NotFound - Not Found".
                    ErrorDescription = $"{statusCode} - {statusDescription}";
                }

                // developerError is always empty here, so the logged entry carries only the
                // exception itself.
                SmartApp?.Logger.Error(webException, developerError);

                return false;
            }
        }

        /// <summary>
        /// Método que executa uma requisição GET HTTP.
        /// </summary>
        /// <param name="URI">Endereço completo da requisição</param>
        /// <param name="Parameters">Parametros da requisição - Ex: $id=1</param>
        /// <param name="Headers">Headers que podem ser anexados a requisição</param>
        /// <returns>Retorna um HttpWebResponse com a resposta da requisição</returns>
        public static HttpWebResponse GETHttpWebResponse(string URI, string Parameters, Dictionary<string, string> Headers)
        {
            // result stays null unless GetResponse succeeds.
            HttpWebResponse result = null;

            try
            {
                if (!string.IsNullOrWhiteSpace(Parameters))
                    Parameters = $"?{Parameters}";

                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create($"{URI}{Parameters}");
                httpWebRequest.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

                if (Headers != null && Headers.Any())
                    foreach (KeyValuePair<string, string> header in Headers)
                        httpWebRequest.Headers.Add(header.Key, header.Value);

                if (SmartApp?.Debug == true)
                    SmartApp.Logger.Info($"HTTPUtility.GET. URI: {URI}. Parameters: {Parameters}. Headers: {JsonConvert.SerializeObject(Headers)}.");

                // The caller owns the returned response and must dispose it to free the
                // connection. The result is null on a WebException, including on HTTP error
                // statuses, so the error body is not available from this method.
                result = (HttpWebResponse)httpWebRequest.GetResponse();
            }
            catch (WebException webException)
            {
                string message = $"HTTPUtility.GETHttpWebResponse ErrorWebException: {webException.Message}. InnerException: {(webException.InnerException != null ? webException.InnerException.Message : string.Empty)}. StackTrace: {webException.StackTrace}.";

                SmartApp?.Logger.Error(webException, message);
            }

            return result;
        }

        /// <summary>
        /// Método que executa uma requisição HTTP.
        /// </summary>
        /// <typeparam name="T">Classe do objeto de retorno</typeparam>
        /// <param name="URI">Endereço completo da requisição</param>
        /// <param name="Parameters">Parametros da requisição - Ex: $id=1</param>
        /// <param name="Method">Método da requisição: POST, GET, PUT, DELETE, etc</param>
        /// <param name="Body">Corpo da requisição</param>
        /// <param name="Headers">Headers que podem ser anexados a requisição</param>
        /// <param name="Object">Resultado de sucesso da requisição</param>
        /// <param name="ErrorType">Tipo de erro da requisição</param>
        /// <param name="ErrorDescription">Descrição de erro da requisição</param>
        /// <param name="ContentType">Tipo de Conteúdo da requisição</param>
        /// <param name="TimeOut">TimeOut em milissegundos | Por padrão = 1200</param>
        /// <param name="securityProtocolType">Protocolo de Seguraça Http</param>
        /// <returns>Retorna true/false em relação ao sucesso da requisição</returns>
        public static bool EXECUTE<T>(string URI, string Parameters, string Method, string Body, Dictionary<string, string> Headers, out T Object, out string ErrorType, out string ErrorDescription, string ContentType = "application/json", int TimeOut = 1200, SecurityProtocolType securityProtocolType = SecurityProtocolType.SystemDefault)
            => EXECUTE(URI, Parameters, Method, Body, Headers, out Object, out ErrorType, out ErrorDescription, string.Empty, ContentType, TimeOut, securityProtocolType);

        /// <summary>
        /// Método que executa uma requisição HTTP.
        /// </summary>
        /// <typeparam name="T">Classe do objeto de retorno</typeparam>
        /// <param name="URI">Endereço completo da requisição</param>
        /// <param name="Parameters">Parametros da requisição - Ex: $id=1</param>
        /// <param name="Method">Método da requisição: POST, GET, PUT, DELETE, etc</param>
        /// <param name="Body">Corpo da requisição</param>
        /// <param name="Headers">Headers que podem ser anexados a requisição</param>
        /// <param name="Object">Resultado de sucesso da requisição</param>
        /// <param name="ErrorType">Tipo de erro da requisição</param>
        /// <param name="ErrorDescription">Descrição de erro da requisição</param>
        /// <param name="userAgent">User-Agent da requisição</param>
        /// <param name="ContentType">Tipo de Conteúdo da requisição</param>
        /// <param name="TimeOut">TimeOut em milissegundos | Por padrão = 1200</param>
        /// <param name="securityProtocolType">Protocolo de Seguraça Http</param>
        /// <returns>Retorna true/false em relação ao sucesso da requisição</returns>
        public static bool EXECUTE<T>(string URI, string Parameters, string Method, string Body, Dictionary<string, string> Headers, out T Object, out string ErrorType, out string ErrorDescription, string userAgent = "", string ContentType = "application/json", int TimeOut = 1200, SecurityProtocolType securityProtocolType = SecurityProtocolType.SystemDefault)
        {
            // Out parameters are assigned at the start so every return path, including the
            // empty-body return below, leaves them with defined values.
            Object = default;
            ErrorType = null;
            ErrorDescription = null;

            string jsonResult = null;

            try
            {
                if (!string.IsNullOrWhiteSpace(Parameters))
                    Parameters = $"?{Parameters}";

                if (securityProtocolType != SecurityProtocolType.SystemDefault)
                {
                    ServicePointManager.Expect100Continue = true;
                    // ServicePointManager.SecurityProtocol and Expect100Continue are process-wide
                    // settings. Assigning them here changes every later HttpWebRequest in the
                    // application domain, including those made by other threads and other methods,
                    // and not just this call. Passing SystemDefault leaves whatever value an
                    // earlier call set in place; it does not restore the operating system default.
                    ServicePointManager.SecurityProtocol = securityProtocolType;
                }

                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create($"{URI}{Parameters}");
                httpWebRequest.ContentType = ContentType;
                httpWebRequest.Method = Method;

                // An empty userAgent sends no User-Agent header, because HttpWebRequest does not
                // add one by default.
                if (!string.IsNullOrEmpty(userAgent))
                    httpWebRequest.UserAgent = userAgent;

                if (Headers != null && Headers.Any())
                    foreach (KeyValuePair<string, string> header in Headers)
                        httpWebRequest.Headers.Add(header.Key, header.Value);

                // Timeout is in milliseconds, so the default 1200 means 1.2 seconds. It covers
                // GetRequestStream and GetResponse but not reading the response stream, which is
                // governed by ReadWriteTimeout.
                httpWebRequest.Timeout = TimeOut;

                if (SmartApp?.Debug == true)
                    SmartApp.Logger.Info($"HTTPUtility.EXECUTE. URI: {URI}. Parameters: {Parameters}. Method: {Method}. Body: {Body}." +
                        $"Headers: {JsonConvert.SerializeObject(Headers)}. ContentType: {ContentType}. TimeOut: {TimeOut}. securityProtocolType: {securityProtocolType}");

                // The body has to be written before GetResponse, and all headers, Timeout and
                // ContentType must be set before GetRequestStream, because HttpWebRequest rejects
                // header changes once the request stream has been obtained. An empty or null Body
                // sends no content at all.
                if (!string.IsNullOrEmpty(Body))
                {
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        // StreamWriter encodes the text as UTF-8 without a byte order mark by
                        // default. Closing it also closes the request stream, which completes the
                        // body.
                        using (StreamWriter streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                        {
                            streamWriter.Write(Body);
                            streamWriter.Close();
                        }
                    }
                }

                // The response is reached only through its stream. Disposing the stream here is
                // what releases the connection back to the pool.
                using (Stream streamResponse = ((HttpWebResponse)httpWebRequest.GetResponse()).GetResponseStream())
                {
                    StreamReader streamReader = new StreamReader(streamResponse);
                    jsonResult = streamReader.ReadToEnd();
                    streamReader.Close();
                }
            }
            catch (WebException webException)
            {
                string message = $"HTTPUtility.EXECUTE ErrorWebException: {webException.Message}. InnerException: {(webException.InnerException != null ? webException.InnerException.Message : string.Empty)}. StackTrace: {webException.StackTrace}.";

                // For an HTTP error the server's body comes first in ErrorDescription, followed by
                // the formatted exception message. For example, a body {"error":"x"} gives
                // "{\"error\":\"x\"}. HTTPUtility.EXECUTE ErrorWebException: ...".
                if (webException.Response != null)
                {
                    using (Stream streamResponse = webException.Response.GetResponseStream())
                    {
                        using (StreamReader streamReader = new StreamReader(streamResponse))
                        {
                            ErrorDescription = $"{streamReader.ReadToEnd()}. {message}.";
                        }
                    }
                }

                Object = default;
                ErrorType = webException.Status.ToString();

                // This runs only when no body was read, because Response was null or the body was
                // empty. ErrorDescription is empty then, so the result starts with ". " followed
                // by the message.
                if (string.IsNullOrEmpty(ErrorDescription))
                    ErrorDescription = $"{ErrorDescription}. {message}";

                SmartApp?.Logger.Error(webException, message);

                return false;
            }
            catch (Exception exception)
            {
                // This catches anything else thrown while building or sending the request, for
                // example an invalid Method, a restricted header or a malformed URI. ErrorType is
                // the literal "Exception", which distinguishes it from WebExceptionStatus names.
                string message = $"HTTPUtility.EXECUTE Error: {exception.Message}. InnerException: {(exception.InnerException != null ? exception.InnerException.Message : string.Empty)}. StackTrace: {exception.StackTrace}.";

                Object = default;
                ErrorType = "Exception";
                ErrorDescription = message;

                SmartApp?.Logger.Error(exception, message);

                return false;
            }

            // A success status with an empty or whitespace body returns false while ErrorType and
            // ErrorDescription stay null. That null pair is how a caller tells this case apart
            // from a transport failure.
            if (string.IsNullOrWhiteSpace(jsonResult))
                return false;

            // This lies outside the try, so a JsonException from a body that does not match T
            // reaches the caller instead of returning false.
            Object = JsonConvert.DeserializeObject<T>(jsonResult);

            return true;
        }

        /// <summary>
        /// Método que executa uma requisição HTTP.
        /// </summary>
        /// <param name="URI">Endereço completo da requisição</param>
        /// <param name="Parameters">Parametros da requisição - Ex: $id=1</param>
        /// <param name="Method">Método da requisição: POST, GET, PUT, DELETE, etc</param>
        /// <param name="Body">Corpo da requisição</param>
        /// <param name="Headers">Headers que podem ser anexados a requisição</param>
        /// <param name="ErrorType">Tipo de erro da requisição</param>
        /// <param name="ErrorDescription">Descrição de erro da requisição</param>
        /// <param name="ContentType">Tipo de Conteúdo da requisição</param>
        /// <param name="TimeOut">TimeOut em milissegundos | Por padrão = 1200</param>
        /// <param name="securityProtocolType">Protocolo de Seguraça Http</param>
        /// <returns>Retorna o resultado da requisição em string</returns>
        public static string EXECUTE(string URI, string Parameters, string Method, string Body, Dictionary<string, string> Headers, out string ErrorType, out string ErrorDescription, string ContentType = "application/json", int TimeOut = 1200, SecurityProtocolType securityProtocolType = SecurityProtocolType.SystemDefault)
            => EXECUTE(URI, Parameters, Method, Body, Headers, out ErrorType, out ErrorDescription, string.Empty, ContentType, TimeOut, securityProtocolType);

        /// <summary>
        /// Método que executa uma requisição HTTP.
        /// </summary>
        /// <param name="URI">Endereço completo da requisição</param>
        /// <param name="Parameters">Parametros da requisição - Ex: $id=1</param>
        /// <param name="Method">Método da requisição: POST, GET, PUT, DELETE, etc</param>
        /// <param name="Body">Corpo da requisição</param>
        /// <param name="Headers">Headers que podem ser anexados a requisição</param>
        /// <param name="ErrorType">Tipo de erro da requisição</param>
        /// <param name="ErrorDescription">Descrição de erro da requisição</param>
        /// <param name="userAgent">User-Agent da requisição</param>
        /// <param name="ContentType">Tipo de Conteúdo da requisição</param>
        /// <param name="TimeOut">TimeOut em milissegundos | Por padrão = 1200</param>
        /// <param name="securityProtocolType">Protocolo de Seguraça Http</param>
        /// <returns>Retorna o resultado da requisição em string</returns>
        public static string EXECUTE(string URI, string Parameters, string Method, string Body, Dictionary<string, string> Headers, out string ErrorType, out string ErrorDescription, string userAgent = "", string ContentType = "application/json", int TimeOut = 1200, SecurityProtocolType securityProtocolType = SecurityProtocolType.SystemDefault)
        {
            // The string overloads report failure only through ErrorType. The return value is null
            // on any exception, but an empty string is returned unchanged on success.
            ErrorType = null;
            ErrorDescription = null;

            string jsonResult = null;

            try
            {
                if (!string.IsNullOrWhiteSpace(Parameters))
                    Parameters = $"?{Parameters}";

                if (securityProtocolType != SecurityProtocolType.SystemDefault)
                {
                    ServicePointManager.Expect100Continue = true;
                    ServicePointManager.SecurityProtocol = securityProtocolType;
                }

                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create($"{URI}{Parameters}");
                httpWebRequest.ContentType = ContentType;
                httpWebRequest.Method = Method;

                if (!string.IsNullOrEmpty(userAgent))
                    httpWebRequest.UserAgent = userAgent;

                if (Headers != null && Headers.Any())
                    foreach (KeyValuePair<string, string> header in Headers)
                        httpWebRequest.Headers.Add(header.Key, header.Value);

                httpWebRequest.Timeout = TimeOut;

                if (SmartApp?.Debug == true)
                    SmartApp.Logger.Info($"HTTPUtility.EXECUTE. URI: {URI}. Parameters: {Parameters}. Method: {Method}. Body: {Body}." +
                        $"Headers: {JsonConvert.SerializeObject(Headers)}. ContentType: {ContentType}. TimeOut: {TimeOut}. securityProtocolType: {securityProtocolType}");

                if (!string.IsNullOrEmpty(Body))
                {
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        using (StreamWriter streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                        {
                            streamWriter.Write(Body);
                            streamWriter.Close();
                        }
                        memoryStream.Close();
                    }
                }

                // Here the response is disposed explicitly as well as its stream, so the
                // connection is released even if reading fails.
                using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                {
                    using (Stream streamResponse = httpWebResponse.GetResponseStream())
                    {
                        StreamReader streamReader = new StreamReader(streamResponse);
                        jsonResult = streamReader.ReadToEnd();
                        streamReader.Close();
                    }
                    httpWebResponse.Close();
                }
            }
            catch (WebException webException)
            {
                string message = $"HTTPUtility.EXECUTE ErrorWebException: {webException.Message}. InnerException: {(webException.InnerException != null ? webException.InnerException.Message : string.Empty)}. StackTrace: {webException.StackTrace}.";

                // The same ordering applies as in the generic overload: the error body first, then
                // the exception message. ErrorType holds the WebExceptionStatus name, for example
                // "ProtocolError" for HTTP error statuses or "Timeout".
                if (webException.Response != null)
                {
                    using (Stream streamResponse = webException.Response.GetResponseStream())
                    {
                        using (StreamReader streamReader = new StreamReader(streamResponse))
                        {
                            ErrorDescription = $"{streamReader.ReadToEnd()}. {message}.";
                            streamReader.Close();
                        }
                        streamResponse.Close();
                    }
                }

                ErrorType = webException.Status.ToString();

                if (string.IsNullOrEmpty(ErrorDescription))
                    ErrorDescription = $"{ErrorDescription}. {message}";

                SmartApp?.Logger.Error(webException, message);
            }
            catch (Exception exception)
            {
                string message = $"HTTPUtility.EXECUTE Error: {exception.Message}. InnerException: {(exception.InnerException != null ? exception.InnerException.Message : string.Empty)}. StackTrace: {exception.StackTrace}.";

                ErrorType = "Exception";
                ErrorDescription = message;

                SmartApp?.Logger.Error(exception, message);
            }

            // On success this is the raw body text, which is not deserialised. After any caught
            // exception it is null.
            return jsonResult;
        }

        /// <summary>
        /// Método que executa uma requisição HTTP.
        /// </summary>
        /// <typeparam name="T">Classe do objeto de retorno de sucesso</typeparam>
        /// <typeparam name="U">Classe do objeto de retorno de erro</typeparam>
        /// <param name="URI">Endereço completo da requisição</param>
        /// <param name="Parameters">Parametros da requisição - Ex: $id=1</param>
        /// <param name="Method">Método da requisição: POST, GET, PUT, DELETE, etc</param>
        /// <param name="Body">Corpo da requisição</param>
        /// <param name="Headers">Headers que podem ser anexados a requisição</param>
        /// <param name="SuccessObject">Resultado de sucesso da requisição</param>
        /// <param name="ErrorResponse">Objeto de retorno de erro da requisição</param>
        /// <param name="ErrorType">Tipo de erro da requisição</param>
        /// <param name="ErrorDescription">Descrição de erro da requisição</param>
        /// <param name="ContentType">Tipo de Conteúdo da requisição</param>
        /// <param name="TimeOut">TimeOut em milissegundos | Por padrão = 1200</param>
        /// <param name="securityProtocolType">Protocolo de Seguraça Http</param>
        /// <returns>Retorna true/false em relação ao sucesso da requisição</returns>
        public static bool EXECUTE<T, U>(string URI, string Parameters, string Method, string Body, Dictionary<string, string> Headers, out T SuccessObject, out U ErrorResponse, out string ErrorType, out string ErrorDescription, string ContentType = "application/json", int TimeOut = 1200, SecurityProtocolType securityProtocolType = SecurityProtocolType.SystemDefault)
            => EXECUTE(URI, Parameters, Method, Body, Headers, out SuccessObject, out ErrorResponse, out ErrorType, out ErrorDescription, string.Empty, ContentType, TimeOut, securityProtocolType);

        /// <summary>
        /// Método que executa uma requisição HTTP.
        /// </summary>
        /// <typeparam name="T">Classe do objeto de retorno de sucesso</typeparam>
        /// <typeparam name="U">Classe do objeto de retorno de erro</typeparam>
        /// <param name="URI">Endereço completo da requisição</param>
        /// <param name="Parameters">Parametros da requisição - Ex: $id=1</param>
        /// <param name="Method">Método da requisição: POST, GET, PUT, DELETE, etc</param>
        /// <param name="Body">Corpo da requisição</param>
        /// <param name="Headers">Headers que podem ser anexados a requisição</param>
        /// <param name="SuccessObject">Resultado de sucesso da requisição</param>
        /// <param name="ErrorResponse">Objeto de retorno de erro da requisição</param>
        /// <param name="ErrorType">Tipo de erro da requisição</param>
        /// <param name="ErrorDescription">Descrição de erro da requisição</param>
        /// <param name="userAgent">User-Agent da requisição</param>
        /// <param name="ContentType">Tipo de Conteúdo da requisição</param>
        /// <param name="TimeOut">TimeOut em milissegundos | Por padrão = 1200</param>
        /// <param name="securityProtocolType">Protocolo de Seguraça Http</param>
        /// <param name="accept">Tipo de dado para consumir no retorno da chamada</param>
        /// <returns>Retorna true/false em relação ao sucesso da requisição</returns>
        public static bool EXECUTE<T, U>(string URI, string Parameters, string Method, string Body, Dictionary<string, string> Headers, out T SuccessObject, out U ErrorResponse, out string ErrorType, out string ErrorDescription, string userAgent = "", string ContentType = "application/json", int TimeOut = 1200, SecurityProtocolType securityProtocolType = SecurityProtocolType.SystemDefault, string accept = "")
        {
            // T holds the success body and U holds the error body. Only one of them is filled on a
            // given call; the other stays at its default.
            SuccessObject = default;
            ErrorResponse = default;
            ErrorType = null;
            ErrorDescription = null;

            string jsonResult = null;
            string contentType = string.Empty;

            try
            {
                if (!string.IsNullOrWhiteSpace(Parameters))
                    Parameters = $"?{Parameters}";

                if (securityProtocolType != SecurityProtocolType.SystemDefault)
                {
                    ServicePointManager.Expect100Continue = true;
                    ServicePointManager.SecurityProtocol = securityProtocolType;
                }

                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create($"{URI}{Parameters}");
                httpWebRequest.ContentType = ContentType;
                httpWebRequest.Method = Method;

                // Accept tells the server which format to reply in. The reply's Content-Type, not
                // this value, decides which deserialiser runs below.
                if (!string.IsNullOrEmpty(accept))
                    httpWebRequest.Accept = accept;

                if (!string.IsNullOrEmpty(userAgent))
                    httpWebRequest.UserAgent = userAgent;

                if (Headers != null && Headers.Any())
                    foreach (KeyValuePair<string, string> header in Headers)
                        httpWebRequest.Headers.Add(header.Key, header.Value);

                httpWebRequest.Timeout = TimeOut;

                if (SmartApp?.Debug == true)
                    SmartApp.Logger.Info($"HTTPUtility.EXECUTE. URI: {URI}. Parameters: {Parameters}. Method: {Method}. Body: {Body}." +
                        $"Headers: {JsonConvert.SerializeObject(Headers)}. ContentType: {ContentType}. TimeOut: {TimeOut}. securityProtocolType: {securityProtocolType}");

                if (!string.IsNullOrEmpty(Body))
                {
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        using (StreamWriter streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                        {
                            streamWriter.Write(Body);
                            streamWriter.Close();
                        }
                        memoryStream.Close();
                    }
                }

                HttpWebResponse response = (HttpWebResponse)httpWebRequest.GetResponse();

                using (Stream streamResponse = response.GetResponseStream())
                {
                    // The Content-Type is captured before the body is read so the XML or JSON
                    // choice below uses the server's declared type.
                    contentType = response.ContentType;
                    using (StreamReader streamReader = new StreamReader(streamResponse))
                    {
                        jsonResult = streamReader.ReadToEnd();
                        streamReader.Close();
                    }
                    streamResponse.Close();
                }
            }
            catch (WebException webException)
            {
                string message = $"HTTPUtility.EXECUTE ErrorWebException: {webException.Message}. InnerException: {(webException.InnerException != null ? webException.InnerException.Message : string.Empty)}. StackTrace: {webException.StackTrace}.";
                string jsonResultError = string.Empty;
                string contentTypeError = string.Empty;

                if (webException.Response != null)
                {
                    // The error body's Content-Type is captured separately, because a server may
                    // return errors in a different format from successes.
                    contentTypeError = webException.Response.ContentType;

                    using (Stream streamResponse = webException.Response.GetResponseStream())
                    {
                        using (StreamReader streamReader = new StreamReader(streamResponse))
                        {
                            jsonResultError = streamReader.ReadToEnd();
                            streamReader.Close();
                        }
                        streamResponse.Close();
                    }

                    // Here ErrorDescription holds only the exception message. The error body goes
                    // into ErrorResponse instead of being appended to the text.
                    ErrorDescription = message;
                }

                SuccessObject = default;
                ErrorType = webException.Status.ToString();

                if (string.IsNullOrEmpty(ErrorDescription))
                    ErrorDescription = $"{ErrorDescription}. {message}";

                SmartApp?.Logger.Error(webException, message);

                // Any Content-Type containing "xml", compared case-insensitively, selects the XML
                // deserialiser. That covers, for example, "application/xml; charset=utf-8" and
                // "text/xml". Everything else, including a missing type, is read as JSON. If the
                // error body cannot be deserialised, ErrorResponse stays at its default.
                try
                {
                    if (!string.IsNullOrEmpty(contentTypeError) && contentTypeError.ToLower().Contains("xml"))
                        ErrorResponse = DeserializeXml<U>(jsonResultError);
                    else
                        ErrorResponse = JsonConvert.DeserializeObject<U>(jsonResultError);
                }
                catch (Exception)
                {
                }

                return false;
            }
            catch (Exception exception)
            {
                string message = $"HTTPUtility.EXECUTE Error: {exception.Message}. InnerException: {(exception.InnerException != null ? exception.InnerException.Message : string.Empty)}. StackTrace: {exception.StackTrace}.";

                SuccessObject = default;
                ErrorType = "Exception";
                ErrorDescription = message;

                SmartApp?.Logger.Error(exception, message);

                return false;
            }

            // As in the single-type overload, an empty success body returns false with ErrorType
            // and ErrorDescription null.
            if (string.IsNullOrWhiteSpace(jsonResult))
                return false;

            // The full response body is written to the log when Debug is on.
            if (SmartApp?.Debug == true)
                SmartApp.Logger.Info($"HTTPUtility.EXECUTE. Result: {jsonResult}");

            // The same content-type rule as for errors applies. Deserialisation errors escape to
            // the caller because this code lies outside the try.
            if (!string.IsNullOrEmpty(contentType) && contentType.ToLower().Contains("xml"))
                SuccessObject = DeserializeXml<T>(jsonResult);
            else
                SuccessObject = JsonConvert.DeserializeObject<T>(jsonResult);

            return true;
        }

        /// <summary>
        /// Método que executa uma requisição HTTP.
        /// </summary>
        /// <typeparam name="T">Classe do objeto de retorno de sucesso</typeparam>
        /// <typeparam name="U">Classe do objeto de retorno de erro</typeparam>
        /// <param name="URI">Endereço completo da requisição</param>
        /// <param name="Parameters">Parametros da requisição - Ex: $id=1</param>
        /// <param name="Method">Método da requisição: POST, GET, PUT, DELETE, etc</param>
        /// <param name="Body">Corpo da requisição</param>
        /// <param name="Headers">Headers que podem ser anexados a requisição</param>
        /// <param name="userAgent">User-Agent da requisição</param>
        /// <param name="ContentType">Tipo de Conteúdo da requisição</param>
        /// <param name="TimeOut">TimeOut em milissegundos | Por padrão = 1200</param>
        /// <param name="securityProtocolType">Protocolo de Seguraça Http</param>
        /// <param name="accept">Tipo de dado para consumir no retorno da chamada</param>
        /// <returns>Retorna uma tupla com o resultado da requisiçao (Success, SuccessObject, ErrorResponse, ErrorType, ErrorDescription)</returns>
        public static async Task<(bool Success, T SuccessObject, U ErrorResponse, string ErrorType, string ErrorDescription)> EXECUTEAsync<T, U>(string URI, string Parameters, string Method, string Body, Dictionary<string, string> Headers, string userAgent = "", string ContentType = "application/json", int TimeOut = 1200, SecurityProtocolType securityProtocolType = SecurityProtocolType.SystemDefault, string accept = "")
        {
            // Async methods cannot have out parameters, so the five results are returned together
            // as a named tuple.
            T SuccessObject = default;
            U ErrorResponse = default;
            string ErrorType = null;
            string ErrorDescription = null;

            string jsonResult = null;
            string contentType = string.Empty;

            try
            {
                if (!string.IsNullOrWhiteSpace(Parameters))
                    Parameters = $"?{Parameters}";

                if (securityProtocolType != SecurityProtocolType.SystemDefault)
                {
                    ServicePointManager.Expect100Continue = true;
                    ServicePointManager.SecurityProtocol = securityProtocolType;
                }

                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create($"{URI}{Parameters}");
                httpWebRequest.ContentType = ContentType;
                httpWebRequest.Method = Method;

                if (!string.IsNullOrEmpty(accept))
                    httpWebRequest.Accept = accept;

                if (!string.IsNullOrEmpty(userAgent))
                    httpWebRequest.UserAgent = userAgent;

                if (Headers != null && Headers.Any())
                    foreach (KeyValuePair<string, string> header in Headers)
                        httpWebRequest.Headers.Add(header.Key, header.Value);

                httpWebRequest.Timeout = TimeOut;
                // The async calls below do not apply Timeout, so the request is aborted once it
                // runs out.
                var timeout = new System.Threading.CancellationTokenSource(TimeOut);
                timeout.Token.Register(httpWebRequest.Abort);

                if (SmartApp?.Debug == true)
                    SmartApp.Logger.Info($"HTTPUtility.EXECUTEAsync. URI: {URI}. Parameters: {Parameters}. Method: {Method}. Body: {Body}." +
                        $"Headers: {JsonConvert.SerializeObject(Headers)}. ContentType: {ContentType}. TimeOut: {TimeOut}. securityProtocolType: {securityProtocolType}");

                if (!string.IsNullOrEmpty(Body))
                {
                    // GetRequestStreamAsync must complete before GetResponseAsync, and every
                    // header must already be set at this point. Disposing the writer flushes and
                    // closes the request stream.
                    using (Stream stream = await httpWebRequest.GetRequestStreamAsync())
                    {
                        using (StreamWriter writer = new StreamWriter(stream))
                        {
                            await writer.WriteAsync(Body);
                        }
                    }
                }

                // GetResponseAsync also throws WebException for 4xx and 5xx statuses, so error
                // bodies are handled in the catch.
                WebResponse response = await httpWebRequest.GetResponseAsync();
                timeout.Dispose();

                // Disposing the response releases the connection even if reading the stream
                // throws.
                using (HttpWebResponse webResponse = (HttpWebResponse)response)
                {
                    contentType = webResponse.ContentType;

                    using (Stream stream = webResponse.GetResponseStream())
                    {
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            jsonResult = await reader.ReadToEndAsync();
                        }
                    }
                }
            }
            catch (WebException webException)
            {
                string message = $"HTTPUtility.EXECUTEAsync ErrorWebException: {webException.Message}" +
                    $". InnerException: {(webException.InnerException != null ? webException.InnerException.Message : string.Empty)}" +
                    $". StackTrace: {webException.StackTrace}.";

                string jsonResultError = string.Empty;
                string contentTypeError = string.Empty;

                if (webException.Response != null)
                {
                    contentTypeError = webException.Response.ContentType;

                    using (Stream stream = webException.Response.GetResponseStream())
                    {
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            // Awaiting inside a catch block is allowed from C# 6 onward. The error
                            // body is read before the response is disposed with the exception.
                            jsonResultError = await reader.ReadToEndAsync();
                        }
                    }

                    ErrorDescription = message;
                }

                SuccessObject = default;
                ErrorType = webException.Status.ToString();

                if (string.IsNullOrEmpty(ErrorDescription))
                    ErrorDescription = $"{ErrorDescription}. {message}";

                SmartApp?.Logger.Error(webException, message);

                // The same content-type rule applies as in the synchronous version. An empty error
                // body deserialises to null for reference types, and one that cannot be
                // deserialised leaves ErrorResponse at its default.
                try
                {
                    if (!string.IsNullOrEmpty(contentTypeError) && contentTypeError.ToLower().Contains("xml"))
                        ErrorResponse = DeserializeXml<U>(jsonResultError);
                    else
                        ErrorResponse = JsonConvert.DeserializeObject<U>(jsonResultError);
                }
                catch (Exception)
                {
                }

                return (false, SuccessObject, ErrorResponse, ErrorType, ErrorDescription);
            }
            catch (Exception exception)
            {
                string message = $"HTTPUtility.EXECUTEAsync Error: {exception.Message}" +
                    $". InnerException: {(exception.InnerException != null ? exception.InnerException.Message : string.Empty)}" +
                    $". StackTrace: {exception.StackTrace}.";

                SuccessObject = default;
                ErrorType = "Exception";
                ErrorDescription = message;

                SmartApp?.Logger.Error(exception, message);

                return (false, SuccessObject, ErrorResponse, ErrorType, ErrorDescription);
            }

            // An empty success body gives Success false with every error field null.
            if (string.IsNullOrWhiteSpace(jsonResult))
                return (false, SuccessObject, ErrorResponse, ErrorType, ErrorDescription);

            if (SmartApp?.Debug == true)
                SmartApp.Logger.Info($"HTTPUtility.EXECUTEAsync. Result: {jsonResult}");

            if (!string.IsNullOrEmpty(contentType) && contentType.ToLower().Contains("xml"))
                SuccessObject = DeserializeXml<T>(jsonResult);
            else
                SuccessObject = JsonConvert.DeserializeObject<T>(jsonResult);

            return (true, SuccessObject, ErrorResponse, ErrorType, ErrorDescription);
        }

        /// <summary>
        ///  Método que executa uma requisição HTTP.
        /// </summary>
        /// <typeparam name="T">Classe do objeto de retorno de sucesso</typeparam>
        /// <typeparam name="U">Classe do objeto de retorno de erro</typeparam>
        /// <param name="URI">Endereço completo da requisição</param>
        /// <param name="Parameters">Parametros da requisição - Ex: $id=1</param>
        /// <param name="Method">Método da requisição: POST, GET, PUT, DELETE, etc</param>
        /// <param name="Body">Corpo da requisição</param>
        /// <param name="Headers">Headers que podem ser anexados a requisição</param>
        /// <param name="userAgent">User-Agent da requisição</param>
        /// <param name="ContentType">Tipo de Conteúdo da requisição</param>
        /// <param name="TimeOut">TimeOut em milissegundos | Por padrão = 1200</param>
        /// <param name="securityProtocolType">Protocolo de Seguraça Http</param>
        /// <param name="accept">Tipo de dado para consumir no retorno da chamada</param>
        /// <param name="requestFormat">Formato da requisição http</param>
        /// <returns>Retorna uma tupla com o resultado da requisiçao (Success, SuccessObject, ErrorResponse, ErrorType, ErrorDescription)</returns>
        public static async Task<(bool Success, T SuccessObject, U ErrorResponse, string ErrorType, string ErrorDescription)> EXECUTEAsync<T, U>(string URI, string Parameters, string Method, object Body, Dictionary<string, string> Headers, string userAgent = "", string ContentType = "application/json", int TimeOut = 1200, SecurityProtocolType securityProtocolType = SecurityProtocolType.Tls12, string accept = "", RequestFormat requestFormat = RequestFormat.Json)
        {
            // This overload takes Body as an object so it can carry either a string for Json mode
            // or a Dictionary<string, string> for Formdata mode.
            T SuccessObject = default;
            U ErrorResponse = default;
            string ErrorType = null;
            string ErrorDescription = null;

            string jsonResult = null;
            string contentType = string.Empty;

            try
            {
                if (!string.IsNullOrWhiteSpace(Parameters))
                    Parameters = $"?{Parameters}";

                // In this overload Tls12 is both the default and the value that skips the
                // assignment. Passing Tls12 therefore does not set Tls12; it keeps whatever
                // protocol an earlier call left in ServicePointManager. Any other value,
                // SystemDefault included, overwrites the process-wide setting.
                if (securityProtocolType != SecurityProtocolType.Tls12)
                {
                    ServicePointManager.Expect100Continue = true;
                    ServicePointManager.SecurityProtocol = securityProtocolType;
                }

                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create($"{URI}{Parameters}");
                httpWebRequest.ContentType = ContentType;
                httpWebRequest.Method = Method;

                if (!string.IsNullOrEmpty(accept))
                    httpWebRequest.Accept = accept;

                if (!string.IsNullOrEmpty(userAgent))
                    httpWebRequest.UserAgent = userAgent;

                if (Headers != null && Headers.Any())
                    foreach (KeyValuePair<string, string> header in Headers)
                        httpWebRequest.Headers.Add(header.Key, header.Value);

                httpWebRequest.Timeout = TimeOut;
                // The async calls below do not apply Timeout, so the request is aborted once it
                // runs out.
                var timeout = new System.Threading.CancellationTokenSource(TimeOut);
                timeout.Token.Register(httpWebRequest.Abort);

                // Body.ToString() is evaluated even when Body is null, and the resulting
                // NullReferenceException ends up in the general catch with ErrorType "Exception".
                // In Json mode the body sent is whatever ToString returns, so a string or
                // pre-serialised JSON is expected rather than a plain object.
                if (requestFormat == RequestFormat.Json && !string.IsNullOrEmpty(Body.ToString()))
                {
                    using (Stream stream = await httpWebRequest.GetRequestStreamAsync())
                    {
                        using (StreamWriter writer = new StreamWriter(stream))
                        {
                            await writer.WriteAsync(Body.ToString());
                        }
                    }
                }

                // This mode ignores any string Body. Only dictionary fields are sent.
                if (requestFormat == RequestFormat.Formdata)
                {
                    // The boundary marks where each part starts and ends, so no field value may
                    // contain it. DateTime.Now.Ticks in lowercase hexadecimal makes it differ
                    // between calls. For example, Ticks 0x8DC1A2B3C4D5E6F gives
                    // "----WebKitFormBoundary8dc1a2b3c4d5e6f".
                    var boundary = "----WebKitFormBoundary" + DateTime.Now.Ticks.ToString("x");
                    // This replaces the ContentType assigned from the parameter earlier, so in
                    // Formdata mode the ContentType argument is ignored. The header must carry the
                    // same boundary string that is written into the body below.
                    httpWebRequest.ContentType = "multipart/form-data; boundary=" + boundary;

                    using (var requestStream = await httpWebRequest.GetRequestStreamAsync())
                    {
                        byte[] boundaryBytes = System.Text.Encoding.UTF8.GetBytes("--" + boundary + "\r\n");
                        byte[] endBoundaryBytes = System.Text.Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");

                        // Fields are written only when Body is exactly a Dictionary<string,
                        // string>. For any other type the stream receives just the closing
                        // boundary, so the request goes out with an empty form.
                        if (Body is Dictionary<string, string> formFields)
                        {
                            foreach (var field in formFields)
                            {
                                await requestStream.WriteAsync(boundaryBytes, 0, boundaryBytes.Length);
                                // Each part is "Content-Disposition: form-data; name=\"key\"" plus
                                // a blank line, then the value and CRLF. The key and value are
                                // written as given. A field id=1 with boundary B produces
                                // "--B\r\nContent-Disposition: form-data;
                                // name=\"id\"\r\n\r\n1\r\n".
                                var headerBytes = System.Text.Encoding.UTF8.GetBytes(
                                    "Content-Disposition: form-data; name=\"" + field.Key + "\"\r\n\r\n" +
                                    field.Value + "\r\n");
                                await requestStream.WriteAsync(headerBytes, 0, headerBytes.Length);
                            }
                        }

                        // The closing "--boundary--" must come after the last part. It is written
                        // even when there are no fields, so the multipart body is always
                        // terminated.
                        await requestStream.WriteAsync(endBoundaryBytes, 0, endBoundaryBytes.Length);
                    }
                }

                WebResponse response = await httpWebRequest.GetResponseAsync();
                timeout.Dispose();

                using (HttpWebResponse webResponse = (HttpWebResponse)response)
                {
                    contentType = webResponse.ContentType;

                    using (Stream stream = webResponse.GetResponseStream())
                    {
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            jsonResult = await reader.ReadToEndAsync();
                        }
                    }
                }
            }
            catch (WebException webException)
            {
                string message = $"HTTPUtility.EXECUTEAsync ErrorWebException: {webException.Message}" +
                    $". InnerException: {(webException.InnerException != null ? webException.InnerException.Message : string.Empty)}" +
                    $". StackTrace: {webException.StackTrace}.";

                string jsonResultError = string.Empty;
                string contentTypeError = string.Empty;

                if (webException.Response != null)
                {
                    contentTypeError = webException.Response.ContentType;

                    using (Stream stream = webException.Response.GetResponseStream())
                    {
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            jsonResultError = await reader.ReadToEndAsync();
                        }
                    }

                    ErrorDescription = message;
                }

                SuccessObject = default;
                ErrorType = webException.Status.ToString();

                // This is the same fallback as in the other overloads: with no response the
                // description starts with ". ".
                if (string.IsNullOrEmpty(ErrorDescription))
                    ErrorDescription = $"{ErrorDescription}. {message}";

                // The error body is deserialised even for timeouts, where it is empty, and then
                // yields null for reference types. A body that cannot be deserialised leaves
                // ErrorResponse at its default.
                try
                {
                    if (!string.IsNullOrEmpty(contentTypeError) && contentTypeError.ToLower().Contains("xml"))
                        ErrorResponse = DeserializeXml<U>(jsonResultError);
                    else
                        ErrorResponse = JsonConvert.DeserializeObject<U>(jsonResultError);
                }
                catch (Exception)
                {
                }

                return (false, SuccessObject, ErrorResponse, ErrorType, ErrorDescription);
            }
            catch (Exception exception)
            {
                string message = $"HTTPUtility.EXECUTEAsync Error: {exception.Message}" +
                    $". InnerException: {(exception.InnerException != null ? exception.InnerException.Message : string.Empty)}" +
                    $". StackTrace: {exception.StackTrace}.";

                SuccessObject = default;
                ErrorType = "Exception";
                ErrorDescription = message;

                return (false, SuccessObject, ErrorResponse, ErrorType, ErrorDescription);
            }

            if (string.IsNullOrWhiteSpace(jsonResult))
                return (false, SuccessObject, ErrorResponse, ErrorType, ErrorDescription);

            if (!string.IsNullOrEmpty(contentType) && contentType.ToLower().Contains("xml"))
                SuccessObject = DeserializeXml<T>(jsonResult);
            else
                SuccessObject = JsonConvert.DeserializeObject<T>(jsonResult, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore });

            return (true, SuccessObject, ErrorResponse, ErrorType, ErrorDescription);
        }
    }
}
