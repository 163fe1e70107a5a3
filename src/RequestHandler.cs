using Newtonsoft.Json.Linq;
using NLog;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using RestSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace PatentWaiter
{

    public class RequestHandler
    {

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly RestClient client = new RestClient(WWW_API);
        private PatentJob job;

        private static string WWW_API => Properties.Settings.Default.OpsUrl;
        private static int MAX_TOKEN_UPDATE_TRIES = 3;

        // One source for the handler's whole life, so an Abort also cancels every later page download.
        private readonly CancellationTokenSource downloadSource = new CancellationTokenSource();
        private readonly object processedPagesLock = new object();

        /// <summary>
        /// Constructor for RequestHandler. Requires a patent job as parameter.
        /// </summary>
        /// <param name="job">Patent job that requested the download.</param>
        public RequestHandler(PatentJob job)
        {
            this.job = job;
        }

        /// <summary>
        /// Make an OPS Request.
        /// Checks if AuthenticationManager has a valid token, executes the passed request and handles Access token expiration via tail recursion.
        /// </summary>
        /// <param name="request">The API request.</param>
        /// <param name="tokenUpdateTries">Shouldn't be passed; parameter of recursion function.</param>
        /// <returns>The response of the API request.</returns>
        /// <exception cref="Exception">Exception is thrown after a defined number of retries to update the access token.</exception>
        private RestResponse ExecuteRestRequest(RestRequest request, int tokenUpdateTries = 0)
        {
            // Counting starts at 0, so a request goes out with at most three fresh tokens before
            // this throws. The job is marked as Error first so the failure still shows on it even
            // though the exception carries no message.
            if (tokenUpdateTries == MAX_TOKEN_UPDATE_TRIES)
            {
                job.LogMessage($"Unable to request new Access Token after {MAX_TOKEN_UPDATE_TRIES} tries.", LogLevel.Error);
                job.Status = PatentJob.JobStatus.Error;
                throw new Exception();
            }

            request.AddOrUpdateHeader("Authorization", $"Bearer {AuthenticationManager.Instance.AccessToken}");
            var response = client.Execute(request);

            // If the request is not successful due to a bad request, just retry with a new token
            if (response.StatusCode == HttpStatusCode.BadRequest)
            {
                if (tokenUpdateTries == 0)
                {
                    logger.Log(LogLevel.Warn, "Access Token expired. Requesting new one...");
                }
                AuthenticationManager.Instance.UpdateToken();
                // The same request object is reused, and AddOrUpdateHeader above replaces the old
                // Bearer value instead of adding a second Authorization header.
                return ExecuteRestRequest(request, tokenUpdateTries + 1);
            }

            // Only reached on a non-400 response, so this logs success after a refresh even when
            // the retried request itself failed with another status.
            if (tokenUpdateTries > 0)
            {
                logger.Log(LogLevel.Info, "Successfully requested new access token!");
            }

            return response;
        }

        /// <summary>
        /// Try to find a WO Number for a given patent number.
        /// This method might access the OPS API multiple times, if the returned data as ambigious patent references.
        /// </summary>
        /// <param name="patent">The originally requested patent number.</param>
        /// <param name="woNumber">The outputted WO Number (Empty if output is false.)</param>
        /// <returns>True if output found, false otherwise.</returns>
        public bool TryFindWoNumber(PatentNumber patent, out PatentNumber woNumber)
        {
            // The out value starts as the input number so callers get something defined when the
            // lookup fails.
            woNumber = patent;

            RestRequest request = new RestRequest($"rest-services/published-data/publication/docdb/{patent.CountryCode}.{patent.Number}.{patent.KindCode}/equivalents");
            request.AddHeader("Accept", "application/json");
            RestResponse response = ExecuteRestRequest(request);

            if (Properties.Settings.Default.DebugMode)
            {
                LogResponseContent(response);
            }

            if (!response.IsSuccessful)
            {
                if (response.Content.Contains("CLIENT.AmbiguousRequest"))
                {
                    // if the patent number we requested leads to a couple responses, OPS will understand that and will ask us which one we meant with an AmbigousRequest error. in the error response, OPS notes the responses it found in an xml tag 
                    string resolution = Regex.Match(response.Content, @"<resolution>(?<resolution>.+)</resolution>").Groups["resolution"].Value.Split('/')[2];
                    // Recursion ends only when OPS stops answering with AmbiguousRequest for the
                    // resolved number.
                    return TryFindWoNumber(PatentNumber.FromString(resolution), out woNumber);
                }
                else
                {
                    return false;
                }
            }

            JObject o;
            try
            {
                o = JObject.Parse(response.Content);
            }
            catch
            {
                // A body that is not JSON counts as "no WO number" rather than an error.
                return false;
            }
            JToken root = o["ops:world-patent-data"]["ops:equivalents-inquiry"]["ops:inquiry-result"];

            // token can be an array, or if only 1 result exists, its an object inside the tree (for some reason)
            // normally, we get an array, so we just go with it
            if (root.Type == JTokenType.Array)
            {
                // look in the array for the WO number to get to the current version
                foreach (JToken entry in root)
                {
                    string actualPatentNumber = entry["publication-reference"]["document-id"]["doc-number"]["$"].ToString();
                    if (actualPatentNumber.StartsWith("WO"))
                    {
                        woNumber = PatentNumber.FromString(actualPatentNumber);
                        // The equivalents response gives only the document number, so the kind
                        // code of the requested patent is carried over.
                        woNumber.KindCode = patent.KindCode;
                        return true;
                    }
                }
            }
            // if the response is an object, it should only hold one result, which we use to find the WO number too
            else
            {
                string actualPatentNumber = root["publication-reference"]["document-id"]["doc-number"]["$"].ToString();
                if (actualPatentNumber.StartsWith("WO"))
                {
                    woNumber = PatentNumber.FromString(actualPatentNumber);
                    woNumber.KindCode = patent.KindCode;
                    return true;
                }
            }
            // Equivalents exist, but none is a WO publication.
            return false;
        }

        /// <summary>
        /// Get all different kindcodes (A1, A2, A9, ...) of some patent, as defined in the OPS documentation (docs.epo.org)
        /// </summary>
        /// <param name="patent">The requested patent number.</param>
        /// <returns>An array of all available kindcodes.</returns>
        public string[] GetKindcodes(PatentNumber patent)
        {
            // The kind code is left out on purpose so the family response lists every publication
            // of this number.
            RestRequest request = new RestRequest($"rest-services/family/publication/docdb/{patent.CountryCode}.{patent.Number}");
            request.AddHeader("Accept", "application/json");
            RestResponse response = ExecuteRestRequest(request);

            if (Properties.Settings.Default.DebugMode)
            {
                LogResponseContent(response);
            }

            if (!response.IsSuccessful)
            {
                // OPS answers 413 when the family is too large; adding the kind code narrows the
                // query to one member.
                if (response.StatusCode == HttpStatusCode.RequestEntityTooLarge)
                {
                    // If a request was too large: retry with kind code in url 
                    // examples: 
                    //    Request failed (too large): https://ops.epo.org/3.2/rest-services/family/publication/docdb/US.2009279819
                    //    Request success: https://ops.epo.org/3.2/rest-services/family/publication/docdb/US.2009279819.A1
                    request = new RestRequest($"rest-services/family/publication/docdb/{patent.CountryCode}.{patent.Number}.{patent.KindCode}");
                    request.AddHeader("Accept", "application/json");
                    response = ExecuteRestRequest(request);

                    if (!response.IsSuccessful)
                    {
                        job.LogMessage($"Request was not successful. Error code: {(int)response.StatusCode}", LogLevel.Error);
                        return new string[] { };
                    }
                }
                else if (response.StatusCode == HttpStatusCode.Forbidden && response.Content.Contains("RobotDetected"))
                {
                    job.LogMessage("Request was rejected by the EPO server to prevent spam. Try again in a couple minutes.", LogLevel.Error);
                    return new string[] { };
                }
                else
                {
                    job.LogMessage($"Request was not successful. Error code: {(int)response.StatusCode}", LogLevel.Error);
                    return new string[] { };
                }
            }

            JObject o;
            try
            {
                o = JObject.Parse(response.Content);
            }
            catch
            {
                job.LogMessage("No results found for patent number.", LogLevel.Error);
                return new string[] { };
            }
            JToken root = o["ops:world-patent-data"]["ops:patent-family"]["ops:family-member"];

            List<string> kindCodes = new List<string>();

            // token can be an array, or if only 1 result exists, its an object inside the tree (for some reason)
            // normally, we get an array, which holds all kindcodes
            if (root.Type == JTokenType.Array)
            {
                // each token in the array corresponds to one kind code
                foreach (JToken entry in root)
                {
                    // Only the first document-id of each member is read, and its country and kind
                    // are taken from it.
                    string kindCode = entry["publication-reference"]["document-id"].First["kind"]["$"].ToString();
                    string countryCode = entry["publication-reference"]["document-id"].First["country"]["$"].ToString();

                    // its only interesting, if the kind codes is from the requested country
                    if (countryCode == patent.CountryCode && !kindCodes.Contains(kindCode))
                    {
                        kindCodes.Add(kindCode);
                    }
                }
            }
            // if the response is an object, it should only hold one result, which holds the requested kind code
            else
            {
                // With a single member the country is not checked, so its kind code is returned
                // whatever its country.
                kindCodes.Add(root["publication-reference"]["document-id"].First["kind"]["$"].ToString());
            }

            return kindCodes.ToArray();
        }

        /// <summary>
        /// Get the available page count for some patent number.
        /// </summary>
        /// <param name="patent">The requested patent number.</param>
        /// <param name="kindCode">The requested kind code as string. If this isn't passed (only a kind code isnt negligible), the kind code of the patent number will be used</param>
        /// <returns>The page count, if successful. -1 otherwise.</returns>
        public int GetPageCount(PatentNumber patent, string kindCode = "")
        {
            // The empty string means "use the patent's own kind code".
            if (kindCode == "")
            {
                kindCode = patent.KindCode;
            }

            RestRequest request = new RestRequest($"rest-services/published-data/publication/docdb/{patent.CountryCode}.{patent.Number}.{kindCode}/images");
            request.AddHeader("Accept", "application/json");
            RestResponse response = ExecuteRestRequest(request);
            
            if (Properties.Settings.Default.DebugMode)
            {
                LogResponseContent(response);
            }

            if (!response.IsSuccessful)
            {
                if (response.StatusCode == HttpStatusCode.Forbidden && response.Content.Contains("RobotDetected"))
                {
                    job.LogMessage("Request was rejected by the EPO server to prevent spam. Try again in a couple minutes.", LogLevel.Error);
                    return -1;
                }
                // When there is no <message> tag, the match is empty and this logs an empty
                // message rather than reaching the catch.
                try
                {
                    job.LogMessage($"OPS server returned: {Regex.Match(response.Content, @"<message>(?<msg>.+)</message>").Groups["msg"]}", LogLevel.Error);
                }
                catch
                {
                    job.LogMessage($"Request was not successful. Error code: {(int)response.StatusCode}", LogLevel.Error);
                }
                return -1;
            }

            JObject o;
            try
            {
                o = JObject.Parse(response.Content);
            }
            catch
            {
                job.LogMessage($"Found no available documents.", LogLevel.Error);
                return -1;
            }
            JToken root = o["ops:world-patent-data"]["ops:document-inquiry"]["ops:inquiry-result"]["ops:document-instance"];

            int pageCount;

            // root can be an array, or if only 1 result exists, its an object inside the tree (for some reason)
            // normally, we get an array, so we just go with it
            if (root.Type == JTokenType.Array)
            {
                // we get an array of different documents which can be found for this patent number. we choose the FullDocument one
                JToken fullDocument = root.Children().FirstOrDefault(c => c["@desc"].ToString() == "FullDocument");
                if (fullDocument == null)
                {
                    // None of the documents is a full document, so there are no pages to download.
                    return -1;
                }
                pageCount = int.Parse(fullDocument["@number-of-pages"].ToString());
            }
            else
            {
                // here we get the only document available
                if (root["@desc"].ToString() == "FullDocument")
                {
                    pageCount = int.Parse(root["@number-of-pages"].ToString());
                }
                else
                {
                    // The only document is not a full document, so there are no pages to download.
                    return -1;
                }
            }

            // return read page count
            return pageCount;
        }

        /// <summary>
        /// Download some patent number's full document.
        /// Has to be called after checking the page count, otherwise the function won't work. 
        /// </summary>
        /// <param name="patent">The requested patent number.</param>
        /// <param name="pageCount">The requested page count. If this isn't passed (only if the kind code is passed), the page count of the patent number will be used</param>
        /// <param name="kindCode">The requested kind code as string. If this isn't passed (only a page count isnt negligible), the kind code of the patent number will be used</param>
        /// <returns>True if the operation was successful. Fals otherwise.</returns>
        public bool DownloadPages(PatentNumber patent, int pageCount, string kindCode = "")
        {
            if (kindCode == "")
            {
                kindCode = patent.KindCode;
            }

            // One task per page; page i is stored at index i-1, which keeps the merged PDF in page
            // order.
            Task<RestResponse>[] tasks = new Task<RestResponse>[pageCount];

            for (int i = 1; i <= pageCount; i++)
            {
                RestRequest request = new RestRequest($"rest-services/published-data/images/{patent.CountryCode}/{patent.Number}/{kindCode}/fullimage");
                request.AddHeader("Accept", "application/pdf");

                // OPS API takes the page argument not in the url but as header
                request.AddHeader("X-OPS-Range", i.ToString());

                // The token is set once here without ExecuteRestRequest, so an expired token is
                // not refreshed for page downloads.
                request.AddHeader("Authorization", $"Bearer {AuthenticationManager.Instance.AccessToken}");

                tasks[i - 1] = client.ExecuteAsync(request, downloadSource.Token);
                // These continuations run on pool threads, so the lock keeps two pages finishing at
                // once from losing a count.
                tasks[i - 1].ContinueWith(t =>
                {
                    lock (processedPagesLock)
                    {
                        job.ProcessedPages += 1;
                    }
                });
            }

            // A cancelled request or a faulted task makes WaitAll throw an AggregateException.
            Task.WaitAll(tasks);
            PdfDocument newDocument = new PdfDocument();
            // The first failed page stops the whole merge, and nothing is saved.
            foreach (var task in tasks)
            {
                if (!task.Result.IsSuccessful)
                {
                    if (task.Result.StatusCode == HttpStatusCode.Forbidden && task.Result.Content.Contains("RobotDetected"))
                    {
                        job.LogMessage("Request was rejected by the EPO server to prevent spam. Try again in a couple minutes.", LogLevel.Error);
                        return false;
                    }
                    job.LogMessage($"Request was not successful. Error code: {(int)task.Result.StatusCode}", LogLevel.Error);
                    logger.Error("Download pages failed: " + task.Result.Content);
                    return false;
                }

                // read ready content
                MemoryStream pdfStream = new MemoryStream(task.Result.RawBytes);
                PdfDocument oldDocumentPage = PdfReader.Open(pdfStream, PdfDocumentOpenMode.Import);

                // Each response is a one-page PDF, so only its first page is copied.
                PdfPage oldPage = oldDocumentPage.Pages[0];
                newDocument.AddPage(oldPage);


                oldDocumentPage.Close();
                pdfStream.Close();
            }

            // The file name is built from country, number and kind, for example EP_1234567_A1.pdf,
            // so a later download of the same document overwrites the earlier file.
            String fileName = patent.CountryCode + "_" + patent.Number + "_" + kindCode + ".pdf";

            newDocument.Save(Path.Combine(Properties.Settings.Default.PdfDownloadPath, fileName));
            job.PdfPath = Path.Combine(Properties.Settings.Default.PdfDownloadPath, fileName);

            return true;
        }

        /// <summary>
        /// Abort the rest operation (downloading patent). Used to cancel the process after user aborted the job.
        /// </summary>
        public void Abort()
        {
            // Cancels the page download that is running, if any, and every one that comes after.
            downloadSource.Cancel();
        }

        /// <summary>
        /// Log a response from the OPS at debug level.
        /// </summary>
        /// <param name="response">The response from the execution of an OPS request.</param>
        /// <param name="methodName">The method name that called this method. Shouldn't be passed.</param>
        private void LogResponseContent(RestResponse response, [CallerMemberName] string methodName = null)
        {
            // The caller's name is filled in by the compiler, so each debug line shows which
            // lookup produced it.
            logger.Log(LogLevel.Debug, methodName + ": Request=" + client.BuildUri(response.Request) + ";Response=" + response.Content);
        }



    }
}
