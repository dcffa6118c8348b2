/*
 * Uploads one local file to an HTTP endpoint from the command line and reports the result through
 * the console and the exit code. Main validates the arguments, then blocks on uploadFile.
 * uploadFile sets credential headers on the shared AppHolder client and posts the file as
 * multipart form data, with a content type chosen by getMediaType. Any failure, including a
 * non-success status, ends in one catch that prints the error and exits with 1.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace SyteRio
{
    public class DataUpload
    {
        public static void Main(string[] args)
        {
            HttpResponseMessage response = null;
            DataUpload uploadClient = null;
            string endpoint = null;
            string clientid = null;
            string clientsecret = null;
            string filepath = null;
            string prefix = null;
            string responsemessage = null;
            try
            {
                // Expected order is endpoint, client id, client secret, file path, then an
                // optional filename prefix.
                if (args == null || args.Length < 4)
                {
                    throw new ArgumentException("Arguments not setup correctly!");
                }

                endpoint = args[0];
                clientid = args[1];
                clientsecret = args[2];
                filepath = args[3];
                // The prefix is read only when exactly five arguments are given, so a sixth
                // argument makes the prefix null.
                prefix = (args.Length == 5)? args[4]:null;

                if ( string.IsNullOrWhiteSpace(endpoint) || string.IsNullOrWhiteSpace(clientsecret) ||
                     string.IsNullOrWhiteSpace(clientid) || string.IsNullOrWhiteSpace(filepath))
                {
                    throw new ArgumentException("Endpoint address, Client Id, Client Secret and Filepath must be set!");
                }

                uploadClient = new DataUpload();
                // Wait blocks Main until the upload finishes; exceptions from the task arrive
                // wrapped in an AggregateException, which the catch below prints in full.
                Task.Run(async () => response = await uploadClient.uploadFile(endpoint, clientid, clientsecret, filepath, prefix)).Wait();
                if (response != null)
                {
                    // The body is read before the status check so that a failed request's server
                    // message becomes the exception text.
                    Task.Run(async () => responsemessage = await response.Content.ReadAsStringAsync()).Wait();
                    if (!response.IsSuccessStatusCode)
                    {
                        throw (new Exception(responsemessage));
                    }
                    Console.WriteLine("\r\nFile successfully uploaded!");
                    // Exit code 0 marks success; the catch below exits with 1.
                    Environment.Exit(0);
                }
                else
                {
                    throw new Exception("No response from webservice!");
                }
           }
            catch(Exception x)
            {
                Console.WriteLine("\r\nError uploading file:\r\n\r\n");
                Console.WriteLine(x.ToString());
                Environment.Exit(1);
            }
            finally
            {
                response = null;
                uploadClient = null;
            }
        }

        async Task<HttpResponseMessage> uploadFile(string endpoint, string clientid, string clientsecret, string filepath, string prefix)
        {
            HttpResponseMessage retval = null;
            FileInfo fi = null;
            string mediatype = "text/xml";
            try
            {
                // The headers live on the shared client and go with every request it sends, so
                // they are cleared first to avoid adding duplicate values.
                AppHolder.HttpClient.DefaultRequestHeaders.Clear();
                AppHolder.HttpClient.DefaultRequestHeaders.Add("clientid", clientid);
                AppHolder.HttpClient.DefaultRequestHeaders.Add("clientsecret", clientsecret);
                if ( !string.IsNullOrWhiteSpace(prefix) )
                {
                    AppHolder.HttpClient.DefaultRequestHeaders.Add("filenameprefix", prefix);
                }

                fi = new FileInfo(filepath);
                if (!fi.Exists)
                {
                    throw new FileNotFoundException("File '" + filepath + "' does not exist!");
                }

                mediatype = getMediaType(fi.Name);

                using (MultipartFormDataContent content = new MultipartFormDataContent())
                {
                    // FileShare.ReadWrite lets the file be read even while another process has it
                    // open for writing.
                    using (var fileContent = new StreamContent(fi.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    {
                        fileContent.Headers.ContentType = new MediaTypeHeaderValue(mediatype);
                        // The form field is named DallatiaData, and the local file name is passed
                        // as the upload's file name.
                        content.Add(fileContent, "DallatiaData", fi.Name);
                        retval = await AppHolder.HttpClient.PostAsync(endpoint, content);
                    }
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                fi = null;
            }
            return retval;
        }

        private string getMediaType(string filename)
        {
            string retval = "text/xml";
            string[] parts = null;

            try
            {
                // Takes the text after the last dot: "a.b.CSV" becomes "csv" and maps to text/csv,
                // while "README" has no dot, so the whole name is compared and the default
                // text/xml remains.
                parts = filename.Split('.');
                if ( (parts != null) && (parts.Length > 0) )
                {
                    switch ( parts[(parts.Length-1)].ToLowerInvariant() )
                    {
                        case "csv":
                            retval = "text/csv";
                            break;
                        case "zip":
                            retval = "application/zip";
                            break;
                    }
                }
            }
            catch
            {
                // Any failure, such as a null filename, falls back to the same text/xml default.
                retval = "text/xml";
            }
            return retval;
        }
    }
}
