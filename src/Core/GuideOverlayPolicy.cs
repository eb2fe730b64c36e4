/*
 * Builds the ordered list of heading-and-body sections for the guide overlay. The caller's version
 * and key names are inserted into the text. When HotkeyLabelPolicy reports a key as unbound, a
 * chat command or a hint about binding one is used instead. Every other section is fixed text, and
 * the array order is the order in which the sections are returned.
 */
using System.Collections.Generic;

namespace GalsaVia.QoLTweaks.Core;

/// <summary>
/// An immutable heading and body pair for one guide section.
/// </summary>
internal readonly struct GuideSection
{
    internal GuideSection(string heading, string body)
    {
        Heading = heading;
        Body = body;
    }

    internal string Heading { get; }
    internal string Body { get; }
}

internal static class GuideOverlayPolicy
{
    /// <summary>
    /// The version string is inserted as-is, right after a literal "v" in the welcome text.
    /// </summary>
    internal static IReadOnlyList<GuideSection> BuildSections(string version, string qolMenuKeyName, string styleKeyName, string flyKeyName, string sweepKeyName)
    {
        // Bound key names are trimmed before use. An unbound menu or style key is replaced by its
        // slash command, so the sentence still names a way to open that window.
        var menu = HotkeyLabelPolicy.IsUnbound(qolMenuKeyName) ? "/qolmenu" : qolMenuKeyName.Trim();
        var style = HotkeyLabelPolicy.IsUnbound(styleKeyName) ? "/styleui" : styleKeyName.Trim();
        // Fly and sweep become whole sentences, each with its own wording for the unbound case.
        // Fly points to /rebind, and sweep points to its /sweep command.
        var fly = HotkeyLabelPolicy.IsUnbound(flyKeyName) ? "Fly has no key yet; pick one with /rebind fly." : flyKeyName.Trim() + " toggles fly, just for you.";
        var sweep = HotkeyLabelPolicy.IsUnbound(sweepKeyName) ? "/sweep now runs a cleanup right away." : sweepKeyName.Trim() + " runs a cleanup right away.";

        // The "Your keys" body places the four values side by side. The fly and sweep sentences
        // each end with their own full stop, so they read as separate sentences there.
        return new[]
        {
            new GuideSection(
                "Welcome in!",
                $"GalsaVia QoL v{version} adds comfy extras to On-Together. Everything starts with friendly defaults, so you can just play and explore one thing at a time."),
            new GuideSection(
                "Your keys",
                $"{menu} opens the QoL menu. {style} opens Style Helper for names and status. {fly} {sweep} While flying, hold Alt for tiny careful moves and the middle mouse button to turn the camera. Scroll zooms extra close or extra far anytime. Change any key in the menu's Hotkeys section or with /rebind."),
            new GuideSection(
                "Work or Relax",
                "Turn on Performance Overlay, then tap WORK or RELAX beside FPS / PING / RAM. GalsaVia Report shows how your time split. It's a label just for you; your game stats, streaks and rewards never change."),
            new GuideSection(
                "Your extra outfits",
                "The game gives you three outfit styles. GalsaVia adds six more, 4 to 9, right below them, already switched on. Open the avatar screen where you change your look, pick a style from the list, change your look and name it; each style keeps its own outfit, and styles 1 to 3 never change. Prefer the plain list? Turn off Extra Outfit Slots 4-9 in Toggles; your saved outfits stay waiting for you."),
            new GuideSection(
                "Chat that's easier to read",
                "Timestamps, name mentions, copy buttons and safer links. If chat ever looks odd, /chatvanilla puts the normal chat back, then switch things on again one at a time."),
            new GuideSection(
                "Toasts (little notes)",
                "Small notes at the top of your screen for hotkeys, cleanups you start, reconnects, settings and host news, so nothing slips past on a small laptop screen. Like it quiet? Turn Toast Pop-ups off in Toggles."),
            new GuideSection(
                "Keeping things smooth",
                "Automatic Cleanup frees unused game memory every 40 minutes and waits for a quiet moment, never during the game's own autosave. If you drop out, reconnect waits a moment so the host can clear your old spot first; that keeps the player count honest."),
            new GuideSection(
                "Hosts & Helpers",
                "Hosts can add trusted Helpers with /helper add. Hosts and Helpers can send everyone with QoL a quick heads-up with /announce <message>, perfect for restarts or breaks. GalsaVia checks each player's Steam ID with Steam itself, so a look-alike name can't slip past your ban list. Hosts can also kick (/sidkick) and mute a player for everyone (/sidmute), ban someone who rejoined through a reconnect mod, and read the Host journal in Host Tools to see who did what."),
            new GuideSection(
                "Need a hand?",
                "/qol status shows what is on, and typing / lets you browse every command. The QoL menu links the community Discord, and our website is Coming Soon. Made by Robin + Kai = GalsaVia with superpowered neurodivergence ♥")
        };
    }
}
