/*
 * Holds a fixed, hard-coded list of supporter transactions, each built from four strings: a
 * timestamp text, a display name, a message and an amount written as decimal text. The timestamp
 * strings differ in format: some include a time of day and a zone suffix, and others give only the
 * calendar part. Some messages are empty strings rather than null. Entries appear in the order
 * they are written.
 */
using System.Linq;

using GalsaVia.QoLTweaks.Core;

namespace GalsaVia.QoLTweaks.Data
{
    /// <summary>
    /// Static holder with no logic; callers read the array directly.
    /// </summary>
    internal static class SupporterLedgerData
    {
        /// <summary>
        /// The same display name can appear in several entries, each a separate transaction, so any
        /// per-supporter total or count has to group entries by name. Amounts stay as text with two
        /// decimal places and are not parsed here. Anything that sorts by time must handle both
        /// timestamp formats, because they are plain strings and not parsed values.
        /// </summary>
        public static readonly SupporterTransaction[] Transactions =
        {
            new SupporterTransaction("2026-07-06 21:12 UTC", "Tidepool", "Thank you for all of your constant hard work in creating mods for On Together and maintaining such a positive, safe, and  supportive server for everyone. ", "20.00"),
            new SupporterTransaction("2026-07-15 00:58 UTC", "Quill", "Share with Maple!!!", "20.00"),
            new SupporterTransaction("2026-07-15 20:58 UTC", "Anon", "Thank you for your mods!! Wishing you the best! :)", "10.00"),
            new SupporterTransaction("2026-07-17 22:55 UTC", "Fennel", "Thanks for hosting a great community, made many friends thanks to you", "5.00"),
            new SupporterTransaction("2026-07-17 23:06 UTC", "Sparrow", "Thanks for giving me a lil community to work with <3", "2.00"),
            new SupporterTransaction("2026-07-17 23:26 UTC", "mimo", "thank you for all you've done in the OT community!! we appreciate you!!", "20.00"),
            new SupporterTransaction("2026-07-17 23:29 UTC", "Hollyhock", "Thank you for this little world. I'm new to it, but I already feel at home <3", "2.00"),
            new SupporterTransaction("2026-07-17 23:29 UTC", "cloudberry", "", "50.00"),
            new SupporterTransaction("2026-07-17 23:34 UTC", "cloudberry", "", "50.00"),
            new SupporterTransaction("2026-07-17 23:50 UTC", "cloudberry", "", "20.00"),
            new SupporterTransaction("2026-07-18 00:04 UTC", "Starglimmer", "You do amazing work! <3 Appreciate it.", "50.00"),
            new SupporterTransaction("2026-07-18 00:10 UTC", "QuietOne", "For the price of an average coffee from a certain barnes and noble-affiliated cafe, it's worth contributing even a little to someone who is doing something so big for the community.", "10.00"),
            new SupporterTransaction("2026-07-18 00:49 UTC", "Tidepool", "It's not about the mods. You've created a community. ", "50.00"),
            new SupporterTransaction("2026-07-18 01:16 UTC", "cloudberry", "<333", "2.00"),
            new SupporterTransaction("2026-07-18 01:25 UTC", "Vexen", "Look at you, building communities and stuff! Hang in there bud!", "100.00"),
            new SupporterTransaction("2026-07-18 04:08 UTC", "Tinbox", "Thank you for the community you’ve built! I’m always excited to get online to see my “coworkers.” ", "20.00"),
            new SupporterTransaction("2026-07-18 23:29 UTC", "Mira22", "hey tam!! its mira :D not sure if u remember me! but a little birdie told me you've been struggling the past few weeks. I dont have much... but I hope this will help a bit! thank you so much for being super kind, your community has been one of the lovelist ive been a part of! ", "2.00"),
            new SupporterTransaction("2026-07-25 15:31 UTC", "Glowmoth", "Thanks for all your help in the community! Mods aside (though they are great), you've made a corner of the internet a cosier place!", "15.00"),
            new SupporterTransaction("2026-07-25 19:32 UTC", "Pip", "You're a great person tam, and I love the community you've built! Wish I could hang out in game but its lags, though I love hanging out and chatting in the discord! Keep up the good work, and thanks for being an awesome friend! ♥", "50.00"),
            new SupporterTransaction("2026-09-16", "Corvid", "Thank you for the OT mod and lobby, and happy birthday! Please consider ear-marking a little for a birthday present; I added extra for that, and we all need a little joy sometimes.", "70.00"),
            new SupporterTransaction("2026-10-16", "Starglimmer", "Get Maple-n-company extra birthday treats :3", "30.00"),
        };

    }
}
