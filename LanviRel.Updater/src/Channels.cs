/*
 * Maps each Channel value to and from the lowercase wire name carried in manifests and state
 * files, with exact matching on the way in.
 */
using System;

namespace LanviRel.Updater
{
    /// <summary>
    /// Wire-format conversions for <see cref="Channel"/>. Kept separate from the
    /// enum because <c>Enum.ToString</c> would render <c>Channel.Dsv</c> as
    /// <c>"Dsv"</c>, which the manifests must not carry.
    /// </summary>
    public static class Channels
    {
        public static string ToWire(Channel channel)
        {
            switch (channel)
            {
                case Channel.Dsv:
                    return "dsv";
                case Channel.Staging:
                    return "staging";
                case Channel.Prod:
                    return "prod";
            }
            // Reached only for a value outside the three named members, such as an integer cast to
            // Channel.
            throw new ArgumentOutOfRangeException("channel");
        }

        public static bool TryFromWire(string text, out Channel channel)
        {
            // The out value is default(Channel) on every false return, so callers must check the
            // result, not the channel.
            channel = default(Channel);
            if (text == null)
            {
                return false;
            }

            // Matching is ordinal and case-sensitive: 'Prod' or ' prod' is rejected.
            switch (text)
            {
                case "dsv":
                    channel = Channel.Dsv;
                    return true;
                case "staging":
                    channel = Channel.Staging;
                    return true;
                case "prod":
                    channel = Channel.Prod;
                    return true;
                default:
                    return false;
            }
        }
    }
}
