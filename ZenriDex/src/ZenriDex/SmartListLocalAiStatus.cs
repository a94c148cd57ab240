/*
 * Holds a status record: two flags for a running server and an installed model, plus a free-text
 * detail.
 */
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Windows;
using Dapper;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZenriDex
{
    internal sealed class SmartListLocalAiStatus
    {
        public bool ServerRunning { get; set; }
        public bool ModelInstalled { get; set; }
        public string Detail { get; set; }
    }
}
