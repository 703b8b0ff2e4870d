/*
 * Services expose a single event signalling that the session has expired.
 */
using System;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace NorsaDex.Services
{
    public interface IServiceBase
    {
        event EventHandler OnSessionExpired;
    }
}
