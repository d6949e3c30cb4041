/*
 * Talks to the backend REST service through one lazily created RestClient that all calls share.
 * login exchanges a username and password for a token, and the other calls send that token as a
 * JWT Authorization header along with the app version. An upload posts the file without waiting.
 * When the server answers with status ASYNC, the result URL is stored on the QueuedFile, and the
 * form's recheck timer then calls recheckFileAndCleanup until the status leaves IN_PROGRESS. Both
 * paths end in handle_upload_result, which marks the file, notifies the user, may open a browser
 * and deletes the local file on success. setupResources must run before the first request, because
 * BASE_URL is read only when the client is created.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Linq;
using System.Text;
using System.Resources;
using System.Windows.Forms;


using Newtonsoft.Json;
using RestSharp;

namespace VelbeNo
{
    class BackendCommunication
    {
        /// <summary>
        /// Set by setupResources and read only once, when setupClient builds the client, so a later
        /// change has no effect on requests.
        /// </summary>
        private static string BASE_URL;
        /// <summary>
        /// Sent as the AppVersion header on every request; it stays null until
        /// setupMainAssemblyVersionString has been called.
        /// </summary>
        private static string MAIN_ASSENBLY_VERSION_STRING;
        /// <summary>
        /// Because this constant is true, every upload asks for ?async=true and gets its final
        /// result through the recheck polling.
        /// </summary>
        const bool UPLOAD_ASYNC = true;

        private static RestClient client;

        public static void setupResources(ResourceManager _resourceManager)
        {
            BASE_URL = _resourceManager.GetString("BASE_URL");
        }

        public static void setupMainAssemblyVersionString(String version_string)
        {
            MAIN_ASSENBLY_VERSION_STRING = version_string;
        }


        /// <summary>
        /// Creates the client only on the first call; each request method calls this first, so the
        /// first request fixes the base URL and UTF-8 encoding for the rest of the process.
        /// </summary>
        static void setupClient()
        {
            if (client == null)
            {
                client = new RestClient(BASE_URL);
                // fix umlauts https://stackoverflow.com/a/41591412
                client.Encoding = System.Text.Encoding.UTF8;
            }
        }

        /// <summary>
        /// Posts the credentials as request parameters to gui-api-token-auth and returns the Token
        /// field of the JSON reply; any status other than 200 throws a plain Exception without the
        /// server's detail, so callers must catch it.
        /// </summary>
        public static String login(String username, String password)
        {
            setupClient();
            RestRequest request = new RestRequest("gui-api-token-auth", Method.POST);
            request.RequestFormat = DataFormat.Json;
            request.AddParameter("username", username);
            request.AddParameter("password", password);
            request.AddHeader("AppVersion", MAIN_ASSENBLY_VERSION_STRING);

            IRestResponse response = client.Execute(request);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw new Exception("Login failed");
            }
            TokenObject tokenObject = JsonConvert.DeserializeObject<TokenObject>(response.Content);

            return tokenObject.Token;
        }

        public class TokenObject
        {
            public string Token { get; set; }
        }


        /// <summary>
        /// Builds an authenticated POST in JSON format; the token goes into the Authorization
        /// header with a 'JWT ' prefix.
        /// </summary>
        static RestRequest NewPostRequest(String auth_token, String resource)
        {
            RestRequest req = new RestRequest(resource, Method.POST);
            req.AddHeader("Authorization", "JWT " + auth_token);
            req.AddHeader("AppVersion", MAIN_ASSENBLY_VERSION_STRING);
            req.RequestFormat = DataFormat.Json;
            return req;
        }

        /// <summary>
        /// GET counterpart of NewPostRequest, with the same two headers and no request format.
        /// </summary>
        static RestRequest NewGetRequest(String auth_token, String resource)
        {
            RestRequest req = new RestRequest(resource, Method.GET);
            req.AddHeader("Authorization", "JWT " + auth_token);
            req.AddHeader("AppVersion", MAIN_ASSENBLY_VERSION_STRING);
            return req;
        }

        public static void uploadFileAndCleanup(String jwt_token, QueuedFile qf)
        {
            setupClient();
            string resource = "upload_to_gui/";

            if (UPLOAD_ASYNC) resource += "?async=true";

            RestRequest req = NewPostRequest(jwt_token, resource);
            req.AddFile("upload_file", qf.FilePath);
            // Invoke blocks until the UI thread has run the delegate, so the file shows as
            // Uploading before the request is sent.
            Program.globalForm.Invoke(new MethodInvoker(delegate //works from windows own thread
            {
                qf.CurrentState = QueuedFile.State.Uploading;
                Program.appContext.showInfoBubble("Upload gestartet");
            }));

            // A non-200 status leaves upload null and goes straight to handle_upload_result as a
            // failure. An ASYNC reply only stores the polling URL and starts the recheck timer, so
            // the file stays Uploading until a recheck settles it.
            client.ExecuteAsyncPost<UploadObject>(req, (response, handle) =>
            {
                bool failed = false;
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    failed = true;
                }
                UploadObject upload = failed ? null : JsonConvert.DeserializeObject<UploadObject>(response.Content);

                if (!failed && upload.Status == "ASYNC")
                {
                    Program.globalForm.Invoke(new MethodInvoker(delegate
                    {
                        qf.Url = upload.Url;
                        Program.globalForm.triggerRecheck();
                    }));

                }
                else
                {
                    handle_upload_result(qf, failed, upload);
                }

            }, "POST");
        }

        /// <summary>
        /// Polls the URL stored by an ASYNC upload. IN_PROGRESS leaves the file untouched, so the
        /// next timer tick asks again through recheckFiles; any other status, or an HTTP error,
        /// settles the file.
        /// </summary>
        public static void recheckFileAndCleanup(String jwt_token, QueuedFile qf)
        {
            setupClient();

            RestRequest req = NewGetRequest(jwt_token, qf.Url);

            client.ExecuteAsyncGet<UploadObject>(req, (response, handle) =>
            {
                bool failed = false;
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    failed = true;
                }
                UploadObject upload = failed ? null : JsonConvert.DeserializeObject<UploadObject>(response.Content);

                if (!failed && upload.Status == "IN_PROGRESS")
                {
                    // need to try again after next timout;
                    return;
                }
                else
                {
                    handle_upload_result(qf, failed, upload);
                }

            }, "GET");
        }

        /// <summary>
        /// Treats any status other than exactly "OK" as a failure. For example, ACTION with
        /// ActionNeeded true marks the file Failed and opens upload.Url, while Error with
        /// ActionNeeded false only marks it Failed. upload is null only when uploadFailed arrives
        /// true, and actionNeeded then stays false, so that null is never dereferenced.
        /// </summary>
        private static void handle_upload_result(QueuedFile qf, bool uploadFailed, UploadObject upload)
        {
            bool actionNeeded = false;
            if (!uploadFailed && upload.Status != "OK")
            {
                // need to open browser to user can download bg pdf
                if (upload.ActionNeeded)
                {
                    actionNeeded = true;
                }

                uploadFailed = true;
            }

            if (uploadFailed)
            {
                Program.globalForm.Invoke(new MethodInvoker(delegate
                {
                    qf.CurrentState = QueuedFile.State.Failed;
                    Program.appContext.showInfoBubble("Upload/Analyse fehlgeschlagen");
                    if (actionNeeded)
                    {
                        openInBrowser(upload.Url);
                    }
                }));
            }
            else
            {
                // On success the file is Finished and is removed from the activity list, so
                // recheckFiles stops polling it. The bubble text depends on QuickSend and
                // QuickSendType, and any type other than 2 counts as sent.
                Program.globalForm.Invoke(new MethodInvoker(delegate
                {
                    qf.CurrentState = QueuedFile.State.Finished;
                    Program.appContext.fileDone(qf);
                    Program.globalForm.Invoke(new MethodInvoker(delegate

                    {
                        if (upload.QuickSend)
                        {
                            // 1: send, 2: draft-only
                            if (upload.QuickSendType == 2) { 
                                Program.appContext.showInfoBubble("Dokument wurde als Entwurf abgelegt");
                            } else
                            {
                                Program.appContext.showInfoBubble("Schnellversand abgeschlossen");
                            }
                        }
                        else
                        {
                            Program.appContext.showInfoBubble("Versanddialog wird geöffnet");
                        }
                    }));
                }));

                if (!upload.QuickSend) // no need to (uselesssly) open window for quick-send;
                {
                    openInBrowser(upload.Url);
                }

                // The local file is deleted only on success, after the browser has been opened; a
                // failed file stays on disk.
                File.Delete(qf.FilePath);
            }
        }

        /// <summary>
        /// Opens only absolute http or https URLs; a null, relative or other-scheme value is
        /// dropped without notice, so Process.Start never receives a local path.
        /// </summary>
        private static void openInBrowser(String url)
        {
            Uri uri;
            if (url != null
                && Uri.TryCreate(url, UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                Process.Start(uri.AbsoluteUri);
            }
        }

        /// <summary>
        /// Shape of the JSON reply to both the upload and the recheck requests; the code compares
        /// Status against ASYNC, IN_PROGRESS and OK.
        /// </summary>
        public class UploadObject
        {

            /// <summary>
            /// If Status==Ok, this will be an URL to check out the uploaded document.
            /// If status==ACTION, this will likely link to the page where the user can do what is neccessary.
            /// </summary>
        public string Url { get; set; }

            /// <summary>
            /// Can be: ASYNC, Ok, ACTION, Error, Garbage
            /// </summary>
            public string Status { get; set; }

            /// <summary>
            /// Wether the user can fix the problem (by following link)
            /// </summary>
            public bool ActionNeeded { get; set; }

            /// <summary>
            /// Instant dispatch, no further url/window needed
            /// </summary>
            public bool QuickSend { get; set; }

            /// <summary>
            /// 1: Do quicksend
            /// 2: only draft
            /// </summary>
            [DefaultValue(1)]
            public int QuickSendType { get; set; }

        }

    }
}
