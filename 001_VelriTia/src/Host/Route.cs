/*
 * Pairs a path with the handler that turns an HttpListenerRequest into a Result; Program's routes
 * table is built from these pairs.
 */
using System;
using System.Net;

namespace VelriTia.Host
{
    public class Route
    {
        public Route()
        {
        }

        public Route(string path, Func<HttpListenerRequest, VelriTia.Host.Models.Result> method)
        {
            Path = path;
            Method = method;
        }

        public string Path { get; set; }
        public Func<HttpListenerRequest, VelriTia.Host.Models.Result> Method { get; set; }
    }
}
