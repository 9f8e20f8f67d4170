/*
 * Sends every player-facing message through Show, which picks by kind where the text goes: the
 * chat log, a top-left or centre on-screen line, or the guild window's error or info status. Guild
 * chat uses the local guild's colour and falls back to a fixed hex when there is no guild. Chat
 * lines strip angle brackets from the text, so it can't open rich-text tags there. On-screen lines
 * show the text unchanged, except for errors.
 */
using UnityEngine;

namespace GalbeBex.Guilds;

public enum MsgKind { Info, Notice, Center, Error, GuildChat, Motd }

/// <summary>
/// One place for everything the player gets told: the scrolling chat,
/// the on-screen messages, and the guild window's status lines.
/// </summary>
public static class Notify
{
    public static void Show(MsgKind kind, string text)
    {
        switch (kind)
        {
            case MsgKind.GuildChat:
            {
                var g = GuildClient.Mine;
                string hex = g != null ? g.ColorHex : "88CCFF";
                ChatLine("<color=#" + hex + ">[Guild] " + Util.Esc(text) + "</color>");
                break;
            }
            case MsgKind.Notice:
                ChatLine("<color=#C8B78A>[Guild] " + Util.Esc(text) + "</color>");
                Hud(MessageHud.MessageType.TopLeft, text);
                break;
            case MsgKind.Motd:
                ChatLine("<color=#E8C95A>[Message of the day] " + Util.Esc(text) + "</color>");
                Hud(MessageHud.MessageType.Center, text);
                break;
            case MsgKind.Center:
                ChatLine("<color=#E8C95A>[Guild] " + Util.Esc(text) + "</color>");
                Hud(MessageHud.MessageType.Center, text);
                break;
            case MsgKind.Error:
                Hud(MessageHud.MessageType.Center, "<color=#FF7060>" + Util.Esc(text) + "</color>");
                // Errors skip the chat log; they are kept in LastError for the guild window to
                // display.
                GuildWindow.LastError = text;
                break;
            // Info and any other unlisted kind go top-left and into LastInfo.
            default:
                Hud(MessageHud.MessageType.TopLeft, text);
                GuildWindow.LastInfo = text;
                break;
        }
    }

    public static void ChatLine(string rich)
    {
        // When the UI instance doesn't exist yet, the line is simply not shown.
        if (Chat.instance != null) Chat.instance.AddString(rich);
    }

    private static void Hud(MessageHud.MessageType t, string text)
    {
        if (MessageHud.instance != null)
            MessageHud.instance.ShowMessage(t, text, 0, null, false, true);
    }
}
