using System.Collections.Generic;
using Perimeter.Client.Game;

namespace Perimeter.Client.Hud
{

/// <summary>Who a pause waits on, and the copy for it.</summary>
public static class PauseRules
{
    /// <summary>Members that are disconnected or not yet loaded.</summary>
    public static void Missing(IReadOnlyList<SessionMember> members, List<SessionMember> into)
    {
        // The caller owns the list, which is cleared and reused here.
        into.Clear();
        for (var i = 0; i < members.Count; i++)
        {
            // A member both disconnected and unloaded is added only once.
            if (!members[i].Connected || !members[i].Loaded)
            {
                into.Add(members[i]);
            }
        }
    }

    /// <summary>State word for the modal list: disconnect outranks load percentage.</summary>
    public static string WaitState(in SessionMember m)
    {
        // A disconnected member reads Disconnected even if already loaded.
        if (!m.Connected)
        {
            return "Disconnected";
        }
        return m.Loaded ? "Ready" : Copy.PauseLoading(m.LoadPercent);
    }

    /// <summary>
    /// Any other reason, null included, reads as Resuming.
    /// </summary>
    public static string Title(string reason) => reason switch
    {
        "waiting" => "Waiting for player",
        "manual" => "Paused",
        _ => "Resuming",
    };
}
}
