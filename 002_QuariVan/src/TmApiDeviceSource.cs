using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json.Linq;

namespace QuariVan
{
    /// <summary>
    /// Reads the IMEIs of a routing target's enabled devices from that target's TM API instead
    /// of its database: a GET of the configured ApiUrl, with basic authentication when a user is
    /// set, answered by a JSON array of IMEI strings.
    /// </summary>
    public sealed class TmApiDeviceSource : IDisposable
    {
        private readonly HttpClient _http = new HttpClient();
        private readonly string _apiUrl;

        public TmApiDeviceSource(string apiUrl, string user, string password)
        {
            _apiUrl = apiUrl;
            if (!string.IsNullOrEmpty(user))
            {
                _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password)));
            }
        }

        /// <summary>
        /// Throws when the API cannot be reached or answers with an error, so that
        /// DeviceMembership keeps its previous set.
        /// </summary>
        public IEnumerable<string> LoadImeis()
        {
            // Synchronous, as DeviceMembership loads on its own timer thread.
            using (HttpResponseMessage response = _http.Send(new HttpRequestMessage(HttpMethod.Get, _apiUrl)))
            {
                response.EnsureSuccessStatusCode();
                using (var reader = new StreamReader(response.Content.ReadAsStream()))
                {
                    return JArray.Parse(reader.ReadToEnd()).Select(imei => (string)imei).ToList();
                }
            }
        }

        public void Dispose()
        {
            _http.Dispose();
        }
    }
}
