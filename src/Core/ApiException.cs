/*
 * A sealed exception that carries only a message string and no inner exception.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MelbeLix.Core;

public sealed class ApiException : Exception
{
    public ApiException(string message) : base(message) { }
}
