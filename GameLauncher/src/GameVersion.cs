/*
 * Three-part version made of short components. It is parsed from dotted text, compared only for
 * inequality and printed as major.minor.subMinor.
 */
using System;

namespace GameLauncher
{
    public struct GameVersion
    {
        private short major;
        private short minor;
        private short subMinor;

        public GameVersion(short major, short minor, short subMinor)
        {
            this.major = major;
            this.minor = minor;
            this.subMinor = subMinor;
        }

        /// <summary>
        /// Text that is not exactly three parts, each parsing as a short, becomes 0.0.0. For
        /// example, "1.2" and "1.2.x" both do, and null throws on Split.
        /// </summary>
        public GameVersion(string version)
        {
            var segments = version.Split('.');
            // attempt character conversion
            if (segments.Length != 3 ||
                !short.TryParse(segments[0], out major) ||
                !short.TryParse(segments[1], out minor) ||
                !short.TryParse(segments[2], out subMinor))
            {
                major = 0;
                minor = 0;
                subMinor = 0;
            }
        }

        /// <summary>
        /// Compares field by field, so it tells only whether two versions differ, not which one is
        /// newer.
        /// </summary>
        public bool IsDifferentThan(GameVersion otherVersion)
        {
            return major != otherVersion.major || minor != otherVersion.minor || subMinor != otherVersion.subMinor;
        }

        public override string ToString()
        {
            return major + "." + minor + "." + subMinor;
        }

        public static GameVersion Zero { get; } = new GameVersion(0, 0, 0);
    }
}
