using System;
using System.Globalization;

namespace LanviRel.Updater
{
    /// <summary>
    /// A MAJOR.MINOR.PATCH release version, ordered by number part by part, so 1.10.0 is newer
    /// than 1.9.0.
    /// </summary>
    public sealed class ReleaseVersion
    {
        private readonly int[] _parts;

        private ReleaseVersion(int[] parts)
        {
            _parts = parts;
        }

        /// <summary>Throws <see cref="FormatException"/> for text that is not MAJOR.MINOR.PATCH.</summary>
        public static ReleaseVersion Parse(string text)
        {
            ReleaseVersion version;
            if (!TryParse(text, out version))
            {
                throw new FormatException("'" + text + "' is not MAJOR.MINOR.PATCH");
            }
            return version;
        }

        public static bool TryParse(string text, out ReleaseVersion version)
        {
            version = null;
            string[] texts = text == null ? new string[0] : text.Split('.');
            if (texts.Length != 3)
            {
                return false;
            }

            int[] parts = new int[3];
            for (int i = 0; i < 3; i++)
            {
                // NumberStyles.None takes digits only: no sign, no spaces, no empty part.
                if (!int.TryParse(texts[i], NumberStyles.None, CultureInfo.InvariantCulture, out parts[i]))
                {
                    return false;
                }
            }

            version = new ReleaseVersion(parts);
            return true;
        }

        /// <summary>A null version orders below every version.</summary>
        public int CompareTo(ReleaseVersion other)
        {
            if (other == null)
            {
                return 1;
            }
            for (int i = 0; i < 3; i++)
            {
                int comparison = _parts[i].CompareTo(other._parts[i]);
                if (comparison != 0)
                {
                    return comparison;
                }
            }
            return 0;
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}.{1}.{2}", _parts[0], _parts[1], _parts[2]);
        }
    }
}
