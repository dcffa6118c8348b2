/*
 * Lazily creates one HttpClient with a 120-minute timeout on first access and hands back that same
 * instance on every later access.
 */
using System;
using System.Net.Http;

namespace SyteRio
{
    internal static class AppHolder
    {
        private static HttpClient _client = null;
        internal static HttpClient HttpClient
        {
            get
            {
                if (_client == null)
                {
                    _client = new HttpClient();
                    _client.Timeout = TimeSpan.FromMinutes(120);
                }

                return _client;
            }
        }
    }
}
