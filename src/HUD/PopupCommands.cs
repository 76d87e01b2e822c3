/*
 * Adds a console command that lines up HUD popup samples and passes them one at a time to the
 * notification feed's Preview method. The constructor remembers any command already stored under
 * the same name. Dispose puts that command back only if the registry entry is still this instance.
 * Run checks the argument, clears the feed and the queue, then refills the queue. The owner must
 * call Tick repeatedly to work through the queue at 4.6-second intervals, pausing while the
 * console or HUD is hidden and dropping the queue if the local player object changes. Status lines
 * go to the console and to the Unity log.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Ironbound.HUD;

/// <summary>Client-side showcase for the exact on-screen popup presenter.</summary>
internal sealed class PopupCommands : IDisposable
{
    private const string Name = "ironbound_popup";
    /// <summary>
    /// Serves as both the validation list and the tab-completion list; "all" and "clear" are
    /// control words, so "all" expands to the other 14 entries.
    /// </summary>
    private static readonly string[] Kinds = {
        "pickup", "unlock", "rested", "wet", "warning", "skill", "milestone", "system",
        "blocked", "failure", "death", "discovery", "power", "day", "all", "clear",
    };
    /// <summary>
    /// GetValue(null) in Registry shows this is a static field, so one dictionary holds every
    /// terminal's commands.
    /// </summary>
    private static readonly FieldInfo Commands = AccessTools.Field(typeof(Terminal), "commands");
    private static readonly MethodInfo Refresh = AccessTools.Method(typeof(Terminal), "updateCommandList");
    private readonly NotificationFeed feed;
    private readonly Terminal.ConsoleCommand command;
    private readonly Terminal.ConsoleCommand previous;
    private readonly Queue<string> pending = new();
    /// <summary>
    /// Captured in Run so Tick can spot a world reload or a character change by comparing
    /// references.
    /// </summary>
    private Player previewPlayer;
    private int total;
    /// <summary>
    /// Uses unscaled time, so sample spacing does not depend on the game's time scale.
    /// </summary>
    private float next;

    internal PopupCommands(NotificationFeed feed)
    {
        this.feed = feed;
        // Read before the new command is built; Dispose later puts this entry back, and it stays
        // null when the name was free.
        Registry.TryGetValue(Name, out previous);
        command = new Terminal.ConsoleCommand(Name,
            "[type] Preview Ironbound popups; close F5 to play. No gameplay changes.", _ => Run(_),
            false, false, false, false, false, false,
            () => new List<string>(Kinds), false, false, false);
        RefreshConsole();
    }

    private static Dictionary<string, Terminal.ConsoleCommand> Registry =>
        (Dictionary<string, Terminal.ConsoleCommand>)Commands.GetValue(null);

    private static void RefreshConsole()
    {
        if (Console.instance) Refresh.Invoke(Console.instance, null);
    }

    private void Run(Terminal.ConsoleEventArgs args)
    {
        // Trimming and lower-casing let " ALL " match "all"; empty input fails the lookup and
        // prints usage.
        string kind = args.ArgsAll.Trim().ToLowerInvariant();
        if (Array.IndexOf(Kinds, kind) < 0)
        {
            args.Context.AddString("Usage: ironbound_popup <" + string.Join("|", Kinds) + ">");
            args.Context.AddString("UI previews only. 'all' plays each sample in sequence; 'clear' cancels them.");
            return;
        }
        if (!Player.m_localPlayer || !feed.Active)
        {
            args.Context.AddString("Load a world and select Ironbound notifications in settings first.");
            return;
        }

        // A new request replaces any queued or on-screen preview instead of adding to it.
        pending.Clear();
        feed.Preview("clear");
        if (kind == "clear")
        {
            args.Context.AddString("Popup previews cleared.");
            return;
        }
        if (kind == "all")
        {
            foreach (string sample in Kinds) if (sample != "all" && sample != "clear") pending.Enqueue(sample);
        }
        else pending.Enqueue(kind);

        previewPlayer = Player.m_localPlayer;
        total = pending.Count;
        // The first sample waits 0.25 seconds, which gives time to close the console before Tick's
        // visibility check.
        next = Time.unscaledTime + 0.25f;
        args.Context.AddString("Close F5 to preview " + kind + ": " + total + " sample(s), one every 4.6 seconds. Reopening F5 pauses playback.");
    }

    internal void Tick()
    {
        if (pending.Count == 0) return;
        // Reference comparison catches a fresh Player object created after a reload.
        if (!Player.m_localPlayer || Player.m_localPlayer != previewPlayer)
        {
            pending.Clear();
            Report("Preview cancelled: the player/world changed.");
            return;
        }
        // Never feed hidden UI; retry shortly once it is visible again.
        if (Console.IsVisible() || Hud.IsUserHidden() || !feed.Active)
        {
            next = Time.unscaledTime + 0.25f;
            return;
        }
        if (Time.unscaledTime < next) return;

        // Peek comes before Preview, so a sample that throws is still at the head when the catch
        // clears the whole queue.
        string kind = pending.Peek();
        try
        {
            feed.Preview(kind);
            pending.Dequeue();
            // Example: with "all", total is 14; after the first dequeue, 13 remain, giving
            // "Preview 1/14: pickup; next: unlock in 4.6s."
            Report("Preview " + (total - pending.Count) + "/" + total + ": " + kind +
                   (pending.Count == 0 ? " (sequence complete)." : "; next: " + pending.Peek() + " in 4.6s."));
        }
        catch (Exception e)
        {
            pending.Clear();
            Report("Preview failed at " + kind + "; see BepInEx/LogOutput.log.");
            Debug.LogException(e);
        }
        // Runs after both success and failure; after a failure the queue is empty, so Tick returns
        // at the first check.
        next = Time.unscaledTime + 4.6f;
    }

    private static void Report(string text)
    {
        if (Console.instance) { Console.instance.AddString("[Ironbound] " + text); }
        Debug.Log("[Ironbound] " + text);
    }

    public void Dispose()
    {
        pending.Clear();
        // Restores only when the entry is still ours, so a command registered later by something
        // else is left alone.
        if (Registry.TryGetValue(Name, out var current) && ReferenceEquals(current, command))
        {
            if (previous != null) Registry[Name] = previous; else Registry.Remove(Name);
            RefreshConsole();
        }
    }
}
