/*
 * Holds two helpers for job handling. One reports a job's status to the central server's
 * UpdateJobStatus endpoint and tells the caller whether the server accepted it; the other maps a
 * retry count to a wait in seconds.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Quartz;
using SuperbugV2.Driver;
using SuperbugV2.ViewModel;

namespace SuperbugV2.Utils
{
    public class Utility
    {
        private readonly AppSettings _settings;
        private readonly HttpClient _httpClient;
        private readonly IScheduler _scheduler;
        private readonly LoggingDriver _logger;

        public Utility(AppSettings settings, IHttpClientFactory factory, IScheduler scheduler)
        {
            _settings = settings;
            _httpClient = factory.CreateClient("DefaultClient");
            _scheduler = scheduler;
            _logger = new LoggingDriver(settings);
        }

        /// <summary>
        /// Returns true only when the HTTP call succeeds and the parsed body's Status equals 200. A
        /// non-success status code, an exception, a body that parses to null or any other Status
        /// yields false.
        /// </summary>
        public async Task<bool> CSCUpdateJobStatusAsync(long jobId, string status, string errorMsg, int? retryCount)
        {
            // create callback obj
            List<ConfigurationJobStatusVM> list = new()
            {
                new ConfigurationJobStatusVM
                {
                    // The job id goes into the single status item, so the API always receives a
                    // one-element array.
                    Id = jobId,
                    Status = status,
                    RetryCount = retryCount,
                    LastError = errorMsg
                }
            };

            // These settings apply only to parsing the response; the request body is serialized
            // without them.
            var jsonSettings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore, // Ignores null values when serializing/deserializing
                DefaultValueHandling = DefaultValueHandling.Ignore,
                ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver(),
            };

            try
            {
                // make Api call
                var jsonContent = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(list), Encoding.UTF8, "application/json");

                string apiUrl = _settings.CentralServerURL + "DataManagerExternal/UpdateJobStatus";

                HttpResponseMessage response = await _httpClient.PostAsync(apiUrl, jsonContent);

                // A non-2xx code throws here and is handled by the catch, which logs and then
                // falls through to return false.
                response.EnsureSuccessStatusCode();
                var responseContent = await response.Content.ReadAsStringAsync();

                Console
                    .WriteLine(
                        $"📌 API Response: {responseContent}");

                // Deserialize the response
                var apiResponse = JsonConvert.DeserializeObject<ConfigurationJobApiResponse>(responseContent,
                    jsonSettings);

                if (apiResponse != null)
                {
                    if (apiResponse.Status == 200)
                    {
                        Console.WriteLine($"Successfully call CSC update job status Api to {status}.");
                        return true;
                    }
                    else
                    {
                        Console.WriteLine($"Failed call CSC update job status Api to {status}.");
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine($"Error calling CSC update job status Api: {e}");
                await this._logger.LogErrorAsync("Call CSC update job status Api", e.Message);
            }

            // Reached after an exception or when the response body deserializes to null.
            return false;
        }

        /// <summary>
        /// Only counts 2 and 3 map to a wait: 2 gives 30 and 3 gives 120 (2 * 60), while any other
        /// count, such as 1 or 4, gives 0.
        /// </summary>
        public int RetryAutoRecovery(int retryCount)
        {
            //30sec, 2min
            int retryIntervalSec = 0;
            switch (retryCount)
            {
                case 2:
                    retryIntervalSec = 30;
                    break;

                case 3:
                    retryIntervalSec = 2 * 60;
                    break;

                default:
                    break;
            }

            return retryIntervalSec;
        }
    }
}
