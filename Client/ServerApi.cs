using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

namespace Perimeter.Client
{
    // One open room, as the server's /rooms endpoint reports it.
    [Serializable]
    public sealed class RoomListing
    {
        public string code;
        public string hostName;
        public int players;
        public int maxPlayers;
        public string phase;
        public int wave;
        public double seed;
    }

    [Serializable]
    public sealed class FieldLogEntry
    {
        public string tag;
        public string date;
        public string text;
    }

    [Serializable]
    public sealed class ShellMessage
    {
        public string text;
        public string level;
        public string updatedAt;
    }

    // The shell feed as the server serves it: the commit it is running, the field log, and the
    // operator's message.
    [Serializable]
    public sealed class ShellFeed
    {
        public string commit;
        public FieldLogEntry[] fieldLog;
        public ShellMessage message;

        public bool HasMessage { get { return message != null && !string.IsNullOrEmpty(message.text); } }
    }

    [Serializable]
    internal sealed class RoomListResponse
    {
        public RoomListing[] rooms;
    }

    // The server's HTTP surface: the room listing and the shell feed. Paths are relative to the
    // socket endpoint's origin, whichever scheme it uses.
    public static class ServerApi
    {
        public const string RoomListPath = "/rooms";
        public const string ShellPath = "/shell";

        public static string HttpOriginOf(string socketEndpoint)
        {
            string origin = (socketEndpoint ?? "").TrimEnd('/');
            // Scheme matching ignores case; any other scheme passes through unchanged.
            if (origin.StartsWith("wss:", StringComparison.OrdinalIgnoreCase)) return "https:" + origin.Substring(4);
            if (origin.StartsWith("ws:", StringComparison.OrdinalIgnoreCase)) return "http:" + origin.Substring(3);
            return origin;
        }

        public static async Task<RoomListing[]> ListRooms(string endpoint)
        {
            string body = await Get(HttpOriginOf(endpoint) + RoomListPath, "room list");
            // A missing rooms field gives an empty array, never null.
            return JsonUtility.FromJson<RoomListResponse>(body)?.rooms ?? new RoomListing[0];
        }

        public static async Task<ShellFeed> FetchShell(string endpoint)
        {
            string body = await Get(HttpOriginOf(endpoint) + ShellPath, "shell");
            // commit and fieldLog are never null after this; message may still be null, which
            // HasMessage allows for.
            var shell = JsonUtility.FromJson<ShellFeed>(body) ?? new ShellFeed();
            shell.commit = shell.commit ?? "";
            shell.fieldLog = shell.fieldLog ?? new FieldLogEntry[0];
            return shell;
        }

        // A GET that throws unless the request succeeds outright. `what` names the content in the
        // failure message.
        private static Task<string> Get(string url, string what)
        {
            var tcs = new TaskCompletionSource<string>();
            var request = UnityWebRequest.Get(url);
            // Always fetch a fresh copy.
            request.SetRequestHeader("Cache-Control", "no-store");
            // The request is disposed exactly once, inside the completion handler, whatever the
            // outcome.
            request.SendWebRequest().completed += _ =>
            {
                try
                {
                    // Anything but Success, HTTP error statuses included, faults the task with the
                    // status code and error text.
                    if (request.result != UnityWebRequest.Result.Success)
                    {
                        tcs.TrySetException(new Exception($"{what} request failed ({request.responseCode} {request.error})"));
                        return;
                    }
                    tcs.TrySetResult(request.downloadHandler.text);
                }
                finally { request.Dispose(); }
            };
            return tcs.Task;
        }
    }
}
